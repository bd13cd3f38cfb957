/*
 * Records each damage hit the local character takes, with its health before and after, in a
 * rolling history that is turned into a recap at death and shown in a draggable IMGUI window.
 * Record receives each hit and pairs it with the static Pending values only when PendingHit is
 * that very HitData object. OnLocalDeath only raises flags, and the next Update builds the recap
 * from the history and opens the window. Update then waits for a different, living local Player
 * instance before closing the window. BuildRecap sums damage by attacker and by type, counting
 * each kind of over-time damage once. OnGUI scales the window to fit the screen and keeps it on
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;


namespace DeathRecap
{
    /// <summary>
    /// The soft dependency lets BepInEx load this plugin after the TargetPortal plugin when that is
    /// installed, while still loading it when it is not.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(PortalGraves.TargetPortalGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class DeathRecapPlugin : BaseUnityPlugin
    {
        public const string Guid = "sylero.DeathRecap";
        public const string Name = "DeathRecap";
        public const string Version = "1.0.12";

        /// <summary>
        /// Set in Awake, so static code can reach the one loaded plugin.
        /// </summary>
        internal static DeathRecapPlugin Instance;
        internal static ConfigEntry<KeyboardShortcut> RecapKey;
        internal static ConfigEntry<bool> ShowOnDeath;
        internal static ConfigEntry<bool> KeepOpenAfterRespawn;
        internal static ConfigEntry<float> HistorySeconds;
        internal static ConfigEntry<int> MaxLines;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<bool> ShowGraves;
        internal static ConfigEntry<bool> AnnounceDeaths;
        internal static ConfigEntry<bool> ShareGraves;
        internal static ConfigEntry<bool> GravesOnPortalMap;
        /// <summary>
        /// Hits in time order, oldest first, trimmed to the last HistorySeconds and at most 500
        /// entries; emptied each time a recap is built.
        /// </summary>
        private readonly List<HitEntry> _history = new List<HitEntry>();
        /// <summary>
        /// Null until the first death of the session; the recap key only shows a message while it
        /// is null.
        /// </summary>
        private Recap _recap;
        private bool _show;
        /// <summary>
        /// Set by OnLocalDeath and consumed by the next Update, which builds the recap there.
        /// </summary>
        private bool _deathPending;
        /// <summary>
        /// The dead Player's instance id; a respawn is seen as a different living instance, and 0
        /// is stored when no player was passed.
        /// </summary>
        private int _deadPlayerId;
        private bool _awaitRespawn;
        private Vector2 _scroll;
        /// <summary>
        /// Position and size in the unscaled coordinates OnGUI works in; GUILayout.Window may
        /// resize it, and it is kept between openings.
        /// </summary>
        private Rect _window = new Rect(60f, 80f, 660f, 560f);
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;
        /// <summary>
        /// Created on the first draw, from the label style of the skin in use at that moment.
        /// </summary>
        private GUIStyle _bold, _rich;

        /// <summary>
        /// Record uses these for a hit only when PendingHit is the same object. PendingRaw includes
        /// the over-time part PendingDot, which Record subtracts to get the direct damage.
        /// </summary>
        internal static HitData PendingHit;
        internal static float PendingRaw;
        internal static HitData.DamageTypes PendingTypes;
        internal static float PendingDot;

        /// <summary>
        /// One damage event. Time is Time.time when it was recorded. Raw is damage before
        /// reductions, and Taken is the health that actually went.
        /// </summary>
        internal sealed class HitEntry
        {
            public float Time;
            public string Source;
            public float Raw;
            public float Taken;      // health actually removed
            public float HealthAfter;
            public float MaxHealth;
            public HitData.DamageTypes Types;
            public bool HasTypes;
            // Damage over time the hit set, and its kinds separated by " and "
            public float Dot;
            public string DotKinds;
            // A Burning or Poison tick without an attacker of its own
            public bool Tick;
        }

        /// <summary>
        /// A snapshot made at death. Hits runs newest first, so Hits[0] is the killing blow, and
        /// ByAttacker is sorted by damage taken, largest first.
        /// </summary>
        internal sealed class Recap
        {
            public DateTime When;
            public float DeathTime;
            public List<HitEntry> Hits = new List<HitEntry>();
            public List<KeyValuePair<string, float>> ByAttacker = new List<KeyValuePair<string, float>>();
            // Damage by damage type, before armour and resistances, summed over all the recorded hits
            public List<KeyValuePair<string, float>> ByType = new List<KeyValuePair<string, float>>();
        }

        /// <summary>
        /// Binds every setting before anything reads them. It then saves the config so the file
        /// lists every entry, and applies the Harmony patches.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            RecapKey = Config.Bind("1 - General", "Recap key", new KeyboardShortcut(KeyCode.End), Mine("Opens or closes the recap of your last death."));
            ShowOnDeath = Config.Bind("1 - General", "Show on death", true, Mine("Open the recap automatically when you die."));
            KeepOpenAfterRespawn = Config.Bind("1 - General", "Keep open after respawn", false, Mine("Keep the recap open after you respawn. When off, it closes as soon as you are back."));
            HistorySeconds = Config.Bind("2 - Recap", "Seconds of history", 30f, new ConfigDescription(Mine("How many seconds before your death the recap covers."), new AcceptableValueRange<float>(5f, 300f)));
            MaxLines = Config.Bind("2 - Recap", "Max hits listed", 25, new ConfigDescription(Mine("How many individual hits the recap lists."), new AcceptableValueRange<int>(5, 200)));
            Scale = Config.Bind("3 - Look", "Scale", 1f, new ConfigDescription(Mine("Size of the recap window."), new AcceptableValueRange<float>(0.6f, 2.5f)));
            ShowGraves = Config.Bind("4 - Graves", "Show graves of other players", true, Mine("Marks other players' graves on your map with a skull, until they have taken their things back. Needs DeathRecap on the host (or the dedicated server) too, which keeps track of the graves."));
            AnnounceDeaths = Config.Bind("4 - Graves", "Announce deaths", true, Mine("Says on screen and in the chat when another player dies, and in which biome. Needs DeathRecap on the host."));
            // This description is passed as it is, without the own-setting suffix, since it says
            // the host sets it.
            ShareGraves = Config.Bind("4 - Graves", "Share graves", true, "Tells every player where the others died. Off: no grave pins or death messages for anyone. Set by the host.");
            GravesOnPortalMap = Config.Bind("4 - Graves", "Graves on the portal map", true, Mine("For TargetPortal: when you walk into a portal and its map opens, your graves and the other players' graves are on it too (with TargetPortal's Hide map pins on, that map shows nothing but portals), and clicking a grave takes you there, the way clicking a portal does. TargetPortal's rules for what you may carry through apply. Needs DeathRecap on the host, which keeps track of the graves. Off: no graves on the portal map. Does nothing without TargetPortal."));
            Config.Save();

            // The Harmony id is the plugin Guid, so UnpatchSelf in OnDestroy removes only the
            // patches made under that id.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(DamagePatches));
            _harmony.PatchAll(typeof(GravePatches));
            _harmony.PatchAll(typeof(PortalGraves));
            FileLog.Info(Logger, $"{Name} {Version} loaded. Recap key: {RecapKey.Value}");
            Logger.LogInfo(Name + " " + Version + " loaded (details in LogOutput.log).");
        }

        private void OnDestroy() => _harmony?.UnpatchSelf();

        // Appended to every setting's description about who it is for, so that someone reading the config file of a
        // dedicated server or a host knows which of them they can change: each player's own
        private static string Mine(string text) =>
            text.EndsWith("Each player's own setting.") ? text : text + " Each player's own setting.";

        /// <summary>
        /// Reads the victim's health now and compares it with healthBefore, so it must run after
        /// the damage has been applied. For example, 80 before and 55 after gives Taken 25. A heal
        /// in between gives 0 rather than a negative amount.
        /// </summary>
        internal void Record(Character victim, HitData hit, float healthBefore)
        {
            try
            {
                float healthAfter = victim.GetHealth();
                float taken = Mathf.Max(0f, healthBefore - healthAfter);
                float raw = hit.GetTotalDamage();
                bool paired = ReferenceEquals(PendingHit, hit);
                float dot = paired ? PendingDot : 0f;
                // Drops events that change nothing worth listing: for example, a hit of 0.05 raw
                // damage that removed no health and set no damage over time.
                if (taken < 0.05f && raw < 0.1f && dot < 0.1f)
                {
                    return;
                }

                var entry = new HitEntry
                {
                    Time = Time.time,
                    Source = DescribeSource(hit),
                    Taken = taken,
                    HealthAfter = healthAfter,
                    MaxHealth = victim.GetMaxHealth(),
                };
                // A paired hit takes its total and types from the Pending values. For example,
                // PendingRaw 40 with PendingDot 12 gives Raw 28 and Dot 12. The hit also records
                // who set the over-time damage, so later ticks can be named after them.
                if (paired)
                {
                    entry.Raw = Mathf.Max(0f, PendingRaw - dot);
                    entry.Dot = dot;
                    entry.Types = PendingTypes;
                    entry.HasTypes = true;
                    if (dot >= 0.1f)
                    {
                        entry.DotKinds = DotKinds(PendingTypes);
                        RememberDotSource(hit, PendingTypes);
                    }
                }
                else
                {
                    entry.Raw = raw;
                    entry.Types = hit.m_damage;
                    entry.HasTypes = true;
                    // A Burning or Poisoned hit without an attacker counts as a tick of earlier
                    // over-time damage. Its own damage types are stored, and its name is replaced
                    // when TickSource knows who set that damage.
                    entry.Tick = (hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Poisoned)
                        && !hit.HaveAttacker();
                    if (entry.Tick)
                    {
                        // A tick is named after whoever caused the hit that set its damage over time, when that is known
                        var src = TickSource(hit);
                        if (src != null)
                        {
                            entry.Source = src;
                        }
                    }
                }

                // Cleared once an entry is made, so one set of Pending values describes at most
                // one entry.
                PendingHit = null;
                _history.Add(entry);

                // For example, with 30 seconds of history at Time.time 100, entries from before 70
                // are dropped. If more than 500 are left, the oldest go first, since the list is
                // in time order.
                float cutoff = Time.time - HistorySeconds.Value;
                _history.RemoveAll(h => h.Time < cutoff);
                if (_history.Count > 500)
                {
                    _history.RemoveRange(0, _history.Count - 500);
                }
            }
            catch (Exception e)
            {
                // Any failure loses only this hit and is logged at debug level, so damage handling
                // carries on.
                Logger.LogDebug("Record failed: " + e.Message);
            }
        }

        /// <summary>
        /// Does no work beyond setting flags; the recap is built on the next Update, with the time
        /// of that frame as its death time.
        /// </summary>
        internal void OnLocalDeath(Player player)
        {
            _deathPending = true;
            _deadPlayerId = player != null ? player.GetInstanceID() : 0;
            _awaitRespawn = true;
        }

        /// <summary>
        /// Players are named by their player name. Others get their hover name plus one star per
        /// level above 1, capped at 10: a level 3 creature gets two stars.
        /// </summary>
        private static string AttackerName(Character attacker)
        {
            if (attacker is Player p)
            {
                return p.GetPlayerName();
            }

            string name = attacker.GetHoverName();
            int stars = attacker.GetLevel() - 1;
            if (stars > 0)
            {
                name += " " + new string('★', Mathf.Min(stars, 10));
            }

            return name;
        }

        // The kinds of over-time damage a hit carries, joined with " and "; empty if it carries none
        private static string DotKinds(HitData.DamageTypes t)
        {
            var kinds = new List<string>(3);
            if (t.m_fire > 0.05f)
            {
                kinds.Add("fire");
            }

            if (t.m_poison > 0.05f)
            {
                kinds.Add("poison");
            }

            if (t.m_spirit > 0.05f)
            {
                kinds.Add("spirit");
            }

            return string.Join(" and ", kinds);
        }

        // Who caused the last hit of each kind of over-time damage: "" for the local player, null when unknown
        private static string s_fireFrom, s_spiritFrom, s_poisonFrom;

        /// <summary>
        /// Counts the recap summaries written to the log, so at most five are written per session.
        /// </summary>
        private static int s_recapLogs;

        /// <summary>
        /// Poisoned ticks use the poison source. Other ticks use the spirit source when the tick
        /// carries more spirit than fire, and the fire source otherwise. For example, a burning
        /// tick whose source is a named enemy reads "&lt;enemy&gt; (burning)", and one set by the
        /// local player reads "Burning (caused by you)".
        /// </summary>
        private static string TickSource(HitData hit)
        {
            string from = hit.m_hitType == HitData.HitType.Poisoned ? s_poisonFrom
                : hit.m_damage.m_spirit > hit.m_damage.m_fire ? s_spiritFrom : s_fireFrom;
            if (from == null)
            {
                return null;
            }

            string kind = HitTypeName(hit.m_hitType).ToLowerInvariant();
            return from.Length == 0 ? $"{HitTypeName(hit.m_hitType)} (caused by you)" : $"{from} ({kind})";
        }

        /// <summary>
        /// A paired hit with no attacker stores null, so the earlier known source for that kind is
        /// forgotten and later ticks keep their hit-type name.
        /// </summary>
        private static void RememberDotSource(HitData hit, HitData.DamageTypes t)
        {
            Character attacker = null;
            // A failure to resolve the attacker is treated as having none.
            try { attacker = hit.GetAttacker(); } catch { }
            // "" where it is this character, so its tick reads as such
            string from = attacker == null ? null : attacker == Player.m_localPlayer ? "" : AttackerName(attacker);
            if (t.m_fire > 0.05f)
            {
                s_fireFrom = from;
            }

            if (t.m_spirit > 0.05f)
            {
                s_spiritFrom = from;
            }

            if (t.m_poison > 0.05f)
            {
                s_poisonFrom = from;
            }
        }

        /// <summary>
        /// Names a hit's source. Known attackers are named, hits by the local player read as
        /// "Yourself" or "&lt;kind&gt; (caused by you)", and hits without an attacker fall back to
        /// the hit type's label.
        /// </summary>
        private static string DescribeSource(HitData hit)
        {
            string kind = HitTypeName(hit.m_hitType);
            Character attacker = null;
            try { attacker = hit.GetAttacker(); } catch { }
            if (attacker != null)
            {
                string name = AttackerName(attacker);
                if (attacker == Player.m_localPlayer)
                {
                    // A plain hit of one's own reads as "Yourself"; any other kind keeps its name
                    bool plainHit = hit.m_hitType == HitData.HitType.Undefined
                        || hit.m_hitType == HitData.HitType.Self
                        || hit.m_hitType == HitData.HitType.PlayerHit
                        || hit.m_hitType == HitData.HitType.EnemyHit;
                    return plainHit ? "Yourself" : kind + " (caused by you)";
                }
                // Burning, Poison and Freezing ticks name the source along with their kind
                bool tick = hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Poisoned
                    || hit.m_hitType == HitData.HitType.Freezing;
                return tick ? $"{name} ({kind.ToLowerInvariant()})" : name;
            }
            return kind;
        }

        /// <summary>
        /// Maps a hit type to the label shown in the recap; any type not listed reads "Unknown
        /// attacker".
        /// </summary>
        private static string HitTypeName(HitData.HitType t)
        {
            switch (t)
            {
                case HitData.HitType.EnemyHit: return "An enemy";
                case HitData.HitType.PlayerHit: return "Another player";
                case HitData.HitType.Self: return "Yourself";
                case HitData.HitType.Fall: return "Fall damage";
                case HitData.HitType.Drowning: return "Drowning";
                case HitData.HitType.Burning: return "Burning";
                case HitData.HitType.Freezing: return "Freezing";
                case HitData.HitType.Poisoned: return "Poison";
                case HitData.HitType.Water: return "Water";
                case HitData.HitType.Smoke: return "Smoke";
                case HitData.HitType.EdgeOfWorld: return "Edge of the world";
                case HitData.HitType.Impact: return "Hit by an object";
                case HitData.HitType.Cart: return "Cart";
                case HitData.HitType.Tree: return "Falling tree";
                case HitData.HitType.Structural: return "Falling building piece";
                case HitData.HitType.Turret: return "Turret";
                case HitData.HitType.Boat: return "Boat";
                case HitData.HitType.Stalagtite: return "Falling icicle";
                case HitData.HitType.Catapult: return "Catapult";
                case HitData.HitType.CinderFire: return "Cinder fire";
                case HitData.HitType.AshlandsOcean: return "Boiling sea";
                case HitData.HitType.Lava: return "Lava";
                case HitData.HitType.Obliterated: return "Obliterator";
                case HitData.HitType.Drawbridge: return "Drawbridge";
                default: return "Unknown attacker";
            }
        }

        /// <summary>
        /// Filters the history again against the current time, since Update may run a frame after
        /// the last Record. It then reverses the hits so the newest comes first.
        /// </summary>
        private void BuildRecap()
        {
            var recap = new Recap { When = DateTime.Now, DeathTime = Time.time };
            float cutoff = recap.DeathTime - HistorySeconds.Value;
            var hits = _history.Where(h => h.Time >= cutoff).ToList();
            hits.Reverse(); // newest first

            recap.Hits = hits;
            // Grouping is by the Source string, so two attackers with the same shown name are
            // summed together.
            recap.ByAttacker = hits.GroupBy(h => h.Source)
                .Select(g => new KeyValuePair<string, float>(g.Key, g.Sum(h => h.Taken)))
                .OrderByDescending(kv => kv.Value)
                .ToList();

            // A tick's kind is not counted again once an earlier hit already carried that kind
            var totals = new Dictionary<string, float>();
            bool pairedFire = false, pairedPoison = false, pairedSpirit = false;
            float dotFromTicks = 0f, dotCut = 0f;
            int tickShown = 0;
            // Walks from the oldest hit to the newest, so a hit that carried a kind of over-time
            // damage is seen before the ticks that follow it. For example, a hit with 20 fire and
            // then three ticks of 5 fire each give a Fire total of 20, with 15 in dotCut.
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                HitEntry e = hits[i];
                if (!e.HasTypes)
                {
                    continue;
                }

                // A tick's fire, poison and spirit count only when no earlier hit carried that
                // kind; its plain damage always counts as Other.
                if (e.Tick)
                {
                    tickShown++;
                    float fire = pairedFire ? 0f : e.Types.m_fire;
                    float poison = pairedPoison ? 0f : e.Types.m_poison;
                    float spirit = pairedSpirit ? 0f : e.Types.m_spirit;
                    Add(totals, "Fire", fire);
                    Add(totals, "Poison", poison);
                    Add(totals, "Spirit", spirit);
                    Add(totals, "Other", e.Types.m_damage);
                    // These two sums feed only the log line below. dotFromTicks is the tick damage
                    // that was counted, and dotCut is the part skipped as already counted.
                    dotFromTicks += fire + poison + spirit;
                    dotCut += e.Types.m_fire + e.Types.m_poison + e.Types.m_spirit - fire - poison - spirit;
                }
                else
                {
                    Add(totals, "Blunt", e.Types.m_blunt);
                    Add(totals, "Slash", e.Types.m_slash);
                    Add(totals, "Pierce", e.Types.m_pierce);
                    Add(totals, "Fire", e.Types.m_fire);
                    Add(totals, "Frost", e.Types.m_frost);
                    Add(totals, "Lightning", e.Types.m_lightning);
                    Add(totals, "Poison", e.Types.m_poison);
                    Add(totals, "Spirit", e.Types.m_spirit);
                    Add(totals, "Other", e.Types.m_damage);
                    // Once set, a flag stays set for every later tick in the window.
                    pairedFire |= e.Types.m_fire > 0.05f;
                    pairedPoison |= e.Types.m_poison > 0.05f;
                    pairedSpirit |= e.Types.m_spirit > 0.05f;
                }
            }

            // Drops types at 0.05 or less and sorts the rest, largest first.
            recap.ByType = totals.Where(kv => kv.Value > 0.05f).OrderByDescending(kv => kv.Value).ToList();
            if (s_recapLogs < 5)
            {
                s_recapLogs++;
                float dotFromHits = hits.Where(h => !h.Tick).Sum(h => h.Dot);
                Logger.LogInfo($"Recap: {hits.Count} hits in {HistorySeconds.Value:0} s, {tickShown} of them Burning/Poison ticks " +
                    $"({hits.Where(h => h.Tick).Sum(h => h.Taken):0} health). Fire/poison/spirit by type: {dotFromHits:0} from the hits that carried it, " +
                    $"{dotFromTicks:0} from ticks whose hit is older, {dotCut:0} in ticks not counted again. " +
                    $"Ticks named after their attacker: {hits.Count(h => h.Tick && h.Source != "Burning" && h.Source != "Poison")}.");
            }

            // The history is cleared, so the next death's recap holds only hits made after this
            // one.
            _recap = recap;
            _history.Clear();
        }

        /// <summary>
        /// Ignores zero and negative amounts, so a type appears in the totals only once some damage
        /// of it is added.
        /// </summary>
        private static void Add(Dictionary<string, float> d, string k, float v)
        {
            if (v <= 0f)
            {
                return;
            }

            d.TryGetValue(k, out float cur);
            d[k] = cur + v;
        }

        private void Update()
        {
            // Runs every frame, before and outside the try block, so a failure below does not stop
            // it.
            Graves.Tick();
            try
            {
                // Snapshot and open at the moment of death, so it still shows when the corpse drops and the respawn follows.
                if (_deathPending)
                {
                    _deathPending = false;
                    BuildRecap();
                    if (ShowOnDeath.Value)
                    {
                        _show = true;
                    }
                }

                // No hotkey while typing in the chat, console or another text field: the recap would open over it, and the
                // "Close" button on screen cannot be clicked while a text field has the keyboard.
                if (!IsTyping() && RecapKey.Value.IsDown())
                {
                    if (_recap == null)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "No death recorded yet this session");
                    }
                    else
                    {
                        _show = !_show;
                    }
                }

                // Closes the window once a new, living local Player instance exists, unless the
                // player has chosen to keep it open.
                if (_awaitRespawn)
                {
                    Player p = Player.m_localPlayer;
                    if (p != null && p.GetInstanceID() != _deadPlayerId && !p.IsDead())
                    {
                        _awaitRespawn = false;
                        if (!KeepOpenAfterRespawn.Value)
                        {
                            _show = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogDebug("Update failed: " + e.Message);
            }
        }

        /// <summary>
        /// Any exception counts as not typing, so the hotkey keeps working if one of these checks
        /// fails.
        /// </summary>
        private static bool IsTyping()
        {
            try
            {
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput())
                {
                    return true;
                }

                Chat c = Chat.instance;
                return c != null && c.HasFocus();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Draws with a scale matrix and the panel skin, and restores both afterwards so other
        /// OnGUI code is not affected.
        /// </summary>
        private void OnGUI()
        {
            if (!_show || _recap == null)
            {
                return;
            }

            try
            {
                Matrix4x4 prevMatrix = GUI.matrix;
                float s = FitScale(Scale.Value, _window);
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
                GUISkin prevSkin = GUI.skin;
                GUI.skin = PanelSkin.Get();
                // The window is clamped before drawing, for a changed resolution, and again after,
                // since dragging or resizing can move it off screen.
                _window = KeepOnScreen(_window, s);
                _window = GUILayout.Window(384679, _window, DrawWindow, "What killed you", GUI.skin.window);
                _window = KeepOnScreen(_window, s);
                GUI.skin = prevSkin;
                GUI.matrix = prevMatrix;
            }
            catch (Exception e)
            {
                Logger.LogDebug("OnGUI failed: " + e.Message);
            }
        }

        // A window wider than what fits on screen at the chosen scale would run off the right edge of it (OnGUI is drawn
        // full-size, not clipped to the resolution), so the scale is lowered, if need be right down to 0.3, enough for a
        // minimum-size window on a very low resolution.
        private static float FitScale(float scale, Rect window)
        {
            if (window.width > 1f)
            {
                scale = Mathf.Min(scale, Screen.width / window.width);
            }

            if (window.height > 1f)
            {
                scale = Mathf.Min(scale, Screen.height / window.height);
            }

            return Mathf.Max(0.3f, scale);
        }

        // A window whose remembered place is off screen (a lower resolution than it was moved on) comes up inside what there is
        // of the screen, in the unscaled coordinates OnGUI works in.
        private static Rect KeepOnScreen(Rect window, float scale)
        {
            float w = Screen.width / scale;
            float h = Screen.height / scale;
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, w - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, h - window.height));
            return window;
        }

        /// <summary>
        /// The panel skin is set again inside the window callback and restored in finally, even
        /// when drawing fails.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUISkin prevSkin = GUI.skin;
            GUI.skin = PanelSkin.Get();
            try
            {
                DrawWindowContent();
            }
            finally
            {
                GUI.skin = prevSkin;
            }
        }

        private void DrawWindowContent()
        {
            Recap r = _recap;
            if (_bold == null)
            {
                _bold = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, richText = true };
                _rich = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
            }

            // A recap with no hits shows only this note and the close row.
            if (r.Hits.Count == 0)
            {
                GUILayout.Label("No damage was recorded before this death (for example, it came from a console command or a mod).", _rich);
            }
            else
            {
                // Hits are newest first, so the first is the killing blow.
                HitEntry killer = r.Hits[0];
                GUILayout.Label($"Killing blow: <color=#ff6b5a>{Esc(killer.Source)}</color> for {killer.Taken:0} damage", _bold);

                // The span runs from the oldest hit in the recap to the death time. For example,
                // hits at 12 s and 20 s with death at 20.5 s show 8.5 s.
                float span = r.DeathTime - r.Hits[r.Hits.Count - 1].Time;
                float total = r.Hits.Sum(h => h.Taken);
                GUILayout.Label($"{r.Hits.Count} {(r.Hits.Count == 1 ? "hit" : "hits")}, {total:0} damage taken in the last {span:0.0} s before death", _rich);

                GUILayout.Space(6);
                GUILayout.Label("Damage by attacker", _bold);
                // Lists at most eight attackers, each with its share of the total taken: 30 of 120
                // shows as 25%.
                foreach (var kv in r.ByAttacker.Take(8))
                {
                    GUILayout.Label($"  {Esc(kv.Key)}: {kv.Value:0} ({(total > 0 ? kv.Value / total * 100f : 0f):0}%)", _rich);
                }

                if (r.ByType.Count > 0)
                {
                    GUILayout.Space(6);
                    GUILayout.Label("Damage by type (before armour and resistances)", _bold);
                    GUILayout.Label("  " + string.Join(", ", r.ByType.Select(kv => $"{kv.Key} {kv.Value:0}")), _rich);
                }

                GUILayout.Space(6);
                GUILayout.Label("Hits, newest first", _bold);
                _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(200));
                // Lists at most MaxLines hits inside a scroll view 200 units high, so a long list
                // does not stretch the window.
                foreach (HitEntry h in r.Hits.Take(MaxLines.Value))
                {
                    float ago = r.DeathTime - h.Time;
                    // The note appears when less than 35% of a raw hit got through. For example,
                    // Raw 40 and Taken 10 qualify, since 10 is under 14.
                    string note = h.Raw > 0.5f && h.Taken < h.Raw * 0.35f ? " (mostly blocked or resisted)" : "";
                    // A hit that only set damage over time shows just that
                    string lost = h.Raw < 0.5f && h.Taken < 0.5f && h.Dot >= 0.5f
                        ? ""
                        : $"lost {h.Taken:0} of {h.Raw:0}{note}";
                    if (h.Dot >= 0.5f)
                    {
                        lost += (lost.Length > 0 ? ", " : "") + $"+{h.Dot:0} {h.DotKinds} over time";
                    }

                    // Health left is shown no lower than 0.
                    GUILayout.Label($"  -{ago:0.0} s  {Esc(h.Source)}: {lost}, health left {Mathf.Max(0f, h.HealthAfter):0}/{h.MaxHealth:0}", _rich);
                }
                GUILayout.EndScrollView();
            }

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{RecapKey.Value} closes this and opens it again later.", _rich);
            if (GUILayout.Button("Close", GUILayout.Width(90)))
            {
                _show = false;
            }
            GUILayout.EndHorizontal();

            // Called last, with no rectangle, so the whole window can be dragged.
            GUI.DragWindow();
        }

        // Damage source names can include a player's name; strip tags so Unity's rich text parser can't treat them oddly.
        private static string Esc(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");
    }
}
