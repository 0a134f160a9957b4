using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using GladiatorArena;
using GladiatorArena.Game;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

// The game world is static, so every test runs in this one collection, one after another.
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ArenaCollection
{
    public const string Name = "arena";
}

/// <summary>
/// The plug-in as BepInEx loads it, once per test run, on the stand-in game; each test then sets
/// the config and enters a fresh level.
/// </summary>
internal static class Arena
{
    public const float Frame = 1f / 30f;
    private static readonly StringWriter Out = new StringWriter();
    private static bool _loaded;

    public static GladiatorGameManager Game => GladiatorGameManager.Instance;

    public static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        Console.SetOut(Out);
        RunManager.Boot();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>Everything the plug-in printed since the mark.</summary>
    public static int Mark() => Out.GetStringBuilder().Length;
    public static string Since(int mark) => Out.GetStringBuilder().ToString(mark, Out.GetStringBuilder().Length - mark);
    public static string Log => Out.ToString();

    /// <summary>
    /// Default config but for the twists, which stay off unless the test turns them on, so a round
    /// is only what the test asks for.
    /// </summary>
    public static void Config(Action configure = null)
    {
        Load();
        foreach (var f in typeof(GladiatorConfig).GetFields())
            if (f.GetValue(null) is ConfigEntryBase e) e.BoxedValue = e.DefaultValue;
        GladiatorConfig.ChallengePercent.Value = 0f;
        GladiatorConfig.ElitePercent.Value = 0f;
        GladiatorConfig.MysteryPercent.Value = 0f;
        GladiatorConfig.SwapPercent.Value = 0f;
        GladiatorConfig.BountyEnabled.Value = false;
        GladiatorConfig.SupplyDropEnabled.Value = false;
        GladiatorConfig.KillStreakHeal.Value = false;
        GladiatorConfig.MvpBonusRoll.Value = false;
        GladiatorConfig.ExtremeEnabled.Value = false;
        ArenaTwists.WinStreak = 0;
        configure?.Invoke();
    }

    /// <summary>Extreme rounds on, with a pull band of 100% for `picks` picks and none for the others.</summary>
    public static void Extreme(int picks)
    {
        GladiatorConfig.ExtremeEnabled.Value = true;
        GladiatorConfig.DoublePullChance.Value = picks == 2 ? 100f : 0f;
        GladiatorConfig.TriplePullChance.Value = picks == 3 ? 100f : 0f;
        GladiatorConfig.QuadPullChance.Value = picks == 4 ? 100f : 0f;
        GladiatorConfig.QuintPullChance.Value = picks == 5 ? 100f : 0f;
    }

    /// <summary>A fresh level of the run with this config, seed and number of players.</summary>
    public static void Level(Action configure = null, int players = 1, int seed = 1)
    {
        Config(configure);
        UnityEngine.Random.InitState(seed);
        if (players > 1) PhotonNetwork.CreateRoom(players);
        else PhotonNetwork.LeaveRoom();
        RunManager.instance.levelsCompleted = 0;
        // Through the shop, as a run goes, so the last test's round ends there.
        RunManager.instance.EnterShop();
        Engine.Step(Frame);
        RunManager.instance.EnterLevel();
    }

    /// <summary>A level whose round is started at once and run until its monsters are spawned.</summary>
    public static RoundSetup Round(Action configure = null, int players = 1, int seed = 1)
    {
        Level(configure, players, seed);
        Game.ForceStartRound();
        var s = Game.Current;
        Until(() => Game.RoundLive, s.SpawnAt + 10f);
        // The first tracking tick sees the monsters.
        Run(0.3f);
        return s;
    }

    public static void Run(float seconds) => Engine.Run(seconds, Frame);

    /// <summary>Runs frames until the condition holds; fails the test after the limit.</summary>
    public static void Until(Func<bool> done, float limit = 30f)
    {
        float end = Time.time + limit;
        while (!done())
        {
            Assert.True(Time.time < end, "timed out");
            Engine.Step(Frame);
        }
    }

    public static List<EnemyParent> Monsters() =>
        UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.InstanceID)
            .Where(p => p.Spawned && !EnemyDirector.instance.enemiesSpawned.Contains(p)).ToList();

    /// <summary>Players kill n living arena monsters through the game's own death.</summary>
    public static void Kill(int n = int.MaxValue)
    {
        foreach (var p in Monsters().Take(n)) p.Enemy.Health.Hurt(p.Enemy.Health.healthCurrent, Vector3.zero);
    }

    public static List<PlayerAvatar> Players() => GameDirector.instance.PlayerList;

    /// <summary>Every visible text of the UI: active and under no faded-out CanvasGroup.</summary>
    public static List<string> Texts() =>
        UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.InstanceID)
            .Where(t => !string.IsNullOrEmpty(t.text) && t.GetComponentsInParent<CanvasGroup>().All(g => g.alpha > 0f))
            .Select(t => t.text).ToList();
}
