/*
 * Tests that drive the plugin through the PluginTest helpers: Set changes a config value, Run
 * advances time, Hit and Drown deal damage, and each test then checks the recap Window text,
 * console output or map pins. RuleTests covers hit recording, the recap key, grave sharing, portal
 * map clicks and window scaling, and the last class builds the base with targetPortal off.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TargetPortal;
using UnityEngine;
using Xunit;

/// <summary>The rules and branches the jobs rest on, a test a group.</summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void RecordingDropsTinyAndOldHitsLimitsTheListAndFlagsBlockedHits()
    {
        Set("Seconds of history", 5f);
        Set("Max hits listed", 5);
        Hit(new Character("Old"), HitData.HitType.EnemyHit, blunt: 10f);
        // Six seconds pass after the Old hit, which puts it outside the five-second history, so it
        // is gone from the recap.
        Run(6f);
        // A hit this small is dropped, so Gnat never appears.
        Hit(new Character("Gnat"), HitData.HitType.EnemyHit, blunt: 0.01f);
        for (int i = 0; i < 5; i++) Hit(new Character("Neck"), HitData.HitType.EnemyHit, blunt: 1f);
        // Armor is set before the Troll hit so that most of its 60 damage is blocked, and the
        // recap flags that line.
        Me.m_armor = 50f;
        Hit(new Character("Troll"), HitData.HitType.EnemyHit, blunt: 60f);
        Drown();
        Assert.Contains("7 hits, 90 damage", Window);
        Assert.Contains("Troll: lost 10 of 60 (mostly blocked or resisted)", Window);
        // The header still counts seven hits, but "Max hits listed" caps the list at five lines.
        Assert.Equal(5, Regex.Matches(Window, "^  -", RegexOptions.Multiline).Count);
        Assert.DoesNotContain("Old", Window);
        Assert.DoesNotContain("Gnat", Window);
    }

    [Fact]
    public void RecapKeyWaitsForTheChatAndShowOnDeathOffKeepsTheWindowShut()
    {
        Set("Show on death", false);
        Drown();
        Assert.Equal("", Window);
        // The recap key does nothing while the chat has focus and works once focus is gone.
        Chat.instance.m_hasFocus = true;
        PressRecapKey();
        Assert.Equal("", Window);
        Chat.instance.m_hasFocus = false;
        PressRecapKey();
        Assert.Contains("Killing blow", Window);
    }

    [Fact]
    public void OnlyNewGravesAreAnnouncedAndShowGravesTogglesThePins()
    {
        World.KillPlayer("Ann", 100f, 100f);
        Run(1f);
        // Toggling sharing off and on adds Ann's pin again without announcing a death that
        // happened earlier.
        Set("Share graves", false);
        Run(1f);
        Set("Share graves", true);
        Run(1f);
        Assert.Equal(new[] { "Ann's grave" }, PinNames);
        Assert.DoesNotContain("Ann died", Out.ToString());
        World.KillPlayer("Bob", 2500f, 0f);
        // After 21 seconds, Bob's new grave has been announced along with its biome.
        Run(21f);
        Assert.Contains("Bob died in the Swamp.", Out.ToString());
        Set("Show graves of other players", false);
        Run(0.1f);
        Assert.Empty(Pins);
        Set("Show graves of other players", true);
        Run(0.1f);
        Assert.Equal(new[] { "Ann's grave", "Bob's grave" }, PinNames.OrderBy(n => n));
    }

    [Fact]
    public void PortalMapClickRules()
    {
        World.KillPlayer("Bob", 300f, 500f);
        Run(1f);
        Map.EnterPortal(false, new[] { new Vector3(302f, 0f, 500f) });
        Run(0.1f);
        // A click near the portal at 302 leaves the map open in Large mode.
        ClickMap(301.5f, 500f);
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        // Carrying a non-teleportable item keeps a click near the grave from taking the player
        // there.
        Me.m_carriesNonTeleportable = true;
        ClickMap(299f, 500f);
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Map.CancelTeleport();
        Map.EnterPortal(true, new Vector3[0]);
        Run(0.2f);
        ClickMap(299f, 500f);
        // After re-entering the portal, a click near the grave moves the player to it.
        Assert.Equal("(300.0, 1.0, 500.0)", Me.transform.position.ToString());
        Hit(null, HitData.HitType.Drowning, other: 1000f);
        World.Respawn();
        Map.EnterPortal(false, new Vector3[0]);
        Run(0.1f);
        Assert.Contains(Pins, p => p.m_name == "Your grave" && p.m_pos.x == 300f);
    }

    [Fact]
    public void SmallScreenLowersTheScaleAndKeepsTheWindowOnScreen()
    {
        UnityEngine.Screen.width = 800;
        UnityEngine.Screen.height = 400;
        Drown();
        // On an 800x400 screen, the scale and window bounds are lowered to these values.
        Assert.StartsWith("=== What killed you === at 60,0, 660x560, scale 0.71", Window);
    }
}

public class WithoutTargetPortalTests : PluginTest
{
    public WithoutTargetPortalTests() : base(targetPortal: false) { }

    [Fact]
    public void NothingIsAddedToTheMap()
    {
        World.KillPlayer("Bob", 300f, 500f);
        Run(1f);
        // Without the portal integration, the icon list keeps one entry per PinType and only Death
        // pins exist.
        Assert.Equal(System.Enum.GetValues<Minimap.PinType>().Length, Minimap.instance.m_icons.Count);
        Assert.All(Pins, p => Assert.Equal(Minimap.PinType.Death, p.m_type));
    }
}
