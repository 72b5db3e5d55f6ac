/*
 * Holds the destination record and the arithmetic behind the chart: fitting points to the screen,
 * converting between world metres and screen pixels, zooming about the cursor, panning,
 * hit-testing, and formatting bearing and distance. Scale is in pixels per metre throughout, with
 * world x to the right and world z up the screen, so ChartPicker's stored scale and centre pass
 * through each of these functions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;

namespace PortalAtlas;

// One destination: the object it stands for, where it stands, which
// way it faces, and its name.
internal struct Destination
{
    public ZDOID Id;
    public Vector3 Position;
    public Quaternion Rotation;
    public string Name;
}

// How destinations are picked.
internal enum PickerStyle
{
    Map = 0,
    Chart = 1,
}

// The placements of the chart, testable apart from the screen.
internal static class PortalChart
{
    /// <summary>
    /// The eight points run clockwise from north, so a point's index is its octant.
    /// </summary>
    private static readonly string[] Directions = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

    /// <summary>
    /// In pixels per metre, a 1000-px window spans 200 km at 0.005 and 250 m at 4.
    /// </summary>
    internal const float MinScale = 0.005f, MaxScale = 4f;

    // Fits all the points into the screen less a margin in pixels,
    // centred on their bounds.
    internal static void Fit(IList<float> xs, IList<float> zs, float width, float height, float margin,
        out float scale, out float centerX, out float centerZ)
    {
        scale = 1f;
        centerX = centerZ = 0f;
        // Missing, empty or mismatched lists leave scale 1, centred on the world origin.
        if (xs == null || zs == null || xs.Count == 0 || xs.Count != zs.Count) { return; }
        float left = xs[0], right = xs[0], low = zs[0], high = zs[0];
        for (int i = 1; i < xs.Count; i++)
        {
            left = Math.Min(left, xs[i]);
            right = Math.Max(right, xs[i]);
            low = Math.Min(low, zs[i]);
            high = Math.Max(high, zs[i]);
        }
        centerX = (left + right) / 2f;
        centerZ = (low + high) / 2f;
        // Max with 1 keeps the usable area positive when the margins exceed the screen.
        float usableWidth = Math.Max(1f, width - 2f * margin);
        float usableHeight = Math.Max(1f, height - 2f * margin);
        float spanX = right - left;
        float spanZ = high - low;
        // A zero span, from one point or points in a line, cannot set a scale, so that axis allows
        // the maximum. Example: x from −100 to 300 and z from 0 to 200 on 1920×1080 with 216-px
        // margins gives 1488/400 = 3.72 and 648/200 = 3.24; the smaller, 3.24, fits both.
        float fitX = spanX > 0 ? usableWidth / spanX : MaxScale;
        float fitZ = spanZ > 0 ? usableHeight / spanZ : MaxScale;
        scale = Clamp(Math.Min(fitX, fitZ));
    }

    internal static void ToScreen(float x, float z, float scale, float centerX, float centerZ,
        float width, float height, out float screenX, out float screenY)
    {
        screenX = width / 2f + (x - centerX) * scale;
        // Screen y grows downward, so z is subtracted to put north up.
        screenY = height / 2f - (z - centerZ) * scale;
    }
    /// <summary>
    /// The exact inverse of ToScreen.
    /// </summary>
    internal static void ToWorld(float screenX, float screenY, float scale, float centerX, float centerZ,
        float width, float height, out float x, out float z)
    {
        x = centerX + (screenX - width / 2f) / scale;
        z = centerZ - (screenY - height / 2f) / scale;
    }

    // Keeps the world point under the cursor where it was.
    internal static void Zoom(float factor, float cursorX, float cursorY,
        float width, float height, ref float scale, ref float centerX, ref float centerZ)
    {
        ToWorld(cursorX, cursorY, scale, centerX, centerZ, width, height, out float underX, out float underZ);
        // The centre is recomputed from the clamped scale, so the point under the cursor stays put
        // even when the clamp cuts the factor. Example: at scale 2, a cursor 100 px right of
        // centre is over a point 50 m right of centre; at 2.4 the centre moves so that point is
        // 41.7 m right of it.
        scale = Clamp(scale * factor);
        centerX = underX - (cursorX - width / 2f) / scale;
        centerZ = underZ + (cursorY - height / 2f) / scale;
    }

    // Continues the drag: follows the cursor (down is south).
    internal static void Pan(float pixelsX, float pixelsY, float scale, ref float centerX, ref float centerZ)
    {
        // Dividing by scale turns pixels into metres. A 10-px drag to the right at 2 px/m moves
        // the centre 5 m west, so the map follows the cursor.
        centerX -= pixelsX / scale;
        centerZ += pixelsY / scale;
    }

    internal static int Nearest(IList<float> screenXs, IList<float> screenYs,
        float cursorX, float cursorY, float radius)
    {
        int best = -1;
        // Starting at radius² means only points within the radius qualify, and <= lets a later
        // point win ties.
        float bestDistance = radius * radius;
        for (int i = 0; i < screenXs.Count; i++)
        {
            float gapX = screenXs[i] - cursorX, gapY = screenYs[i] - cursorY;
            float distance = gapX * gapX + gapY * gapY;
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }

    // The bearing clockwise from north, as one of eight compass points.
    internal static string Compass(float east, float north)
    {
        // Within half a metre on both axes there is no bearing to give.
        if (Math.Abs(east) < 0.5f && Math.Abs(north) < 0.5f) { return ""; }
        // Atan2(east, north) measures clockwise from north; dividing by 45° and rounding gives the
        // nearest octant from −4 to 4. The double modulo folds negatives, so −2, due west, becomes
        // 6, "W".
        int octant = (int)Math.Round(Math.Atan2(east, north) * 180 / Math.PI / 45);
        return Directions[((octant % 8) + 8) % 8];
    }

    internal static string Distance(float metres)
    {
        if (metres < 0f) { metres = 0f; }
        // Under 995 m the distance rounds to tens, so 994 gives "990 m". The cutoff is where
        // rounding would reach 1000 m, so 995 gives "1.0 km" and 1234 gives "1.2 km". The
        // invariant culture keeps the decimal point.
        if (metres < 995f) { return ((int)Math.Round(metres / 10f) * 10).ToString(CultureInfo.InvariantCulture) + " m"; }
        return (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
    }

    private static float Clamp(float scale)
    {
        return Math.Max(MinScale, Math.Min(MaxScale, scale));
    }
}
