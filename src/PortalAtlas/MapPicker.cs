/*
 * Shows the choice of portals on the game's own large map. Open frames every destination and the
 * origin, makes pin names show at any zoom, adds one pin per destination and copies the map's name
 * prefab as a heading. Tick, called every frame from Plugin.Update, fades the map in, finds the
 * pin nearest the pointer and grows it. ClickPatch turns that hovered index into a Destination for
 * Plugin.Travel. The lists pins, sizes and grow share their indexes with options: all are filled
 * together in Open and cleared together in Close or Forget, and Close restores zoom, name zoom and
 * hidden pins only after a real open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalAtlas
{
    // The portals, on the map that is already there.
    //
    // The picker's pins are the map's own pins; every other pin is hidden
    // while they are up (see OnlyPortalsPatch). A click on a pin travels
    // there, a double click does nothing, and the map closing by any other
    // means closes the picker.
    //
    // What the picker draws by itself is the question at the top of the
    // screen and the pin under the pointer grown a little.
    internal static class MapPicker
    {
        /// <summary>
        /// Added in list order, so pins[i] is the pin for options[i]; ClickPatch depends on that.
        /// </summary>
        private static readonly List<Minimap.PinData> pins = new List<Minimap.PinData>();
        // The picker's own pins, which stay visible while every other pin on
        // the map is hidden.
        private static readonly HashSet<Minimap.PinData> ours = new HashSet<Minimap.PinData>();
        // The font size each pin's name was first drawn at, and how far each
        // pin has grown.
        private static readonly List<float> sizes = new List<float>();
        /// <summary>
        /// Each pin's growth factor, from 1 at rest to 1.25 under the pointer.
        /// </summary>
        private static readonly List<float> grow = new List<float>();
        private static List<Destination> options;
        /// <summary>
        /// Index into pins and options of the pin under the pointer, or -1 when there is none.
        /// </summary>
        private static int hover = -1;
        /// <summary>
        /// Unscaled time, so the fade still runs when game time is scaled.
        /// </summary>
        private static float openedAt;
        private static float zoomBefore;
        private static float namesZoomBefore;
        /// <summary>
        /// The large map root's CanvasGroup, whose alpha the fade drives and Close sets back to 1.
        /// </summary>
        private static CanvasGroup curtain;
        private static GameObject heading;

        // Where the large map is centred, relative to the player.
        private static readonly FieldInfo offset = AccessTools.Field(typeof(Minimap), "m_mapOffset");

        // The pins the map owns, private to it.
        private static readonly FieldInfo allPins = AccessTools.Field(typeof(Minimap), "m_pins");

        // The zoom below which a pin's name is drawn.
        private static readonly FieldInfo namesZoom = AccessTools.Field(typeof(Minimap), "m_showNamesZoom");

        // The map's own pin name, which the heading is copied from.
        private static readonly FieldInfo namePrefab = AccessTools.Field(typeof(Minimap), "m_pinNamePrefab");

        internal static bool IsOpen { get; private set; }

        internal static bool Open(List<Destination> list, Vector3 from)
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_largeRoot == null)
            {
                return false;
            }

            Close();

            // Read before SetMapMode, so the saved zoom is the one from before the picker changed
            // the map.
            float zoom = map.LargeZoom;
            map.SetMapMode(Minimap.MapMode.Large);
            // When the mode did not change, nothing has been altered yet, and the caller falls
            // back to the chart.
            if (map.m_mode != Minimap.MapMode.Large)
            {
                return false;
            }

            // Kept for when the picker closes.
            zoomBefore = zoom;
            Frame(map, list, from);

            // Pin names are drawn at every zoom while the picker is up.
            if (namesZoom != null)
            {
                namesZoomBefore = (float)namesZoom.GetValue(map);
                // Every zoom is below float.MaxValue, so names are drawn however far the map is
                // zoomed out.
                namesZoom.SetValue(map, float.MaxValue);
            }

            foreach (Destination destination in list)
            {
                Minimap.PinData pin = map.AddPin(destination.Position, Minimap.PinType.Icon4, Plugin.Label(destination), false, false, 0L);
                pins.Add(pin);
                ours.Add(pin);
                // NaN marks a font size not captured yet; Tick captures it on the first frame the
                // name text exists.
                sizes.Add(float.NaN);
                grow.Add(1f);
            }

            heading = Heading(map);
            curtain = map.m_largeRoot.GetComponent<CanvasGroup>();
            if (curtain == null)
            {
                curtain = map.m_largeRoot.AddComponent<CanvasGroup>();
            }

            // Starts invisible; Tick raises the alpha over the following frames.
            curtain.alpha = 0f;

            openedAt = Time.unscaledTime;
            options = list;
            hover = -1;
            IsOpen = true;
            return true;
        }

        private static void Frame(Minimap map, List<Destination> list, Vector3 from)
        {
            Player player = Player.m_localPlayer;
            RectTransform image = map.m_mapImageLarge != null ? map.m_mapImageLarge.transform as RectTransform : null;
            if (player == null || image == null || offset == null)
            {
                return;
            }

            // Bounding box of the origin and all destinations: west and east end as the smallest
            // and largest x, south and north as the smallest and largest z.
            float west = from.x;
            float east = from.x;
            float south = from.z;
            float north = from.z;
            foreach (Destination destination in list)
            {
                west = Mathf.Min(west, destination.Position.x);
                east = Mathf.Max(east, destination.Position.x);
                south = Mathf.Min(south, destination.Position.z);
                north = Mathf.Max(north, destination.Position.z);
            }

            float mapSize = map.m_textureSize * map.m_pixelSize;
            // Width over height of the large map image; a zero height counts as 1.
            float aspect = image.rect.height > 0f ? image.rect.width / image.rect.height : 1f;
            if (mapSize <= 0f || aspect <= 0f)
            {
                return;
            }

            // The box's height measured against the map size and its width against the map size
            // times the aspect, whichever is larger, times 1.6. For example, with a 20000 map, a
            // 4000-tall and 2000-wide box and an aspect of 1.6: max(0.2, 0.0625) × 1.6 = 0.32.
            float span = Mathf.Max((north - south) / mapSize, (east - west) / (mapSize * aspect)) * 1.6f;
            // Never below 1000 / mapSize (0.05 for a 20000 map), so portals close together do not
            // set an extreme zoom.
            map.LargeZoom = Mathf.Max(span, 1000f / mapSize);

            // The map offset is relative to the player, so the box centre is taken minus the
            // player's position, with height ignored.
            Vector3 center = new Vector3((west + east) / 2f, 0f, (south + north) / 2f) - player.transform.position;
            center.y = 0f;
            offset.SetValue(map, center);
        }

        private static GameObject Heading(Minimap map)
        {
            GameObject prefab = namePrefab?.GetValue(map) as GameObject;
            if (prefab == null)
            {
                return null;
            }

            // Parented to the large map root, so the heading shows and hides with the large map.
            GameObject copy = UnityEngine.Object.Instantiate(prefab, map.m_largeRoot.transform);
            TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
            RectTransform rect = copy.transform as RectTransform;
            if (text == null || rect == null)
            {
                // A copy without text or a RectTransform is destroyed, and the picker runs without
                // a heading.
                UnityEngine.Object.Destroy(copy);
                return null;
            }

            copy.name = "PortalAtlasHeading";

            // Hung from the top middle of the large map.
            copy.SetActive(true);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -24f);
            text.richText = true;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Top;
            text.raycastTarget = false;
            text.fontSize *= 1.8f;
            text.text = Words.Choose + "\n<size=55%>" + Words.MapHint + "</size>";
            return copy;
        }

        internal static void Close()
        {
            // Saved before IsOpen is cleared, because the restore below must happen only after a
            // real open.
            bool wasOpen = IsOpen;
            IsOpen = false;
            options = null;
            hover = -1;
            if (curtain != null)
            {
                // The map is left fully visible whatever point the fade had reached.
                curtain.alpha = 1f;
            }

            curtain = null;
            if (heading != null)
            {
                UnityEngine.Object.Destroy(heading);
            }

            heading = null;

            Minimap map = Minimap.instance;
            if (map != null)
            {
                foreach (Minimap.PinData pin in pins)
                {
                    map.RemovePin(pin);
                }

                // Only a picker that was open has changed the map.
                if (wasOpen)
                {
                    map.LargeZoom = zoomBefore;
                    if (namesZoom != null)
                    {
                        namesZoom.SetValue(map, namesZoomBefore);
                    }

                    // And with it the map's other pins, which had been
                    // hidden (see OnlyPortalsPatch).
                    if (allPins?.GetValue(map) is List<Minimap.PinData> standing)
                    {
                        // Every pin on the map is switched back on, which undoes what
                        // OnlyPortalsPatch switched off.
                        foreach (Minimap.PinData pin in standing)
                        {
                            if (pin.m_uiElement != null)
                            {
                                pin.m_uiElement.gameObject.SetActive(true);
                            }

                            TMP_Text text = pin.m_NamePinData != null ? pin.m_NamePinData.PinNameText : null;
                            if (text != null)
                            {
                                text.enabled = true;
                            }
                        }
                    }
                }
            }

            pins.Clear();
            ours.Clear();
            sizes.Clear();
            grow.Clear();
        }

        // A new session: the map and its pins went with the old one, and
        // there is no map left to put in order.
        internal static void Forget()
        {
            // Only the references are dropped; nothing is destroyed or removed, because those
            // objects went with the old session.
            IsOpen = false;
            options = null;
            hover = -1;
            curtain = null;
            heading = null;
            pins.Clear();
            ours.Clear();
            sizes.Clear();
            grow.Clear();
        }

        internal static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            if (curtain != null)
            {
                // The map's alpha follows the same fade the chart uses, counted from the moment
                // the map picker opened.
                curtain.alpha = ChartPicker.FadeSince(openedAt);
            }

            // Nearest pin within reach of the pointer.
            float best = 34f * Mathf.Max(0.6f, Screen.height / 1080f);
            Vector2 pointer = ZInput.pointerPosition;
            hover = -1;
            for (int i = 0; i < pins.Count; i++)
            {
                RectTransform pin = pins[i].m_uiElement;
                if (pin == null || !pin.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // The comparison is strict, so when two pins are equally close the one earlier in
                // the list keeps the hover.
                float distance = Vector2.Distance(pin.position, pointer);
                if (distance >= best)
                {
                    continue;
                }

                best = distance;
                hover = i;
            }

            for (int i = 0; i < pins.Count; i++)
            {
                bool highlighted = i == hover;
                // Moves 3 units per second, so growing from 1 to 1.25 takes about a twelfth of a
                // second, and the shrink back takes as long.
                grow[i] = Mathf.MoveTowards(grow[i], highlighted ? 1.25f : 1f, Time.unscaledDeltaTime * 3f);
                Resize(i);

                // The pin's name grows with the pin.
                TMP_Text name = pins[i].m_NamePinData != null ? pins[i].m_NamePinData.PinNameText : null;
                if (name == null)
                {
                    continue;
                }

                if (float.IsNaN(sizes[i]))
                {
                    // The first font size seen is kept as the base, so growth is always applied to
                    // the original size and never compounds.
                    sizes[i] = name.fontSize;

                    // No autosize and no wrap, so the size set here is the
                    // size drawn.
                    name.enableAutoSizing = false;
                    name.textWrappingMode = TextWrappingModes.NoWrap;
                    name.overflowMode = TextOverflowModes.Overflow;
                }

                float wanted = sizes[i] * grow[i];
                // Written only when it differs, so an unchanged size is not set again every frame.
                if (!Mathf.Approximately(name.fontSize, wanted))
                {
                    name.fontSize = wanted;
                }
            }
        }

        private static void Resize(int index)
        {
            Minimap map = Minimap.instance;
            RectTransform pin = pins[index].m_uiElement;
            if (map == null || pin == null)
            {
                return;
            }

            // Based on the map's large pin size, so a grown pin is 1.25 times the size the map
            // itself uses.
            float size = map.m_pinSizeLarge * grow[index];
            pin.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            pin.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
        }

        // A click while the picker is up travels to the pin under the
        // pointer, if any, and does nothing else.
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class ClickPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Minimap __instance)
            {
                if (!MapPicker.IsOpen)
                {
                    return true;
                }

                // The pointer may have moved since the last frame.
                MapPicker.Tick();
                if (MapPicker.hover < 0 || MapPicker.options == null)
                {
                    // A click away from every pin is swallowed, and the picker stays open.
                    return false;
                }

                // Read before Close, which clears options and hover.
                Destination destination = MapPicker.options[MapPicker.hover];

                MapPicker.Close();
                // Close has already cleared IsOpen, so ModePatch does nothing when the mode change
                // runs it.
                __instance.SetMapMode(Minimap.MapMode.Small);
                Plugin.Travel(destination);
                return false;
            }
        }

        // No double-click action while the map is showing portals.
        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        private static class DoubleClickPatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                return !MapPicker.IsOpen;
            }
        }

        // The map leaving its large mode closes the picker.
        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static class ModePatch
        {
            [HarmonyPostfix]
            private static void Postfix(Minimap __instance)
            {
                // Closing the map by any means, such as a key or the chart taking over, ends the
                // choice; Close restores what the picker changed.
                if (MapPicker.IsOpen && __instance.m_mode != Minimap.MapMode.Large)
                {
                    MapPicker.Close();
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class OnlyPortalsPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Minimap __instance)
            {
                if (!MapPicker.IsOpen || !(MapPicker.allPins?.GetValue(__instance) is List<Minimap.PinData> standing))
                {
                    return;
                }

                foreach (Minimap.PinData pin in standing)
                {
                    if (MapPicker.ours.Contains(pin))
                    {
                        continue;
                    }

                    // Every pin that is not the picker's is switched off.
                    if (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf)
                    {
                        pin.m_uiElement.gameObject.SetActive(false);
                    }

                    TMP_Text text = pin.m_NamePinData != null ? pin.m_NamePinData.PinNameText : null;
                    if (text != null && text.enabled)
                    {
                        text.enabled = false;
                    }
                }

                // Applies the grown sizes again after the map has updated its pins.
                for (int i = 0; i < MapPicker.pins.Count; i++)
                {
                    MapPicker.Resize(i);
                }
            }
        }
    }
}
