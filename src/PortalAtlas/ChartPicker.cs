/*
 * Draws and drives a full-screen IMGUI chart of destinations. Open stores the list and the
 * player's position. Each Draw call, made once per GUI event, fits the view on its first call
 * after Open, projects every destination to the screen through PortalChart, and finds the one
 * under the cursor. Repaint events go to Paint, which draws with the textures and styles that
 * Prepare caches. Input events zoom, pan, close the chart, or pick a destination and pass it to
 * Plugin.Travel. The Harmony patch reports text input as visible while IsOpen is set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalAtlas;

/// <summary>
/// The travel chart: the destinations dotted around the player at
/// the bearings and distances they are from here, zoomable and
/// pannable, with a click on a destination travelling there.
/// </summary>
internal static class ChartPicker
{
    /// <summary>
    /// One background star: X and Y are fractions of the screen, Size is in pixels before UI
    /// scaling, Alpha is its brightness, and Depth is the share of the chart's pan that it follows.
    /// </summary>
    private struct Star { public float X, Y, Size, Alpha, Depth; }

    private static readonly Color Background = new Color(0.02f, 0.03f, 0.07f, 0.97f);
    private static readonly Color Ember = new Color(1.0f, 0.55f, 0.2f);
    private static readonly Color Core = new Color(1.0f, 0.9f, 0.7f);
    private static readonly Color Teal = new Color(0.5f, 0.85f, 0.8f);
    private static readonly Color Parchment = new Color(0.93f, 0.85f, 0.68f);

    /// <summary>
    /// The list being shown; it is null when closed, which Draw checks before anything else.
    /// </summary>
    private static List<Destination> options;
    /// <summary>
    /// The player's world position at opening; the you-are-here dot and every distance and bearing
    /// are measured from it, and it is not refreshed while the chart is open.
    /// </summary>
    private static Vector3 here;
    /// <summary>
    /// The view: pixels per metre, and the world x and z at the screen's centre. Fit sets them, and
    /// after that only Zoom and Pan change them.
    /// </summary>
    private static float scale, centerX, centerZ;
    /// <summary>
    /// Cleared on each Open, so the next Draw refits the view to the new list.
    /// </summary>
    private static bool fitted;
    /// <summary>
    /// pressed marks a left press that began on the chart; dragging turns on once the cursor moves
    /// more than six pixels, and then the release no longer counts as a click.
    /// </summary>
    private static bool pressed, dragging;
    private static Vector2 pressedAt;
    private static Texture2D pixel, glow;
    private static Star[] stars;
    private static GUIStyle titleStyle, nameStyle, smallStyle;
    /// <summary>
    /// Screen positions of each destination, index-aligned with options, refilled on each call
    /// rather than allocated anew.
    /// </summary>
    private static readonly List<float> screenXs = new List<float>();
    private static readonly List<float> screenYs = new List<float>();
    /// <summary>
    /// The UI scale that the current styles were built for.
    /// </summary>
    private static float styledFor;
    private static float openedAt;
    /// <summary>
    /// The fade for the current Draw call; Tint multiplies every alpha by it.
    /// </summary>
    private static float fade = 1f;

    internal static bool IsOpen { get; private set; }

    // Opens the chart; it fades in from this moment rather than
    // popping.
    internal static void Open(List<Destination> list, Vector3 from)
    {
        options = list;
        here = from;
        fitted = false;
        pressed = dragging = false;
        openedAt = Time.unscaledTime;
        IsOpen = true;
    }

    // How far the fade-in has come, from 0 to 1 over a quarter
    // second.
    internal static float FadeSince(float moment)
    {
        // Example: 0.1 s after opening gives 0.4, and from 0.25 s on it stays at 1. Unscaled time
        // keeps the fade running even when the game's time scale is 0.
        return Mathf.Clamp01((Time.unscaledTime - moment) / 0.25f);
    }

    // A colour with the fade applied to its alpha.
    private static void Tint(Color color, float alpha)
    {
        // Because the alpha is scaled by fade, everything drawn through Tint fades in together.
        GUI.color = new Color(color.r, color.g, color.b, alpha * fade);
    }

    internal static void Close()
    {
        IsOpen = false;
        // With the list dropped, Draw returns at once, even if it is called again within the same
        // frame.
        options = null;
    }

    // Releases the textures made for the chart. Nothing in the game
    // is destroyed.
    internal static void Dispose()
    {
        // Closing first makes Draw return early. The textures are set to null, so if the chart
        // opens again, Prepare makes them anew.
        Close();
        if (pixel != null) { UnityEngine.Object.Destroy(pixel); }
        if (glow != null) { UnityEngine.Object.Destroy(glow); }
        pixel = glow = null;
        titleStyle = null; // built from the game's font
    }

    // While the chart is open the game is told that text input is
    // visible, so it leaves the keyboard and mouse to the chart.
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    private static class InputPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // This only forces true; while the chart is closed, the game's own answer passes
            // through.
            if (IsOpen) { __result = true; }
        }
    }
    internal static void Draw()
    {
        if (!IsOpen || options == null) { return; }
        fade = FadeSince(openedAt);
        // The screen size is read on each call, so the view centre stays at the screen centre
        // after a resize. The UI scale below is height/1080 but never under 0.6: 1.0 at 1080 rows,
        // 0.67 at 720, and 0.6 at 540 or fewer.
        float width = Screen.width, height = Screen.height;
        // Everything that grows with the screen: the text, the
        // dots, and how much of the map is shown (a fixed number
        // of metres would stop fitting as soon as the window grew).
        float ui = Mathf.Max(0.6f, height / 1080f);
        // Fit needs the screen size, so it runs once per Open, on the first Draw. The player's
        // position is included so the you-are-here dot is in view. The margin is a fifth of the
        // shorter side, which is 216 px per edge at 1920×1080.
        if (!fitted)
        {
            List<float> xs = new List<float> { here.x };
            List<float> zs = new List<float> { here.z };
            foreach (Destination destination in options)
            {
                xs.Add(destination.Position.x);
                zs.Add(destination.Position.z);
            }
            PortalChart.Fit(xs, zs, width, height, Mathf.Min(width, height) * 0.2f,
                out scale, out centerX, out centerZ);
            fitted = true;
        }
        // Where every dot would show right now, and which is under
        // the cursor: measured once, used to find it and to draw it.
        screenXs.Clear();
        screenYs.Clear();
        // Positions are recomputed on every event, not only on Repaint, so input events hit-test
        // against the current view.
        foreach (Destination destination in options)
        {
            PortalChart.ToScreen(destination.Position.x, destination.Position.z, scale,
                centerX, centerZ, width, height, out float sx, out float sy);
            screenXs.Add(sx);
            screenYs.Add(sy);
        }
        Event input = Event.current;
        Vector2 cursor = input.mousePosition;
        // There is no hover while dragging, so a pan highlights nothing and its release cannot
        // travel. The pick radius is 30 px at UI scale 1; Nearest returns -1 when nothing is that
        // close.
        int hover = dragging ? -1 : PortalChart.Nearest(screenXs, screenYs,
            cursor.x, cursor.y, 30f * ui);
        // Only Repaint draws, and it returns here so that no input branch runs on it.
        if (input.type == EventType.Repaint)
        {
            Paint(width, height, ui, hover);
            return;
        }
        if (input.type == EventType.ScrollWheel)
        {
            // Wheel up (negative delta.y) zooms in by 1.2 and wheel down zooms out by the inverse,
            // both about the cursor; two notches in raise the scale by a factor of 1.44.
            PortalChart.Zoom(input.delta.y < 0 ? 1.2f : 1f / 1.2f,
                cursor.x, cursor.y, width, height, ref scale, ref centerX, ref centerZ);
            // Marking each handled event as used keeps other GUI code from acting on it as well.
            input.Use();
            return;
        }
        if (input.type == EventType.MouseDown)
        {
            // A left press only arms a click; nothing travels until the matching release.
            if (input.button == 0) { pressed = true; dragging = false; pressedAt = cursor; }
            input.Use();
            // The right button closes the chart.
            if (input.button == 1) { Close(); }
            return;
        }
        if (input.type == EventType.MouseDrag)
        {
            // A drag pans, which is what held buttons mean on a
            // chart. Past about six pixels it stops being a click (a
            // shaken mouse must not move between pressing and
            // releasing), so the travel happens on a button up.
            if (pressed && input.button == 0)
            {
                // 36 is six pixels squared; comparing squared distances avoids a square root.
                if (!dragging && (cursor - pressedAt).sqrMagnitude > 36f) { dragging = true; }
                if (dragging)
                {
                    // Each event pans by its own delta, so the movement made before the six-pixel
                    // threshold is never applied to the view.
                    PortalChart.Pan(input.delta.x, input.delta.y, scale, ref centerX, ref centerZ);
                }
            }
            input.Use();
            return;
        }
        if (input.type == EventType.MouseUp)
        {
            input.Use();
            // Releases of other buttons, and releases with no left press on the chart, are
            // consumed and ignored.
            if (input.button != 0 || !pressed) { return; }
            pressed = false;
            bool wasDrag = dragging;
            dragging = false;
            if (wasDrag || hover < 0) { return; }
            // The destination is read out before Close, because Close sets options to null.
            Destination chosen = options[hover];
            Close();
            Plugin.Travel(chosen);
            return;
        }
        // Every key press that reaches here is consumed so the game does not act on it; only
        // Escape does anything.
        if (input.type == EventType.KeyDown)
        {
            bool escape = input.keyCode == KeyCode.Escape;
            input.Use();
            if (escape) { Close(); }
        }
    }

    // The chart itself: a starfield, a line from the player to each
    // destination, and each destination named below its dot.
    private static void Paint(float width, float height, float ui, int hover)
    {
        Prepare(ui);
        // Colour and depth are saved here and restored at the end, so the rest of the GUI draws
        // unaffected.
        Color keep = GUI.color;
        int keepDepth = GUI.depth;
        // Above the pause menu: it draws at the default depth and
        // must not show through while the map is open.
        GUI.depth = -1000;
        // The background alpha is 0.97, so the game shows faintly behind the chart even once it
        // has fully faded in.
        Tint(Background, Background.a);
        GUI.DrawTexture(new Rect(0, 0, width, height), pixel);
        // Each star moves with the pan by its own depth, so there
        // is a field rather than a pane.
        foreach (Star star in stars)
        {
            // Mathf.Repeat wraps each star back onto the screen, so a star scrolled off one edge
            // returns on the other. The signs match ToScreen, so stars drift the same way as the
            // map, at 1% to 6% of its speed.
            float sx = Mathf.Repeat(star.X * width - centerX * scale * star.Depth, width);
            float sy = Mathf.Repeat(star.Y * height + centerZ * scale * star.Depth, height);
            float size = star.Size * ui;
            Tint(new Color(0.85f, 0.9f, 1.0f), star.Alpha);
            GUI.DrawTexture(new Rect(sx - size / 2f, sy - size / 2f, size, size), glow);
        }
        PortalChart.ToScreen(here.x, here.z, scale, centerX, centerZ, width, height, out float px, out float py);
        Vector2 center = new Vector2(px, py);
        // All lines are drawn before any dot, so every dot and label sits on top of them.
        for (int i = 0; i < options.Count; i++)
        {
            bool hot = i == hover;
            Line(center, new Vector2(screenXs[i], screenYs[i]),
                new Color(Ember.r, Ember.g, Ember.b, hot ? 0.85f : 0.22f),
                (hot ? 2.5f : 1.2f) * ui);
        }
        // A large faint teal halo under a small white core, both drawn with the glow texture.
        Dot(center, 26f * ui, Teal, 0.9f);
        Dot(center, 9f * ui, Color.white, 1f);
        Text(new Rect(px - 200f * ui, py + 12f * ui, 400f * ui, 24f * ui), Words.YouAreHere, smallStyle, Teal);
        for (int i = 0; i < options.Count; i++)
        {
            bool hot = i == hover;
            Vector2 at = new Vector2(screenXs[i], screenYs[i]);
            Dot(at, (hot ? 54f : 34f) * ui, Ember, hot ? 1f : 0.85f);
            Dot(at, (hot ? 14f : 10f) * ui, Core, 1f);
            Destination d = options[i];
            float east = d.Position.x - here.x;
            float north = d.Position.z - here.z;
            // The distance is flat, from x and z only, with height ignored. For example, 300 m
            // east and 400 m north gives "500 m NE".
            string note = PortalChart.Distance(Mathf.Sqrt(east * east + north * north))
                + " " + PortalChart.Compass(east, north);
            // Below each dot: the name, then distance and bearing.
            float offset = hot ? 20f * ui : 14f * ui;
            // The hovered label sits further down to clear its larger dot; the note goes 24 scaled
            // pixels below the name.
            Text(new Rect(at.x - 240f * ui, at.y + offset, 480f * ui, 28f * ui),
                Plugin.Label(d), nameStyle, hot ? Color.white : Parchment);
            Text(new Rect(at.x - 240f * ui, at.y + offset + 24f * ui, 480f * ui, 22f * ui),
                note, smallStyle, hot ? Parchment : new Color(0.7f, 0.72f, 0.78f));
        }
        // The title and the hint.
        Text(new Rect(0, 28f * ui, width, 44f * ui), Words.Choose, titleStyle, Parchment);
        Text(new Rect(0, height - 58f * ui, width, 26f * ui), Words.ChartHint, smallStyle,
            new Color(0.75f, 0.78f, 0.85f));
        // North, with a small compass mark.
        Vector2 gauge = new Vector2(width - 70f * ui, 110f * ui);
        // The arrow points up the screen, the direction ToScreen gives to +z. The three strokes
        // are the shaft and the two barbs of its head.
        Line(gauge, gauge + new Vector2(0, -46f * ui), Parchment, 2f * ui);
        Line(gauge + new Vector2(0, -46f * ui), gauge + new Vector2(-8f * ui, -34f * ui), Parchment, 2f * ui);
        Line(gauge + new Vector2(0, -46f * ui), gauge + new Vector2(8f * ui, -34f * ui), Parchment, 2f * ui);
        Text(new Rect(gauge.x - 30f * ui, gauge.y + 2f * ui, 60f * ui, 26f * ui), "N", nameStyle, Parchment);
        GUI.color = keep;
        GUI.depth = keepDepth;
    }

    // A round soft dot: ember on the destinations, white at the player.
    private static void Dot(Vector2 center, float size, Color color, float alpha)
    {
        Tint(color, alpha);
        // The glow texture is white, so the tint alone sets the dot's colour.
        GUI.DrawTexture(new Rect(center.x - size / 2f, center.y - size / 2f, size, size), glow);
    }

    // A thick rotated line between two points.
    private static void Line(Vector2 from, Vector2 to, Color color, float thickness)
    {
        float length = (to - from).magnitude;
        // Under half a pixel there is nothing visible to draw.
        if (length < 0.5f) { return; }
        // The GUI matrix is saved and restored so the rotation does not carry over to later draws.
        Matrix4x4 saved = GUI.matrix;
        Tint(color, color.a);
        // Atan2 gives radians, and Mathf.Rad2Deg converts them to the degrees that
        // RotateAroundPivot takes. The rect then lies flat along the rotated x axis from the start
        // point, centred on it by half the thickness.
        GUIUtility.RotateAroundPivot(Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg, from);
        GUI.DrawTexture(new Rect(from.x, from.y - thickness / 2f, length, thickness), pixel);
        GUI.matrix = saved;
    }

    private static void Text(Rect area, string text, GUIStyle style, Color color)
    {
        // A soft dark shadow drawn first, so legibility does not
        // rest on the colour.
        Tint(Color.black, 0.85f * color.a);
        // The shadow is offset 1.5 px down and right. Its alpha follows the text's, so faint text
        // gets a faint shadow.
        GUI.Label(new Rect(area.x + 1.5f, area.y + 1.5f, area.width, area.height), text, style);
        Tint(color, color.a);
        GUI.Label(area, text, style);
    }

    // Textures and stars made once; styles rebuilt only when the
    // UI scale changes (sizes are measured against the screen).
    private static void Prepare(float ui)
    {
        if (pixel == null)
        {
            // HideAndDontSave keeps the texture out of scene saves and unused-asset unloads, so it
            // lives until Dispose destroys it.
            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply();
        }
        if (glow == null)
        {
            const int side = 64;
            glow = new Texture2D(side, side, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < side; y++)
            {
                for (int x = 0; x < side; x++)
                {
                    // u and v run from about -1 to 1 across the texture, sampled at pixel centres.
                    // The alpha is (1 - r)², which is near 1 in the middle, 0.25 halfway out, and
                    // 0 at and beyond the edge circle, so the corners stay clear.
                    float u = (x + 0.5f) / side * 2f - 1f, v = (y + 0.5f) / side * 2f - 1f;
                    float fall = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    glow.SetPixel(x, y, new Color(1, 1, 1, fall * fall));
                }
            }
            glow.Apply();
        }
        if (stars == null)
        {
            // A fixed seed lays out the same field each time the stars are built: 260 stars, 2 to
            // 7 px across, with alpha from 0.2 to 0.9 and depth from 0.01 to 0.06.
            System.Random random = new System.Random(7);
            stars = new Star[260];
            for (int i = 0; i < stars.Length; i++)
            {
                stars[i] = new Star
                {
                    X = (float)random.NextDouble(),
                    Y = (float)random.NextDouble(),
                    Size = 2f + (float)random.NextDouble() * 5f,
                    Alpha = 0.2f + (float)random.NextDouble() * 0.7f,
                    // How far off, from the very far to the near.
                    Depth = 0.010f + (float)random.NextDouble() * 0.050f,
                };
            }
        }
        // Approximately avoids rebuilding the styles over tiny float differences, and the null
        // check lets Dispose force a rebuild.
        if (titleStyle != null && Mathf.Approximately(styledFor, ui)) { return; }
        styledFor = ui;
        Font uiFont = null;
        // The loop keeps the last loaded font whose name has this prefix and stops early at the
        // bold one. If none is found, uiFont stays null and the styles keep the default font.
        foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
        {
            if (font == null || font.name == null || !font.name.StartsWith("AveriaSerifLibre")) { continue; }
            uiFont = font;
            if (font.name == "AveriaSerifLibre-Bold") { break; }
        }
        // At ui 1 the sizes are 30, 19 and 15 px; at 0.6 they round to 18, 11 and 9.
        titleStyle = Style(uiFont, 30f * ui);
        nameStyle = Style(uiFont, 19f * ui);
        smallStyle = Style(uiFont, 15f * ui);
    }

    // One label style, centred and sized in pixels (so built for
    // the screen it is used on).
    private static GUIStyle Style(Font font, float size)
    {
        // With overflow clipping and no wrapping, a name wider than its rect spills past it
        // instead of being cut.
        GUIStyle style = new GUIStyle
        {
            alignment = TextAnchor.UpperCenter,
            fontSize = Mathf.RoundToInt(size),
            richText = false,
            wordWrap = false,
            clipping = TextClipping.Overflow,
        };
        if (font != null) { style.font = font; }
        // White text lets GUI.color, set by Tint, decide the colour each label is drawn in.
        style.normal.textColor = Color.white;
        return style;
    }

}
