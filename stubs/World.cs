// Stand-in for the game world the host runs: a server with a local player, the map, HUD and chat, shared by the
// example and the tests. Players' deaths and respawns go through the game stand-in's own damage and death.
using UnityEngine;

public static class World
{
    public const long LocalPlayerID = 1001L;
    public const string LocalPlayerName = "Viking";

    /// <summary>A new world as a host, with a living local player at the centre; nothing has started yet.</summary>
    public static void Create()
    {
        Engine.Reset();
        new ZNet();
        new ZRoutedRpc(1L);
        new ZDOMan(1L);
        new MessageHud();
        new Chat();
        new WorldGenerator();
        new Localization();
        new Game(new PlayerProfile(LocalPlayerID));
        new Minimap();
        Player.m_localPlayer = new Player(LocalPlayerName, LocalPlayerID);
    }

    /// <summary>The local player comes back as a new, living player.</summary>
    public static void Respawn()
    {
        Object.Destroy(Player.m_localPlayer);
        Player.m_localPlayer = new Player(LocalPlayerName, LocalPlayerID);
    }

    /// <summary>Another player dies at x,z and leaves a grave there.</summary>
    public static void KillPlayer(string name, float x, float z)
    {
        var player = new Player(name, name.GetStableHashCode());
        player.transform.position = new Vector3(x, 0f, z);
        var hit = new HitData { m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = player.GetMaxHealth();
        player.Damage(hit);
        Object.Destroy(player);
    }
}
