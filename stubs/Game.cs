// Stand-in for the game's own classes (characters and damage, the map, HUD, chat, world generation, localization):
// only the members the plugin and the example call, doing plainly what the game does with them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self,
        Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, Lava, Obliterated, Drawbridge,
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    private Character m_attacker;

    public float GetTotalDamage()
    {
        DamageTypes d = m_damage;
        return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public bool HaveAttacker() => m_attacker != null;
}

/// <summary>A creature or player: health, armour, damage over time and death.</summary>
public class Character : MonoBehaviour
{
    private const int DotTicks = 5;

    /// <summary>Damage over time still to come: what each tick of about a second does, and how many ticks are left.</summary>
    private sealed class Dot
    {
        public HitData.HitType Type;
        public HitData.DamageTypes Tick;
        public int Left = DotTicks;
        public float Next;
    }

    private readonly string m_name;
    private readonly int m_level;
    private float m_health = 100f;
    private readonly float m_maxHealth = 100f;
    private bool m_dead;
    private readonly List<Dot> m_dots = new List<Dot>();

    /// <summary>Taken off a hit's blunt, slash and pierce; the host sets it.</summary>
    public float m_armor;

    public Character(string name, int level = 1) { m_name = name; m_level = level; }

    public string GetHoverName() => m_name;
    public int GetLevel() => m_level;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_dead;

    /// <summary>A hit on this character, handled where the character is owned: here.</summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        HitData.DamageTypes d = hit.m_damage;
        float physical = d.m_blunt + d.m_slash + d.m_pierce;
        if (m_armor > 0f && physical > 0f)
        {
            float left = Math.Max(0f, physical - m_armor) / physical;
            hit.m_damage.m_blunt *= left;
            hit.m_damage.m_slash *= left;
            hit.m_damage.m_pierce *= left;
        }
        // Fire, spirit and poison come as damage over time, not with the hit.
        if (d.m_fire + d.m_spirit > 0f)
            AddDot(HitData.HitType.Burning, new HitData.DamageTypes { m_fire = d.m_fire / DotTicks, m_spirit = d.m_spirit / DotTicks });
        if (d.m_poison > 0f)
            AddDot(HitData.HitType.Poisoned, new HitData.DamageTypes { m_poison = d.m_poison / DotTicks });
        hit.m_damage.m_fire = hit.m_damage.m_spirit = hit.m_damage.m_poison = 0f;
        ApplyDamage(hit);
    }

    private void AddDot(HitData.HitType type, HitData.DamageTypes tick) =>
        m_dots.Add(new Dot { Type = type, Tick = tick, Next = Time.time + 1f });

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit)
    {
        if (IsDead()) return;
        m_health = Math.Max(0f, m_health - hit.GetTotalDamage());
        if (m_health > 0f) return;
        m_dead = true;
        m_dots.Clear();
        OnDeath();
    }

    protected virtual void OnDeath() { }

    private void Update()
    {
        foreach (Dot dot in m_dots.ToArray())
        {
            if (Time.time < dot.Next) continue;
            dot.Next += 1f;
            if (--dot.Left <= 0) m_dots.Remove(dot);
            ApplyDamage(new HitData { m_hitType = dot.Type, m_damage = dot.Tick });
            if (IsDead()) return;
        }
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead()) return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private readonly long m_playerID;

    /// <summary>Set by the host while the player carries an item that may not go through portals.</summary>
    public bool m_carriesNonTeleportable;

    public Player(string name, long playerID) : base(name) { m_playerID = playerID; }

    public string GetPlayerName() => GetHoverName();
    public bool IsTeleportable(bool showMessage) => !m_carriesNonTeleportable;
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    /// <summary>Leaves a grave where the player died, holding the owner's name and id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        ZDO grave = ZDOMan.instance.CreateNewZDO(transform.position, "Player_tombstone".GetStableHashCode());
        grave.Set(ZDOVars.s_ownerName, GetPlayerName());
        grave.Set(ZDOVars.s_owner, m_playerID);
    }
}

