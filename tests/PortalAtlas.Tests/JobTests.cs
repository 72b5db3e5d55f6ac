// One test a job, through the plugin as BepInEx and the game run it, then the branches the jobs
// rest on.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PortalAtlas;
using TMPro;
using UnityEngine;
using Xunit;

namespace PortalAtlas.Tests;

/// <summary>
/// The tests use the portals home, harbour, mountain and unnamed, the local player and World's
/// helpers; the player starts at (0, 30, 2), which later asserts use to show that no travel
/// happened.
/// </summary>
public class JobTests : World
{
    /// <summary>
    /// A second portal named Home placed here gives the game's own teleport a partner; the game
    /// lands a player at (1000, 1, 1001), one unit above the twin and one unit along z.
    /// </summary>
    private static readonly Vector3 Twin = new Vector3(1000f, 0f, 1000f);

    [Fact]
    public void StartBindsPatchesRegistersAndAsksAndDestroyUndoesIt()
    {
        // These are the defaults: the mod is on and the map is the picker.
        Assert.True(Enabled.Value);
        Assert.Equal(PickerStyle.Map, Picker.Value);
        Send(1, home);
        UnityEngine.Object.Destroy(manager);

        // Adding Plugin to an object with BepInEx's manager name starts it the way the loader
        // does.
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();
        // Asked at once: the world has three named portals.
        Assert.True(home.HaveTarget());
        // The map opening on a step-in shows that the patches are in place.
        home.Teleport(player);
        Assert.True(MapPicker.IsOpen);

        // Destroying that object must undo all of it: the picker closes, the link state is cleared
        // and the request handler is gone, so the request below gets no list back.
        UnityEngine.Object.Destroy(loader);
        Assert.False(MapPicker.IsOpen);
        Assert.False(home.HaveTarget());
        ZPackage answer = null;
        ZRoutedRpc.instance.Register<ZPackage>("PortalAtlas_List", (sender, package) => answer = package);
        ZRoutedRpc.instance.InvokeRoutedRPC("PortalAtlas_Request");
        Assert.Null(answer);
    }

    [Fact]
    public void NewSessionForgetsTheOldAndSpawnAsksUntilAnswered()
    {
        // It starts true so that the assert proves the callback really read false.
        bool before = true;
        int asks = 0;
        Load(() =>
        {
            // This is read while the new session loads, when the last session's portals must no
            // longer count as targets.
            before = home.HaveTarget();
            ZRoutedRpc.instance.Register("PortalAtlas_Request", sender => asks++);
        });
        StandInGame.Spawn(new Vector3(0f, 30f, 2f));
        Assert.False(before);
        // Two requests have gone out by the first spawn, and none has been answered.
        Assert.Equal(2, asks);

        Send(3, home, harbour, mountain);
        // Once a list has come in, a further spawn sends no more requests.
        StandInGame.Spawn(new Vector3(0f, 30f, 2f));
        Assert.Equal(2, asks);
        Assert.True(home.HaveTarget());
    }

    [Fact]
    public void ServerListsNamedPortalsToTheAskerAndClientsDoNot()
    {
        ZPackage answer = null;
        ZRoutedRpc.instance.Register<ZPackage>("PortalAtlas_List", (sender, package) => answer = package);
        ZRoutedRpc.instance.InvokeRoutedRPC("PortalAtlas_Request");
        // The list is a count, then each portal's ZDO id, position, rotation and name; the count
        // is three because unnamed is not listed.
        Assert.Equal(3, answer.ReadInt());
        var entries = Enumerable.Range(0, 3)
            .Select(i => (answer.ReadZDOID(), answer.ReadVector3(), answer.ReadQuaternion(), answer.ReadString())).ToList();
        ZDO zdo = Zdo(harbour);
        Assert.Contains((zdo.m_uid, zdo.GetPosition(), zdo.GetRotation(), "Harbour"), entries);

        answer = null;
        // As a client, the same request gets no answer.
        ZNet.instance.m_isServer = false;
        ZRoutedRpc.instance.InvokeRoutedRPC("PortalAtlas_Request");
        Assert.Null(answer);
    }

