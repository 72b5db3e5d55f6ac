// A world as the jobs start from: BepInEx has loaded the plugin, a host holds three named portals
// and one unnamed, and the player has spawned beside Home, so the server has answered.
using System;
using System.Linq;
using BepInEx.Configuration;
using PortalAtlas;
using UnityEngine;
using Xunit;

// The mod and the stand-in game keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalAtlas.Tests;

public abstract class World : IDisposable
{
    protected readonly GameObject manager = new GameObject("BepInEx_Manager");
    protected readonly Plugin plugin;
    protected TeleportWorld home, harbour, mountain, unnamed;
    protected Player player;

    protected World()
    {
        plugin = manager.AddComponent<Plugin>();
        Load();
    }

    public void Dispose() => StandInGame.Quit();

    private protected ConfigEntry<bool> Enabled => plugin.Config.Bind("General", "Enabled", true);

    private protected ConfigEntry<PickerStyle> Picker => plugin.Config.Bind("General", "Picker", PickerStyle.Map);

    // Hosts the world again; the given step runs just before the player spawns.
    protected void Load(Action beforeSpawn = null)
    {
        StandInGame.Quit(manager);
        StandInGame.Host();
        home = StandInGame.Portal("Home", new Vector3(0f, 30f, 0f));
        harbour = StandInGame.Portal("Harbour", new Vector3(400f, 2f, -300f), 90f);
        mountain = StandInGame.Portal("Mountain", new Vector3(-900f, 120f, 1200f), 180f);
        unnamed = StandInGame.Portal(null, new Vector3(50f, 30f, 50f));
        beforeSpawn?.Invoke();
        player = StandInGame.Spawn(new Vector3(0f, 30f, 2f));
    }

    // A server that does not answer.
    protected static void Silence() => ZRoutedRpc.instance.Register("PortalAtlas_Request", sender => { });

    protected static ZDO Zdo(TeleportWorld portal) => portal.GetComponent<ZNetView>().GetZDO();

    // The server's answer, as OnRequest packs it, with the given count.
    protected static void Send(int count, params TeleportWorld[] portals)
    {
        ZPackage package = new ZPackage();
        package.Write(count);
        foreach (ZDO zdo in portals.Select(Zdo))
        {
            package.Write(zdo.m_uid);
            package.Write(zdo.GetPosition());
            package.Write(zdo.GetRotation());
            package.Write(zdo.GetString(ZDOVars.s_tag, ""));
        }

        ZRoutedRpc.instance.InvokeRoutedRPC("PortalAtlas_List", package);
    }

    protected static void Repaint() => StandInGame.Gui(new Event { type = EventType.Repaint });

    // The last label drawn with this text: the text itself, drawn after its shadow.
    protected static GUI.Drawn Label(string text) => GUI.drawn.Last(d => d.Text == text);

    // A destination's name is centred 14 px under its dot.
    protected static Vector2 Dot(string name) => new Vector2(Label(name).Area.center.x, Label(name).Area.y - 14f);

    protected static void Click(Vector2 at)
    {
        StandInGame.Gui(new Event { type = EventType.MouseDown, button = 0, mousePosition = at });
        StandInGame.Gui(new Event { type = EventType.MouseUp, button = 0, mousePosition = at });
    }
}
