// The host's part: loads TargetPortal and the plugin through the stand-in chainloader into the stand-in world, then
// turns each typed command into the player's or the world's action and runs one frame after it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DeathRecap;
using UnityEngine;

/// <summary>
/// Turns each typed command into a change of the player, the world or the input, then advances the
/// world one frame; all state lives in the world and in the two fields below.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Game time of one frame in seconds; "wait" and every loop pass advance the world in steps of
    /// this size.
    /// </summary>
    private const float FrameSeconds = 0.1f;

    private const string Help = @"Commands:
  hit NAME LEVEL TYPE=AMOUNT ...   a creature hits you (types: blunt slash pierce fire frost lightning poison spirit damage)
  pvp NAME TYPE=AMOUNT ...         another player hits you
  self TYPE=AMOUNT ...             you hit yourself
  env HITTYPE AMOUNT               a hit with no attacker (Fall, Drowning, Smoke, ...)
  wait SECONDS                     game time passes
  key KEYNAME                      a key goes down (key End toggles the recap)
  click TEXT                       clicks the button TEXT in the window
  chat on|off                      the chat has the keyboard or not
  respawn | armour N | carry on|off (an item that may not go through portals)
  set KEY VALUE                    changes one of the plugin's settings (set Share graves false)
  die NAME X Z                     another player dies at X,Z
  loot NAME                        that player's grave is emptied (loot me: your own)
  portal [all] X Z [X Z ...]       you walk into a portal (all: it lets every item through); its map opens
  mapclick X Z | closemap | map    click the large map, close it, list the map's pins
  screen W H                       the screen size";

    private static ConfigFile s_config;
    /// <summary>
    /// Keyed by "name/level", so repeated hits from the same name and level come from one Character
    /// rather than a new one each time.
    /// </summary>
    private static readonly Dictionary<string, Character> s_attackers = new Dictionary<string, Character>();

    private static void Main()
    {
        World.Create();
        // TargetPortal is loaded before DeathRecap; only DeathRecap's ConfigFile is kept, so "set"
        // can reach only its settings.
        Chainloader.LoadPlugin(typeof(TargetPortal.TargetPortal));
        s_config = Chainloader.LoadPlugin(typeof(DeathRecapPlugin)).Config;
        string settings = Path.Combine("BepInEx", "config", DeathRecapPlugin.Guid + ".cfg");
        Say($"Settings in {settings}, log in {Path.Combine("BepInEx", "LogOutput.log")}:");
        // Keeps just the "key = value" lines of the settings file, skipping its "#" comment and
        // description lines.
        foreach (string line in File.ReadAllLines(settings).Where(l => !l.StartsWith("#") && l.Contains(" = "))) Say("  " + line);
        // One frame runs before the log is shown, so whatever the plugins log on their first frame
        // is already in the file.
        Engine.Step(FrameSeconds);
        Say("The log so far:");
        foreach (string line in File.ReadAllLines(Path.Combine("BepInEx", "LogOutput.log"))) Say("  " + line);
        Say("Type a command (an empty line lists them).");
        string input;
        // ReadLine gives null at end of input, which ends the program.
        while ((input = System.Console.ReadLine()) != null)
        {
            string[] words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Any command Run refuses, including an empty line, prints the command list.
            if (!Run(words)) Say(Help);
            // A frame runs after every line, refused or not, so anything a command queues is
            // handled before the next one.
            Engine.Step(FrameSeconds);
        }
    }

    private static void Say(string text) => System.Console.WriteLine(text);

    /// <summary>
    /// Invariant culture, so "1.5" reads the same whatever the machine's locale.
    /// </summary>
    private static bool Number(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Returns false only for an unknown command or bad arguments, which makes Main print the help;
    /// a command that runs but finds nothing still returns true.
    /// </summary>
    private static bool Run(string[] w)
    {
        if (w.Length == 0) return false;
        Player me = Player.m_localPlayer;
        switch (w[0])
        {
            case "hit":
                if (w.Length < 3 || !int.TryParse(w[2], out int level)) return false;
                return Hit(Attacker(w[1], () => new Character(w[1], level), level), HitData.HitType.EnemyHit, w.Skip(3));
            case "pvp":
                // The attacker's player id is the stable hash of its name and its level is 0, so
                // the same name always gives the same id.
                return w.Length >= 2 && Hit(Attacker(w[1], () => new Player(w[1], w[1].GetStableHashCode()), 0), HitData.HitType.PlayerHit, w.Skip(2));
            case "self":
                return Hit(me, HitData.HitType.Self, w.Skip(1));
            case "env":
            {
                // The hit type name is matched ignoring case, and the amount goes into the
                // typeless m_damage; no attacker is set.
                if (w.Length != 3 || !Enum.TryParse(w[1], true, out HitData.HitType type) || !Number(w[2], out float amount)) return false;
                var hit = new HitData { m_hitType = type };
                hit.m_damage.m_damage = amount;
                me.Damage(hit);
                return true;
            }
            case "wait":
                if (w.Length != 2 || !Number(w[1], out float seconds)) return false;
                // "wait 1" runs 10 frames and "wait 0.04" runs none, apart from the frame Main
                // runs after every command.
                for (int i = 0; i < Math.Round(seconds / FrameSeconds); i++) Engine.Step(FrameSeconds);
                return true;
            case "key":
                if (w.Length != 2 || !Enum.TryParse(w[1], true, out KeyCode key)) return false;
                Input.QueueKeyDown(key);
                return true;
            case "click":
                if (w.Length < 2) return false;
                GUI.Click(string.Join(" ", w.Skip(1)));
                return true;
            case "chat":
                return OnOff(w, on => Chat.instance.m_hasFocus = on);
            case "carry":
                return OnOff(w, on => me.m_carriesNonTeleportable = on);
            case "respawn":
                World.Respawn();
                return true;
            case "armour":
                if (w.Length != 2 || !Number(w[1], out float armour)) return false;
                me.m_armor = armour;
                return true;
            case "set":
                // Every word between "set" and the last one forms the key: "set Share graves
                // false" gives key "Share graves" and value "false".
                return w.Length >= 3 && Set(string.Join(" ", w.Skip(1).Take(w.Length - 2)), w[w.Length - 1]);
            case "die":
                if (w.Length != 4 || !Number(w[2], out float x) || !Number(w[3], out float z)) return false;
                World.KillPlayer(w[1], x, z);
                return true;
            case "loot":
                return w.Length == 2 && Loot(w[1]);
            case "portal":
            {
                bool all = w.Length > 1 && w[1] == "all";
                // An unparsable number becomes NaN so the check below can refuse the whole
                // command.
                float[] n = w.Skip(all ? 2 : 1).Select(t => Number(t, out float v) ? v : float.NaN).ToArray();
                if (n.Length == 0 || n.Length % 2 != 0 || n.Any(float.IsNaN)) return false;
                // Numbers pair up as X,Z on the ground plane: "portal all 10 20 30 40" gives
                // (10,0,20) and (30,0,40).
                TargetPortal.Map.EnterPortal(all, Enumerable.Range(0, n.Length / 2).Select(i => new Vector3(n[2 * i], 0f, n[2 * i + 1])));
                return true;
            }
            case "mapclick":
                if (w.Length != 3 || !Number(w[1], out float cx) || !Number(w[2], out float cz)) return false;
                // The pointer's x holds the typed X and its y the typed Z.
                ZInput.pointerPosition = new Vector3(cx, cz, 0f);
                // This only marks the click; it is handled during the frame Main runs next.
                Minimap.instance.LeftClick();
                return true;
            case "closemap":
                TargetPortal.Map.CancelTeleport();
                return true;
            case "map":
                Say($"You are at {me.transform.position}. Map ({Minimap.instance.m_mode}), {Minimap.instance.m_pins.Count} pins:");
                foreach (Minimap.PinData pin in Minimap.instance.m_pins) Say($"  {pin.m_type} \"{pin.m_name}\" at {pin.m_pos}");
                return true;
            case "screen":
                if (w.Length != 3 || !int.TryParse(w[1], out int width) || !int.TryParse(w[2], out int height)) return false;
                Screen.width = width;
                Screen.height = height;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Create runs only on the first use of a name and level; after that the cached Character is
    /// returned.
    /// </summary>
    private static Character Attacker(string name, Func<Character> create, int level)
    {
        string id = name + "/" + level;
        if (!s_attackers.TryGetValue(id, out Character c)) s_attackers[id] = c = create();
        return c;
    }

    /// <summary>
    /// Returns false at the first malformed or unknown part before any damage is dealt, so a bad
    /// command never lands a partial hit.
    /// </summary>
    private static bool Hit(Character attacker, HitData.HitType type, IEnumerable<string> damage)
    {
        var hit = new HitData { m_hitType = type };
        foreach (string part in damage)
        {
            // Parts of one type add up: "blunt=5 blunt=3" gives 8 blunt; no parts at all gives a
            // hit of zero damage.
            string[] kv = part.Split('=');
            if (kv.Length != 2 || !Number(kv[1], out float v)) return false;
            switch (kv[0])
            {
                case "blunt": hit.m_damage.m_blunt += v; break;
                case "slash": hit.m_damage.m_slash += v; break;
                case "pierce": hit.m_damage.m_pierce += v; break;
                case "fire": hit.m_damage.m_fire += v; break;
                case "frost": hit.m_damage.m_frost += v; break;
                case "lightning": hit.m_damage.m_lightning += v; break;
                case "poison": hit.m_damage.m_poison += v; break;
                case "spirit": hit.m_damage.m_spirit += v; break;
                case "damage": hit.m_damage.m_damage += v; break;
                default: return false;
            }
        }
        hit.SetAttacker(attacker);
        Player.m_localPlayer.Damage(hit);
        return true;
    }

    private static bool OnOff(string[] w, Action<bool> set)
    {
        // Only the exact lowercase words "on" and "off" are taken.
        if (w.Length != 2 || (w[1] != "on" && w[1] != "off")) return false;
        set(w[1] == "on");
        return true;
    }

    private static bool Set(string key, string value)
    {
        // The key is matched ignoring case and section; the first entry with that key wins.
        ConfigEntryBase entry = s_config.Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        if (entry == null) return false;
        // A value that does not read as the setting's type throws and is reported as a refused
        // command.
        try { entry.SetSerializedValue(value); }
        catch (Exception) { return false; }
        // BoxedValue is read back, so a value clamped to its acceptable range shows as kept.
        Say($"{entry.Key} = {entry.BoxedValue}");
        return true;
    }

    private static bool Loot(string name)
    {
        var graves = new List<ZDO>();
        int index = 0;
        ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", graves, ref index);
        // "me" matches by owner id, any other name by owner name; only the first matching grave is
        // removed.
        ZDO grave = graves.FirstOrDefault(z => name == "me"
            ? z.GetLong(ZDOVars.s_owner, 0L) == World.LocalPlayerID
            : z.GetString(ZDOVars.s_ownerName, "") == name);
        if (grave == null) Say($"No grave of {name}.");
        else ZDOMan.instance.DestroyZDO(grave);
        // True even when no grave is found, so the help is not printed after the message.
        return true;
    }
}
