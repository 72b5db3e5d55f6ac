/*
 * Keeps a server-side catalogue of portals and atlas pillars and serves it to clients through
 * custom RPCs for listing (op 0), travel (op 1) and renaming (op 2). Tick drives the server side:
 * it resets state when the world changes, loads the per-world name file, scans pillar objects in
 * batches, rebuilds the catalogue every two seconds and saves changed names at most every five
 * seconds. Clients call Send, which runs ProcessRequest directly on a host or routes a package to
 * the server. Replies return through Receive, which replaces Destinations or teleports the local
 * player. Every package starts with the world id, so packages from another world are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SolreTec.PortalAtlas {
    /// <summary>
    /// One catalogue entry. Only id, name, biome, pillar and position are sent in list replies;
    /// rotation, exit and allowAll are used on the server to build travel replies.
    /// </summary>
    internal sealed class Destination {
        public string id, name, biome;
        public bool pillar, allowAll;
        public Vector3 position;
        public Quaternion rotation;
        public float exit;
        /// <summary>
        /// Gives ZDOID.None when id is not in the "user:number" form.
        /// </summary>
        public ZDOID Uid => AtlasNetwork.ParseId(id);
    }

    internal sealed class AtlasNetwork {
        /// <summary>
        /// Found by reflection because the method is non-public. ServerPeer uses it to address the
        /// server.
        /// </summary>
        private static readonly MethodInfo ServerMethod =
            typeof(ZRoutedRpc).GetMethod("GetServerPeerID", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
        private CustomRPC request, response, registerPillar;
        private long world;
        private AtlasWorldData data;
        private string file;
        /// <summary>
        /// dirty marks unsaved name changes. storageFailed blocks saving and renaming after a
        /// failed load. firstScan holds back numbering of new pillars until the first full pillar
        /// scan has observed every existing number.
        /// </summary>
        private bool dirty, storageFailed, scanActive, refreshAfterRename, firstScan = true;
        /// <summary>
        /// Times in unscaled seconds for the next pillar scan, catalogue rebuild, save and list
        /// request.
        /// </summary>
        private float nextScan, nextRefresh, nextSave, nextRequest;
        /// <summary>
        /// nonce numbers outgoing requests. pendingTravel holds the serial of the single travel
        /// request awaiting a reply, or 0 when there is none.
        /// </summary>
        private int scanIndex, nonce, pendingTravel;
        private readonly List<ZDO> scan = new List<ZDO>();
        private readonly HashSet<ZDOID> pillars = new HashSet<ZDOID>();
        /// <summary>
        /// The server's catalogue, keyed by the id text that Id produces.
        /// </summary>
        private readonly Dictionary<string, Destination> authoritative = new Dictionary<string, Destination>();
        /// <summary>
        /// Maps a sender-and-op key to the time before which further requests from that sender are
        /// ignored.
        /// </summary>
        private readonly Dictionary<string, float> limits = new Dictionary<string, float>();
        /// <summary>
        /// The client-side view, replaced in ReceiveCatalogue. Revision increases whenever the view
        /// changes or is cleared, so readers can detect updates.
        /// </summary>
        internal readonly List<Destination> Destinations = new List<Destination>();
        internal int Revision { get; private set; }
        private float travelDeadline;
        /// <summary>
        /// Joined text of the last received catalogue, used to skip updates that change nothing.
        /// </summary>
        private string signature = "";
        internal static long ServerPeer =>
            ZRoutedRpc.instance == null ? 0 : (long)ServerMethod.Invoke(ZRoutedRpc.instance, null);
        /// <summary>
        /// Joins the user id and the object number with a colon, for example "123:45"; ParseId
        /// reverses this.
        /// </summary>
        internal static string Id(ZDOID id) =>
            id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        internal static ZDOID ParseId(string value) {
            var parts = (value ?? "").Split(':');
            return parts.Length != 2 || !long.TryParse(parts[0], out var user)
                || !uint.TryParse(parts[1], out var number) ? ZDOID.None : new ZDOID(user, number);
        }
        /// <summary>
        /// Compares formatted ids, so a ZDOID matches the string keys used on the wire.
        /// </summary>
        internal Destination Find(ZDOID id) => Destinations.FirstOrDefault(d => d.id == Id(id));

        /// <summary>
        /// Each RPC gets a server handler and a client handler. Ignore fills the side that should
        /// do nothing, so requests and pillar registrations are handled on the server and responses
        /// on clients.
        /// </summary>
        internal void Register() {
            request = NetworkManager.Instance.AddRPC("OCT_PortalAtlas_Request", OnRequest, Ignore);
            response = NetworkManager.Instance.AddRPC("OCT_PortalAtlas_Response", Ignore, OnResponse);
            registerPillar = NetworkManager.Instance.AddRPC(
                "OCT_PortalAtlas_RegisterPillar", OnRegisterPillar, Ignore);
        }

        /// <summary>
        /// Accepts a pillar only on the server, only from a connected peer, only for the current
        /// world, at most once every 0.05 s per sender, and only if that sender owns the object. A
        /// malformed package throws into the catch and is logged.
        /// </summary>
        private IEnumerator OnRegisterPillar(long sender, ZPackage package) {
            try {
                if (ZNet.instance && ZNet.instance.IsServer() && ZNet.instance.GetPeer(sender) != null
                    && package.ReadLong() == world) {
                    var key = "register:" + sender.ToString();
                    if (!limits.TryGetValue(key, out var expires) || Time.unscaledTime >= expires) {
                        limits[key] = Time.unscaledTime + .05f;
                        var id = ParseId(package.ReadString());
                        var zdo = ZDOMan.instance.GetZDO(id);
                        if (zdo != null && zdo.GetOwner() == sender) Track(zdo);
                    }
                }
            } catch (Exception ex) { Plugin.Warn("Rejected malformed pillar registration: " + ex.Message); }
            yield break;
        }

        /// <summary>
        /// A host tracks the pillar directly. A client sends the world id and object id so the
        /// server can check ownership itself.
        /// </summary>
        internal void RegisterPillar(ZDO zdo) {
            if (!ZNet.instance || zdo == null) return;
            if (ZNet.instance.IsServer()) Track(zdo);
            else {
                var package = new ZPackage();
                package.Write(ZNet.instance.GetWorldUID());
                package.Write(Id(zdo.m_uid));
                registerPillar.SendPackage(ServerPeer, package);
            }
        }

        private static IEnumerator Ignore(long sender, ZPackage package) { yield break; }

        private IEnumerator OnRequest(long sender, ZPackage package) {
            try { if (ZNet.instance && ZNet.instance.IsServer()) ProcessRequest(sender, package); }
            catch (Exception ex) { Plugin.Warn("Rejected malformed Atlas request: " + ex.Message); }
            yield break;
        }

        private IEnumerator OnResponse(long sender, ZPackage package) {
            try { if (sender == ServerPeer) Receive(package); }
            catch (Exception ex) { Plugin.Warn("Rejected malformed Atlas response: " + ex.Message); }
            yield break;
        }

        internal void Tick() {
            // With no network, no object manager or no world id, any earlier world's state is
            // saved and cleared.
            if (!ZNet.instance || ZDOMan.instance == null || ZNet.instance.GetWorldUID() == 0) {
                if (world != 0) Reset();
                return;
            }
            var current = ZNet.instance.GetWorldUID();
            // A changed world id clears everything first. Only the server loads names; clients
            // rely on catalogue replies.
            if (world != current) {
                Reset();
                world = current;
                if (ZNet.instance.IsServer()) Load();
            }
            if (ZNet.instance.IsServer()) {
                // A new pillar scan starts at most every 30 s.
                if (!scanActive && Time.unscaledTime >= nextScan) {
                    scanActive = true;
                    scanIndex = 0;
                    scan.Clear();
                    nextScan = Time.unscaledTime + 30;
                }
                // The iterative call fills scan over several ticks through scanIndex and returns
                // true once the prefab list is complete. Only then are the pillars recorded and
                // their stored numbers observed, so the counters move past every number already in
                // use.
                if (scanActive && ZDOMan.instance.GetAllZDOsWithPrefabIterative("OCT_AtlasPillar", scan, ref scanIndex)) {
                    foreach (var zdo in scan) {
                        pillars.Add(zdo.m_uid);
                        data.Observe(zdo.GetString("oct_atlas_biome", Biome(zdo.GetPosition())),
                            zdo.GetInt("oct_atlas_number"));
                    }
                    scanActive = false;
                    // Clearing firstScan lets Refresh number unnamed pillars. Setting nextRefresh
                    // to 0 forces a rebuild on this same tick.
                    firstScan = false;
                    nextRefresh = 0;
                }
                if (Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + 2; Refresh(); }
                if (dirty && Time.unscaledTime >= nextSave) { Save(); nextSave = Time.unscaledTime + 5; }
            }
            // After a rename reply, a list request is tried on every tick, limited by nextRequest,
            // until a catalogue arrives.
            if (refreshAfterRename) { RequestList(false); }
            // A travel reply that has not arrived within 12 s is abandoned so a new request can be
            // made.
            if (pendingTravel != 0 && Time.unscaledTime > travelDeadline) {
                pendingTravel = 0;
                Plugin.Notice("Atlas travel request timed out. Please try again.");
            }
        }

        /// <summary>
        /// Saves before clearing so pending renames reach disk. Revision increases so views drop
        /// the old catalogue.
        /// </summary>
        private void Reset() {
            Save();
            world = 0; data = null; file = null; dirty = false; storageFailed = false;
            pillars.Clear(); authoritative.Clear(); Destinations.Clear(); scan.Clear(); limits.Clear();
            scanActive = false; refreshAfterRename = false; firstScan = true; scanIndex = 0;
            nextScan = nextRefresh = nextRequest = 0; pendingTravel = 0; signature = "";
            Revision++;
        }

        /// <summary>
        /// The file is world-&lt;id&gt;.json under the BepInEx config path. A missing file starts
        /// empty. Unreadable or wrong-version data sets storageFailed, which stops Save from
        /// overwriting the file and refuses renames.
        /// </summary>
        private void Load() {
            file = Path.Combine(Paths.ConfigPath, "SolreTec.PortalAtlas", "world-" + world + ".json");
            data = new AtlasWorldData();
            if (!File.Exists(file)) return;
            try {
                var loaded = JsonUtility.FromJson<AtlasWorldData>(File.ReadAllText(file));
                if (loaded == null || loaded.names == null || loaded.counters == null || loaded.version != 1)
                    throw new InvalidDataException("Unsupported or invalid save data");
                data = loaded;
                // Re-observing every stored name rebuilds counters that may be lower than the
                // numbers in the names list.
                foreach (var n in data.names) data.Observe(n.biome, n.number);
            } catch (Exception ex) {
                storageFailed = true;
                Plugin.Warn("Atlas naming data needs recovery; original file preserved: " + file + " " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to a .tmp file and then swaps it in, keeping the previous file as .bak. On
        /// failure dirty stays set, so Tick retries after the five-second gap.
        /// </summary>
        internal void Save() {
            if (!dirty || data == null || string.IsNullOrEmpty(file) || storageFailed) return;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var temporary = file + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(data, true));
                if (File.Exists(file)) File.Replace(temporary, file, file + ".bak");
                else File.Move(temporary, file);
                dirty = false;
            } catch (Exception ex) { Plugin.Warn("Could not save Atlas names: " + ex.Message); }
        }

        /// <summary>
        /// Rebuilds the server catalogue from every portal object plus every tracked pillar. A
        /// portal's label prefers a stored Atlas label, then the portal's tag, then "Unnamed
        /// portal". Exit distance and the item rule come from the portal prefab, defaulting to 1.5
        /// and false.
        /// </summary>
        private void Refresh() {
            if (data == null || !Game.instance || WorldGenerator.instance == null) return;
            authoritative.Clear();
            foreach (var portal in ZDOMan.instance.GetPortalList()) {
                if (portal == null || !Game.instance.PortalPrefabHash.Contains(portal.GetPrefab())) continue;
                var key = Id(portal.m_uid);
                var name = data.Find(key);
                var biome = Biome(portal.GetPosition());
                var label = name != null && name.label.Length > 0 ? name.label : portal.GetString("tag");
                if (string.IsNullOrWhiteSpace(label)) label = "Unnamed portal";
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(portal.GetPrefab()) : null;
                var teleport = prefab ? prefab.GetComponent<TeleportWorld>() : null;
                authoritative[key] = new Destination {
                    id = key, name = AtlasWorldData.Clean(label), biome = biome,
                    position = portal.GetPosition(), rotation = portal.GetRotation(),
                    exit = teleport ? teleport.m_exitDistance : 1.5f, allowAll = teleport && teleport.m_allowAllItems
                };
            }
            // Removal waits until after the loop because the set cannot change while it is being
            // enumerated.
            var invalid = new List<ZDOID>();
            foreach (var uid in pillars) {
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo == null || zdo.GetPrefab() != "OCT_AtlasPillar".GetStableHashCode()) { invalid.Add(uid); continue; }
                var id = Id(uid);
                var assigned = data.Find(id);
                if (assigned == null) {
                    // New pillars are skipped until the first scan finishes, so no number is
                    // handed out before existing ones are observed. They are also skipped while
                    // storage is broken.
                    if (firstScan || storageFailed) continue;
                    // Assigns a record from the pillar's own stored number and label, then writes
                    // the result back to the pillar object.
                    assigned = data.Assign(id, Biome(zdo.GetPosition()), zdo.GetInt("oct_atlas_number"),
                        zdo.GetString("oct_atlas_label", ""));
                    dirty = true;
                    WritePillarName(zdo, assigned);
                }
                authoritative[id] = new Destination {
                    id = id, name = assigned.Display, biome = assigned.biome, pillar = true,
                    position = zdo.GetPosition(), rotation = zdo.GetRotation(), exit = 1.5f
                };
            }
            foreach (var id in invalid) pillars.Remove(id);
        }

        /// <summary>
        /// Maps the biome enum names that need it to display spellings; other biomes keep their
        /// enum name.
        /// </summary>
        internal static string Biome(Vector3 position) {
            var biome = WorldGenerator.instance.GetBiome(position).ToString();
            switch (biome) {
                case "BlackForest": return "Black Forest";
                case "Mountain": return "Mountains";
                case "AshLands": return "Ashlands";
                case "DeepNorth": return "Deep North";
                default: return biome;
            }
        }

        /// <summary>
        /// Only on the server and only for the pillar prefab. Setting nextRefresh to 0 makes the
        /// next Tick rebuild the catalogue.
        /// </summary>
        internal void Track(ZDO zdo) {
            if (zdo != null && ZNet.instance && ZNet.instance.IsServer()
                && zdo.GetPrefab() == "OCT_AtlasPillar".GetStableHashCode()) { pillars.Add(zdo.m_uid); nextRefresh = 0; }
        }

        /// <summary>
        /// Writes the values into the object when this session owns it. Otherwise it asks the owner
        /// through a routed RPC. An object with owner 0 is left unchanged.
        /// </summary>
        private static void WritePillarName(ZDO zdo, AtlasName record) {
            if (zdo.GetOwner() == ZDOMan.GetSessionID()) {
                zdo.Set("oct_atlas_biome", record.biome);
                zdo.Set("oct_atlas_number", record.number);
                zdo.Set("oct_atlas_label", record.label);
            } else if (zdo.GetOwner() != 0 && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, "OCT_AtlasLabel",
                    record.biome, record.number, record.label);
        }

        /// <summary>
        /// A host's own requests are checked against the local player; remote requests against the
        /// flags on that peer's character object. Carrying the atlas allows every op, being
        /// unlocked allows only listing, and standing near the source portal allows any op.
        /// </summary>
        private bool Authorized(long sender, string source, bool readOnly) {
            if (sender == ZDOMan.GetSessionID()) {
                if (Plugin.HasAtlas(Player.m_localPlayer) || (readOnly && Plugin.Unlocked(Player.m_localPlayer))) return true;
                return Player.m_localPlayer && IsNearPortal(ParseId(source), Player.m_localPlayer.transform.position);
            }
            var peer = ZNet.instance.GetPeer(sender);
            var character = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            return character != null && (character.GetBool("oct_atlas_carried") ||
                (readOnly && character.GetBool("oct_atlas_unlocked"))
                || IsNearPortal(ParseId(source), character.GetPosition()));
        }

        /// <summary>
        /// Compares the squared distance with 6 × 6, so the limit is 6 units without taking a
        /// square root.
        /// </summary>
        internal static bool IsNearPortal(ZDOID source, Vector3 playerPosition) {
            if (source.Equals(ZDOID.None) || ZDOMan.instance == null || !Game.instance) return false;
            var zdo = ZDOMan.instance.GetZDO(source);
            return zdo != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())
                && (zdo.GetPosition() - playerPosition).sqrMagnitude <= 6f * 6f;
        }

        /// <summary>
        /// Reads world id, op, serial, id, label and source in the order Send writes them. Unknown
        /// ops, oversized strings or unauthorised senders are dropped with no reply.
        /// </summary>
        private void ProcessRequest(long sender, ZPackage package) {
            if (world == 0 || package.ReadLong() != world) return;
            int op = package.ReadInt(), serial = package.ReadInt();
            var id = package.ReadString();
            var label = package.ReadString();
            var source = package.ReadString();
            if (op < 0 || op > 2 || id.Length > 80 || source.Length > 80 || label.Length > 200
                || !Authorized(sender, source, op == 0)) return;
            // Cooldowns per sender and op: 0.75 s for lists, 3 s for travel, 1 s for renames.
            // Requests inside the window get no reply.
            var key = sender + ":" + op;
            if (limits.TryGetValue(key, out var last) && Time.unscaledTime < last) return;
            limits[key] = Time.unscaledTime + (op == 0 ? .75f : op == 1 ? 3f : 1f);
            // Rebuilds first so the reply reflects the current portals and names.
            Refresh();
            var p = new ZPackage();
            // The reply header repeats world, op and serial, followed by an error string that is
            // empty on success.
            p.Write(world); p.Write(op); p.Write(serial);
            if (op == 0) {
                // List replies have an empty error, then the count, then entries sorted by id so
                // the client's signature stays stable.
                p.Write("");
                p.Write(authoritative.Count);
                foreach (var d in authoritative.Values.OrderBy(d => d.id)) WriteEntry(p, d);
            } else {
                Destination destination;
                var zdo = ZDOMan.instance.GetZDO(ParseId(id));
                if (!authoritative.TryGetValue(id, out destination) || zdo == null) p.Write("That destination no longer exists.");
                else if (op == 1) {
                    var blocked = WorldTravelBlock();
                    p.Write(blocked);
                    if (blocked.Length == 0) {
                        // The arrival point is one exit distance in front of the destination and
                        // one unit up. For example, exit 1.5 facing +z gives position + (0, 1,
                        // 1.5).
                        p.Write(destination.position + destination.rotation * Vector3.forward * destination.exit
                            + Vector3.up);
                        p.Write(destination.rotation);
                        p.Write(destination.allowAll);
                        // Pushes the destination object to the requester.
                        ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
                    }
                } else if (storageFailed) {
                    p.Write("Atlas naming data needs recovery before it can be changed.");
                } else {
                    var name = data.Find(id);
                    // A plain portal gets a record on its first rename, with number 0.
                    if (name == null) { name = new AtlasName { id = id, biome = destination.biome }; data.names.Add(name); }
                    name.label = AtlasWorldData.Clean(label);
                    dirty = true;
                    if (destination.pillar) WritePillarName(zdo, name);
                    // Saves at once instead of waiting for Tick.
                    Save();
                    nextRefresh = 0;
                    p.Write("Renamed to " + (destination.pillar ? name.Display :
                        (name.label.Length > 0 ? name.label : "the portal's tag")) + ".");
                }
            }
            // A host's own reply goes straight to Receive through a fresh package built from the
            // bytes.
            if (sender == ZDOMan.GetSessionID()) Receive(new ZPackage(p.GetArray()));
            else response.SendPackage(sender, p);
        }

        /// <summary>
        /// Writes fields in exactly the order ReceiveCatalogue reads them.
        /// </summary>
        private static void WriteEntry(ZPackage package, Destination d) {
            package.Write(d.id); package.Write(d.name); package.Write(d.biome); package.Write(d.pillar);
            package.Write(d.position);
        }
        /// <summary>
        /// The source defaults to the portal the UI was opened from. The same carry, unlock or
        /// nearness rules as Authorized are checked locally before anything is sent.
        /// </summary>
        private void Send(int op, string id = "", string label = "", string sourceOverride = null) {
            var source = sourceOverride ?? Id(Plugin.UI.Source);
            if (!ZNet.instance || ZDOMan.instance == null || !Player.m_localPlayer
                || (!Plugin.HasAtlas(Player.m_localPlayer)
                    && !(op == 0 && Plugin.Unlocked(Player.m_localPlayer))
                    && !IsNearPortal(ParseId(source), Player.m_localPlayer.transform.position))) return;
            var serial = ++nonce;
            // Remembers the travel serial and allows 12 s for the reply.
            if (op == 1) { pendingTravel = serial; travelDeadline = Time.unscaledTime + 12; }
            var p = new ZPackage();
            p.Write(world); p.Write(op); p.Write(serial); p.Write(id); p.Write(label ?? ""); p.Write(source);
            // On a host the request is processed locally from a fresh package built from the
            // bytes.
            if (ZNet.instance.IsServer()) ProcessRequest(ZDOMan.GetSessionID(), new ZPackage(p.GetArray()));
            else request.SendPackage(ServerPeer, p);
        }
        /// <summary>
        /// Allows one list request per 3 s, or per 1 s after a forced one. force only shortens the
        /// following gap; it does not bypass the current one.
        /// </summary>
        internal void RequestList(bool force = false) {
            if (Time.unscaledTime < nextRequest) return;
            nextRequest = Time.unscaledTime + (force ? 1 : 3);
            Send(0);
        }
        /// <summary>
        /// Resetting nextRequest lets the list request after the rename go out without waiting.
        /// </summary>
        internal void Rename(ZDOID id, string text) { Send(2, Id(id), AtlasWorldData.Clean(text)); nextRequest = 0; }
        /// <summary>
        /// Uses the renamed portal itself as the source, so nearness is measured to that portal.
        /// </summary>
        internal void RenameAtPortal(ZDOID id, string text) { Send(2, Id(id), AtlasWorldData.Clean(text), Id(id)); nextRequest = 0; }
        /// <summary>
        /// Allows only one travel request at a time and only while the UI is open. The client's own
        /// blocks are checked before sending.
        /// </summary>
        internal void Travel(Destination destination) {
            if (destination == null || pendingTravel != 0 || !Plugin.UI.Active) return;
            var blocked = ClientTravelBlock(true);
            if (blocked.Length > 0) { Plugin.Notice(blocked); return; }
            Send(1, destination.id);
        }
        /// <summary>
        /// Ignores packages for another world. A travel reply must match the pending serial and
        /// arrive before the deadline. The client then rechecks its blocks using the destination's
        /// item rule before teleporting.
        /// </summary>
        private void Receive(ZPackage package) {
            if (package.ReadLong() != world) return;
            int op = package.ReadInt(), serial = package.ReadInt();
            var error = package.ReadString();
            if (op == 0) {
                if (error.Length > 0) return;
                ReceiveCatalogue(package);
                refreshAfterRename = false;
            } else if (op == 1) {
                if (serial != pendingTravel || Time.unscaledTime > travelDeadline) return;
                pendingTravel = 0;
                if (error.Length > 0) { Plugin.Notice(error); return; }
                var position = package.ReadVector3();
                var rotation = package.ReadQuaternion();
                var blocked = ClientTravelBlock(package.ReadBool());
                if (blocked.Length > 0) { Plugin.Notice(blocked); return; }
                if (!Plugin.UI.Active) { Plugin.Notice("Atlas travel cancelled because the map was closed."); return; }
                // Suppresses the portal UI for 5 s around the teleport.
                Plugin.UI.SuppressPortalUntil = Time.unscaledTime + 5;
                Plugin.UI.Close();
                if (!Player.m_localPlayer.TeleportTo(position, rotation, true))
                    Plugin.Notice("Unable to travel right now.");
            } else if (op == 2) { Plugin.Notice(error); nextRequest = 0; refreshAfterRename = true; }
        }
        /// <summary>
        /// Rejects counts outside 0..100000 and oversized strings by throwing, which OnResponse
        /// catches. The list is replaced and Revision increased only when the signature of id,
        /// name, position and pillar differs.
        /// </summary>
        private void ReceiveCatalogue(ZPackage package) {
            var count = package.ReadInt();
            if (count < 0 || count > 100000) throw new InvalidDataException("Invalid catalogue length");
            var updated = new List<Destination>();
            for (var i = 0; i < count; i++) {
                var d = new Destination {
                    id = package.ReadString(), name = package.ReadString(), biome = package.ReadString(),
                    pillar = package.ReadBool(), position = package.ReadVector3()
                };
                if (d.id.Length > 80 || d.name.Length > 200 || d.biome.Length > 80)
                    throw new InvalidDataException("Invalid destination");
                updated.Add(d);
            }
            var next = string.Join("|", updated.Select(d => d.id + "/" + d.name + "/" + d.position + "/"
                + d.pillar));
            if (next != signature) {
                signature = next;
                Destinations.Clear();
                Destinations.AddRange(updated);
                Revision++;
            }
        }
        /// <summary>
        /// Returns an empty string when travel is allowed, otherwise the message. The boss block
        /// applies only with NoBossPortalsNearBase and either an active boss event or a positive
        /// timed block key.
        /// </summary>
        internal static string WorldTravelBlock() {
            if (!ZoneSystem.instance) return "The world is not ready yet.";
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals)) return "Portals are disabled in this world.";
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortalsNearBase)) {
                float timedBlock;
                if ((RandEventSystem.instance && !string.IsNullOrEmpty(RandEventSystem.instance.GetBossEvent()))
                    || (ZoneSystem.instance.GetGlobalKey(GlobalKeys.TimedBlockPortals,
                        out timedBlock) && timedBlock > 0))
                    return "Portal travel is blocked while a boss is active.";
            }
            return "";
        }
        /// <summary>
        /// Checks, in order, that the player carries the atlas or stands near the source portal,
        /// that the player is free to act, that world rules allow travel, and finally that the
        /// inventory allows teleporting under allowAll.
        /// </summary>
        internal static string ClientTravelBlock(bool allowAll) {
            var player = Player.m_localPlayer;
            if (!player || (!Plugin.HasAtlas(player) && !IsNearPortal(Plugin.UI.Source, player.transform.position)))
                return "Carry a Portal Atlas or stand beside a portal to travel.";
            if (player.IsDead() || player.IsTeleporting() || player.IsSleeping() || player.InCutscene())
                return "You cannot travel right now.";
            var blocked = WorldTravelBlock();
            if (blocked.Length > 0) return blocked;
            if (!player.IsTeleportable(allowAll)) return "An item in your inventory prevents teleporting.";
            return "";
        }
    }
}