    [Fact]
    public void ListIsTakenOnlyFromTheServerAndBadCountsAreRefused()
    {
        // The server peer's uid is not the local one, so lists sent from here do not come from it.
        ZNetPeer server = new ZNetPeer { m_uid = 5L, m_server = true };
        Load(() =>
        {
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_peers.Add(server);
        });
        // This list is not the server's, so it is ignored and the step-in takes no input.
        Send(3, home, harbour, mountain);
        home.Teleport(player);
        Assert.True(PlayerController.TakeInput());

        // Now the server's uid is the local one, so the lists below are taken.
        server.m_uid = ZNet.GetUID();
        Send(-1);
        home.Teleport(player);
        Assert.False(PlayerController.TakeInput());
        Send(1, home);
        // A count far beyond any real list is refused too, and home is still left with no target.
        Send(200000);
        Assert.False(home.HaveTarget());
        // A good list restores the target without opening a picker by itself.
        Send(3, home, harbour, mountain);
        Assert.True(home.HaveTarget());
        Assert.False(MapPicker.IsOpen);
    }

    [Fact]
    public void LateOrDistantAnswersAreDropped()
    {
        // Answers are held back, so each case sends the list itself at the moment it chooses.
        Silence();
        home.Teleport(player);
        // An answer 5.1 seconds after the step-in no longer opens the picker.
        StandInGame.Frame(5.1f);
        Send(3, home, harbour, mountain);
        Assert.False(MapPicker.IsOpen);

        home.Teleport(player);
        // At (9, 30, 0) the player is about 9.2 m from where they stepped in, so the answer is
        // dropped.
        player.transform.position = new Vector3(9f, 30f, 0f);
        Send(3, home, harbour, mountain);
        Assert.False(MapPicker.IsOpen);

        player.transform.position = new Vector3(0f, 30f, 2f);
        home.Teleport(player);
        Send(3, home, harbour, mountain);
        Assert.True(MapPicker.IsOpen);
    }

    [Fact]
    public void ListLeavesOutTheOwnPortalAndChecksRefusalsAgain()
    {
        Silence();
        home.Teleport(player);
        // The only listed portal is the one stepped into, so there is nowhere to go.
        Send(1, home);
        Assert.Equal("There are no other portals", player.m_lastMessage);

        home.Teleport(player);
        // NoPortals is set while the answer is awaited, and the refusals are checked again when it
        // arrives.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
        Send(3, home, harbour, mountain);
        Assert.Equal("$msg_blocked", player.m_lastMessage);
        Assert.False(MapPicker.IsOpen);
    }

    [Fact]
    public void ChartIsUsedWhenChosenOrWhenTheMapCannotOpen()
    {
        home.Teleport(player);
        Assert.True(MapPicker.IsOpen);
        MapPicker.Close();

        Picker.Value = PickerStyle.Chart;
        home.Teleport(player);
        Assert.True(ChartPicker.IsOpen);
        ChartPicker.Close();

        Picker.Value = PickerStyle.Map;
        // With the map off for the world, the map choice falls back to the chart.
        Game.m_noMap = true;
        home.Teleport(player);
        Assert.True(ChartPicker.IsOpen);
        ChartPicker.Close();

        Game.m_noMap = false;
        // The chart is used as well when the large map has no root to show.
        Minimap.instance.m_largeRoot = null;
        home.Teleport(player);
        Assert.True(ChartPicker.IsOpen);
        Assert.False(MapPicker.IsOpen);
    }

    [Fact]
    public void OthersAndTheModOffAndSilentServersKeepTheGameTeleport()
    {
        StandInGame.Portal("Home", Twin);
        // This is a second player, not the local one, and the game's teleport moves it.
        Player other = new GameObject("Player", typeof(Rigidbody)).AddComponent<Player>();
        home.Teleport(other);
        Assert.Equal(new Vector3(1000f, 1f, 1001f), other.transform.position);

        Enabled.Value = false;
        home.Teleport(player);
        Assert.Equal(new Vector3(1000f, 1f, 1001f), player.transform.position);

        Enabled.Value = true;
        // After a new session with a silent server there is no list, so the game's teleport runs.
        Load(Silence);
        StandInGame.Portal("Home", Twin);
        home.Teleport(player);
        Assert.Equal(new Vector3(1000f, 1f, 1001f), player.transform.position);
    }

    [Fact]
    public void StepInStopsWhilePickingOrJumpingAndAtUnnamedPortals()
    {
        StandInGame.Portal("Home", Twin);
        // The second step-in, while the picker is open, does nothing, so the player stays put
        // although the twin would let the game move them.
        home.Teleport(player);
        home.Teleport(player);
        Assert.Equal(new Vector3(0f, 30f, 2f), player.transform.position);
        MapPicker.Close();

        // A step-in made while already teleporting opens nothing.
        player.m_teleporting = true;
        home.Teleport(player);
        Assert.False(MapPicker.IsOpen);
        player.m_teleporting = false;
        // An unnamed portal gets no picker and takes no input.
        unnamed.Teleport(player);
        Assert.False(MapPicker.IsOpen);
        Assert.True(PlayerController.TakeInput());
    }

