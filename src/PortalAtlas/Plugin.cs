/*
 * Replaces the portal jump for the local player with a question to the server and a choice of
 * where to go. The step-in patch stops the vanilla teleport and calls Ask, and the server's
 * OnRequest packs every named portal it knows. OnList, on the client, drops the portal the player
 * stands in and opens MapPicker, or ChartPicker when that cannot be used. The chosen Destination
 * comes back through Travel, which checks the vanilla refusals again against the stored origin
 * before calling TeleportTo. Static state links these steps: asking and askedAt mark a pending
 * question, origin the portal waiting for a choice, serverAnswers whether any answer has come, and
 * knownPortals the last count, which HaveTarget and TargetFound report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PortalAtlas
{
    // With a map, stepping in shows the portals on it; everything else gets
    // the star chart.
    internal static class Words
    {
        /// <summary>
        /// Read again on every use, so each string follows the language selected at that moment;
        /// with no Localization instance the English text is used.
        /// </summary>
        private static bool Spanish => Localization.instance != null &&
            Localization.instance.GetSelectedLanguage() == "Spanish";

        internal static string Choose => Spanish ? "Elige un portal" : "Choose a portal";
        internal static string YouAreHere => Spanish ? "Estás aquí" : "You are here";
        internal static string Unnamed => Spanish ? "(sin nombre)" : "(unnamed)";
        internal static string NoOthers => Spanish ? "No hay otros portales" : "There are no other portals";
        internal static string MapHint => Spanish ? "Haz clic en un portal para viajar. Cierra el mapa para quedarte."
            : "Click a portal to travel there. Close the map to stay.";
        internal static string ChartHint => Spanish ? "Clic: viajar    Rueda: zoom    Arrastrar: mover    Esc: quedarte"
            : "Click: travel    Scroll: zoom    Drag: look around    Esc: stay";
    }

    /// <summary>
    /// The same id string is passed to the Harmony instance in Awake, so UnpatchSelf in OnDestroy
    /// removes exactly the patches made here.
    /// </summary>
    [BepInPlugin("local.valheim.portalatlas", "Portal Atlas", "1.0.1")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Private Character fields reached through Harmony field refs: the rigidbody and the
        /// velocity that Halt sets to zero.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> bodyOf =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> speedOf =
            AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        /// <summary>
        /// The portal's ZNetView, read by Ours and Named to reach its ZDO and tag.
        /// </summary>
        private static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> viewOf =
            AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview");

        /// <summary>
        /// Both names are registered under their stable hash codes, which is why Unregister removes
        /// those keys.
        /// </summary>
        private const string RequestRpc = "PortalAtlas_Request";
        private const string ListRpc = "PortalAtlas_List";

        private static ConfigEntry<bool> active;
        private static ConfigEntry<PickerStyle> style;
        private static ManualLogSource log;

        // A server with the mod answers; one without answers nothing, and then
        // every portal keeps the vanilla behaviour.
        private static bool serverAnswers;
        /// <summary>
        /// The portal whose question is pending, or null for a count-only ask from Awake, spawn or
        /// a recount; for those, OnList only updates knownPortals.
        /// </summary>
        private static TeleportWorld asking;
        /// <summary>
        /// Set just before a picker opens and cleared by Travel, so a choice can be used once.
        /// </summary>
        private static TeleportWorld origin;
        /// <summary>
        /// Time of the last Ask. OnList drops answers that arrive more than 5 seconds later, and
        /// Held stops holding after the same 5 seconds.
        /// </summary>
        private static float askedAt;

        // The named portals the world has, as the server sees them.
        private static int knownPortals;
        /// <summary>
        /// Zero means no recount is pending; otherwise it is the Time.time at which Update asks
        /// again.
        /// </summary>
        private static float recountAt;

        private Harmony harmony;

        private void Awake()
        {
            // Kept in a static so the static RPC handlers and patches can log.
            log = Logger;
            active = Bind("General", "Enabled", true,
                "Stepping into a portal lets you choose which portal to travel to, whatever the portals are named.");
            style = Bind("General", "Picker", PickerStyle.Map,
                "Map: choose on the map; worlds played without a map get the star chart. Chart: always the star chart.");

            harmony = new Harmony("local.valheim.portalatlas");
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Portals let you choose where to go.");

            // Registers nothing when no ZRoutedRpc exists yet; the Game.Start patch registers
            // again for each session.
            Register();

            // A plugin loaded into a running session asks at once.
            if (Player.m_localPlayer != null)
            {
                Ask(null);
            }
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            MapPicker.Close();
            ChartPicker.Dispose();
            Unregister();
        }

        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description)
        {
            // The appended sentence and IsAdminOnly go together: Jötunn syncs IsAdminOnly entries
            // from a server that has the mod.
            return Config.Bind(section, key, value, new ConfigDescription(
                description + " On a server with this mod, the server's value applies.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void Update()
        {
            // Waits while a question is pending, because Ask(null) would overwrite asking and the
            // real question would be lost; the recount then runs on a later frame.
            if (recountAt > 0f && Time.time >= recountAt && asking == null && Player.m_localPlayer != null)
            {
                recountAt = 0f;
                Ask(null);
            }

            // Runs before the early return below; Tick returns on its own when the map picker is
            // closed.
            MapPicker.Tick();
            if (!ChartPicker.IsOpen && !MapPicker.IsOpen)
            {
                return;
            }

            Player player = Player.m_localPlayer;

            // The picker stays up only while the mod is on and the player is
            // alive and not already travelling.
            if (active.Value && player != null && !player.IsDead() && !player.IsTeleporting())
            {
                return;
            }

            // Either picker may be the one open, so both are closed.
            ChartPicker.Close();
            MapPicker.Close();
        }

        // While the chart is up, or the question in front of one, nothing the
        // player asks for moves him. The seconds of asking are the ones before
        // the answer comes.
        private static bool Held =>
            ChartPicker.IsOpen || MapPicker.IsOpen ||
            (asking != null && Time.time - askedAt < 5f);

        // The physics are stopped as well, not just the key click: the same
        // velocity a step leaves behind drifts a player off the stone before
        // he has chosen anything.
        private static void Halt(Player player)
        {
            // Both callers pass Player.m_localPlayer, which is null between sessions.
            if (player == null)
            {
                return;
            }

            player.m_autoRun = false;
            speedOf(player) = Vector3.zero;
            Rigidbody body = bodyOf(player);
            if (body != null)
            {
                // Horizontal motion and any upward motion become zero, but a fall is kept so the
                // player still settles. For example, (3, 2, -1) becomes (0, 0, 0), and (3, -4, 1)
                // becomes (0, -4, 0).
                body.linearVelocity = new Vector3(0f, Mathf.Min(body.linearVelocity.y, 0f), 0f);
            }
        }

        // FixedUpdate: Character.FixedUpdate is when its own velocity is
        // applied to the body, so a velocity set only once a frame is put back
        // before the body ever moves with it.
        private void FixedUpdate()
        {
            if (Held)
            {
                Halt(Player.m_localPlayer);
            }
        }

        // OnGUI, not Update: the chart is immediate-mode UI, and GUI.skin is
        // only valid inside an event pass.
        private void OnGUI()
        {
            if (ChartPicker.IsOpen)
            {
                ChartPicker.Draw();
            }
        }

        internal static string Label(Destination destination)
        {
            // Blank or whitespace names show as the localized unnamed text.
            return !string.IsNullOrWhiteSpace(destination.Name) ? destination.Name : Words.Unnamed;
        }

        private static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            // Clears any earlier entries first, so calling Register several times in one session
            // leaves these two handlers under the two names.
            Unregister();
            rpc.Register(RequestRpc, OnRequest);
            rpc.Register<ZPackage>(ListRpc, OnList);
        }

        private static void Unregister()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }

            // Reaches ZRoutedRpc's private handler table by reflection. If the field is missing or
            // is not a dictionary, nothing is removed.
            FieldInfo functions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
            if (!(functions?.GetValue(rpc) is IDictionary table))
            {
                return;
            }

            table.Remove(RequestRpc.GetStableHashCode());
            table.Remove(ListRpc.GetStableHashCode());
        }

        private static void Ask(TeleportWorld portal)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // Recorded before the call, so an answer arriving at once already finds the question.
            asking = portal;
            askedAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc);
        }

        private static void OnRequest(long sender)
        {
            try
            {
                // Only the server builds a list; a client that receives this request returns
                // without answering.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                {
                    return;
                }

                List<ZDO> all = new List<ZDO>();
                foreach (ZDO candidate in ZDOMan.instance.GetPortalList())
                {
                    // Only valid ZDOs with a non-blank tag are listed, so unnamed portals never
                    // appear as destinations.
                    if (candidate != null && candidate.IsValid() && !string.IsNullOrWhiteSpace(candidate.GetString(ZDOVars.s_tag, "")))
                    {
                        all.Add(candidate);
                    }
                }

                // Layout: the count, then for each portal its ZDOID, position, rotation and tag;
                // OnList reads them back in exactly this order.
                ZPackage package = new ZPackage();
                package.Write(all.Count);
                foreach (ZDO portal in all)
                {
                    package.Write(portal.m_uid);
                    package.Write(portal.GetPosition());
                    package.Write(portal.GetRotation());
                    package.Write(portal.GetString(ZDOVars.s_tag, ""));
                }

                // Answers only the peer that asked.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, package);
            }
            catch (Exception e)
            {
                log.LogWarning("Could not list the portals: " + e);
            }
        }

        private static void OnList(long sender, ZPackage package)
        {
            try
            {
                // A list from any other peer is ignored entirely, and serverAnswers stays as it
                // was.
                if (!FromServer(sender))
                {
                    return;
                }

                // Set before the count is checked, so any reply from the server marks it as
                // running the mod, even one with an unusable count.
                serverAnswers = true;

                int count = package.ReadInt();
                // A negative or oversized count is rejected before anything is read from the
                // package; zero passes and ends at the no-others message.
                if (count < 0 || count > 100000)
                {
                    return;
                }

                knownPortals = count;

                // Taken and cleared together, so a second reply to the same question finds no
                // portal and only updates the count.
                TeleportWorld portal = asking;
                asking = null;

                Player player = Player.m_localPlayer;
                // Count-only asks end here, as do answers that arrive after the mod was turned
                // off.
                if (portal == null || player == null || !active.Value)
                {
                    return;
                }

                // Drops a stale answer: one that arrives more than 5 seconds after asking, or when
                // the player has moved more than 8 metres from the portal.
                if (Time.time - askedAt > 5f || Vector3.Distance(player.transform.position, portal.transform.position) > 8f)
                {
                    return;
                }

                ZNetView own = portal.GetComponent<ZNetView>();
                ZDO zdo = own != null ? own.GetZDO() : null;
                if (zdo == null)
                {
                    return;
                }

                List<Destination> others = new List<Destination>();
                for (int i = 0; i < count; i++)
                {
                    Destination destination = new Destination
                    {
                        Id = package.ReadZDOID(),
                        Position = package.ReadVector3(),
                        Rotation = package.ReadQuaternion(),
                        Name = package.ReadString()
                    };

                    // The portal the player stands in is matched by ZDOID and left out. For
                    // example, a count of 1 that is this portal leaves nothing, and the message
                    // below is shown.
                    if (destination.Id != zdo.m_uid)
                    {
                        others.Add(destination);
                    }
                }

                if (others.Count == 0)
                {
                    player.Message(MessageHud.MessageType.Center, Words.NoOthers, 0, null, false);
                    return;
                }

                // Refusals are checked again because the world may have changed while the question
                // was pending; Refused shows its own message.
                if (Refused(portal, player) || player.IsTeleporting() || ChartPicker.IsOpen || MapPicker.IsOpen)
                {
                    return;
                }

                origin = portal;
                // The chart is used when Chart style is set, when the world has no map, or when
                // MapPicker.Open returns false.
                if (style.Value != PickerStyle.Map || Game.m_noMap || !MapPicker.Open(others, portal.transform.position))
                {
                    ChartPicker.Open(others, portal.transform.position);
                }
            }
            catch (Exception e)
            {
                log.LogWarning("Could not show the portals: " + e);
            }
        }

        // Anyone can route an RPC to anyone, so the server's answer is taken
        // only from the server: as the server, from oneself; as a client, from
        // the peer that is the server.
        private static bool FromServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return false;
            }

            if (net.IsServer())
            {
                // On a host the answer comes from itself, so the local UID is the one accepted.
                return sender == ZNet.GetUID();
            }

            ZNetPeer server = net.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        // The vanilla reasons a portal refuses a player, with their messages.
        private static bool Refused(TeleportWorld portal, Player player)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null && zones.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return true;
            }

            if (zones != null && zones.GetGlobalKey(GlobalKeys.NoBossPortals))
            {
                // A boss counts as active if a boss event is running or, failing that, the
                // activeBosses global key holds a value above zero.
                bool boss = RandEventSystem.instance != null && RandEventSystem.instance.GetBossEvent() != null;
                if (!boss && zones.GetGlobalKey(GlobalKeys.activeBosses, out float bosses))
                {
                    boss = bosses > 0f;
                }

                if (boss)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                    return true;
                }
            }

            // Items are checked against this portal's own allow-all-items setting.
            if (!player.IsTeleportable(portal.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return true;
            }

            return false;
        }

        // Where the portal you stepped into puts you, whichever portal you
        // travel to; the rest is vanilla's own transit.
        internal static void Travel(Destination destination)
        {
            Player player = Player.m_localPlayer;
            TeleportWorld portal = origin;
            // Cleared before any check, so a refused or failed choice cannot be used again without
            // stepping in once more.
            origin = null;

            if (player == null || portal == null || !active.Value)
            {
                return;
            }

            if (Refused(portal, player))
            {
                return;
            }

            // The player is placed exit distance in front of the destination and one unit up. For
            // example, a portal at (100, 0, 50) facing +z with an exit distance of 1 gives (100,
            // 1, 51).
            Vector3 position = destination.Position + destination.Rotation * Vector3.forward * portal.m_exitDistance + Vector3.up;
            // The portals-used stat rises only when TeleportTo reports that the teleport started.
            if (player.TeleportTo(position, destination.Rotation, true) && Game.instance != null)
            {
                Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
            }
        }

        // A portal this mod speaks for: the mod is on, the server answers,
        // and the portal is in the world.
        private static bool Ours(TeleportWorld portal)
        {
            // Until the server answers, every portal keeps its vanilla target result.
            if (!active.Value || !serverAnswers)
            {
                return false;
            }

            ZNetView own = viewOf(portal);
            return own != null && own.GetZDO() != null;
        }

        private static bool Named(TeleportWorld portal)
        {
            ZNetView own = viewOf(portal);
            ZDO zdo = own != null ? own.GetZDO() : null;
            return zdo != null && !string.IsNullOrWhiteSpace(zdo.GetString(ZDOVars.s_tag, ""));
        }

        // A named portal leads somewhere as soon as the world has at least
        // one other named portal.
        private static bool Linked(TeleportWorld portal)
        {
            // knownPortals includes this portal when it is named, so a count of 2 means exactly
            // one other destination.
            return knownPortals >= 2 && Named(portal);
        }

        // A portal named or placed has the count asked for again a second
        // later, but only from a server that answers.
        private static void Recount()
        {
            // Only the first request in a burst schedules anything. For example, ten portals
            // waking in one frame cause a single ask one second later.
            if (serverAnswers && recountAt <= 0f)
            {
                recountAt = Time.time + 1f;
            }
        }

        // While something is up or being asked for, the player's input moves
        // nothing.
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class HoldPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ref bool __result)
            {
                if (!Held)
                {
                    return true;
                }

                // Skips TakeInput and reports that input is not taken, so no movement or action
                // comes from the controller while held.
                __result = false;
                return false;
            }
        }

        // A new session starts from nothing, and registers the RPCs again on
        // the session's own ZRoutedRpc.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class SessionPatch
        {
            private static void Postfix()
            {
                // Clears the previous session's state, so every portal is vanilla again until the
                // new server answers.
                serverAnswers = false;
                knownPortals = 0;
                recountAt = 0f;
                asking = null;
                origin = null;
                ChartPicker.Close();
                // Forget, not Close: the old map and its pins are gone, so nothing on a map is
                // restored.
                MapPicker.Forget();
                Register();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SpawnPatch
        {
            private static void Postfix(Player __instance)
            {
                // Asks after each spawn until some answer arrives; a server without the mod never
                // answers, so it keeps being asked on later spawns.
                if (__instance == Player.m_localPlayer && !serverAnswers)
                {
                    Ask(null);
                }
            }
        }

        // Stepping in checks the vanilla refusals first, then asks the server
        // for the portals to choose from.
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        private static class StepInPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(TeleportWorld __instance, Player player)
            {
                try
                {
                    // Remote players, a disabled mod and a server that has not answered all keep
                    // the vanilla teleport.
                    if (!active.Value || !serverAnswers || player == null || player != Player.m_localPlayer)
                    {
                        return true;
                    }

                    // Stops the vanilla teleport while a choice is already showing or a jump is
                    // underway.
                    if (ChartPicker.IsOpen || MapPicker.IsOpen || player.IsTeleporting())
                    {
                        return false;
                    }

                    // An unnamed portal takes nobody anywhere.
                    if (!Named(__instance))
                    {
                        return false;
                    }

                    if (Refused(__instance, player))
                    {
                        return false;
                    }

                    // The picker opens later in OnList, once the list arrives; Halt stops the
                    // step's momentum at once.
                    Ask(__instance);
                    Halt(player);
                    return false;
                }
                catch (Exception e)
                {
                    log.LogWarning("Could not offer a choice of portals: " + e);
                    // On an exception the vanilla teleport runs instead.
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
        private static class HaveTargetPatch
        {
            [HarmonyPostfix]
            private static void Postfix(TeleportWorld __instance, ref bool __result)
            {
                if (Ours(__instance))
                {
                    // For portals the mod handles, vanilla's answer is replaced by whether there
                    // is anywhere to go; other portals keep vanilla's result.
                    __result = Linked(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
        private static class TargetFoundPatch
        {
            [HarmonyPostfix]
            private static void Postfix(TeleportWorld __instance, ref bool __result)
            {
                if (Ours(__instance))
                {
                    // Same rule as HaveTarget, so both queries agree for portals the mod handles.
                    __result = Linked(__instance);
                }
            }
        }

        // Every renaming of a portal, whether or not the name changed.
        [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
        private static class RenamedPatch
        {
            private static void Postfix()
            {
                // Any tag change can alter how many named portals the server lists, so the count
                // is requested again.
                Recount();
            }
        }

        // Each portal wakes once.
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        private static class PortalSeenPatch
        {
            private static void Postfix()
            {
                // A portal built or loaded may add a named portal to the world, so it also
                // schedules a recount.
                Recount();
            }
        }
    }
}
