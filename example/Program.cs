// Plays the game's part for Portal Atlas in the stand-in game: BepInEx loads the plugin, a world
// with named portals and one unnamed is hosted, the player steps into a portal and picks a
// destination on the large map, then, in a world played without a map, on the star chart.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;

// As BepInEx does: every plugin class in the mod's assembly goes on the manager object.
Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PortalAtlas.dll"));
GameObject manager = new GameObject("BepInEx_Manager");
foreach (Type type in mod.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
{
    manager.AddComponent(type);
}

StandInGame.Host();
TeleportWorld home = StandInGame.Portal("Home", new Vector3(0f, 30f, 0f));
StandInGame.Portal("Harbour", new Vector3(400f, 2f, -300f), 90f);
StandInGame.Portal("Mountain", new Vector3(-900f, 120f, 1200f), 180f);
StandInGame.Portal(null, new Vector3(50f, 30f, 50f));
Player player = StandInGame.Spawn(new Vector3(0f, 30f, 2f));
StandInGame.Frame();
Console.WriteLine($"Home has a target: {home.HaveTarget()}");

Console.WriteLine($"The player steps into Home at {player.transform.position}.");
home.Teleport(player);
StandInGame.Frame();
StandInGame.Frame();
Console.WriteLine($"Map mode: {Minimap.instance.m_mode}; on screen:");
TMP_Text[] names = Resources.FindObjectsOfTypeAll<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).ToArray();
foreach (TMP_Text text in names)
{
    Console.WriteLine($"  \"{text.text.Replace("\n", " ")}\" at {text.transform.parent.position}");
}

// The pointer moves onto the Harbour pin and clicks.
ZInput.pointerPosition = names.First(t => t.text == "Harbour").transform.parent.position;
StandInGame.Frame();
Minimap.instance.OnMapLeftClick();
Console.WriteLine($"Clicked Harbour on the map: the player lands at {player.transform.position}, map mode {Minimap.instance.m_mode}.");

// The player leaves for another world; BepInEx's manager, and the plugin on it, stay.
StandInGame.Quit(manager);
StandInGame.Host();
Game.m_noMap = true;
StandInGame.Portal("Home", new Vector3(0f, 30f, 0f));
TeleportWorld harbour = StandInGame.Portal("Harbour", new Vector3(400f, 2f, -300f), 90f);
StandInGame.Portal("Mountain", new Vector3(-900f, 120f, 1200f), 180f);
StandInGame.Portal(null, new Vector3(50f, 30f, 50f));
player = StandInGame.Spawn(new Vector3(400f, 2f, -298f));
StandInGame.Frame();

Console.WriteLine($"In a world played without a map, the player steps into Harbour at {player.transform.position}.");
harbour.Teleport(player);
StandInGame.Frame();
StandInGame.Gui(new Event { type = EventType.Repaint });
Console.WriteLine("The star chart shows:");
foreach (GUI.Drawn label in GUI.drawn.Where(d => d.Text != null && d.Color.r > 0f).DistinctBy(d => d.Text))
{
    Console.WriteLine($"  \"{label.Text}\" at ({label.Area.x:F0}, {label.Area.y:F0})");
}

// A name is written 14 px under its dot, centred on it; the pointer goes to the Mountain dot.
GUI.Drawn mountain = GUI.drawn.Last(d => d.Text == "Mountain");
Vector2 dot = new Vector2(mountain.Area.center.x, mountain.Area.y - 14f);
StandInGame.Gui(new Event { type = EventType.MouseDown, button = 0, mousePosition = dot });
StandInGame.Gui(new Event { type = EventType.MouseUp, button = 0, mousePosition = dot });
StandInGame.Frame();
Console.WriteLine($"Clicked Mountain on the chart: the player lands at {player.transform.position}, turned {player.transform.rotation}.");
StandInGame.Quit();