    [Fact]
    public void RefusedPortalsShowTheGameMessage()
    {
        // An item that cannot be teleported blocks a portal that does not allow all items.
        player.m_inventory.m_inventory.Add(new ItemDrop.ItemData { m_teleportable = false });
        home.Teleport(player);
        Assert.Equal("$msg_noteleport", player.m_lastMessage);

        // NoBossPortals alone does not block while no boss is active.
        home.m_allowAllItems = true;
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBossPortals);
        home.Teleport(player);
        Assert.True(MapPicker.IsOpen);
        MapPicker.Close();

        // With NoBossPortals set, an active boss count blocks, and so does a boss event with the
        // count back at 0.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, 1f);
        home.Teleport(player);
        Assert.Equal("$msg_blockedbyboss", player.m_lastMessage);
        Assert.False(MapPicker.IsOpen);

        // The message is cleared so that the next assert sees one given anew.
        player.m_lastMessage = null;
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, 0f);
        RandEventSystem.instance.m_bossEvent = new RandomEvent();
        home.Teleport(player);
        Assert.Equal("$msg_blockedbyboss", player.m_lastMessage);

        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
        home.Teleport(player);
        Assert.Equal("$msg_blocked", player.m_lastMessage);
    }

    [Fact]
    public void HoldStopsInputAndMotionButKeepsAFall()
    {
        Silence();
        Rigidbody body = player.GetComponent<Rigidbody>();
        body.linearVelocity = new Vector3(3f, 2f, -1f);
        home.Teleport(player);
        // Stepping in stops the body dead and takes input away while the answer is awaited.
        Assert.Equal(Vector3.zero, body.linearVelocity);
        Assert.False(PlayerController.TakeInput());

        // During the hold each frame clears horizontal speed but keeps the fall, so (3, -4, 1)
        // becomes (0, -4, 0).
        body.linearVelocity = new Vector3(3f, -4f, 1f);
        StandInGame.Frame();
        Assert.Equal(new Vector3(0f, -4f, 0f), body.linearVelocity);

        // After 5 s the hold has ended: speed is left alone and input returns.
        StandInGame.Frame(5f);
        body.linearVelocity = new Vector3(3f, -4f, 1f);
        StandInGame.Frame();
        Assert.Equal(new Vector3(3f, -4f, 1f), body.linearVelocity);
        Assert.True(PlayerController.TakeInput());
    }

    [Fact]
    public void LinkStateFollowsTheCountASecondAfterARenameOrANewPortal()
    {
        Assert.True(home.HaveTarget());
        Assert.True(home.TargetFound());
        Assert.False(unnamed.HaveTarget());

        // Both other portals lose their names, leaving home with no partner.
        harbour.RPC_SetTag(ZNet.GetUID(), "");
        mountain.RPC_SetTag(ZNet.GetUID(), "");
        // Half a second later the old link state still stands; after 1.1 seconds in all it has
        // been counted again.
        StandInGame.Frame(0.5f);
        Assert.True(home.HaveTarget());
        StandInGame.Frame(0.6f);
        Assert.False(home.TargetFound());

        StandInGame.Portal("Camp", new Vector3(200f, 0f, 200f));
        StandInGame.Frame(1.1f);
        Assert.True(home.HaveTarget());
    }

    [Fact]
    public void MapPickerShowsNamedPinsAndTravelsOnAClickOnOne()
    {
        // A portal 9000 units along z forces a wide frame.
        StandInGame.Portal("Far", new Vector3(0f, 0f, 9000f));
        home.Teleport(player);
        CanvasGroup curtain = Minimap.instance.m_largeRoot.GetComponent<CanvasGroup>();
        // The map fades in, from alpha 0 to 1 within 0.3 seconds.
        Assert.Equal(0f, curtain.alpha);
        StandInGame.Frame(0.3f);
        Assert.Equal(1f, curtain.alpha);

        // Framed so wide that the map alone would show no names.
        Assert.True(Minimap.instance.LargeZoom > 0.5f);
        // Only the heading and the pins of the three other named portals show; home, the portal
        // stepped into, has no pin.
        TMP_Text[] shown = Resources.FindObjectsOfTypeAll<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).ToArray();
        Assert.Equal(new[]
        {
            "Choose a portal\n<size=55%>Click a portal to travel there. Close the map to stay.</size>",
            "Far", "Harbour", "Mountain",
        }, shown.Select(t => t.text).OrderBy(t => t));

        RectTransform Pin(string name) => (RectTransform)shown.First(t => t.text == name).transform.parent;
        // Hovering over Harbour grows its pin from 32 to 40, while Mountain's stays at 32.
        ZInput.pointerPosition = Pin("Harbour").position;
        StandInGame.Frame(0.1f);
        Assert.Equal(40f, Pin("Harbour").sizeDelta.x);
        Assert.Equal(32f, Pin("Mountain").sizeDelta.x);

        // A double click and a click away from any pin must neither close the picker nor add pins.
        int pins = Resources.FindObjectsOfTypeAll<RectTransform>().Count(r => r.name == "pin");
        Minimap.instance.OnMapDblClick();
        ZInput.pointerPosition = new Vector2(5f, 5f);
        Minimap.instance.OnMapLeftClick();
        StandInGame.Frame();
        Assert.True(MapPicker.IsOpen);
        Assert.Equal(pins, Resources.FindObjectsOfTypeAll<RectTransform>().Count(r => r.name == "pin"));

        // A click on Harbour's pin travels and returns the map to small mode.
        ZInput.pointerPosition = Pin("Harbour").position;
        Minimap.instance.OnMapLeftClick();
        Assert.Equal(new Vector3(401f, 3f, -300f), player.transform.position);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
    }

    [Fact]
    public void MapLeavingLargeModeClosesThePickerAndRestoresTheMap()
    {
        Minimap map = Minimap.instance;
        // A pin of the player's own and a pass through large mode give the map a normal state to
        // compare against.
        Minimap.PinData camp = map.AddPin(new Vector3(10f, 0f, 10f), Minimap.PinType.Icon0, "Camp", true, false, 0L);
        map.SetMapMode(Minimap.MapMode.Large);
        StandInGame.Frame();
        map.SetMapMode(Minimap.MapMode.Small);

        home.Teleport(player);
        StandInGame.Frame();
        // While the picker is open, the player's own pins and their names are hidden.
        Assert.False(camp.m_uiElement.gameObject.activeSelf);
        Assert.False(camp.m_NamePinData.PinNameText.enabled);

        // Leaving large mode closes the picker and restores zoom 0.1, the name threshold 0.5 and
        // the hidden pins.
        map.SetMapMode(Minimap.MapMode.Small);
        Assert.False(MapPicker.IsOpen);
        Assert.Equal(0.1f, map.LargeZoom);
        // m_showNamesZoom is private, so it is read by reflection.
        Assert.Equal(0.5f, typeof(Minimap).GetField("m_showNamesZoom", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map));
        Assert.True(camp.m_uiElement.gameObject.activeSelf);
        Assert.True(camp.m_NamePinData.PinNameText.enabled);
    }

    [Fact]
    public void ChartFillsTheScreenZoomsAndPansAndCloses()
    {
        Picker.Value = PickerStyle.Chart;
        home.Teleport(player);
        Repaint();
        // The first thing drawn covers the whole 1920 by 1080 screen.
        Assert.Equal(new Rect(0f, 0f, 1920f, 1080f), GUI.drawn[0].Area);
        // Each portal's distance and direction from home is drawn, in metres or kilometres.
        foreach (string text in new[] { "Harbour", "500 m SE", "Mountain", "1.5 km NW", "You are here", "Choose a portal", "N",
            "Click: travel    Scroll: zoom    Drag: look around    Esc: stay" })
        {
            Assert.Contains(GUI.drawn, d => d.Text == text);
        }

        // Fitted: Mountain's dot 216 px from the top, Harbour's 216 px from the bottom.
        Assert.Equal(230f, Label("Mountain").Area.y, 0.01f);
        // Each label sits 14 px below its dot: 216 + 14 = 230, and 1080 - 216 + 14 = 878.
        Assert.Equal(878f, Label("Harbour").Area.y, 0.01f);

        Rect harbourLabel = Label("Harbour").Area, mountainLabel = Label("Mountain").Area;
        // Scrolling up over Harbour zooms in about that point, so Harbour's label keeps its place
        // while Mountain's moves up by more than 10 px.
        StandInGame.Gui(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -1f), mousePosition = Dot("Harbour") });
        Repaint();
        Assert.Equal(harbourLabel.x, Label("Harbour").Area.x, 0.01f);
        Assert.Equal(harbourLabel.y, Label("Harbour").Area.y, 0.01f);
        Assert.True(Label("Mountain").Area.y < mountainLabel.y - 10f);

        // A drag that ends on a dot pans and does not travel.
        Vector2 from = Dot("Harbour"), to = from + new Vector2(50f, 0f);
        mountainLabel = Label("Mountain").Area;
        StandInGame.Gui(new Event { type = EventType.MouseDown, button = 0, mousePosition = from });
        StandInGame.Gui(new Event { type = EventType.MouseDrag, button = 0, mousePosition = to, delta = new Vector2(50f, 0f) });
        StandInGame.Gui(new Event { type = EventType.MouseUp, button = 0, mousePosition = to });
        Repaint();
        // The drag moves Mountain's label the full 50 px, and the player stays where they were.
        Assert.Equal(mountainLabel.x + 50f, Label("Mountain").Area.x, 0.01f);
        Assert.Equal(new Vector3(0f, 30f, 2f), player.transform.position);

        // Space is taken by the chart, and the chart stays open with the text input showing.
        Event space = new Event { type = EventType.KeyDown, keyCode = KeyCode.Space };
        StandInGame.Gui(space);
        Assert.Equal(EventType.Used, space.type);
        Assert.True(ChartPicker.IsOpen);
        Assert.True(TextInput.IsVisible());

        // A right click closes the chart and hides the text input, and Escape closes a chart
        // opened again.
        StandInGame.Gui(new Event { type = EventType.MouseDown, button = 1 });
        Assert.False(ChartPicker.IsOpen);
        Assert.False(TextInput.IsVisible());
        home.Teleport(player);
        StandInGame.Gui(new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape });
        Assert.False(ChartPicker.IsOpen);
    }

    [Fact]
    public void TravelLandsInFrontOfTheDestinationOnceAndRechecksRefusals()
    {
        Picker.Value = PickerStyle.Chart;
        home.Teleport(player);
        Repaint();
        Click(Dot("Harbour"));
        // The player lands at (401, 3, -300), facing along +x, and PortalsUsed counts one jump.
        Assert.Equal(new Vector3(401f, 3f, -300f), player.transform.position);
        Assert.Equal(Quaternion.Euler(0f, 90f, 0f), player.transform.rotation);
        Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.PortalsUsed]);

        // A second Travel right after does not move the player again.
        Plugin.Travel(new Destination { Position = mountain.transform.position, Rotation = Quaternion.identity });
        Assert.Equal(new Vector3(401f, 3f, -300f), player.transform.position);

        harbour.Teleport(player);
        Repaint();
        // NoPortals is set after the chart opened, so the click is refused, the player stays and
        // the count is still 1.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
        Click(Dot("Mountain"));
        Assert.Equal(new Vector3(401f, 3f, -300f), player.transform.position);
        Assert.Equal("$msg_blocked", player.m_lastMessage);
        Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.PortalsUsed]);
    }

    [Fact]
    public void PickersCloseWhenTheModIsOffOrThePlayerDiesOrTeleports()
    {
        // Each picker closes on the next frame once the mod is off, the player dies or a teleport
        // starts.
        home.Teleport(player);
        Enabled.Value = false;
        StandInGame.Frame();
        Assert.False(MapPicker.IsOpen);

        Enabled.Value = true;
        Picker.Value = PickerStyle.Chart;
        home.Teleport(player);
        player.m_dead = true;
        StandInGame.Frame();
        Assert.False(ChartPicker.IsOpen);

        player.m_dead = false;
        home.Teleport(player);
        player.m_teleporting = true;
        StandInGame.Frame();
        Assert.False(ChartPicker.IsOpen);
    }

    [Fact]
    public void TextsFollowTheSelectedLanguageAtEachUse()
    {
        Localization.instance.SetLanguage("Spanish");
        home.Teleport(player);
        TMP_Text heading = Resources.FindObjectsOfTypeAll<TMP_Text>().First(t => t.gameObject.name == "PortalAtlasHeading");
        // The map heading comes in the language chosen when it opens.
        Assert.Equal("Elige un portal\n<size=55%>Haz clic en un portal para viajar. Cierra el mapa para quedarte.</size>", heading.text);
        MapPicker.Close();

        Localization.instance.SetLanguage("English");
        Picker.Value = PickerStyle.Chart;
        home.Teleport(player);
        Repaint();
        Assert.Contains(GUI.drawn, d => d.Text == "Choose a portal");
        // The chart picks up a language change at the next repaint, without being reopened.
        Localization.instance.SetLanguage("Spanish");
        Repaint();
        Assert.Contains(GUI.drawn, d => d.Text == "Elige un portal");
        Assert.Contains(GUI.drawn, d => d.Text == "Estás aquí");
    }
}
