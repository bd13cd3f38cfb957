using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace DeathRecap
{
    /// <summary>
    /// When TargetPortal is installed, graves are drawn on its portal map too, and a click on one travels to it
    /// (if every carried item may be carried through under TargetPortal's item rule).
    /// </summary>
    internal static class PortalGraves
    {
        /// <summary>
        /// The same GUID serves for the lookup in Chainloader.PluginInfos and for the HarmonyAfter
        /// and HarmonyBefore ordering of the patches below.
        /// </summary>
        internal const string TargetPortalGuid = "org.bepinex.plugins.targetportal";

        /// <summary>
        /// Find looks only once, and later calls answer from the cached result, which depends on
        /// s_teleporting alone.
        /// </summary>
        private static bool s_looked;
        /// <summary>
        /// Any of these may stay null. Only s_teleporting is required for the feature; each of the
        /// others has its own reader that falls back to a default value.
        /// </summary>
        private static FieldInfo s_teleporting, s_allowsAll, s_portalType, s_ignoreItems;
        private static MethodInfo s_cancel;
        /// <summary>
        /// The Minimap whose Start added the pin type. The Update and click patches ignore every
        /// other instance.
        /// </summary>
        private static Minimap s_map;

        /// <summary>
        /// Ref yields null for a missing field. AddPinType refuses to start without VisibleTypes,
        /// MapPins and ScreenToWorld, and LeftClickTime is checked where it is used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, float> LeftClickTime = Ref<float>("m_leftClickTime");
        private static readonly AccessTools.FieldRef<Minimap, bool[]> VisibleTypes = Ref<bool[]>("m_visibleIconTypes");
        private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdate = Ref<bool>("m_pinUpdateRequired");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins = Ref<List<Minimap.PinData>>("m_pins");
        private static readonly MethodInfo ScreenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new[] { typeof(Vector3) });

        /// <summary>
        /// Catching here turns a missing field into null instead of an exception thrown from the
        /// static initializer, which would make the whole class unusable.
        /// </summary>
        private static AccessTools.FieldRef<Minimap, T> Ref<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<Minimap, T>(name); }
            catch { return null; }
        }

        /// <summary>
        /// A value of -1 means no pin type was added. FollowPortalMap returns at once in that case,
        /// and s_open then never becomes true, so clicks are never taken either.
        /// </summary>
        private static int s_pinType = -1;
        /// <summary>
        /// Maps each pin this class added to the grave it stands for. Hide removes exactly these
        /// keys, and a click searches only these pins.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, Graves.Grave> s_pins = new Dictionary<Minimap.PinData, Graves.Grave>();
        /// <summary>
        /// Holds the Graves.Version at the last Show. A different value while the map is open
        /// triggers a rebuild.
        /// </summary>
        private static int s_shownVersion = -1;
        /// <summary>
        /// Each counter caps its own kind of note at 60 lines, so notes written per rebuild or per
        /// click cannot flood the log.
        /// </summary>
        private static int s_logs;
        private static int s_clickLogs;
        private static bool s_failureLogged;

        /// <summary>True while grave pins are shown on the portal map.</summary>
        internal static bool Open { get { return s_open; } }
        private static bool s_open;

        /// <summary>
        /// A fileOnly note goes through FileLog, which writes to the disk log or falls back to
        /// debug output; other notes go to the plugin log at info level.
        /// </summary>
        private static void Note(string text, bool fileOnly = false)
        {
            if (s_logs >= 60) return;
            s_logs++;
            if (fileOnly) FileLog.Info(DeathRecapPlugin.Log, "Portal map graves: " + text);
            else if (DeathRecapPlugin.Log != null) DeathRecapPlugin.Log.LogInfo("Portal map graves: " + text);
        }

        private static void NoteClick(string text)
        {
            if (s_clickLogs >= 60) return;
            s_clickLogs++;
            if (DeathRecapPlugin.Log != null) DeathRecapPlugin.Log.LogInfo("Portal map graves: " + text);
        }

        /// <summary>Where the local player last died, so that grave can be shown before the host's list holds it.</summary>
        private static Vector3 s_freshGrave;

        /// <summary>True while a fallback pin for <see cref="s_freshGrave"/> is on the map.</summary>
        private static bool s_freshShown;

        /// <summary>
        /// Starting far in the past keeps Time.time minus s_freshAt well above FreshFor until a
        /// death happens. For example, at time 5 the difference is 5 + 1000 = 1005, which is at
        /// least 90, so no fallback pin is drawn.
        /// </summary>
        private static float s_freshAt = -1000f;

        /// <summary>How long after dying the fresh grave is drawn even if the host's list doesn't confirm it yet.</summary>
        private const float FreshFor = 90f;

        /// <summary>
        /// Only the local player's death is recorded. Its position and time drive the fallback pin
        /// in Show and its expiry in FollowPortalMap.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath")]
        private static void Died(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                s_freshGrave = __instance.transform.position;
                s_freshAt = Time.time;
                Graves.LookSoon();
            }
            catch { /* nothing of ours must break a death */ }
        }

        /// <summary>
        /// The types are resolved by name from TargetPortal's own assembly, and one summary line
        /// lists which members were found. The method returns true only when Teleporting is a
        /// usable static bool. An exception leaves s_teleporting null, so this and every later call
        /// return false.
        /// </summary>
        private static bool Find()
        {
            if (s_looked) return s_teleporting != null;
            s_looked = true;
            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(TargetPortalGuid, out info) || info == null || info.Instance == null)
                {
                    FileLog.Info(DeathRecapPlugin.Log, "TargetPortal isn't installed: Graves on the portal map does nothing.");
                    return false;
                }
                Assembly asm = info.Instance.GetType().Assembly;
                Type map = asm.GetType("TargetPortal.Map");
                Type portal = asm.GetType("TargetPortal.TargetPortal");
                Type icon = map != null ? map.GetNestedType("AddMinimapPortalIcon", BindingFlags.Public | BindingFlags.NonPublic) : null;
                s_teleporting = map != null ? AccessTools.Field(map, "Teleporting") : null;
                // PortalMapOpen reads this field with GetValue(null) and casts the result to bool,
                // so only a static bool field is kept.
                if (s_teleporting == null || s_teleporting.FieldType != typeof(bool) || !s_teleporting.IsStatic) s_teleporting = null;
                s_allowsAll = map != null ? AccessTools.Field(map, "PortalAllowsAllItems") : null;
                s_cancel = map != null ? AccessTools.Method(map, "CancelTeleport", Type.EmptyTypes) : null;
                s_portalType = icon != null ? AccessTools.Field(icon, "pinType") : null;
                s_ignoreItems = portal != null ? AccessTools.Field(portal, "ignoreItemsTeleport") : null;
                FileLog.Info(DeathRecapPlugin.Log, string.Format("TargetPortal {0} found: portal map {1}, ",
                    info.Metadata != null ? info.Metadata.Version : null,
                    s_teleporting != null ? "ok" : "NOT FOUND") +
                    "item rule " + (s_ignoreItems != null ? "ok" : "not found") +
                    ", portal's own rule " + (s_allowsAll != null ? "ok" : "not found") +
                    ", close " + (s_cancel != null ? "ok" : "not found") +
                    ", portal pins " + (s_portalType != null ? "ok" : "not found") + ".");
                if (s_teleporting == null && DeathRecapPlugin.Log != null)
                    DeathRecapPlugin.Log.LogWarning("This TargetPortal version is not one Graves on the portal map knows: no graves on its map.");
                return s_teleporting != null;
            }
            catch (Exception ex)
            {
                if (DeathRecapPlugin.Log != null) DeathRecapPlugin.Log.LogWarning("Looking for TargetPortal failed: " + ex.Message);
                s_teleporting = null;
                return false;
            }
        }

        /// <summary>
        /// Any failure to read TargetPortal's flag counts as the portal map being closed.
        /// </summary>
        private static bool PortalMapOpen()
        {
            try { return s_teleporting != null && (bool)s_teleporting.GetValue(null); }
            catch { return false; }
        }

        /// <summary>TargetPortal's rule for carried items: 0 = no unteleportable items, 1 = none unless the portal
        /// lets all through (the portal's own setting decides that), 2 = any.</summary>
        private static int ItemRule()
        {
            // The field is read as ConfigEntryBase, so the setting's concrete type need not be
            // known. Convert.ToInt32 turns the boxed value, such as an enum, into the rule number.
            try
            {
                ConfigEntryBase entry = s_ignoreItems != null ? s_ignoreItems.GetValue(null) as ConfigEntryBase : null;
                if (entry != null) return Convert.ToInt32(entry.BoxedValue);
            }
            catch { }
            // When the field is missing or cannot be read, rule 1 is used. Under rule 1 a click
            // goes through only if the portal lets everything through or the player carries
            // nothing blocked.
            return 1;
        }

        /// <summary>
        /// Reads as false when the field is missing or cannot be read.
        /// </summary>
        private static bool PortalLetsAllThrough()
        {
            try { return s_allowsAll != null && (bool)s_allowsAll.GetValue(null); }
            catch { return false; }
        }

        /// <summary>
        /// A value of -1 makes ClickGrave skip the portal-distance check, so a shown grave within
        /// reach always takes the click.
        /// </summary>
        private static int PortalPinType()
        {
            try { return s_portalType != null ? Convert.ToInt32(s_portalType.GetValue(null)) : -1; }
            catch { return -1; }
        }

        /// <summary>Runs after TargetPortal's own patch of <see cref="Minimap.Start"/> and adds a pin type of our own,
        /// drawn with the death skull.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Minimap), "Start"), HarmonyAfter(TargetPortalGuid), HarmonyPriority(Priority.Low)]
        private static void AddPinType(Minimap __instance)
        {
            // Every new Minimap start resets all state, since pins and the map reference from an
            // earlier instance no longer apply.
            s_pins.Clear();
            s_open = false;
            s_freshShown = false;
            s_freshAt = -1000f;
            s_pinType = -1;
            s_map = null;
            try
            {
                // If anything is missing, s_pinType stays -1 and every patch stays idle.
                if (!Find() || VisibleTypes == null || MapPins == null || ScreenToWorld == null) return;
                bool[] visible = VisibleTypes(__instance);
                if (visible == null) return;
                Sprite sprite = null;
                foreach (Minimap.SpriteData data in __instance.m_icons)
                    if (data.m_name == Minimap.PinType.Death) { sprite = data.m_icon; break; }
                // The new pin type's number is the current length of the visible-types array. For
                // example, with 20 entries (types 0 to 19) the graves become type 20 and the array
                // grows to 21 entries. The new slot starts false, so the graves stay hidden until
                // Show. The skull sprite may be null if no Death icon exists.
                int index = visible.Length;
                bool[] extended = new bool[index + 1];
                Array.Copy(visible, extended, index);
                VisibleTypes(__instance) = extended;
                __instance.m_icons.Add(new Minimap.SpriteData { m_name = (Minimap.PinType)index, m_icon = sprite });
                s_pinType = index;
                s_map = __instance;
                Note(string.Format("pin type {0} added (TargetPortal's portal pins are type {1}), skull icon {2}.",
                    index, PortalPinType(), sprite != null ? "found" : "MISSING"), true);
            }
            catch (Exception ex)
            {
                // Resetting to -1 keeps the Update and click patches idle after a partial failure.
                s_pinType = -1;
                if (DeathRecapPlugin.Log != null) DeathRecapPlugin.Log.LogWarning("Adding the portal map's grave pins failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The pins show only when the config option is on, TargetPortal's flag is set and the map
        /// is in large mode. Opening shows them and closing hides them. While the map stays open,
        /// the pins are rebuilt when Graves.Version changes or when a fallback pin's 90 s run out.
        /// For example, after a death at time 100 the fallback pin is drawn; at time 190, 190 - 100
        /// = 90, so the pins are rebuilt and the fallback is dropped unless the host list now holds
        /// that grave.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Minimap), "Update")]
        private static void FollowPortalMap(Minimap __instance)
        {
            if (s_pinType < 0 || __instance != s_map) return;
            try
            {
                bool show = DeathRecapPlugin.GravesOnPortalMap.Value && PortalMapOpen() && __instance.m_mode == Minimap.MapMode.Large;
                if (show && !s_open) { s_open = true; Show(__instance, "opened"); }
                else if (!show && s_open) { s_open = false; Hide(__instance, "closed"); }
                else if (show && (s_shownVersion != Graves.Version || (s_freshShown && Time.time - s_freshAt >= FreshFor)))
                {
                    Hide(__instance, null);
                    Show(__instance, "new grave list from the host");
                }
            }
            catch (Exception ex)
            {
                // s_failureLogged is never reset, so only the first failure in a session is
                // written.
                if (!s_failureLogged)
                {
                    s_failureLogged = true;
                    if (DeathRecapPlugin.Log != null) DeathRecapPlugin.Log.LogWarning("Graves on the portal map failed (reported once): " + ex);
                }
            }
        }

        /// <summary>
        /// The version is stored first, so a rebuild triggered by a version change is not repeated
        /// the next frame. One pin is added per grave in Graves.All. An id of 0 from MyId marks no
        /// grave as the player's own.
        /// </summary>
        private static void Show(Minimap map, string why)
        {
            s_shownVersion = Graves.Version;
            long mine = Graves.MyId();
            int mineCount = 0, othersCount = 0;
            bool confirmedFresh = false;
            bool fallback = Time.time - s_freshAt < FreshFor;
            foreach (Graves.Grave grave in Graves.All)
            {
                bool own = mine != 0 && grave.Owner == mine;
                if (own) mineCount++; else othersCount++;
                // Within the fallback window, an own grave within 10 m of the death spot confirms
                // it, measured on XZ only, so height is ignored. For example, a death at (100, 30,
                // 200) and a grave at (106, 25, 204) are sqrt(36 + 16) ≈ 7.2 m apart, which
                // confirms it.
                if (own && fallback && Utils.DistanceXZ(grave.Pos, s_freshGrave) < 10f) confirmedFresh = true;
                Minimap.PinData pin = map.AddPin(grave.Pos, (Minimap.PinType)s_pinType, own ? "Your grave" : Graves.Label(grave), false, false, 0L, default(PlatformUserID));
                if (pin != null) s_pins[pin] = grave;
            }
            if (fallback && !confirmedFresh)
            {
                // This client's own grave is not in the host's list yet: draw it where the death happened.
                Graves.Grave own = new Graves.Grave { Pos = s_freshGrave, Name = "", Owner = mine };
                Minimap.PinData pin = map.AddPin(own.Pos, (Minimap.PinType)s_pinType, "Your grave", false, false, 0L, default(PlatformUserID));
                if (pin != null) { s_pins[pin] = own; mineCount++; s_freshShown = true; }
                Note(string.Format("your grave from {0:0} s ago isn't in the host's list yet: pinned where you died.", Time.time - s_freshAt), false);
            }
            bool[] visible = VisibleTypes(map);
            // The slot is turned on, and the pin-update flag raised, only when it is in range and
            // currently off.
            if (visible != null && s_pinType < visible.Length && !visible[s_pinType])
            {
                visible[s_pinType] = true;
                PinUpdate(map) = true;
            }
            if (why != null)
                Note(string.Format("portal map {0}: {1} grave pins ({2} yours, {3} other players'); item rule {4}, ", why, s_pins.Count, mineCount, othersCount, ItemRule()) +
                    string.Format("this portal lets everything through: {0}.", PortalLetsAllThrough()), false);
        }

        /// <summary>
        /// Removes every pin this class added and clears the fresh marker so the next Show decides
        /// about the fallback again. A null why makes the removal silent, as in the rebuild path.
        /// </summary>
        private static void Hide(Minimap map, string why)
        {
            int count = s_pins.Count;
            foreach (Minimap.PinData pin in s_pins.Keys) map.RemovePin(pin);
            s_pins.Clear();
            s_freshShown = false;
            bool[] filter = VisibleTypes(map);
            // This mirrors Show: the grave pin type is switched off and the pin-update flag is
            // raised only when it was on.
            if (filter != null && s_pinType < filter.Length && filter[s_pinType])
            {
                filter[s_pinType] = false;
                PinUpdate(map) = true;
            }
            if (why != null) Note(string.Format("portal map {0}: {1} grave pins taken off.", why, count), false);
        }

        /// <summary>A click on a grave pin on the portal map is answered at once: the teleport is ours
        /// (<see cref="Character.TeleportTo"/>) and the map closes. The patch runs before TargetPortal's own, and
        /// leaves the click to it when a portal pin is nearer than the grave.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "OnMapLeftClick"), HarmonyBefore(TargetPortalGuid), HarmonyPriority(Priority.First)]
        private static bool ClickGrave(Minimap __instance)
        {
            // Returning true lets the original click handling run, including TargetPortal's patch.
            // This method returns false only after taking the click for a grave.
            if (!s_open || s_pins.Count == 0 || __instance != s_map) return true;
            try
            {
                if (!PortalMapOpen()) return true;
                Player player = Player.m_localPlayer;
                if (player == null) return true;
                // The screen point under the pointer is turned into a world position by the map's
                // own private method, called through reflection.
                Vector3 worldPos = (Vector3)ScreenToWorld.Invoke(__instance, new object[] { ZInput.pointerPosition });
                // The reach grows with the large map's zoom. For example, a remove radius of 10 at
                // zoom 0.5 gives 10 × 0.5 × 2 = 10 m.
                float radius = __instance.m_removeRadius * __instance.LargeZoom * 2f;
                Minimap.PinData grave = null;
                float distance = float.MaxValue;
                // Only pins whose UI element is active count, and the nearest one within reach is
                // chosen.
                foreach (Minimap.PinData pin in s_pins.Keys)
                {
                    if (!Shown(pin)) continue;
                    float d = Utils.DistanceXZ(worldPos, pin.m_pos);
                    if (d < radius && d < distance) { grave = pin; distance = d; }
                }
                if (grave == null) return true;
                int portalType = PortalPinType();
                float portalDistance = float.MaxValue;
                List<Minimap.PinData> all = MapPins(__instance);
                // The nearest shown portal pin is measured among all map pins. When a portal is
                // strictly nearer, TargetPortal gets the click, and a tie goes to the grave.
                if (portalType >= 0 && all != null)
                    foreach (Minimap.PinData pin in all)
                        if ((int)pin.m_type == portalType && Shown(pin)) portalDistance = Mathf.Min(portalDistance, Utils.DistanceXZ(worldPos, pin.m_pos));
                Graves.Grave g = s_pins[grave];
                if (portalDistance < distance)
                {
                    NoteClick(string.Format("click at {0:0},{1:0}: a portal is nearer ({2:0} m) than {3} ({4:0} m): left to TargetPortal.",
                        worldPos.x, worldPos.z, portalDistance, grave.m_name, distance));
                    return true;
                }
                int rule = ItemRule();
                bool allowsAll = PortalLetsAllThrough();
                // Rule 2 always passes. Rule 0 always checks the inventory, and any other rule
                // checks it unless the portal lets everything through. For example, with rule 1
                // and allowsAll true, no check is made. When the check fails, the click falls
                // through to TargetPortal.
                if (rule != 2 && (rule == 0 || !allowsAll) && !player.IsTeleportable(false))
                {
                    NoteClick(string.Format("click on {0}: you carry something that can't go through (item rule {1}, portal lets everything through: {2}).",
                        grave.m_name, rule, allowsAll));
                    return true;
                }
                // The destination is one unit above the stored grave position.
                Vector3 dest = g.Pos + Vector3.up;
                if (LeftClickTime != null) LeftClickTime(__instance) = 0f;
                // The map is switched back to small mode first. TargetPortal's CancelTeleport is
                // then called only if its flag is still set, and the teleport is started last.
                __instance.SetMapMode(Minimap.MapMode.Small);
                if (PortalMapOpen() && s_cancel != null) s_cancel.Invoke(null, null);
                bool ok = player.TeleportTo(dest, player.transform.rotation, true);
                NoteClick(string.Format("click on {0} ({1:0} m from the click, reach {2:0} m; nearest portal {3}): ",
                    grave.m_name, distance, radius, portalDistance < float.MaxValue ? portalDistance.ToString("0") + " m" : "none") +
                    string.Format("travelling to {0:0.0}, {1:0.0}, {2:0.0}: {3}.", dest.x, dest.y, dest.z,
                        ok ? "on the way" : "the game said no (already travelling?)"));
                if (!ok) player.Message(MessageHud.MessageType.Center, "You can't travel to the grave right now.");
                // The click is consumed even when TeleportTo refuses, and the player is told so on
                // screen.
                return false;
            }
            catch (Exception ex)
            {
                if (DeathRecapPlugin.Log != null) DeathRecapPlugin.Log.LogWarning("Travelling to a grave failed: " + ex.Message);
                // On an exception the click is passed on, so normal map handling still happens.
                return true;
            }
        }

        /// <summary>
        /// A pin counts as shown only when its UI element exists and is active in the hierarchy,
        /// which matches what the player can actually click.
        /// </summary>
        private static bool Shown(Minimap.PinData pin)
        {
            return pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy;
        }
    }

    /// <summary>Panels as GUI skins: a dark wood frame and gold text.</summary>
    internal static class PanelSkin
    {
        /// <summary>
        /// Built on the first Get call and reused afterwards.
        /// </summary>
        private static GUISkin s_skin;

        /// <summary>
        /// The skin is copied from GUI.skin, which Unity allows only during OnGUI, so the first
        /// call must happen there. Each style is replaced by a new GUIStyle copy before it is
        /// changed.
        /// </summary>
        internal static GUISkin Get()
        {
            if (s_skin != null) return s_skin;
            GUISkin skin = UnityEngine.Object.Instantiate(GUI.skin);
            // HideAndDontSave keeps the skin out of scene saves and out of the hierarchy, and
            // stops scene unloads from destroying it.
            skin.hideFlags = HideFlags.HideAndDontSave;
            Color text = new Color(0.95f, 0.93f, 0.88f);
            Color gold = new Color(0.93f, 0.78f, 0.45f);
            Color frameColor = new Color(0.62f, 0.48f, 0.26f);
            skin.window = new GUIStyle(skin.window);
            SetAll(skin.window, Tex(new Color(0.09f, 0.08f, 0.07f, 0.97f), frameColor), gold);
            skin.window.border = new RectOffset(3, 3, 3, 3);
            // The 38 px top padding keeps the content below the header, and the -30 px content
            // offset lifts the title into that header.
            skin.window.padding = new RectOffset(14, 14, 38, 14);
            skin.window.contentOffset = new Vector2(0f, -30f);
            skin.window.fontSize = 20;
            skin.window.fontStyle = FontStyle.Bold;
            skin.window.alignment = TextAnchor.UpperCenter;
            skin.label = new GUIStyle(skin.label) { fontSize = 16 };
            SetText(skin.label, text);
            skin.button = new GUIStyle(skin.button) { fontSize = 15, padding = new RectOffset(8, 8, 5, 5), border = new RectOffset(2, 2, 2, 2) };
            Texture2D button = Tex(new Color(0.22f, 0.19f, 0.15f, 1f), frameColor);
            SetAll(skin.button, button, text);
            skin.button.hover.background = Tex(new Color(0.32f, 0.27f, 0.2f, 1f), gold);
            skin.button.active.background = Tex(new Color(0.15f, 0.13f, 0.1f, 1f), gold);
            // The on* states are the ones used for buttons drawn in their selected or on state, so
            // every chosen button looks the same whether hovered or pressed.
            Texture2D chosen = Tex(new Color(0.50f, 0.37f, 0.16f, 1f), gold);
            skin.button.onNormal.background = chosen;
            skin.button.onHover.background = chosen;
            skin.button.onActive.background = chosen;
            skin.textField = new GUIStyle(skin.textField) { fontSize = 16, padding = new RectOffset(6, 6, 5, 5), border = new RectOffset(2, 2, 2, 2) };
            SetAll(skin.textField, Tex(new Color(0.03f, 0.03f, 0.03f, 1f), frameColor), Color.white);
            skin.textField.focused.background = Tex(new Color(0.03f, 0.03f, 0.03f, 1f), gold);
            skin.textField.onFocused.background = skin.textField.focused.background;
            skin.toggle = new GUIStyle(skin.toggle) { fontSize = 15 };
            SetText(skin.toggle, text);
            s_skin = skin;
            return skin;
        }

        /// <summary>
        /// Sets the text color for all eight normal, focused and on states, so the color never
        /// changes with interaction.
        /// </summary>
        private static void SetText(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        /// <summary>
        /// Sets one background for all eight states, then the text color. The callers afterwards
        /// override the states that should differ.
        /// </summary>
        private static void SetAll(GUIStyle style, Texture2D background, Color color)
        {
            style.normal.background = background;
            style.hover.background = background;
            style.active.background = background;
            style.focused.background = background;
            style.onNormal.background = background;
            style.onHover.background = background;
            style.onActive.background = background;
            style.onFocused.background = background;
            SetText(style, color);
        }

        /// <summary>
        /// Builds an 8×8 texture with a 2-pixel frame and a 4×4 fill in the middle. A pixel with x
        /// or y in 0–1 or 6–7 gets the frame color. With a style border of 2 or 3, the edges stay
        /// fixed while the middle stretches, and point filtering keeps the frame edges sharp.
        /// </summary>
        private static Texture2D Tex(Color fill, Color frame)
        {
            Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[64];
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    pixels[y * 8 + x] = x < 2 || y < 2 || x >= 6 || y >= 6 ? frame : fill;
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }
    }

    /// <summary>Puts a line straight into BepInEx's disk log, falling back to the source's debug output.</summary>
    internal static class FileLog
    {
        /// <summary>
        /// Found once. s_looked stops the search from repeating even when no disk listener exists.
        /// </summary>
        private static DiskLogListener s_disk;
        private static bool s_looked;

        /// <summary>
        /// The line is passed straight to the disk listener at info level, bypassing the other
        /// listeners. If no disk listener exists or the call throws, it falls back to the source's
        /// LogDebug, and that call's failure is swallowed too.
        /// </summary>
        internal static void Info(ManualLogSource src, string msg)
        {
            try
            {
                if (!s_looked)
                {
                    s_looked = true;
                    foreach (ILogListener listener in BepInEx.Logging.Logger.Listeners)
                    {
                        DiskLogListener disk = listener as DiskLogListener;
                        if (disk != null) { s_disk = disk; break; }
                    }
                }
                if (s_disk != null)
                {
                    s_disk.LogEvent(src, new LogEventArgs(msg, LogLevel.Info, src));
                    return;
                }
            }
            catch (Exception) { }
            try
            {
                if (src != null) src.LogDebug(msg);
            }
            catch (Exception) { }
        }
    }
}
