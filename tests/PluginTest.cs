/*
 * Sets up each test from scratch and offers the steps tests act through: hits and deaths dealt to
 * the local player, key presses, map clicks and grave looting, each followed by frame steps of 0.1
 * s so the plugin sees them. Out, Window and the pin lists are where tests read results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DeathRecap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test: a new world as a host, TargetPortal (unless left out) and the plugin loaded through the
/// chainloader with fresh settings, the console read back; the plugin is destroyed after it.</summary>
public abstract class PluginTest : IDisposable
{
    protected readonly StringWriter Out = new StringWriter();
    protected readonly DeathRecapPlugin Plugin;

    /// <summary>
    /// Runs once for all tests: settings and log files land under one temporary working directory.
    /// </summary>
    static PluginTest() => Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("deathrecap").FullName);

    protected PluginTest(bool targetPortal = true)
    {
        System.Console.SetOut(Out);
        UnityEngine.Screen.width = 1920;
        UnityEngine.Screen.height = 1080;
        Chainloader.Initialize();
        // Old settings files are removed so each load writes its file anew from defaults.
        foreach (string file in Directory.GetFiles(Path.Combine("BepInEx", "config"))) File.Delete(file);
        World.Create();
        TargetPortal.Map.CancelTeleport();
        Chainloader.PluginInfos.Clear();
        // TargetPortal is looked for once a game run; each test is a run of its own.
        typeof(DeathRecapPlugin).Assembly.GetType("DeathRecap.PortalGraves").GetField("s_looked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        if (targetPortal) Chainloader.LoadPlugin(typeof(TargetPortal.TargetPortal));
        Plugin = (DeathRecapPlugin)Chainloader.LoadPlugin(typeof(DeathRecapPlugin));
    }

    public void Dispose() => UnityEngine.Object.Destroy(Plugin);

    protected static Player Me => Player.m_localPlayer;
    protected static string Window => GUI.Drawn;
    protected static List<Minimap.PinData> Pins => Minimap.instance.m_pins;
    protected static IEnumerable<string> PinNames => Pins.Select(p => p.m_name);

    protected static void Run(float seconds)
    {
        // Frames are seconds / 0.1 rounded: Run(3.5f) gives 35 frames, Run(31f) gives 310.
        for (int i = 0; i < Math.Round(seconds / 0.1f); i++) Engine.Step(0.1f);
    }

    /// <summary>
    /// Single throws unless exactly one entry of type T has this key.
    /// </summary>
    protected void Set<T>(string key, T value) => Plugin.Config.Entries.OfType<ConfigEntry<T>>().Single(e => e.Key == key).Value = value;

    protected static void Hit(Character attacker, HitData.HitType type, float blunt = 0f, float fire = 0f, float other = 0f, Character victim = null)
    {
        var hit = new HitData { m_hitType = type };
        hit.m_damage.m_blunt = blunt;
        hit.m_damage.m_fire = fire;
        hit.m_damage.m_damage = other;
        hit.SetAttacker(attacker);
        (victim ?? Me).Damage(hit);
    }

    /// <summary>The local player drowns; the recap is taken on the next frame.</summary>
    protected static void Drown()
    {
        Hit(null, HitData.HitType.Drowning, other: 1000f);
        Run(0.1f);
    }

    protected static void PressRecapKey()
    {
        Input.QueueKeyDown(KeyCode.End);
        Run(0.1f);
    }

    protected static void ClickMap(float x, float z)
    {
        ZInput.pointerPosition = new Vector3(x, z, 0f);
        Minimap.instance.LeftClick();
        Run(0.1f);
    }

    protected static void Loot(string name)
    {
        var graves = new List<ZDO>();
        int index = 0;
        ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player_tombstone", graves, ref index);
        ZDOMan.instance.DestroyZDO(graves.Single(z => z.GetString(ZDOVars.s_ownerName, "") == name));
    }
}
