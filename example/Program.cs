// The example host: loads the plug-in as BepInEx would, on the stand-ins in stubs/, and plays the
// stand-in game around it from commands read one a line on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class Program
{
    private const float Frame = 1f / 30f;

    private static void Main()
    {
        RunManager.Boot();
        new GameObject("BepInEx_Manager").AddComponent<GladiatorArena.Plugin>();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            int space = line.IndexOf(' ');
            string cmd = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            try { Run(cmd.ToLowerInvariant(), arg); }
            catch (Exception e) { Console.WriteLine($"[host] {cmd} failed: {e.Message}"); }
        }
    }

    private static void Run(string cmd, string arg)
    {
        switch (cmd)
        {
            case "seed": UnityEngine.Random.InitState(int.Parse(arg)); break;
            case "players":
                int n = int.Parse(arg);
                if (n >= 2) PhotonNetwork.CreateRoom(n); else PhotonNetwork.LeaveRoom();
                break;
            case "level": RunManager.instance.EnterLevel(); break;
            case "shop": RunManager.instance.EnterShop(); break;
            case "wait": Engine.Run(float.Parse(arg, CultureInfo.InvariantCulture), Frame); break;
            case "kill":
                var targets = ArenaMonsters().Take(arg == "all" ? int.MaxValue : int.Parse(arg)).ToList();
                foreach (var p in targets) p.Enemy.Health.Hurt(p.Enemy.Health.healthCurrent, Vector3.zero);
                Console.WriteLine($"[host] killed {targets.Count}");
                break;
            case "fall":
                var falling = ArenaMonsters().Take(int.Parse(arg)).ToList();
                foreach (var p in falling) p.transform.position += Vector3.down * 500f;
                Console.WriteLine($"[host] {falling.Count} fell out of the level");
                break;
            case "die":
                foreach (var a in Players()) a.playerHealth.Hurt(a.playerHealth.health, false);
                break;
            case "chat": ChatManager.instance.Submit(arg); break;
            case "key":
                Keyboard.current.Press((Key)Enum.Parse(typeof(Key), arg, true));
                Engine.Step(Frame);
                break;
            case "vote":
                // The round id comes from the last setup the host sent.
                var setup = NetworkedEvent.Raised.Last(e => e.Name == "GladiatorArena_Setup");
                int round = (int)((object[])setup.Content)[0];
                NetworkedEvent.Deliver("GladiatorArena_VoteCast", new object[] { new[] { round, int.Parse(arg) } });
                break;
            case "complete": RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal); break;
            case "wipe": RunManager.instance.ChangeLevel(false, true, RunManager.ChangeLevelType.Normal); break;
            case "client":
                PhotonNetwork.BecomeClient();
                foreach (var e in NetworkedEvent.Raised.ToList()) NetworkedEvent.Deliver(e.Name, e.Content);
                break;
            case "status": Status(); break;
            default: Console.WriteLine("[host] unknown command " + cmd); break;
        }
    }

    private static List<PlayerAvatar> Players() =>
        GameDirector.instance != null ? GameDirector.instance.PlayerList.Where(a => a != null).ToList() : new List<PlayerAvatar>();

    // Living monsters the level did not spawn itself.
    private static IEnumerable<EnemyParent> ArenaMonsters() =>
        UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.InstanceID)
            .Where(p => p.Spawned && !EnemyDirector.instance.enemiesSpawned.Contains(p));

    private static void Status()
    {
        var meta = MetaManager.instance;
        var gen = LevelGenerator.Instance;
        var living = UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.InstanceID).Where(p => p.Spawned).ToList();
        int regular = living.Count(p => EnemyDirector.instance.enemiesSpawned.Contains(p));
        var station = UnityEngine.Object.FindFirstObjectByType<ChargingStation>();
        var shop = ShopManager.instance;
        var clip = AudioSource.LastPlayedClip;

        Console.WriteLine($"[status] currency ${SemiFunc.StatGetRunCurrency()}K, cosmetic tokens [{string.Join(",", meta.cosmeticTokens)}], saves {meta.SaveCount}");
        Console.WriteLine($"[status] level {RunManager.instance.levelCurrent.name}, {(gen != null ? gen.LevelPathPoints.Count : 0)} path points, gravity {Physics.gravity}");
        foreach (var a in Players())
            Console.WriteLine($"[status] player {a.playerName}: health {a.playerHealth.health}{(a.deadSet ? " (dead)" : "")}");
        Console.WriteLine($"[status] monsters: {living.Count - regular} arena, {regular} regular; items spawned {UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Length}");
        Console.WriteLine($"[status] charging station {(station != null ? station.chargeTotal.ToString() : "-")}, shop lists {(shop != null ? shop.potentialItems.Count + "/" + shop.potentialSecretItems.Count : "-")}");
        Console.WriteLine($"[status] last sound {(clip != null ? $"{clip.name} {clip.length.ToString("0.00", CultureInfo.InvariantCulture)}s" : "-")}");
        foreach (var text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.InstanceID))
        {
            // Visible: active in the hierarchy and under no CanvasGroup faded out.
            if (string.IsNullOrWhiteSpace(text.text) || text.GetComponentsInParent<CanvasGroup>().Any(g => g.alpha <= 0f)) continue;
            Console.WriteLine("[ui] " + text.text.Replace("\n", " | "));
        }
    }
}
