// Stand-in for the game loading a world and for Unity's frame loop: a host with the game's
// singletons, portals placed as the world loads them, a spawned player, and the Update,
// FixedUpdate and OnGUI calls that Unity makes on every active object.
using System.Linq;
using UnityEngine;

public static class StandInGame
{
    // Starts a world hosted on this machine, and the session's Game.Start.
    public static void Host()
    {
        Time.time = Time.unscaledTime = 0f;
        Screen.width = 1920;
        Screen.height = 1080;
        Game.m_noMap = false;
        Localization.instance.SetLanguage("English");
        GUI.drawn.Clear();
        new GameObject("_NetScene", typeof(ZNet));
        GameObject game = new GameObject("_GameMain", typeof(Game), typeof(ZoneSystem), typeof(RandEventSystem), typeof(Minimap));
        game.SendMessage("Start");
    }

    // A portal of the world, named when the tag is not null, facing the given yaw.
    public static TeleportWorld Portal(string tag, Vector3 position, float yaw = 0f)
    {
        GameObject portal = new GameObject("portal_wood");
        portal.transform.position = position;
        portal.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        portal.AddComponent<ZNetView>();
        TeleportWorld world = portal.AddComponent<TeleportWorld>();
        if (tag != null)
        {
            world.RPC_SetTag(ZNet.GetUID(), tag);
        }

        return world;
    }

    public static Player Spawn(Vector3 position)
    {
        GameObject body = new GameObject("Player", typeof(Rigidbody));
        body.transform.position = position;
        Player player = body.AddComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    // One frame: time moves on, then Update and FixedUpdate run on every active object.
    public static void Frame(float seconds = 0.02f)
    {
        Time.time += seconds;
        Time.unscaledTime += seconds;
        Time.unscaledDeltaTime = seconds;
        foreach (string message in new[] { "Update", "FixedUpdate" })
        {
            foreach (GameObject gameObject in Object.live.OfType<GameObject>().Where(g => g.activeInHierarchy).ToList())
            {
                gameObject.SendMessage(message);
            }
        }
    }

    // One IMGUI pass with the given event; a repaint starts the drawn list again.
    public static void Gui(Event e)
    {
        Event.current = e;
        if (e.type == EventType.Repaint)
        {
            GUI.drawn.Clear();
        }

        foreach (GameObject gameObject in Object.live.OfType<GameObject>().Where(g => g.activeInHierarchy).ToList())
        {
            gameObject.SendMessage("OnGUI");
        }
    }

    // Leaves the world: every object but the kept one (the loader's, which outlives worlds) is
    // destroyed, the last made first.
    public static void Quit(GameObject keep = null)
    {
        foreach (GameObject gameObject in Object.live.OfType<GameObject>().Where(g => g != keep).Reverse().ToList())
        {
            Object.Destroy(gameObject);
        }
    }
}
