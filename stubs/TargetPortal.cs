// Stand-in for the TargetPortal mod (a soft dependency of the plugin, found by reflection): a plugin with its item
// rule in its own settings file, and a portal map that opens when the player walks into a portal.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TargetPortal
{
    /// <summary>Whether items that may not go through portals keep the player from travelling.</summary>
    public enum ItemRule { Never = 0, IfPortalAllows = 1, Always = 2 }

    [BepInPlugin("org.bepinex.plugins.targetportal", "TargetPortal", "1.0.0")]
    public class TargetPortal : BaseUnityPlugin
    {
        public static ConfigEntry<ItemRule> ignoreItemsTeleport;

        private void Awake()
        {
            ignoreItemsTeleport = Config.Bind("1 - General", "Ignore item teleport restrictions", ItemRule.IfPortalAllows,
                "Never: nothing that may not go through portals may be carried. IfPortalAllows: only through a portal that lets everything through. Always: anything may be carried.");
            Config.Save();
        }
    }

    public static class Map
    {
        public static bool Teleporting;
        public static bool PortalAllowsAllItems;
        private static readonly List<Minimap.PinData> s_portalPins = new List<Minimap.PinData>();

        public static class AddMinimapPortalIcon
        {
            public static Minimap.PinType pinType = Minimap.PinType.Icon4;
        }

        /// <summary>The player walks into a portal: its map opens with the known portals pinned.</summary>
        public static void EnterPortal(bool allowsAllItems, IEnumerable<Vector3> portals)
        {
            Teleporting = true;
            PortalAllowsAllItems = allowsAllItems;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            foreach (Vector3 pos in portals)
                s_portalPins.Add(Minimap.instance.AddPin(pos, AddMinimapPortalIcon.pinType, "Portal", false, false, 0L, default));
        }

        /// <summary>Closes the portal map and takes its portal pins off.</summary>
        public static void CancelTeleport()
        {
            Teleporting = false;
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            foreach (Minimap.PinData pin in s_portalPins) Minimap.instance.RemovePin(pin);
            s_portalPins.Clear();
        }
    }
}