public class PlayerProfile
{
    private readonly long m_playerID;
    public PlayerProfile(long playerID) { m_playerID = playerID; }
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_profile;
    public Game(PlayerProfile profile) { instance = this; m_profile = profile; }
    public PlayerProfile GetPlayerProfile() => m_profile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public MessageHud() { instance = this; }
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine($"[HUD {type}] {text}");
}

public class Chat
{
    public static Chat instance;
    /// <summary>Set by the host while the chat has the keyboard.</summary>
    public bool m_hasFocus;
    public Chat() { instance = this; }
    public bool HasFocus() => m_hasFocus;
    public void AddString(string text) => System.Console.WriteLine($"[Chat] {text}");
}

public static class Console { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class Menu { public static bool IsVisible() => false; }

public static class ZInput
{
    /// <summary>Where the pointer is on the screen; the host sets it.</summary>
    public static Vector3 pointerPosition { get; set; }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

/// <summary>The map: pins, a visibility flag per pin type, the small and the large map.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public RectTransform m_uiElement;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<PinData> m_pins = new List<PinData>();
    private bool[] m_visibleIconTypes = new bool[0];
    private bool m_pinUpdateRequired;
    private float m_leftClickTime;
    private bool m_clicked;
    public float m_removeRadius = 5f;
    public float LargeZoom { get; } = 0.5f;
    public MapMode m_mode = MapMode.Small;

    public Minimap() { instance = this; }

    public static bool InTextInput() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        PinType[] types = Enum.GetValues<PinType>();
        m_visibleIconTypes = types.Select(t => true).ToArray();
        m_icons.AddRange(types.Select(t => new SpriteData { m_name = t, m_icon = new Sprite() }));
    }

    /// <summary>After a change of pins or of the shown types, a pin whose type is shown gets an element on the map
    /// and any other has none; then a click the host made on the large map is handled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_pinUpdateRequired)
        {
            foreach (PinData pin in m_pins)
            {
                int type = (int)pin.m_type;
                pin.m_uiElement = type < m_visibleIconTypes.Length && m_visibleIconTypes[type] ? pin.m_uiElement ?? new RectTransform() : null;
            }
            m_pinUpdateRequired = false;
        }
        if (m_clicked && m_mode == MapMode.Large) OnMapLeftClick();
        m_clicked = false;
    }

    /// <summary>The host's left click on the map at ZInput.pointerPosition, handled on the next frame.</summary>
    public void LeftClick() => m_clicked = true;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin) => m_pinUpdateRequired |= m_pins.Remove(pin);

    public void SetMapMode(MapMode mode) => m_mode = mode;

    /// <summary>The large map shows the world plainly: screen x,y is world x,z.</summary>
    private Vector3 ScreenToWorldPoint(Vector3 screen) => new Vector3(screen.x, 0f, screen.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick() => m_leftClickTime = Time.time;
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ocean, DeepNorth, AshLands }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    private static readonly Heightmap.Biome[] s_rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.Ocean,
    };

    public WorldGenerator() { instance = this; }

    /// <summary>Rings of 1000 m around the centre, the last of them ocean; beyond it the far north and south.</summary>
    public Heightmap.Biome GetBiome(Vector3 pos)
    {
        int ring = (int)(Math.Sqrt(pos.x * pos.x + pos.z * pos.z) / 1000.0);
        if (ring < s_rings.Length) return s_rings[ring];
        return pos.z > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp",
        ["biome_mountain"] = "Mountain", ["biome_plains"] = "Plains", ["biome_mistlands"] = "Mistlands",
        ["biome_ocean"] = "Ocean", ["biome_deepnorth"] = "Deep North", ["biome_ashlands"] = "Ashlands",
    };

    public Localization() { instance = this; }

    /// <summary>"$key" in English, "[key]" when the key is unknown; other text as it is.</summary>
    public string Localize(string text)
    {
        if (!text.StartsWith("$")) return text;
        string key = text.Substring(1);
        return m_words.TryGetValue(key, out string word) ? word : "[" + key + "]";
    }
}

namespace Splatform
{
    public struct PlatformUserID { }
}
