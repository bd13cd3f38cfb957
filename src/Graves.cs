/*
 * Shares the positions of all player graves with every connected player and shows them as map
 * pins. The server walks the world's tombstone objects in batches over several frames, sorts what
 * it found into a list and builds a text signature of that list; it broadcasts the list whenever
 * the signature changes, and it answers a newly loaded client's request with the last list. Each
 * client stores a received list as pending and applies it once the local player exists. Applying
 * replaces All, updates the pins and may announce new graves. Register runs on each game start,
 * clears all state and must run before Tick does anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace DeathRecap
{
    /// <summary>
    /// Every player's graves on every player's map. The server finds the
    /// Player_tombstone objects and sends the whole list to everyone when it changes,
    /// and again on request when someone loads in.
    /// </summary>
    internal static class Graves
    {
        /// <summary>A grave and who it was the grave of.</summary>
        internal sealed class Grave
        {
            public ZDOID Id;
            public Vector3 Pos;
            public string Name;
            public long Owner; // 0 when the owner is not recorded
        }

        /// <summary>
        /// Pairs a grave with its map pin; Pin is null while pins are hidden or while
        /// PortalGraves.Open is true, and KeepPins fills it in later.
        /// </summary>
        private sealed class Shown
        {
            public Grave Grave;
            public Minimap.PinData Pin;
        }

        private const string RpcList = "sylero_dr_graves";
        private const string RpcRequest = "sylero_dr_graves_req";
        private const string TombstonePrefab = "Player_tombstone";
        /// <summary>
        /// Seconds between finished scans; LookSoon can bring the next scan forward to three
        /// seconds away.
        /// </summary>
        private const float RescanPause = 20f;
        /// <summary>
        /// The batched scan only advances on frames whose number is a multiple of this, which
        /// spreads its cost.
        /// </summary>
        private const int ScanEvery = 4;

        /// <summary>
        /// Used to drop found objects whose prefab is no longer the tombstone by the time the
        /// batches are read.
        /// </summary>
        private static readonly int s_tombstoneHash = StringExtensionMethods.GetStableHashCode(TombstonePrefab);
        /// <summary>
        /// Cursor of the batched scan; it is set back to 0 after each finished scan and by
        /// StopSharing.
        /// </summary>
        private static int s_scanIndex;
        private static float s_nextScan;
        private static readonly List<ZDO> s_found = new List<ZDO>();

        /// <summary>
        /// Ids and rounded positions of the last scanned list; a new list is sent only when this
        /// text changes.
        /// </summary>
        private static string s_signature = "";
        private static List<Grave> s_current = new List<Grave>();
        private static bool s_scanned;
        /// <summary>
        /// Goes up each time All is replaced or reset, so readers can notice a change by comparing
        /// it with a value they kept.
        /// </summary>
        internal static int Version;
        private static bool s_sharing;

        /// <summary>
        /// The last list applied on this client, including the player's own graves, which get no
        /// pin here.
        /// </summary>
        internal static List<Grave> All = new List<Grave>();

        private static readonly Dictionary<ZDOID, Shown> s_shown = new Dictionary<ZDOID, Shown>();
        private static bool s_pinsOut = true;
        private static bool s_registered;
        private static bool s_requested;
        /// <summary>
        /// The first list applied after Register is never announced, so graves that existed before
        /// joining produce no messages.
        /// </summary>
        private static bool s_firstList = true;
        private static float s_nextPinCheck;
        private static bool s_failureLogged;
        private static bool s_quietNext = false; // the next list is a refresh or a request answer: no announcements
        private static int s_staleLogs;
        /// <summary>
        /// The newest received list waiting for ClientTick; a later list replaces it.
        /// </summary>
        private static List<Grave> s_pending;
        private static bool s_pendingQuiet;

        /// <summary>
        /// Null when the field cannot be found; KeepPins then only re-adds pins that are null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins = MakeMapPins();

        private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MakeMapPins()
        {
            try { return AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins"); }
            catch { return null; }
        }

        // registrations die with each session
        internal static void Register()
        {
            // All scan, list and pin state is reset so nothing carries over from the previous
            // session.
            s_found.Clear();
            s_scanIndex = 0; s_nextScan = 0f; s_signature = ""; s_current = new List<Grave>();
            s_scanned = false; s_sharing = false; s_quietNext = false; s_shown.Clear();
            All = new List<Grave>(); Version++;
            s_pending = null; s_pendingQuiet = false;
            s_pinsOut = true; s_requested = false; s_firstList = true; s_registered = false;
            // Without the routed RPC instance s_registered stays false and Tick does nothing until
            // the next Register.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
            ZRoutedRpc.instance.Register(RpcRequest, OnRequest);
            s_registered = true;
        }

        internal static void Tick()
        {
            if (!s_registered) return;
            try
            {
                if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
                // The server runs the client part too, for its own map.
                if (ZNet.instance.IsServer()) HostTick();
                ClientTick();
            }
            catch (Exception e) { if (!s_failureLogged) { s_failureLogged = true; DeathRecapPlugin.Log?.LogWarning("Shared graves failed (reported once): " + e); } }
        }

        private static void HostTick()
        {
            if (!DeathRecapPlugin.ShareGraves.Value)
            {
                if (s_sharing) StopSharing();
                return;
            }
            if (!s_sharing)
            {
                s_sharing = true; s_quietNext = true; s_nextScan = 0f; // start sharing: announce nothing for pre-existing graves
            }
            if (Time.time < s_nextScan || ZDOMan.instance == null) return;
            if (Time.frameCount % ScanEvery != 0) return;
            // Returns false while the scan is still going; s_found fills up across calls until it
            // returns true.
            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(TombstonePrefab, s_found, ref s_scanIndex)) return;

            var list = new List<Grave>();
            var seen = new HashSet<ZDOID>();
            int stale = 0, dupes = 0;
            foreach (ZDO z in s_found)
            {
                // Objects can be emptied or reused between batches, so each one is checked again
                // here.
                if (z == null || !z.IsValid() || z.GetPrefab() != s_tombstoneHash) { stale++; continue; }
                if (!seen.Add(z.m_uid)) { dupes++; continue; }
                list.Add(new Grave { Id = z.m_uid, Pos = z.GetPosition(), Name = z.GetString(ZDOVars.s_ownerName, ""), Owner = z.GetLong(ZDOVars.s_owner, 0L) });
            }
            // At most five such log lines, and Register does not reset this counter.
            if (stale > 0 && s_staleLogs < 5)
            {
                s_staleLogs++;
                DeathRecapPlugin.Log?.LogInfo($"Grave look: left out {stale} of {s_found.Count} objects found that are no longer graves "
                                            + $"(emptied during the look, the game reuses the object); {list.Count} graves, {dupes} found twice.");
            }
            s_found.Clear(); s_scanIndex = 0; s_nextScan = Time.time + RescanPause;
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            var sb = new StringBuilder();
            // Positions go into 4 m cells: x = 10.1 gives 10.1 / 4 = 2.525, rounded to 3, and z =
            // -7 gives -1.75, rounded to -2; a small drift inside a cell does not count as a
            // change.
            foreach (var g in list) sb.Append(g.Id).Append('@').Append(Mathf.RoundToInt(g.Pos.x / 4f)).Append(',').Append(Mathf.RoundToInt(g.Pos.z / 4f)).Append(';');
            string sig = sb.ToString();
            // The first scan is always sent, even when it is empty.
            bool changed = !s_scanned || sig != s_signature;
            s_signature = sig; s_current = list; s_scanned = true;
            // Target 0 broadcasts to all; the first list after sharing starts is sent quiet.
            if (changed) { Send(0L, list, s_quietNext); s_quietNext = false; }
        }

        private static void StopSharing()
        {
            // tombstones stay where they are; only the sharing stops
            s_sharing = false;
            s_found.Clear(); s_scanIndex = 0; s_signature = "";
            s_current = new List<Grave>();
            // Clients drop their pins through a quiet empty list, which is sent only if a list
            // went out before.
            if (s_scanned) Send(0L, s_current, true);
            s_scanned = false;
        }

        /// <summary>
        /// A grave may have appeared: look again within three seconds.
        /// </summary>
        internal static void LookSoon()
        {
            // Min keeps an earlier scheduled scan from being pushed back.
            if (ZNet.instance != null && ZNet.instance.IsServer() && s_sharing)
                s_nextScan = Mathf.Min(s_nextScan, Time.time + 3f);
        }

        private static void OnRequest(long sender)
        {
            // Requests that arrive before the first scan are ignored; that scan's broadcast
            // reaches the client instead.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !s_scanned) return;
            Send(sender, s_current, true);
        }

        private static void Send(long target, List<Grave> graves, bool quiet)
        {
            var pkg = new ZPackage();
            // Format number; OnList drops any package with another number.
            pkg.Write(1);
            pkg.Write(graves.Count);
            foreach (var g in graves) { pkg.Write(g.Id); pkg.Write(g.Pos); pkg.Write(g.Name ?? ""); pkg.Write(g.Owner); }
            pkg.Write(quiet);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcList, pkg);
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            try
            {
                // Lists are accepted only from the server peer.
                if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
                if (pkg.ReadInt() != 1) return;
                int count = pkg.ReadInt();
                // The capacity is clamped so a huge count cannot preallocate; a package shorter
                // than count entries throws, and the catch drops that list.
                var list = new List<Grave>(Mathf.Clamp(count, 0, 1000));
                for (int i = 0; i < count; i++) list.Add(new Grave { Id = pkg.ReadZDOID(), Pos = pkg.ReadVector3(), Name = pkg.ReadString(), Owner = pkg.ReadLong() });
                // the quiet flag is read only when the package still holds it; absent means not quiet.
                // A quiet list still waiting keeps its flag when a newer list replaces it.
                s_pendingQuiet = (pkg.GetPos() < pkg.Size() && pkg.ReadBool()) || (s_pending != null && s_pendingQuiet);
                s_pending = list; // applied in ClientTick, once the local player is there
            }
            catch (Exception e) { DeathRecapPlugin.Log?.LogDebug("Reading the grave list failed: " + e.Message); }
        }

        /// <summary>Pins are created here, where the map is running.</summary>
        private static void ClientTick()
        {
            Player me = Player.m_localPlayer;
            // Sent once per session, as soon as the local player exists.
            if (!s_requested && me != null)
            {
                s_requested = true;
                // the server answers only once it has looked; until then its change broadcast brings the list
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest);
            }
            Minimap map = Minimap.instance;
            if (map == null) return;

            bool pins = DeathRecapPlugin.ShowGraves.Value;
            if (!pins && s_pinsOut) RemovePins(map);
            if (pins && !s_pinsOut) { s_pinsOut = true; s_nextPinCheck = 0f; } // check the pins right away

            // Pending state is taken and cleared before Apply, so a list arriving later is kept
            // for the next tick.
            if (s_pending != null && me != null) { var list = s_pending; var quiet = s_pendingQuiet; s_pending = null; s_pendingQuiet = false; Apply(map, list, quiet, pins); }

            // Pins are checked at most every five seconds while pins are on.
            if (pins && Time.time >= s_nextPinCheck)
            {
                s_nextPinCheck = Time.time + 5f;
                KeepPins(map);
            }
        }

        private static void Apply(Minimap map, List<Grave> list, bool quiet, bool pins)
        {
            All = list; Version++;
            long me = MyId();
            var keep = new HashSet<ZDOID>();
            foreach (var g in list)
            {
                // Graves are skipped by player id; when MyId returns 0 no grave is skipped.
                if (me != 0L && g.Owner == me) continue; // the own grave has its own pin
                keep.Add(g.Id);
                // A grave already known keeps its pin and only gets the new position; it is not
                // announced again.
                if (s_shown.TryGetValue(g.Id, out var s)) { s.Grave = g; if (s.Pin != null) s.Pin.m_pos = g.Pos; continue; }
                s_shown[g.Id] = new Shown { Grave = g, Pin = pins && !PortalGraves.Open ? AddPin(map, g) : null };
                // Only new graves are announced, and never for the first list, a quiet list or
                // with announcements off.
                if (!s_firstList && !quiet && DeathRecapPlugin.AnnounceDeaths.Value) Announce(g, pins);
            }
            // The keys are copied with ToList because entries are removed inside the loop.
            foreach (var id in s_shown.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                var s = s_shown[id];
                if (s.Pin != null) map.RemovePin(s.Pin);
                s_shown.Remove(id);
            }
            s_firstList = false;
        }

        internal static long MyId()
        {
            // Returns 0 when there is no game or profile.
            return Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        }

        private static Minimap.PinData AddPin(Minimap map, Grave g)
        {
            // same type as the game's own death pins, not saved and not checked
            return map.AddPin(g.Pos, Minimap.PinType.Death, Label(g), false, false, 0L, default(PlatformUserID));
        }

        /// <summary>
        /// An empty name gives "Grave"; a name N gives "N's grave".
        /// </summary>
        internal static string Label(Grave g) => string.IsNullOrEmpty(g.Name) ? "Grave" : g.Name + "'s grave";

        /// <summary>Puts our pins back where they went missing from the map's list.</summary>
        private static void KeepPins(Minimap map)
        {
            // While PortalGraves.Open is true no pins are added back.
            if (s_shown.Count == 0 || PortalGraves.Open) return;
            var pins = MapPins != null ? MapPins(map) : null;
            // A pin the map no longer lists, or one never made, is created again.
            foreach (var s in s_shown.Values)
                if (s.Pin == null || (pins != null && !pins.Contains(s.Pin)))
                    s.Pin = AddPin(map, s.Grave);
        }

        private static void RemovePins(Minimap map)
        {
            // The entries stay in s_shown with null pins, so turning pins back on restores them
            // through KeepPins.
            foreach (var s in s_shown.Values) { if (s.Pin != null) map.RemovePin(s.Pin); s.Pin = null; }
            s_pinsOut = false;
        }

        private static void Announce(Grave g, bool pinned)
        {
            string name = string.IsNullOrEmpty(g.Name) ? "Someone" : g.Name;
            string where = "";
            try
            {
                // The place is optional; when the world or the text lookup is missing, or anything
                // throws, the message has no place.
                if (WorldGenerator.instance != null && Localization.instance != null)
                {
                    var biome = WorldGenerator.instance.GetBiome(g.Pos);
                    var loc = Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant());
                    if (biome == Heightmap.Biome.Ocean) where = " at sea";
                    else if (biome == Heightmap.Biome.Mountain) where = " in the mountains";
                    else if (!string.IsNullOrEmpty(loc) && !loc.StartsWith("[")) where = " in the " + loc;
                }
            }
            catch { }
            // For example: "Someone died at sea. Their grave is marked on your map."
            string text = name + " died" + where + "." + (pinned ? " Their grave is marked on your map." : "");
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
            // The same text goes to chat in a red tint.
            Chat.instance?.AddString("<color=#e07070>" + text + "</color>");
        }
    }

    /// <summary>
    /// Hooks Game.Start so the RPCs are registered again for each session.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GravePatches
    {
        [HarmonyPostfix]
        private static void GameStart()
        {
            // A failure here is logged and leaves sharing off for the session, because Tick needs
            // s_registered.
            try { Graves.Register(); }
            catch (Exception e) { DeathRecapPlugin.Log?.LogWarning("Registering shared graves failed: " + e.Message); }
        }
    }
}
