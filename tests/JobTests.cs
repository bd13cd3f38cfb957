using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TargetPortal;
using UnityEngine;
using Xunit;

/// <summary>One test a job of the plugin.</summary>
public class JobTests : PluginTest
{
    [Fact]
    public void LoadWritesSettingsLogsAndDestroyUnpatches()
    {
        string settings = File.ReadAllText(Path.Combine("BepInEx", "config", "sylero.DeathRecap.cfg"));
        // Counts setting lines, those that start with no '#', '[' or line break and hold ' = ', so
        // adding or dropping a setting changes the 10.
        Assert.Equal(10, Regex.Matches(settings, "^[^#\\[\\r\\n][^\\r\\n]* = ", RegexOptions.Multiline).Count);
        Assert.Contains("DeathRecap 1.0.12 loaded. Recap key: End", File.ReadAllText(Path.Combine("BepInEx", "LogOutput.log")));
        Drown();
        Assert.Contains("Killing blow", Window);
        Assert.True(Harmony.HasAnyPatches(DeathRecap.DeathRecapPlugin.Guid));
        // Destroying the plugin must take off every patch made under its Guid.
        Object.Destroy(Plugin);
        Assert.False(Harmony.HasAnyPatches(DeathRecap.DeathRecapPlugin.Guid));
    }

    [Fact]
    public void HitsAreRecordedAndNamed()
    {
        Hit(new Character("Troll", 3), HitData.HitType.EnemyHit, blunt: 5f);
        Hit(new Player("Bob", 7L), HitData.HitType.PlayerHit, blunt: 5f);
        Hit(Me, HitData.HitType.Self, blunt: 5f);
        Hit(null, HitData.HitType.Fall, other: 5f);
        // This hit lands on a Wolf, not the local player, so only four hits count; with the
        // drowning they make the 5 hits.
        Hit(new Player("Bob", 7L), HitData.HitType.PlayerHit, blunt: 5f, victim: new Character("Wolf"));
        Drown();
        // Four hits of 5 leave 80 of 100 health, so the 1000 drowning damage is shown as a loss of
        // 80.
        foreach (string line in new[] { "5 hits,", "Troll ★★: lost 5", "Bob: lost 5", "Yourself: lost 5", "Fall damage: lost 5", "Drowning: lost 80" })
            Assert.Contains(line, Window);
    }

    [Fact]
    public void DamageOverTimeIsShownOnItsHitAndTicksNamedAfterItsAttacker()
    {
        Hit(new Character("Surtling", 2), HitData.HitType.EnemyHit, blunt: 8f, fire: 20f);
        Run(3.5f);
        Drown();
        Assert.Contains("Surtling ★: lost 8 of 8, +20 fire over time", Window);
        Assert.Equal(3, Regex.Matches(Window, "Surtling ★ \\(burning\\): lost 4 of 4").Count);
        Assert.Contains("Other 1000, Fire 20, Blunt 8", Window);
    }

    [Fact]
    public void DeathRecapShowsWhatKilled()
    {
        Hit(new Character("Wolf", 1), HitData.HitType.EnemyHit, blunt: 10f);
        Run(31f);
        Hit(new Character("Greydwarf", 1), HitData.HitType.EnemyHit, blunt: 12f);
        Run(1f);
        Hit(new Character("Troll", 3), HitData.HitType.EnemyHit, blunt: 100f);
        Run(0.1f);
        // The Wolf's hit, over 32 s before death, is not listed, yet its 10 damage is why the
        // Greydwarf hit starts from 90 health; the Troll's 100 takes only the last 78, so 90 in
        // all, and 78 of 90 rounds to 87%.
        string[] expected =
        {
            "=== What killed you ===", "Killing blow: <color=#ff6b5a>Troll ★★</color> for 78 damage", "2 hits, 90 damage taken in the last 1.1 s before death",
            "Damage by attacker", "  Troll ★★: 78 (87%)", "  Greydwarf: 12 (13%)", "  Blunt 112",
            "  -0.1 s  Troll ★★: lost 78 of 100, health left 0/100", "  -1.1 s  Greydwarf: lost 12 of 12, health left 78/100", "[Close]",
        };
        // Each line is looked for from where the last was found, so the lines must appear in this
        // order.
        int at = 0;
        foreach (string line in expected) Assert.True((at = Window.IndexOf(line, at)) >= 0, line + " in\n" + Window);
    }

    [Fact]
    public void RecapKeyTellsThereIsNoDeathThenTogglesAndCloseCloses()
    {
        PressRecapKey();
        Assert.Contains("[HUD TopLeft] No death recorded yet this session", Out.ToString());
        Drown();
        Assert.Contains("Killing blow", Window);
        PressRecapKey();
        Assert.Equal("", Window);
        PressRecapKey();
        Assert.Contains("Killing blow", Window);
        // The click is taken on the next frame, hence the Run before the check.
        GUI.Click("Close");
        Run(0.1f);
        Assert.Equal("", Window);
    }

    [Fact]
    public void RespawnClosesTheWindowUnlessKeptOpen()
    {
        Drown();
        World.Respawn();
        Run(0.1f);
        Assert.Equal("", Window);
        Set("Keep open after respawn", true);
        Drown();
        World.Respawn();
        Run(0.1f);
        Assert.Contains("Killing blow", Window);
    }

    [Fact]
    public void HostSharesGravesAndTakesThemBackWhenSharingStops()
    {
        World.KillPlayer("Bob", 300f, 500f);
        Run(1f);
        Assert.Contains("Bob's grave", PinNames);
        Set("Share graves", false);
        Run(1f);
        Assert.Empty(Pins);
    }

    [Fact]
    public void ClientPinsAndAnnouncesOthersGravesButNotItsOwn()
    {
        Run(1f);
        World.KillPlayer("Bob", 300f, 500f);
        Drown();
        Run(4f);
        Assert.Contains("[HUD TopLeft] Bob died in the Meadows. Their grave is marked on your map.", Out.ToString());
        Assert.Contains("[Chat] <color=#e07070>Bob died in the Meadows. Their grave is marked on your map.</color>", Out.ToString());
        // The local player's own grave, from the drowning, is not among the pins.
        Assert.Equal(new[] { "Bob's grave" }, PinNames);
        Loot("Bob");
        Run(21f);
        Assert.Empty(Pins);
    }

    [Fact]
    public void PortalMapShowsGravesAndAClickTravelsThere()
    {
        World.KillPlayer("Bob", 300f, 500f);
        Drown();
        World.Respawn();
        Run(4f);
        Map.EnterPortal(false, new[] { new Vector3(50f, 0f, 50f) });
        Run(0.1f);
        Assert.Contains("Your grave", PinNames);
        // On the portal map Bob's grave has two pins; closing the map leaves one.
        Assert.Equal(2, PinNames.Count(n => n == "Bob's grave"));
        Map.CancelTeleport();
        Run(0.1f);
        Assert.Equal(new[] { "Bob's grave" }, PinNames);
        Map.EnterPortal(false, new[] { new Vector3(50f, 0f, 50f) });
        Run(0.1f);
        ClickMap(301f, 500f);
        // The click at 301,500 is near Bob's grave at 300,500; the player lands on the grave, 1
        // up, and the map goes back to small.
        Assert.Equal("(300.0, 1.0, 500.0)", Me.transform.position.ToString());
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
    }
}
