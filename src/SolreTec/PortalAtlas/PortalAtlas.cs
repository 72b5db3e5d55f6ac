/*
 * Supports a map atlas with five helpers: pointer-hover callbacks, a text file of favourite
 * destination keys, a world-to-panel map projection, a pixel builder for a pin icon, and a manager
 * that keeps minimap pins in step with pillar destinations. PillarMapPins.Tick is meant to run
 * repeatedly. It throttles itself, polls Plugin.Network for destinations, and adds, renames or
 * removes Minimap pins so that they match the latest list. FavouriteStore writes keys in the same
 * shape that Key produces, and Read accepts only that shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SolreTec.PortalAtlas
{
    /// <summary>
    /// Forwards pointer enter and exit to whichever delegates are assigned, so UI code can attach
    /// hover behaviour without subclassing.
    /// </summary>
    public sealed class AtlasHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Action enter;
        internal Action exit;
        public void OnPointerEnter(PointerEventData data) { enter?.Invoke(); }
        public void OnPointerExit(PointerEventData data) { exit?.Invoke(); }
        /// <summary>
        /// Also fires exit on disable, because a disabled object never receives OnPointerExit and
        /// hover state would otherwise stay on.
        /// </summary>
        private void OnDisable() { exit?.Invoke(); }
    }

    internal static class FavouriteStore
    {
        private const string Header = "Portal Atlas favourites v2";

        /// <summary>
        /// Each coordinate is stored as whole centimetres. For example, a pillar at (1.25, 0, -7.5)
        /// gives "pillar:125:0:-750".
        /// </summary>
        internal static string Key(bool pillar, float x, float y, float z) { return (pillar ? "pillar" : "portal") + ":" + Coordinate(x) + ":" + Coordinate(y) + ":" + Coordinate(z); }
        private static string Coordinate(float value)
        {
            // NaN or infinity would format as text that Read's pattern rejects, so such keys are
            // refused here.
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new ArgumentException("Invalid destination position");
            return Math.Round(value * 100.0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }

        internal static HashSet<string> Read(string path)
        {
            // Returns null for a missing file, unlike an empty set for a file that holds only the
            // header.
            if (!File.Exists(path)) return null;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            // An empty file, or any first line other than the exact header, is rejected.
            if (lines.Length == 0 || lines[0] != Header) throw new InvalidDataException("Unknown favourites file format");
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (string raw in lines.Skip(1))
            {
                if (raw.Length == 0) continue;
                // A single malformed line rejects the whole file instead of being skipped.
                if (raw.Length > 100 || !Regex.IsMatch(raw, "^(portal|pillar):-?\\d+:-?\\d+:-?\\d+$")) throw new InvalidDataException("Invalid destination ID in favourites");
                ids.Add(raw);
            }
            return ids;
        }

        internal static void Save(string path, IEnumerable<string> ids)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Keys are deduplicated and sorted ordinally, so the same set always writes identical
            // text.
            string lines = Header + "\n" + string.Join("\n", ids.Distinct().OrderBy(id => id, StringComparer.Ordinal)) + "\n";
            string temporary = path + ".tmp";
            // The content is written to a side file first. File.Replace then swaps it in and keeps
            // the previous file as .bak, so an interrupted write does not truncate the existing
            // favourites.
            File.WriteAllText(temporary, lines, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
    }

    internal static class MapProjection
    {
        /// <summary>
        /// Maps world X/Z in metres to a texture fraction with the world origin at the texture
        /// centre, then maps that fraction from the uv sub-rect onto target. For example, 10 m per
        /// pixel, size 100 and worldX 250 give u = (25+50)/100 = 0.75. With uv xMin 0.5 and width
        /// 0.5, the point lands at target.xMin + 0.5·width. textureSize/2 is integer division.
        /// </summary>
        internal static Vector2 ToLocal(float worldX, float worldZ, float metresPerPixel, int textureSize, Rect uv, Rect target)
        {
            float u = (worldX / metresPerPixel + textureSize / 2) / textureSize;
            float v = (worldZ / metresPerPixel + textureSize / 2) / textureSize;
            return new Vector2(target.xMin + (u - uv.xMin) / uv.width * target.width, target.yMin + (v - uv.yMin) / uv.height * target.height);
        }
    }

    internal static class NativePinStyle
    {
        /// <summary>
        /// The native image's bright opaque pixels form the annulus. The glyph, scaled to size,
        /// supplies the silhouette. Silhouette pixels take colours from the annulus, and the pixels
        /// around them take the native fill sorted by distance rings. Distances are brute-force
        /// searches over every point.
        /// </summary>
        internal static Color32[] Build(Color32[] native, int nw, int nh, Color32[] glyph, int gw, int gh, int size)
        {
            // Collect the native gold annulus and sample fill by Euclidean distance from it.
            List<int> annulusIndices = new List<int>();
            List<Color32> annulusPixels = new List<Color32>();
            bool[] annulus = new bool[native.Length];
            for (int index = 0; index < native.Length; index++)
            {
                Color32 p = native[index];
                annulus[index] = p.a > 220 && (p.r + p.g + p.b) / 3 > 150;
                if (!annulus[index]) continue;
                annulusIndices.Add(index); annulusPixels.Add(p);
            }
            // At least 16 annulus pixels are required.
            if (annulusPixels.Count < 16) throw new InvalidOperationException("Native portal fill is unavailable");
            int[] count = new int[17]; float[] alpha = new float[17], red = new float[17], green = new float[17], blue = new float[17];
            Func<int, int, List<int>, int, float> distance = delegate(int x, int y, List<int> points, int width)
            {
                float best = 99999;
                foreach (int point in points) { float dx = x - point % width, dy = y - point / width; best = Mathf.Min(best, dx * dx + dy * dy); }
                return Mathf.Sqrt(best);
            };
            for (int y = 0; y < nh; y++) for (int x = 0; x < nw; x++)
            {
                int pixel = y * nw + x; if (annulus[pixel]) continue;
                // Rings are half-pixel steps, so a distance of 3.2 px becomes ring 6. Only
                // distances below 8.25 px (rings 0–16) are sampled.
                int ring = (int)Math.Round(distance(x, y, annulusIndices, nw) * 2);
                if (ring >= 17) continue;
                // Colour is summed weighted by alpha so that faint pixels contribute little. Alpha
                // itself is a plain average over the ring.
                Color32 p = native[pixel]; ++count[ring]; alpha[ring] += p.a; red[ring] += p.r * (float)p.a; green[ring] += p.g * (float)p.a; blue[ring] += p.b * (float)p.a;
            }
            Color32[] fill = new Color32[17];
            // A ring with no samples stays transparent black.
            for (int ring = 0; ring < 17; ++ring) if (count[ring] > 0 && alpha[ring] > 0f) fill[ring] = new Color32((byte)(red[ring] / alpha[ring]), (byte)(green[ring] / alpha[ring]), (byte)(blue[ring] / alpha[ring]), (byte)(alpha[ring] / count[ring]));
            List<int> glyphIndices = new List<int>(); Color32[] scaled = new Color32[size * size], output = new Color32[size * size];
            for (int y = 0; y < size; ++y) for (int x = 0; x < size; ++x)
            {
                // Nearest-neighbour sampling at the pixel centre, clamped to the glyph bounds.
                int index = y * size + x; Color32 stencil = glyph[Mathf.Min(gh - 1, (int)((y + 0.5f) * gh / size)) * gw + Mathf.Min(gw - 1, (int)((x + 0.5f) * gw / size))];
                scaled[index] = stencil; if (stencil.a > 220 && stencil.r > 70) glyphIndices.Add(index);
            }
            if (glyphIndices.Count < 3) throw new InvalidOperationException("Pillar silhouette is unavailable");
            List<int>[] annulusRows = new List<int>[nh], glyphRows = new List<int>[size];
            for (int y = 0; y < nh; ++y) annulusRows[y] = new List<int>();
            for (int y = 0; y < size; ++y) glyphRows[y] = new List<int>();
            foreach (int index in annulusIndices) annulusRows[index / nw].Add(index);
            foreach (int index in glyphIndices) glyphRows[index / size].Add(index);
            // Both index lists were filled in ascending order, so the first and last entries give
            // the top and bottom rows.
            int annulusMinimum = annulusIndices[0] / nw, annulusMaximum = annulusIndices[annulusIndices.Count - 1] / nw;
            int glyphMinimum = glyphIndices[0] / size, glyphMaximum = glyphIndices[glyphIndices.Count - 1] / size;
            HashSet<int> silhouette = new HashSet<int>(glyphIndices);
            // Sample the native annulus row at the same proportional Y as the glyph row and stretch it across that row.
            for (int y = 0; y < size; ++y) for (int x = 0; x < size; ++x)
            {
                int index = y * size + x;
                if (silhouette.Contains(index))
                {
                    // Scales the glyph row proportionally onto the annulus rows. For example,
                    // glyph rows 10–30 and annulus rows 2–42 map y = 20 to 2 + 10·40/20 = 22.
                    int row = annulusMinimum + (y - glyphMinimum) * (annulusMaximum - annulusMinimum) / Math.Max(1, glyphMaximum - glyphMinimum);
                    // If that annulus row is empty, the search widens alternately downward and
                    // upward, clamped to the annulus extent.
                    if (annulusRows[row].Count == 0)
                    {
                        int start = row;
                        for (int step = 1; step < nh; ++step)
                        {
                            int below = Math.Max(annulusMinimum, start - step), above = Math.Min(annulusMaximum, start + step);
                            if (annulusRows[below].Count > 0) { row = below; break; }
                            if (annulusRows[above].Count > 0) { row = above; break; }
                        }
                    }
                    List<int> source = annulusRows[row], target = glyphRows[y];
                    // Stretches the row linearly. With 11 silhouette pixels and 21 source pixels,
                    // the sixth pixel (x − left = 5) takes source 5·20/10 = 10.
                    int offset = (x - target[0] % size) * (source.Count - 1) / Math.Max(1, target.Count - 1);
                    Color32 sampled = native[source[Math.Max(0, Math.Min(source.Count - 1, offset))]];
                    // Shades by glyph red: factor 0.4 at red 0, rising to 1 at red 184 or above.
                    float factor = Math.Min(1f, 0.4f + 0.6f * scaled[index].r / 184f);
                    output[index] = new Color32((byte)(sampled.r * factor), (byte)(sampled.g * factor), (byte)(sampled.b * factor), 255);
                }
                else { int ring = (int)Math.Round(distance(x, y, glyphIndices, size) * 2); if (ring < 17) output[index] = fill[ring]; }
            }
            return output;
        }
    }

    internal sealed class PillarMapPins
    {
        /// <summary>
        /// Pins created here, keyed by destination id.
        /// </summary>
        private readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>();
        private Minimap map; private long world; private float nextTick; private float nextPoll;
        /// <summary>
        /// True only while this class calls RemovePin, so other hooks can tell its own removals
        /// apart.
        /// </summary>
        internal bool Removing { get; private set; }
        internal bool Owns(Minimap.PinData pin) { return pins.Values.Contains(pin); }
        internal void Tick()
        {
            // Runs at most every half second of unscaled time.
            if (Time.unscaledTime < nextTick) return; nextTick = Time.unscaledTime + .5f;
            Minimap currentMap = Minimap.instance; Player player = Player.m_localPlayer;
            if (!currentMap || !player || !ZNet.instance) { Dispose(); return; }
            long currentWorld = ZNet.instance.GetWorldUID();
            // On a new map instance or a different world, old pins are cleared before the new map
            // is adopted.
            if (map != currentMap || world != currentWorld) { Dispose(); map = currentMap; world = currentWorld; }
            // The list is refreshed every 5 s only while unlocked. The last known Destinations are
            // used either way.
            if (Plugin.Unlocked(player) && Time.unscaledTime >= nextPoll) { nextPoll = Time.unscaledTime + 5; Plugin.Network.RequestList(false); }
            List<Destination> wanted = Plugin.Network.Destinations.Where(d => d.pillar).ToList(); HashSet<string> ids = new HashSet<string>(wanted.Select(d => d.id));
            // Keys are copied first because Remove changes the dictionary.
            foreach (string id in pins.Keys.Where(id => !ids.Contains(id)).ToArray()) Remove(id);
            foreach (Destination destination in wanted)
            {
                // Only show pillars already explored on the vanilla map or within 100 m of the player.
                if (!(bool)IsExplored.Invoke(map, new object[] { destination.position }) && (player.transform.position - destination.position).sqrMagnitude > 10000) continue;
                Minimap.PinData pin;
                // A renamed destination gets a new pin rather than an edited one.
                if (pins.TryGetValue(destination.id, out pin) && pin.m_name != destination.name) { Remove(destination.id); pin = null; }
                if (pin == null) { pin = map.AddPin(destination.position, Minimap.PinType.Icon4, destination.name, false, false, 0L, default(Splatform.PlatformUserID)); pin.m_icon = Icons.Get("pillar-pin"); pins[destination.id] = pin; }
                // The icon is reapplied each tick, including to an existing UI image.
                pin.m_icon = Icons.Get("pillar-pin"); if (pin.m_iconElement) { Image image = pin.m_iconElement.GetComponent<Image>(); if (image) image.sprite = pin.m_icon; }
                pin.m_pos = destination.position;
            }
        }
        private void Remove(string id)
        {
            // The entry leaves the dictionary before RemovePin, so it is gone even if that call
            // throws.
            Minimap.PinData pin = pins[id]; pins.Remove(id);
            if (!map) return; Removing = true; try { map.RemovePin(pin); } finally { Removing = false; }
        }
        /// <summary>
        /// Clearing nextPoll makes the next valid tick request the list immediately.
        /// </summary>
        internal void Dispose() { foreach (string id in pins.Keys.ToArray()) Remove(id); map = null; world = 0; nextPoll = 0; }
        /// <summary>
        /// Looks up Minimap's non-public IsExplored(Vector3) through reflection. Tick invokes it
        /// for each destination.
        /// </summary>
        private static readonly MethodInfo IsExplored = typeof(Minimap).GetMethod("IsExplored", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Vector3) }, null);
    }
}
