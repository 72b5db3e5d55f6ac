/*
 * Runs a destination picker laid over the game's large map. It has a wooden side panel with
 * search, a scrollable list of destinations with favourite and rename buttons, and clickable
 * markers projected onto the map. Open checks that the player carries an atlas or stands near the
 * source portal, switches the map to Large, builds the panel once and requests the catalogue. Tick
 * then rebuilds markers whenever the network revision changes and rebuilds rows whenever the
 * rebuild flag is set. RenderAboveMap runs separately: it re-enables every native graphic it hid,
 * repositions the marker layer onto the map image, projects each destination and hides the native
 * pins bound to visible markers again. Favourites are kept per player and world, both in player
 * custom data and in a backup file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SolreTec.PortalAtlas
{
	// The native full map is the background; atlas pins render above it while
	// all native fog, exploration, portal, ping and pin interaction data remains intact.
	internal sealed class AtlasUi
	{
		/// <summary>
		/// Created once by CreatePanel and reused on later opens; Dispose destroys it and sets it
		/// back to null.
		/// </summary>
		GameObject panel;
		GameObject markerLayer;
		RectTransform content;
		InputField search;
		Text count;
		/// <summary>
		/// selected is the id last sent to TravelTo, hovered is the id under the pointer, and
		/// favouritesPath is the backup file for the current player and world.
		/// </summary>
		string selected = "", hovered = "", favouritesPath;
		/// <summary>
		/// Key in the local player's custom data that holds the comma-joined favourites; it depends
		/// only on the world id.
		/// </summary>
		string favouritesKey = "";
		/// <summary>
		/// Player id and world id joined with a dash; LoadFavourites skips reloading while this
		/// value is unchanged.
		/// </summary>
		string favouritesIdentity = "";
		/// <summary>
		/// Holds FavouriteKey strings, not destination ids.
		/// </summary>
		readonly HashSet<string> favourites = new HashSet<string>();
		/// <summary>
		/// Keyed by destination id; each entry owns one marker GameObject under markerLayer.
		/// </summary>
		readonly Dictionary<string, MapMarker> markers = new Dictionary<string, MapMarker>();
		/// <summary>
		/// Starts at -1 so the first Tick syncs markers, unless the network revision also reads -1.
		/// </summary>
		int revision = -1;
		/// <summary>
		/// rebuild is a pending request for BuildRows; it is honoured only while active.
		/// </summary>
		bool active, rebuild;
		/// <summary>
		/// Maps each native graphic hidden by Mute to its enabled state before it was hidden, so
		/// RestoreNativeGraphics can put it back.
		/// </summary>
		readonly Dictionary<UnityEngine.UI.Graphic, bool> mutedGraphics = new Dictionary<UnityEngine.UI.Graphic, bool>();
		/// <summary>
		/// Private Minimap fields read by reflection, looked up once for the type; m_pins is the
		/// native pin list and m_pinNamePrefab is the template used for marker captions.
		/// </summary>
		static readonly FieldInfo NativePins = typeof(Minimap).GetField("m_pins", BindingFlags.Instance | BindingFlags.NonPublic);
		static readonly FieldInfo NativeNamePrefab = typeof(Minimap).GetField("m_pinNamePrefab", BindingFlags.Instance | BindingFlags.NonPublic);
		internal bool Active => active;
		/// <summary>
		/// True only while the atlas is open and its search field holds keyboard focus.
		/// </summary>
		internal bool SearchFocused => active && search && search.isFocused;
		internal ZDOID Source { get; private set; } = ZDOID.None;
		static Color Gold => new Color(1f, 0.73f, 0.31f);
		internal bool PointerOverPanel => active && panel && (Over((RectTransform)panel.transform) || (search && search.isFocused));
		/// <summary>
		/// Also counts the pointer as over the atlas when it is over any active marker icon or its
		/// caption.
		/// </summary>
		internal bool PointerOverAtlas => active && (PointerOverPanel || markers.Values.Any(m => m.root && m.root.activeInHierarchy && (Over(m.rect) || Over(m.caption.rectTransform))));
		internal float SuppressPortalUntil;
		/// <summary>
		/// Passes no camera, so the rect is tested as if it were on a screen-space overlay canvas.
		/// </summary>
		static bool Over(RectTransform rect) => RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, null);

		/// <summary>
		/// Opens without a portal source, so it succeeds only when the player carries an atlas.
		/// </summary>
		internal void Open() { Open(ZDOID.None); }
		internal void Open(ZDOID source)
		{
			var player = Player.m_localPlayer;
			bool carried = Plugin.HasAtlas(player);
			// When no atlas is carried, the player must exist and be near the given source portal;
			// otherwise only a notice is shown.
			if (!carried && (!player || !AtlasNetwork.IsNearPortal(source, player.transform.position)))
			{ Plugin.Notice("Carry a Portal Atlas or enter a portal to choose a destination."); return; }
			if (player.IsDead() || player.IsTeleporting() || player.InCutscene()) return;
			if (!Minimap.instance || GUIManager.CustomGUIFront == null) return;
			// Unlock is called only on the carried path, not when entering through a portal.
			if (carried) Plugin.Unlock(player);
			// Loaded before the rows are built, so the star icons match the current player and
			// world.
			LoadFavourites();
			Source = source;
			if (InventoryGui.instance) InventoryGui.instance.Hide();
			Minimap.instance.SetMapMode(Minimap.MapMode.Large);
			// Regardless of the server catalogue, mode can still be disabled in this world.
			// Preserve whatever mode the game selected rather than pretending the atlas can override it.
			if (Minimap.instance.m_mode != Minimap.MapMode.Large) { Plugin.Notice("Maps are disabled in this world."); return; }
			// The panel is created lazily on first open and kept hidden between opens.
			if (!panel) CreatePanel();
			// Setting rebuild makes the next Tick rebuild the rows. This call asks for the list
			// with true, while Tick's per-frame requests pass false.
			panel.SetActive(true); active = true; rebuild = true;
			Plugin.Network.RequestList(true);
		}
		internal void Close()
		{
			// Clearing Source stops Tick and RenderAboveMap from treating the player as near a
			// portal.
			active = false; hovered = ""; Source = ZDOID.None;
			// Native pins hidden while the markers were shown are re-enabled before the marker
			// layer disappears.
			RestoreNativeGraphics();
			if (markerLayer) markerLayer.SetActive(false);
			if (panel) panel.SetActive(false);
			// Return from portal mode to the normal minimap; do not enable it if absent.
			if (Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large)
				Minimap.instance.SetMapMode(Minimap.MapMode.Small);
		}

		internal void Tick()
		{
			// Runs every frame, whether or not the atlas is open.
			var map = Minimap.instance; var player = Player.m_localPlayer;
			// Losing the map or the player tears down all UI and state, so the next Open starts
			// fresh.
			if (!map || !player) { Dispose(); return; }
			// Nearness to the source portal counts only while the atlas is open; when closed, only
			// a carried atlas counts.
			bool carried = Plugin.HasAtlas(player) || (active && AtlasNetwork.IsNearPortal(Source, player.transform.position));
			if (active)
			{
				// Closes itself when the atlas is no longer carried, the map leaves Large mode, or
				// the player dies or teleports. Unlike Close, it leaves the map mode as it is.
				if (!carried || map.m_mode != Minimap.MapMode.Large || player.IsDead() || player.IsTeleporting())
				{ active = false; hovered = ""; Source = ZDOID.None; if (panel) panel.SetActive(false); }
			}
			if (active && map.m_mode == Minimap.MapMode.Large && carried) Plugin.Network.RequestList(false);
			// A changed catalogue revision resyncs markers and marks the rows for rebuilding.
			if (revision != Plugin.Network.Revision) { revision = Plugin.Network.Revision; rebuild = true; SyncMarkers(); }
			// While the atlas is closed the rebuild stays pending; Open sets the flag again
			// anyway.
			if (active && rebuild) { rebuild = false; BuildRows(); }
		}
		void LoadFavourites()
		{
			// Needs ZNet and the local player to exist; Open is the only shown caller and runs it
			// after its player checks.
			long worldId = ZNet.instance.GetWorldUID(), playerId = Player.m_localPlayer.GetPlayerID();
			string identity = playerId + "-" + worldId;
			// Reopening in the same world as the same player keeps the in-memory set and the
			// current selection.
			if (identity == favouritesIdentity) return;
			favouritesIdentity = identity;
			favouritesKey = "OCT_Atlas_Favourites_v2_" + worldId;
			favourites.Clear(); selected = "";
			// Backup path is
			// ConfigPath/SolreTec.PortalAtlas/client-favourites/<playerId>-<worldId>.v2.txt.
			favouritesPath = Path.Combine(Paths.ConfigPath, "SolreTec.PortalAtlas", "client-favourites", identity + ".v2.txt");
			HashSet<string> stored = null;
			// A read exception is logged and leaves stored null, which falls back to the
			// custom-data copy.
			try { stored = FavouriteStore.Read(favouritesPath); }
			catch (Exception ex) { Plugin.Warn("Could not read favourite backup: " + ex.Message); }
			// The backup file, when readable, wins over the custom-data value.
			if (stored != null) { favourites.UnionWith(stored); return; }
			if (Player.m_localPlayer.m_customData.TryGetValue(favouritesKey, out string v))
				foreach (var id in v.Split(',')) if (id.Length > 0) favourites.Add(id);
			// Writes the recovered set back to both custom data and the backup file, so the next
			// load finds the file.
			SaveFavourites();
			// Shows a notice when nothing was recovered but a file with the same identity and no
			// .v2 suffix exists; that file is left untouched.
			if (favourites.Count == 0 && File.Exists(Path.Combine(Paths.ConfigPath, "SolreTec.PortalAtlas", "client-favourites", identity + ".txt")))
				Plugin.Notice("Favourite storage fixed for world reloads. Please star your destinations again; the previous list is preserved.");
		}
		/// <summary>
		/// Favourites are keyed by the pillar flag and position rather than by entry.id, so a star
		/// stays with a destination at the same place.
		/// </summary>
		static string FavouriteKey(Destination entry) => FavouriteStore.Key(entry.pillar, entry.position.x, entry.position.y, entry.position.z);
		void ToggleFavourite(string id)
		{ if (!favourites.Remove(id)) favourites.Add(id); SaveFavourites(); rebuild = true; }
		void SaveFavourites()
		{
			// Sorted so the stored string does not depend on set order; custom data is updated
			// even if the file save below fails.
			Player.m_localPlayer.m_customData[favouritesKey] = string.Join(",", favourites.OrderBy(x => x));
			try { FavouriteStore.Save(favouritesPath, favourites); }
			catch (Exception ex) { Plugin.Warn("Could not save favourite backup: " + ex.Message); Plugin.Notice("Favourite changed, but its immediate backup could not be saved."); }
		}

		// ---------------------------------------------------------------- UI creation
		static RectTransform Rect(GameObject go, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
		{
			// With anchorMin equal to anchorMax, sizeDelta is the absolute size and
			// anchoredPosition is the offset from that single anchor point.
			var r = (RectTransform)go.transform;
			r.anchorMin = r.anchorMax = anchor; r.pivot = pivot; r.anchoredPosition = position; r.sizeDelta = size;
			return r;
		}
		static GameObject Child(string name, Transform parent)
		{ var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false); return go; }
		static Text Label(string text, Transform parent, int size, TextAnchor alignment)
		{
			var t = Child("Label", parent).AddComponent<Text>();
			t.font = GUIManager.Instance.AveriaSerifBold; t.fontSize = size; t.color = Gold;
			// raycastTarget is off so labels never take clicks from the buttons beneath them.
			t.text = text; t.alignment = alignment; t.supportRichText = false; t.raycastTarget = false;
			return t;
		}
		static Button Button(string text, Transform parent, Action action)
		{
			var go = GUIManager.Instance.CreateButton(text, parent, Vector2.zero, Vector2.zero, Vector2.zero, 10f, 10f);
			var b = go.GetComponent<Button>();
			// Wrapped in a lambda so any Action, including method groups such as Close, can be
			// used as a listener.
			b.onClick.AddListener(() => action());
			var t = go.GetComponentInChildren<Text>();
			// The button text is forced to 17 pt with rich text off, so destination names show
			// literally.
			if (t) { t.fontSize = 17; t.supportRichText = false; }
			return b;
		}
		static Image Icon(string name, Transform parent, float size)
		{
			var go = Child(name, parent); var img = go.AddComponent<Image>();
			// Icons are centred squares that ignore raycasts, so clicks pass to the enclosing
			// button.
			img.sprite = Icons.Get(name); img.preserveAspect = true; img.raycastTarget = false;
			Rect(go, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size));
			return img;
		}

		void CreatePanel()
		{
			var gui = GUIManager.Instance;
			// Parent to the native map, so its pins, fog and player marker continue to work.
			panel = gui.CreateWoodpanel(mapParent(), Vector2.zero, Vector2.zero, Vector2.zero, 0f, 0f, false);
			panel.name = "OCT_PortalAtlas_Panel";
			// A 440 by 620 panel anchored to the middle of the map's left edge, inset 28 units.
			Rect(panel, new Vector2(0f, .5f), new Vector2(0f, .5f), new Vector2(28f, 0f), new Vector2(440f, 620f));
			var title = Label("PORTAL ATLAS", panel.transform, 32, TextAnchor.MiddleCenter); title.font = gui.NorseBold;
			Rect(title.gameObject, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(-10f, -16f), new Vector2(325f, 44f));
			var close = Button("", panel.transform, Close); Rect(close.gameObject, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-15f, -18f), new Vector2(32f, 32f));
			Icon("close", close.transform, 18f);

			var go = gui.CreateInputField(panel.transform, Vector2.zero, Vector2.zero, Vector2.zero, InputField.ContentType.Standard, "Search by name or biome", 18, 400f, 38f);
			go.name = "AtlasSearch"; Rect(go, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -72), new Vector2(400f, 38f));
			search = go.GetComponent<InputField>();
			// A single line of at most 48 characters.
			search.characterLimit = 48; search.lineType = InputField.LineType.SingleLine;
			search.customCaretColor = true; search.caretColor = new Color(1f, 0.95f, 0.86f); search.caretWidth = 2;
			search.selectionColor = new Color(0.7f, 0.45f, 0.15f, 0.5f);
			var text = search.textComponent;
			text.font = gui.AveriaSerifBold;
			text.fontSize = 18; text.color = new Color(1f, 0.95f, 0.86f);
			text.supportRichText = false; text.alignment = TextAnchor.MiddleLeft;
			text.horizontalOverflow = HorizontalWrapMode.Overflow;
			text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = Vector2.one;
			// The text inset leaves 40 units on the right for the search icon placed 15 units from
			// that edge.
			text.rectTransform.offsetMin = new Vector2(12f, 5f); text.rectTransform.offsetMax = new Vector2(-40f, -5f);
			if (search.placeholder is Text ph && ph)
			{
				ph.font = gui.AveriaSerif; ph.fontSize = 18;
				ph.color = new Color(.8f, .77f, .7f, .8f); ph.alignment = TextAnchor.MiddleLeft;
				ph.rectTransform.anchorMin = Vector2.zero; ph.rectTransform.anchorMax = Vector2.one;
				ph.rectTransform.offsetMin = new Vector2(12f, 5f); ph.rectTransform.offsetMax = new Vector2(-40f, -5f);
			}
			// Typing only sets the flag; the filtered rows appear on the next Tick.
			search.onValueChanged.AddListener(value => rebuild = true);
			var searchIcon = Icon("search", go.transform, 18f);
			searchIcon.rectTransform.anchorMin = searchIcon.rectTransform.anchorMax = new Vector2(1f, .5f);
			searchIcon.rectTransform.anchoredPosition = new Vector2(-15f, 0f);

			var scroll = Child("AtlasScroll", panel.transform);
			// A scroll area 400 wide and 432 tall sits below the search field.
			Rect(scroll, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -124), new Vector2(400f, 432f));
			var scrollRect = scroll.AddComponent<ScrollRect>();
			scrollRect.horizontal = false; scrollRect.vertical = true; scrollRect.movementType = ScrollRect.MovementType.Clamped;
			scrollRect.scrollSensitivity = 480f;

			var viewport = Child("AtlasDestinations", scroll.transform);
			// The viewport is 372 wide, leaving room on the right for the 18-wide scrollbar inside
			// the 400-wide scroll area.
			var mask = Rect(viewport, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(372f, 432f));
			var viewportImage = viewport.AddComponent<Image>(); viewportImage.color = new Color(0, 0, 0, .18f);
			// RectMask2D clips rows to the viewport without needing a stencil mask.
			viewport.AddComponent<RectMask2D>();

			content = (RectTransform)Child("Content", viewport.transform).transform;
			content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(.5f, 1);
			content.sizeDelta = Vector2.zero;
			var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
			layout.spacing = 5; layout.padding = new RectOffset(0, 0, 2, 2);
			layout.childControlWidth = true; layout.childControlHeight = true;
			layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
			// The layout and size fitter grow content to the rows' total height, which is what
			// gives the scroll rect its range.
			content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			scrollRect.content = content; scrollRect.viewport = mask;

			// -------- sidebar slider (vertical scrollbar), restyled to the golden atlas
			var track = Child("VerticalScrollbar", scroll.transform);
			Rect(track, new Vector2(1f, .5f), new Vector2(1f, .5f), Vector2.zero, new Vector2(18f, 432f));
			var trackImage = track.AddComponent<Image>();
			trackImage.color = new Color(0.10f, 0.085f, 0.06f, 0.95f);
			var scrollbar = track.AddComponent<Scrollbar>();
			scrollbar.direction = Scrollbar.Direction.BottomToTop;

			var slidingArea = (RectTransform)Child("SlidingArea", track.transform).transform;
			slidingArea.anchorMin = Vector2.zero; slidingArea.anchorMax = Vector2.one;
			// Insets the handle 2 units from every edge of the track.
			slidingArea.offsetMin = new Vector2(2f, 2f); slidingArea.offsetMax = new Vector2(-2f, -2f);

			var handle = (RectTransform)Child("Handle", slidingArea).transform;
			handle.anchorMin = Vector2.zero; handle.anchorMax = Vector2.one;
			handle.offsetMax = handle.offsetMin = Vector2.zero;
			var handleImage = handle.gameObject.AddComponent<Image>(); handleImage.color = Gold;
			scrollbar.handleRect = handle; scrollbar.targetGraphic = handleImage;
			scrollRect.verticalScrollbar = scrollbar;
			// Permanent visibility keeps the gold bar even when all rows fit.
			scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

			// Shows loading text until the first BuildRows replaces it with counts.
			count = Label("Loading destinations...", panel.transform, 15, TextAnchor.MiddleLeft);
			Rect(count.gameObject, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 24), new Vector2(400f, 24f));
		}
		// The whole atlas is a child of the native map, while native fog/pins continue to receive their normal updates.
		static Transform mapParent() => Minimap.instance.m_largeRoot.transform;

		// ----------------------------------------------------------------- rows
		void BuildRows()
		{
			// Does nothing until CreatePanel has run.
			if (!content) return;
			// Children are deactivated first because Destroy takes effect only at the end of the
			// frame; inactive children drop out of the layout at once.
			foreach (Transform child in content) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
			string query = search ? search.text : "";
			var entries = Plugin.Network.Destinations.Where(d => AtlasWorldData.Search(d.name, d.biome, query))
				.OrderByDescending(d => favourites.Contains(FavouriteKey(d))).ThenBy(d => d.name, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.id).ToList();
			// Shows matches over the total, for example "3 / 12 destinations".
			count.text = entries.Count + " / " + Plugin.Network.Destinations.Count + " destinations  •  click to travel";
			foreach (var entry in entries)
			{
				var row = Child("Destination_" + entry.id, content);
				row.AddComponent<LayoutElement>().preferredHeight = 36f;
				var layout = row.AddComponent<HorizontalLayoutGroup>();
				layout.spacing = 5; layout.childControlWidth = true; layout.childControlHeight = true;
				layout.childForceExpandWidth = false; layout.childForceExpandHeight = true;

				// Each lambda captures its own entry, so every button acts on its own row.
				var star = Button("", row.transform, () => ToggleFavourite(FavouriteKey(entry)));
				star.gameObject.AddComponent<LayoutElement>().preferredWidth = 34f;
				Icon(favourites.Contains(FavouriteKey(entry)) ? "star-on" : "star-off", star.transform, 26f);

				var main = Button(AtlasWorldData.WithBiome(entry.name, entry.biome), row.transform, () => TravelTo(entry.id));
				main.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
				var txt = main.GetComponentInChildren<Text>();
				// Best fit shrinks long names from 17 down to 10 pt inside the margins.
				if (txt) { txt.fontSize = 17; txt.alignment = TextAnchor.MiddleLeft; txt.rectTransform.offsetMin = new Vector2(12, txt.rectTransform.offsetMin.y); txt.rectTransform.offsetMax = new Vector2(-10, txt.rectTransform.offsetMax.y); txt.horizontalOverflow = HorizontalWrapMode.Overflow; txt.verticalOverflow = VerticalWrapMode.Truncate; txt.resizeTextForBestFit = true; txt.resizeTextMinSize = 10; txt.resizeTextMaxSize = 17; }
				main.gameObject.AddComponent<RectMask2D>();   // keep long names on their own row
				// The destination last chosen for travel gets a lighter gold normal colour.
				if (entry.id == selected) { var c = main.colors; c.normalColor = new Color(1f, .8f, .44f); main.colors = c; }

				var rename = Button("", row.transform, () => Rename(entry));
				rename.gameObject.AddComponent<LayoutElement>().preferredWidth = 30f;
				Icon("rename", rename.transform, 22f);

				var hover = row.AddComponent<AtlasHover>();
				// exit clears hovered only if it still names this row, so entering another row
				// first is not undone.
				hover.enter = () => hovered = entry.id; hover.exit = () => { if (hovered == entry.id) hovered = ""; };
			}
			// The placeholder label takes the place of rows; its text depends on whether the
			// catalogue is empty or merely filtered.
			if (entries.Count == 0)
				Label(Plugin.Network.Destinations.Count == 0
					? "No destinations yet. Build a pillar or a portal.\nThe world catalogue may take a moment to load."
					: "No matching destinations.", content, 18, TextAnchor.MiddleCenter)
					.gameObject.AddComponent<LayoutElement>().preferredHeight = 100f;
			// Clears the selection once its destination is gone from the whole catalogue, not just
			// from the filtered rows.
			if (!Plugin.Network.Destinations.Any(d => d.id == selected)) selected = "";
		}
		void TravelTo(string id)
		{
			// Marker and row clicks are ignored while the atlas is closed.
			if (!active) return;
			selected = id;
			// Looks the id up in the current catalogue, so travel uses the latest entry data; an
			// id that is no longer there does nothing.
			var entry = Plugin.Network.Destinations.FirstOrDefault(d => d.id == id);
			if (entry != null) Plugin.Network.Travel(entry);
		}
		void Rename(Destination entry)
		{
			// The dialog title differs for pillars and for portal labels.
			AtlasRenameDialog.Open(new AtlasRename(entry), entry.pillar ? "Name Atlas pillar" : "Atlas label (portal link stays unchanged)");
		}
		sealed class AtlasRename : TextReceiver
		{
			/// <summary>
			/// Keeps the Destination as it was when Rename was clicked, so the dialog shows that
			/// name.
			/// </summary>
			readonly Destination entry;
			internal AtlasRename(Destination entry) { this.entry = entry; }
			public string GetText() => entry.name;
			/// <summary>
			/// The new name is sent over the network by Uid; the list changes when the catalogue
			/// revision does.
			/// </summary>
			public void SetText(string text) => Plugin.Network.Rename(entry.Uid, text);
		}

		// ---------------------------------------------------- marker layer + bindings
		sealed class MapMarker
		{
			/// <summary>
			/// The icon GameObject; its button travels to the destination and its hover handler
			/// sets hovered.
			/// </summary>
			public GameObject root;        // the clickable icon
			public RectTransform rect;
			public Image image;
			public Destination entry;
			/// <summary>
			/// Instantiated from the native pin name prefab, so it uses the map's own text style.
			/// </summary>
			public TMPro.TMP_Text caption;          // full location name
			/// <summary>
			/// Native pins matched to this destination by BindNativePins; cleared and refilled on
			/// every binding pass.
			/// </summary>
			public readonly List<Minimap.PinData> pins = new List<Minimap.PinData>();
		}

		// Reconcile marker objects with the server catalogue.
		void SyncMarkers()
		{
			// Also creates the marker layer on first use, so markers always have a parent.
			var map = Minimap.instance; if (!map) return;
			EnsureMarkerLayer(map);
			var current = new HashSet<string>(Plugin.Network.Destinations.Select(d => d.id));
			// ToArray takes a snapshot, so entries can be removed from the dictionary while
			// iterating.
			foreach (var stale in markers.Keys.Where(id => !current.Contains(id)).ToArray())
			{ if (markers[stale].root) UnityEngine.Object.Destroy(markers[stale].root); markers.Remove(stale); }
			foreach (var entry in Plugin.Network.Destinations)
			{
				// A marker is rebuilt when it is missing or its GameObject has been destroyed.
				if (!markers.TryGetValue(entry.id, out var marker) || !marker.root)
				{
					var root = Child("OCT_AtlasMarker_" + entry.id, markerLayer.transform);
					// The anchor is the layer's lower-left corner; UpdateMarkers sets the world
					// position every frame anyway.
					var rect = Rect(root, Vector2.zero, new Vector2(.5f, .5f), Vector2.zero, new Vector2(28f, 28f));
					var icon = root.AddComponent<Image>(); icon.preserveAspect = true;
					var button = root.AddComponent<Button>(); button.targetGraphic = icon;
					// A local copy of the id is captured, so each button targets its own
					// destination.
					string id = entry.id; button.onClick.AddListener(() => TravelTo(id));
					// Native Pin_name prefab + native text component: identical font/material to the map.
					var namePrefab = (GameObject)NativeNamePrefab.GetValue(map);
					var nameObject = UnityEngine.Object.Instantiate(namePrefab, root.transform, false); nameObject.name = "AtlasNativePinName"; nameObject.SetActive(true);
					var caption = nameObject.GetComponentInChildren<TMPro.TMP_Text>(true);
					// The caption takes raycasts so that hovering it counts in PointerOverAtlas.
					caption.richText = false; caption.raycastTarget = true;
					caption.textWrappingMode = TMPro.TextWrappingModes.NoWrap; caption.color = Color.white;
					var textRect = (RectTransform)nameObject.transform; textRect.anchorMin = textRect.anchorMax = new Vector2(.5f,.5f);
					textRect.anchoredPosition = Vector2.zero;
					var hover = root.AddComponent<AtlasHover>();
					hover.enter = () => hovered = id; hover.exit = () => { if (hovered == id) hovered = ""; };
					marker = new MapMarker { root = root, rect = rect, image = icon, caption = caption };
					markers[entry.id] = marker;
				}
				// Entry and caption are refreshed for every destination on each sync, so renames
				// appear on existing markers.
				marker.entry = entry; marker.caption.text = AtlasWorldData.WithBiome(entry.name, entry.biome);
			}
			// Forces the next UpdateMarkers to bind native pins at once, including pins for newly
			// created markers.
			nextPinBinding = 0f;
		}
		void EnsureMarkerLayer(Minimap map)
		{
			// Created once under the large-map root and left inactive until RenderAboveMap shows
			// it.
			if (markerLayer) return;
			markerLayer = Child("OCT_AtlasInteractivePins", map.m_largeRoot.transform);
			var rect = (RectTransform)markerLayer.transform; rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
			markerLayer.AddComponent<RectMask2D>();   // keep pins attached to the map
			markerLayer.SetActive(false);
		}
		// Bind the native pins that belong to our discovered locations; the atlas button is a second interactive pin.
		float nextPinBinding;
		void BindNativePins(Minimap map)
		{
			foreach (var marker in markers.Values) marker.pins.Clear();

			// A missing or unreadable pin list leaves every marker unbound.
			var all = NativePins.GetValue(map) as List<Minimap.PinData>;
			if (all == null) return;
			foreach (var pin in all)
			{
				// Only Icon4 pins are considered for binding.
				if (pin.m_type != Minimap.PinType.Icon4) continue;

				MapMarker best = null;
				// bestScore is a squared distance, so 4 allows two metres: a pin 1.5 m away (2.25)
				// binds and one 2.5 m away (6.25) does not. Because the threshold shrinks, the
				// nearest marker wins.
				float bestScore = 4f;    // native position tolerance: snap two metres
				foreach (var marker in markers.Values)
				{
					// Pillar markers bind only pins owned by the pillar pin handler, and portal
					// markers only pins it does not own.
					if (marker.entry.pillar != Plugin.PillarPins.Owns(pin)) continue;
					float d = (marker.entry.position - pin.m_pos).sqrMagnitude;
					if (d < bestScore) { bestScore = d; best = marker; }
				}
				if (best != null) best.pins.Add(pin);
			}
		}
		/// <summary>
		/// Only the first Mute of a graphic records its state, so a graphic muted twice in one pass
		/// still restores to its real setting.
		/// </summary>
		void Mute(Graphic graphic) { if (!graphic) return; if (!mutedGraphics.ContainsKey(graphic)) mutedGraphics[graphic] = graphic.enabled; graphic.enabled = false; }
		void RestoreNativeGraphics() { foreach (var pair in mutedGraphics) if (pair.Key) pair.Key.enabled = pair.Value; mutedGraphics.Clear(); }
		internal void RenderAboveMap()
		{
			// Every call starts by re-enabling all muted graphics; pins stay hidden only if this
			// frame mutes them again below.
			RestoreNativeGraphics(); var map = Minimap.instance; var player = Player.m_localPlayer; if (!map || !player) return;
			// Shows markers only while open, in Large mode, and with an atlas carried or the
			// player near the source portal.
			bool show = active && map.m_mode == Minimap.MapMode.Large && (Plugin.HasAtlas(player) || AtlasNetwork.IsNearPortal(Source, player.transform.position));
			if (markerLayer) markerLayer.SetActive(show);
			if (!show) return;
			// Preserve native z-order: native/fog/pins first, atlas labels/hovercards next.
			if (markerLayer) markerLayer.transform.SetAsLastSibling();
			if (panel) panel.transform.SetAsLastSibling();
			UpdateMarkers(map, show);
		}
		/// <summary>
		/// RenderAboveMap passes its show flag as carried.
		/// </summary>
		void UpdateMarkers(Minimap map, bool carried)
		{
			// A change in count triggers a resync even between revision changes.
			if (carried && map.m_mode == Minimap.MapMode.Large && markers.Count != Plugin.Network.Destinations.Count) SyncMarkers();
			if (carried && map.m_mode == Minimap.MapMode.Large && Time.unscaledTime >= nextPinBinding) { BindNativePins(map); nextPinBinding = Time.unscaledTime + .5f; }
			// RawImage UVs are the zoom/scroll. The UV rectangle maps directly
			// onto the image rectangle. Marker is a sibling, so native state is not nested in it.
			var raw = map.m_mapImageLarge; var uv = raw.uvRect; var image = raw.rectTransform.rect;
			if (markerLayer)
			{
				var layerRect = (RectTransform)markerLayer.transform;
				// Render above every native map/fog/pin RawImage, while using the source map's target rectangle.
				layerRect.pivot = raw.rectTransform.pivot;
				layerRect.sizeDelta = image.size;
				layerRect.position = raw.rectTransform.position;
				layerRect.rotation = raw.rectTransform.rotation;
				var s = raw.rectTransform.lossyScale; var ps = layerRect.parent.lossyScale;
				// Divides the map's world scale by the parent's, so the layer's world scale
				// matches; for example 2 over 0.5 gives a local scale of 4.
				layerRect.localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
				markerLayer.SetActive(true);
			}
			foreach (var marker in markers.Values)
			{
				if (!marker.root) continue;
				var world = marker.entry.position;
				// World position converted to normalised texture coordinates; with, say, pixelSize
				// 10 and textureSize 1000, x = 1000 gives (100 + 500) / 1000 = 0.6, and x = 0
				// gives the centre, 0.5.
				float nx = (world.x / map.m_pixelSize + map.m_textureSize / 2) / map.m_textureSize;
				float ny = (world.z / map.m_pixelSize + map.m_textureSize / 2) / map.m_textureSize;
				// Markers outside the current zoom and pan window, compared strictly, are hidden.
				bool visible = carried && map.m_mode == Minimap.MapMode.Large && nx > uv.xMin && nx < uv.xMax && ny > uv.yMin && ny < uv.yMax;
				marker.root.SetActive(visible);
				if (!visible) continue;
				// Use the physical rendered map transform. We keep a sibling marker layer so this
				// can remain the same target rectangle, while the native pin/fog layers are never parented.
				var projected = MapProjection.ToLocal(world.x, world.z, map.m_pixelSize, map.m_textureSize, uv, image);
				// Turns the projected local point on the map image into a world position for the
				// marker.
				marker.rect.position = raw.rectTransform.TransformPoint(new Vector3(projected.x, projected.y, 0f));
				// Hovered or selected markers pulse between 0.9 and 1.3 times their size, with a
				// period of about 1.05 seconds.
				float scale = active && (hovered == marker.entry.id || selected == marker.entry.id) ? 1.10f + .20f*Mathf.Sin(Time.unscaledTime*6f) : 1f;
				marker.rect.localScale = Vector3.one*scale;

				// Portal markers borrow the map's Icon4 sprite; pillar markers use their own icon.
				var pillar = map.m_icons.FirstOrDefault(icon => icon.m_name == Minimap.PinType.Icon4).m_icon;
				// A portal marker is hidden when the map has no Icon4 sprite.
				if (!marker.entry.pillar && !pillar) { marker.root.SetActive(false); continue; }
				marker.image.sprite = marker.entry.pillar ? Icons.Get("pillar-pin") : pillar;
				marker.image.color = new Color(.92f, .32f, .30f, .94f);
				foreach (var pin in marker.pins)
				{
					// Hides the bound native pin's icon, name and checked graphics, so only the
					// atlas marker shows at that spot.
					Mute(pin.m_iconElement);
					if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject)
						foreach (var graphic in pin.m_NamePinData.PinNameGameObject.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) Mute(graphic);
					if (pin.m_checkedElement)
						foreach (var graphic in pin.m_checkedElement.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) Mute(graphic);
				}
			}
		}
		internal void Dispose()
		{
			// Restores native pins first, so nothing stays hidden after teardown.
			RestoreNativeGraphics();
			if (panel) UnityEngine.Object.Destroy(panel); panel = null; content = null; search = null;
			// Resetting revision and the favourites identity makes the next Tick and Open resync
			// markers and reload favourites.
			active = false; Source = ZDOID.None; selected = hovered = favouritesKey = ""; revision = -1; favouritesIdentity = ""; favouritesPath = null;
			foreach (var marker in markers.Values) if (marker.root) UnityEngine.Object.Destroy(marker.root);
			markers.Clear(); favourites.Clear();
			if (markerLayer) UnityEngine.Object.Destroy(markerLayer); markerLayer = null;
		}
	}
}
