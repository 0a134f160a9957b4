// Stand-in for the game's run flow (RunManager, Level): headless, invented content.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A level asset; the run only needs its name.
public sealed class Level : ScriptableObject
{
}

// The persistent run: which level is loaded, how many were completed, and the level changes.
public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public List<Level> levels = new List<Level>();
    public Level levelShop;
    public Level levelLobby;
    public Level levelTutorial;
    public List<Level> levelArena = new List<Level>();
    public Level levelCurrent;
    public int levelsCompleted;

    // The plug-in only ever passes Normal.
    public enum ChangeLevelType { Normal }

    // Counts the run levels entered, so EnterLevel cycles through them.
    private int _levelsEntered;

    private void Awake()
    {
        instance = this;
    }

    // HOST-FACING: creates the persistent game object with its managers and the content, in the
    // lobby. A second call does nothing.
    public static void Boot()
    {
        if (instance != null) return;
        var game = new GameObject("Game");
        DontDestroyOnLoad(game);
        RunManager run = game.AddComponent<RunManager>();
        game.AddComponent<StatsManager>();
        game.AddComponent<MetaManager>();
        game.AddComponent<ChatManager>();
        game.AddComponent<EnemyDirector>();
        game.AddComponent<PlayerController>();
        Content.Create(run, EnemyDirector.instance);
        run.Load(run.levelLobby);
    }

    // HOST-FACING: the run enters its next level (the run levels cycle).
    public void EnterLevel()
    {
        Load(levels[_levelsEntered++ % levels.Count]);
    }

    // HOST-FACING: the run enters the shop.
    public void EnterShop()
    {
        Load(levelShop);
    }

    // A completed level is counted and leads to the shop, the shop leads to the next level; a
    // failed level leads to the arena, and a failed arena ends the run in the lobby.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType)
    {
        bool inArena = levelArena.Contains(levelCurrent);
        if (_levelFailed && inArena)
        {
            levelsCompleted = 0;
            Load(levelLobby);
        }
        else if (_levelFailed)
            Load(levelArena[0]);
        else if (_completedLevel && SemiFunc.RunIsLevel())
        {
            levelsCompleted++;
            Load(levelShop);
        }
        else
            EnterLevel();
    }

    // HOST-FACING (also used for the arena and the tutorial): unloads the old level's scene
    // objects and builds the new level.
    public void Load(Level level)
    {
        levelCurrent = level;
        Console.WriteLine("[run] -> " + level.name);
        Engine.LoadScene();
        if (level == levelLobby) return;
        if (level == levelShop)
        {
            new GameObject("Shop").AddComponent<ShopManager>();
            return;
        }
        new GameObject("Level").AddComponent<LevelGenerator>().Generate();
    }
}
