/*
 * Drives the arena plug-in end to end, one fact per job, through the Arena helper: each fact loads
 * or enters a level, sets GladiatorConfig entries, advances game time with Arena.Run or
 * Arena.Until, then checks log lines, on-screen texts, raised network events and game objects.
 * Arena.Mark and Arena.Since frame the log so a check sees only lines written after the mark. The
 * facts share static state such as config entries, NetworkedEvent.Raised, AudioSource.LastPlayed*
 * and singleton managers. That is why they sit in one xUnit collection, which keeps them from
 * running in parallel, and why facts that rebind config or write files put things back in finally
 * blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GladiatorArena;
using GladiatorArena.Data;
using GladiatorArena.Game;
using GladiatorArena.UI;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>One short test a job of ../shared/JOBS.md, through the plug-in as Plugin.Awake joins it.</summary>
[Collection(ArenaCollection.Name)]
public sealed class JobTests
{
    /// <summary>
    /// Loads the plug-in once and checks everything the load sets up: the six config sections,
    /// every config key, the networked events, the Harmony patch, the hidden host object with its
    /// four components, and the load log line.
    /// </summary>
    [Fact]
    public void J01_LoadWritesConfigRegistersEventsPatchesAndComponents()
    {
        Arena.Load();
        string file = File.ReadAllText(Path.Combine("BepInEx", "config", "ValneBex.GladiatorArena.cfg"));
        foreach (var section in new[] { "1. Mode", "2. Wheels", "3. Weapons", "4. Reward", "5. Personal", "6. Twists" })
            Assert.Contains("[" + section + "]", file);
        // Every public field of GladiatorConfig is read as a static config entry, so a public
        // field that is not a ConfigEntryBase would make this cast throw.
        foreach (var f in typeof(GladiatorConfig).GetFields())
            Assert.Contains(((ConfigEntryBase)f.GetValue(null)).Definition.Key + " = ", file);
        // Counts only events whose names carry the plug-in's prefix, so adding or removing a
        // networked event means changing this 11.
        Assert.Equal(11, NetworkedEvent.Registered.Count(n => n.StartsWith("GladiatorArena_")));
        // The patch on EnemyHealth.Death must list the plug-in's GUID among its owners; a patch
        // made under another Harmony id would fail here.
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyHealth), "Death")).Owners);
        var host = Arena.Game.gameObject;
        Assert.Equal(HideFlags.HideAndDontSave, host.hideFlags);
        Assert.NotNull(host.GetComponent<GladiatorAnimationEngine>());
        Assert.NotNull(host.GetComponent<GladiatorAudio>());
        Assert.NotNull(host.GetComponent<GladiatorUIManager>());
        Assert.NotNull(host.GetComponent<ArenaRespawnHandler>());
        // Matches the exact log line, version included, so a version bump must be made here too.
        Assert.Contains("[Info   :GladiatorArena] GladiatorArena 2.1.1 loaded.", Arena.Log);

        // A user's edit is read back at the next start and clamped into its range.
        string edited = Path.Combine(Path.GetTempPath(), "gladiator-edited.cfg");
        // MaxMonsterCount 99 is above its range and comes back as 25, while MinMonsterCount 3 is
        // inside its range and is kept; sections left out of the file keep their defaults.
        File.WriteAllText(edited, "[2. Wheels]\nMaxMonsterCount = 99\nMinMonsterCount = 3\n\n[5. Personal]\nSFXVolume = 0.25\n");
        try
        {
            // Init rebinds every static entry to the given file, and the second argument writes
            // the file at once.
            GladiatorConfig.Init(new ConfigFile(edited, true));
            Assert.Equal(25, GladiatorConfig.MaxMonsterCount.Value);
            Assert.Equal(3, GladiatorConfig.MinMonsterCount.Value);
            Assert.Equal(0.25f, GladiatorConfig.SFXVolume.Value);
        }
        finally
        {
            // Rebinding to the real config file lets later facts in the collection see the usual
            // entries before the temporary file is deleted.
            GladiatorConfig.Init(new ConfigFile(Path.Combine("BepInEx", "config", "ValneBex.GladiatorArena.cfg"), true));
            File.Delete(edited);
        }
    }

    /// <summary>
    /// A round begins after RoundStartDelaySeconds and is not rolled again in the same level.
    /// </summary>
    [Fact]
    public void J02_RoundStartsAfterTheDelayOncePerLevel()
    {
        // With a 3 s delay, no round exists at 2.8 s, and one exists at 3.2 s after the extra 0.4
        // s run.
        Arena.Level(() => GladiatorConfig.RoundStartDelaySeconds.Value = 3f);
        int mark = Arena.Mark();
        Arena.Run(2.8f);
        Assert.Null(Arena.Game.Current);
        Arena.Run(0.4f);
        var s = Arena.Game.Current;
        Assert.NotNull(s);
        // The monsters spawned, named and counted are the one the wheel rolled.
        string name = MonsterDatabase.Available().Single(m => m.Id == s.Pools[0].MonsterId).Name;
        Assert.Contains($"Player1 rolled {s.Pools[0].Total}x {name}", Arena.Since(mark));
        Arena.Until(() => Arena.Game.RoundLive);
        Assert.Contains($"spawned {s.Pools[0].Total}/{s.Pools[0].Total}x {name} ", Arena.Since(mark));
        Assert.Equal(s.Pools[0].Total, Arena.Monsters().Count);
        Assert.All(Arena.Monsters(), m => Assert.Equal(name, m.enemyName));
        Arena.Run(10f);
        // After another 10 s the very same RoundSetup object is still current, so no second round
        // started.
        Assert.Same(s, Arena.Game.Current);
    }

    /// <summary>
    /// /gladiator starts a round in a level, replaces it when sent again, and is refused in the
    /// shop.
    /// </summary>
    [Fact]
    public void J03_ChatCommandStartsOrReplacesARoundInALevelOnly()
    {
        Arena.Level();
        ChatManager.instance.Submit("/gladiator");
        var first = Arena.Game.Current;
        Assert.NotNull(first);
        ChatManager.instance.Submit("/gladiator");
        // A replacement takes the next RoundId, so round ids go up by one.
        Assert.Equal(first.RoundId + 1, Arena.Game.Current.RoundId);

        RunManager.instance.EnterShop();
        int mark = Arena.Mark();
        ChatManager.instance.Submit("/gladiator");
        Assert.Contains("[focus] Only the host can start the arena, inside a level.", Arena.Since(mark));
    }

    /// <summary>
    /// Extreme(2) with two players gives two picks each, so four pools with owners 1, 1, 2, 2,
    /// grouped by owner in order.
    /// </summary>
    [Fact]
    public void J04_RollBuildsTheWheelAndOnePoolPerPlayerAndPick()
    {
        Arena.Level(() =>
        {
            Arena.Extreme(2);
            GladiatorConfig.MysteryPercent.Value = 1f;
            GladiatorConfig.MinMonsterCount.Value = 4;
            GladiatorConfig.MaxMonsterCount.Value = 9;
        }, players: 2);
        Arena.Game.ForceStartRound();
        var s = Arena.Game.Current;
        var monsters = MonsterDatabase.Available().Select(m => m.Id).ToList();
        // The wheel holds each available monster id exactly once; the sorted compare checks both
        // membership and count, and every special slot is an id starting with "!".
        Assert.Equal(monsters.OrderBy(x => x), s.WheelIds.Where(id => !id.StartsWith("!")).OrderBy(x => x));
        Assert.Equal(5, s.WheelIds.Count(id => id == "!double"));
        Assert.Equal(2, s.WheelIds.Count(id => id == "!triple"));
        Assert.Equal(1, s.WheelIds.Count(id => id == "!quad"));
        Assert.Equal(1, s.WheelIds.Count(id => id == "!quint"));
        Assert.Equal(2, s.WheelIds.Count(id => id == "!mystery"));
        Assert.Equal(2, s.Picks);
        Assert.Equal(4, s.Pools.Length);
        foreach (var p in s.Pools)
        {
            // MonsterIndex points into WheelIds at the pool's own monster, and ExtremeSlot points
            // at a "!double" slot.
            Assert.Equal(p.MonsterId, s.WheelIds[p.MonsterIndex]);
            Assert.Equal("!double", s.WheelIds[p.ExtremeSlot]);
            Assert.InRange(p.Total, 4, 9);
        }
        // A player's picks are different monsters.
        Assert.NotEqual(s.Pools[0].MonsterId, s.Pools[1].MonsterId);
        Assert.Equal(new[] { 1, 1, 2, 2 }, s.Pools.Select(p => p.Owner));
    }

    /// <summary>
    /// Follows the intro on NetTime, with offsets from s.StartTime: the whoosh at start, the ring
    /// locked at CountStop, the challenge name at ChallengeAt, and the trackers after SpawnAt.
    /// </summary>
    [Fact]
    public void J05_IntroSpinsToThePicksThenLeavesForTheTrackers()
    {
        // ChallengePercent 100 makes sure a challenge is rolled, so its name can be checked.
        Arena.Level(() => GladiatorConfig.ChallengePercent.Value = 100f);
        Arena.Game.ForceStartRound();
        var s = Arena.Game.Current;
        var ui = GladiatorUIManager.Instance;
        // Reads the private _ring field by reflection, so renaming that field breaks this fact.
        var ring = (CardRing)typeof(GladiatorUIManager).GetField("_ring", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ui);
        Arena.Until(() => NetTime.Now >= s.StartTime);
        Assert.Equal("ga_whoosh", AudioSource.LastPlayedClip.name);
        Arena.Until(() => NetTime.Now - s.StartTime > s.CountStop + 0.2f);
        Assert.True(ring.Locked);
        Assert.Equal(s.LocalPool(0).DisplayIndex, ring.ResultIndex);
        Assert.Contains(s.LocalPool(0).Total.ToString(), Arena.Texts());
        Arena.Until(() => NetTime.Now - s.StartTime > s.ChallengeAt + 0.2f);
        Assert.Contains(ArenaChallenges.Name(s.Challenge), Arena.Texts());
        Arena.Until(() => NetTime.Now - s.StartTime > s.SpawnAt + 1f);
        // Root is compared with == null, so a destroyed Unity object also counts as gone.
        Assert.True(ring.Root == null);
        var texts = Arena.Texts();
        Assert.Contains($"{s.Pools[0].Total} / {s.Pools[0].Total}", texts);
        Assert.Contains("KILLS", texts);
        Assert.Contains("ARENA ROSTER", texts);
    }

    /// <summary>
    /// A kill lowers one pool by one and adds one to Kills, even when the death is reported twice.
    /// </summary>
    [Fact]
    public void J06_AKillCountsOnceAndUpdatesTheTrackerAndTheNetwork()
    {
        var s = Arena.Round(() =>
        {
            GladiatorConfig.MinMonsterCount.Value = 3;
            GladiatorConfig.MaxMonsterCount.Value = 3;
            GladiatorConfig.MysteryPercent.Value = 100f;
        }, players: 2);
        // Mystery pools show no "x / y" count before their first kill; with min and max at 3 and
        // two players, there are two pools of 3, six in all.
        Assert.DoesNotContain(Arena.Texts(), t => t.Contains(" / "));
        NetworkedEvent.Raised.Clear();
        var victim = Arena.Monsters()[0];
        // 9999 damage is meant to be more than any monster's health, so this one hit kills.
        victim.Enemy.Health.Hurt(9999, Vector3.zero);
        // The same death again (the client's copy) must not count twice.
        victim.Enemy.Health.DeathRPC();
        Arena.Run(1f);
        // Six minus the single counted kill leaves 5 remaining over both pools.
        Assert.Equal(5, s.Pools.Sum(p => p.Remaining));
        Assert.Equal(1, s.Kills);
        var counts = NetworkedEvent.Raised.Last(e => e.Name == "GladiatorArena_Counts");
        // The Counts event content is an object array whose element 1 is the per-pool Remaining
        // array, in pool order.
        Assert.Equal(s.Pools.Select(p => p.Remaining), (int[])((object[])counts.Content)[1]);
        // Both pools are mystery pools: the first kill gives the victim's away on its card.
        Assert.Contains(Arena.Texts(), t => t == "2 / 3");
        Assert.Contains(victim.enemyName.ToUpperInvariant(), Arena.Texts());
    }

    /// <summary>
    /// Two kills with one player: the banner and reward come at once, the MVP line follows later,
    /// and the level changes to the shop between 7.3 s and 7.8 s after the kills.
    /// </summary>
    [Fact]
    public void J07_VictoryBannerRewardMvpAndNextLevel()
    {
        Arena.Round(() =>
        {
            GladiatorConfig.MinMonsterCount.Value = 2;
            GladiatorConfig.MaxMonsterCount.Value = 2;
            GladiatorConfig.MvpBonusRoll.Value = true;
        });
        var level = RunManager.instance.levelCurrent;
        int mark = Arena.Mark();
        Arena.Kill();
        Arena.Run(0.5f);
        Assert.Contains("ARENA CLEARED", Arena.Texts());
        Assert.Contains("2 kills -> Low reward", Arena.Since(mark));
        Assert.Contains("cosmetic roll", Arena.Since(mark));
        // Half a second after the kills the MVP has not been announced yet; by 4.5 s it has.
        Assert.DoesNotContain("MVP", Arena.Since(mark));
        Arena.Run(4f);
        Assert.Contains("MVP Player1", Arena.Since(mark));
        Arena.Run(2.8f);
        // At 0.5 + 4 + 2.8 = 7.3 s the level is still the same; 0.5 s later it is the shop.
        Assert.Same(level, RunManager.instance.levelCurrent);
        Arena.Run(0.5f);
        Assert.Same(RunManager.instance.levelShop, RunManager.instance.levelCurrent);
    }

    /// <summary>
    /// Checks that the reward is paid once per player at the tier set by all kills, and that the
    /// reward meter and tier coin settle after being interrupted.
    /// </summary>
    [Fact]
    public void J08_RewardIsPaidOncePerPlayerFromTheKillTier()
    {
        // A double round: each of the 2 players owns two pools of 3.
        var s = Arena.Round(() =>
        {
            Arena.Extreme(2);
            GladiatorConfig.MinMonsterCount.Value = 3;
            GladiatorConfig.MaxMonsterCount.Value = 3;
        }, players: 2);
        int before = SemiFunc.StatGetRunCurrency();
        // Low, then Medium while the meter still shakes from Low: it settles where it was.
        Arena.Kill(1);
        Arena.Until(() => s.Kills == 1);
        Arena.Kill();
        Arena.Run(1f);
        var body = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.InstanceID)
            .Single(r => r.name == "Body" && r.parent.name == "RewardMeter");
        Assert.Equal(Vector2.zero, body.anchoredPosition);
        // A coin set at once during a flip keeps the new tier, at full width.
        var coin = TierCoin.Build(body, "Coin", 40f);
        coin.SetTier(RewardTier.High, true);
        Arena.Run(0.1f);
        coin.SetTier(RewardTier.Low, false);
        Arena.Run(1f);
        Assert.Equal("1", coin.Root.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Single(g => g.name == "Glyph").text);
        Assert.Equal(Vector3.one, coin.Root.Find("Flip").localScale);
        // 12 kills: Medium, $100K for each of the 2 players, not for each of the 4 pools.
        Assert.Equal(before + 200, SemiFunc.StatGetRunCurrency());
        Assert.Contains("Medium", Arena.Texts());
        // The panel's count-up ends on the paid total.
        Arena.Run(1f);
        Assert.Contains("$200K", Arena.Texts());
        Assert.Contains("$100K x 2", Arena.Texts());
        var reward = (int[])((object[])NetworkedEvent.Raised.Last(e => e.Name == "GladiatorArena_Reward").Content)[0];
        // The first five values are the tier, 100 per player, 2 players, 200 in all and 12 kills;
        // the sixth value must be 1.
        Assert.Equal(new[] { (int)RewardTier.Medium, 100, 2, 200, 12, 1 }, reward);
        // The level's completion does not pay a second time.
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
        Assert.Equal(before + 200, SemiFunc.StatGetRunCurrency());
    }

    /// <summary>
    /// HostRoll logs its roll result at once but grants the tokens only after time passes.
    /// </summary>
    [Fact]
    public void J09_CosmeticRollSpinsToTheTargetAndGrantsTheTierTokens()
    {
        Arena.Level();
        var meta = MetaManager.instance;
        int had = meta.cosmeticTokens.Count;
        // 80 kills is Legendary: three fields, all of them token fields, two Ultra Rare tokens.
        var s = new RoundSetup { RoundId = 77, Pools = new[] { new Pool { Total = 80, Remaining = 0 } } };
        int mark = Arena.Mark();
        GladiatorCosmeticManager.HostRoll(s);
        Assert.Contains("cosmetic roll 1 in 1 -> drop, Ultra Rare token", Arena.Since(mark));
        // Right after HostRoll no token has been added, which shows the grant is deferred.
        Assert.Equal(had, meta.cosmeticTokens.Count);
        Arena.Run(5f);
        // Within 5 s, two entries of value 3 are appended after the tokens already held.
        Assert.Equal(new[] { 3, 3 }, meta.cosmeticTokens.Skip(had));
        Assert.Contains("+2 Ultra Rare token", Arena.Texts());
    }

    /// <summary>
    /// With a fixed seed and one monster for two players, the MVP is read from the log, and the
    /// bonus roll either lands or misses.
    /// </summary>
    [Fact]
    public void J10_MvpIsAnnouncedOnlineAndTheNamedActorGetsTheToken()
    {
        Arena.Round(() =>
        {
            GladiatorConfig.MinMonsterCount.Value = 1;
            GladiatorConfig.MaxMonsterCount.Value = 1;
            GladiatorConfig.MvpBonusRoll.Value = true;
            GladiatorConfig.CosmeticDropEnabled.Value = true;
        }, players: 2, seed: 3);
        int had = MetaManager.instance.cosmeticTokens.Count;
        int mark = Arena.Mark();
        Arena.Kill();
        Arena.Run(6f);
        string log = Arena.Since(mark);
        var mvp = System.Text.RegularExpressions.Regex.Match(log, @"MVP: (Player\d) with \d kills");
        Assert.True(mvp.Success);
        string who = mvp.Groups[1].Value;
        bool hit = log.Contains($"MVP {who}: +1");
        Assert.True(hit || log.Contains($"MVP {who}: bonus roll missed"));
        // The round's own cosmetic wheel may add a token; the MVP's goes only to the named actor.
        int mvpTokens = MetaManager.instance.cosmeticTokens.Count - had - (log.Contains("-> drop") ? 1 : 0);
        // The token store counted here only gains the MVP token when Player1 is the MVP and the
        // roll lands; a hit for Player2 adds nothing here.
        Assert.Equal(hit && who == "Player1" ? 1 : 0, mvpTokens);
    }

    /// <summary>
    /// Turns every twist fully on with two players and one pool of 3 each, then kills all six
    /// monsters.
    /// </summary>
    [Fact]
    public void J11_TwistsEliteBountySupplyHealAndSwap()
    {
        var s = Arena.Round(() =>
        {
            GladiatorConfig.MinMonsterCount.Value = 3;
            GladiatorConfig.MaxMonsterCount.Value = 3;
            GladiatorConfig.ElitePercent.Value = 100f;
            GladiatorConfig.BountyEnabled.Value = true;
            GladiatorConfig.SupplyDropEnabled.Value = true;
            GladiatorConfig.KillStreakHeal.Value = true;
            GladiatorConfig.SwapPercent.Value = 100f;
        }, players: 2);
        // Swap: the two players traded their monsters, and the clients are told.
        Assert.Equal(new[] { 2, 1 }, s.Pools.Select(p => p.Owner));
        Assert.Contains(NetworkedEvent.Raised, e => e.Name == "GladiatorArena_Swap");
        Assert.Contains("Bounty on a gold", Arena.Log);
        // One elite per pool: orange glow and double health.
        var elites = Arena.Monsters().Where(m => m.GetComponentInChildren<Light>(true)?.color == ArenaTwists.EliteColor).ToList();
        Assert.Equal(2, elites.Count);
        // An elite's health must be twice the EnemyHealth.health on its prefab's first spawn
        // object.
        Assert.Equal(2 * MonsterDatabase.Available().Single(m => m.Name == elites[0].enemyName).Setup.spawnObjects[0].Prefab
            .GetComponentInChildren<EnemyHealth>(true).health, elites[0].Enemy.Health.health);
        var player = Arena.Players()[0];
        // Dropping the player to 50 leaves room for the streak heal to show.
        player.playerHealth.health = 50;
        int items = UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Length;
        int mark = Arena.Mark();
        Arena.Kill();
        Arena.Run(1f);
        // Each elite counts 3; the bounty pays once; half the kills bring the supply drop; the
        // streak heals the team.
        Assert.Equal(4, s.BonusKills);
        Assert.Contains("claimed the bounty  +$10K", Arena.Since(mark));
        // The supply drop adds exactly two items to the ones already in the scene.
        Assert.Equal(items + 2, UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Length);
        // The streak heal takes the player from 50 to 60.
        Assert.Equal(60, player.playerHealth.health);
    }

    [Fact]
    public void J12_LowGravityHalvesWorldAndPlayerGravityAndRestoresIt()
    {
        Arena.Level();
        Arena.Game.ForceStartRound();
        // The challenge is set by hand before the round goes live, so it is in place when the
        // round starts.
        Arena.Game.Current.Challenge = ArenaChallenges.LowGravity;
        // The starting gravities are saved first so the fact can check both the halving and the
        // exact restore.
        var world = Physics.gravity;
        float player = PlayerController.instance.CustomGravity;
        Arena.Until(() => Arena.Game.RoundLive, 20f);
        Arena.Run(0.1f);
        Assert.Equal(world * 0.5f, Physics.gravity);
        Assert.Equal(player * 0.5f, PlayerController.instance.CustomGravity);
        // Leaving for the shop must put world and player gravity back to exactly the saved values.
        RunManager.instance.EnterShop();
        Arena.Run(0.1f);
        Assert.Equal(world, Physics.gravity);
        Assert.Equal(player, PlayerController.instance.CustomGravity);
    }

    [Fact]
    public void J13_MonstersAreSentToAPlayerEveryTwelveSeconds()
    {
        Arena.Round();
        // Each send adds the target player's position to the director's investigate points, so new
        // entries are what gets timed.
        var points = EnemyDirector.instance.investigatePoints;
        int had = points.Count;
        Arena.Until(() => points.Count > had, 13f);
        float first = Time.time;
        Arena.Until(() => points.Count > had + 1, 13f);
        // Two sends in a row must be about 12 s apart, within 11.9 to 12.4 s, and the newest point
        // is the first player's position.
        Assert.InRange(Time.time - first, 11.9f, 12.4f);
        Assert.Equal(Arena.Players()[0].transform.position, points[points.Count - 1]);
    }

    /// <summary>
    /// Respawn timer of 30 s: the prompt is hidden at 29 s and shown at 31 s, then one P press by
    /// the only player passes the vote.
    /// </summary>
    [Fact]
    public void J14_RespawnVoteOpensAfterTheTimerAndRespawnsTheMissing()
    {
        var s = Arena.Round(() =>
        {
            GladiatorConfig.RespawnTimerSeconds.Value = 30f;
            GladiatorConfig.MinMonsterCount.Value = 2;
            GladiatorConfig.MaxMonsterCount.Value = 2;
        });
        Arena.Run(29f);
        Assert.DoesNotContain("MONSTER MISSING / STUCK?", Arena.Texts());
        Arena.Run(2f);
        Assert.Contains("MONSTER MISSING / STUCK?", Arena.Texts());
        // The prompt lists the missing monsters as "Missing: 2x" and the pool's monster name.
        Assert.Contains(Arena.Texts(), t => t.StartsWith("Missing: 2x " + MonsterDatabase.ById(s.Pools[0].MonsterId).Name));
        var before = Arena.Monsters();
        int mark = Arena.Mark();
        Keyboard.current.Press(Key.P);
        Arena.Run(0.1f);
        Assert.Contains("respawn vote passed, removed 2 stuck monster(s), spawning 2", Arena.Since(mark));
        Arena.Run(2f);
        var after = Arena.Monsters();
        Assert.Equal(2, after.Count);
        // The respawned monsters share no object with the earlier list, so the old ones were
        // removed and not moved.
        Assert.Empty(after.Intersect(before));
        var player = Arena.Players()[0].transform.position;
        // New monsters spawn between 15 and 30 units from the player.
        Assert.All(after, m => Assert.InRange(Vector3.Distance(m.transform.position, player), 15f, 30f));
        Arena.Run(1f);
        Assert.DoesNotContain("MONSTER MISSING / STUCK?", Arena.Texts());
    }

    /// <summary>
    /// X-ray appends one tinted overlay material to each renderer and later restores the original
    /// array.
    /// </summary>
    [Fact]
    public void J15_XRayAddsATintedOverlayAndRestoresTheMaterials()
    {
        Arena.Round();
        var renderer = Arena.Monsters()[0].GetComponentInChildren<MeshRenderer>();
        var original = renderer.sharedMaterials;
        ArenaXRay.Play(0.5f, 2f);
        Arena.Run(1f);
        Assert.Equal(original.Length + 1, renderer.sharedMaterials.Length);
        var overlay = renderer.sharedMaterials[original.Length];
        // The overlay is red 1 and green 0.12, and its alpha is somewhere between 0.01 and 0.65
        // partway through the fade.
        Assert.Equal((1f, 0.12f), (overlay.color.r, overlay.color.g));
        Assert.InRange(overlay.color.a, 0.01f, 0.65f);
        Arena.Run(2f);
        // At 3 s the renderer's materials must be exactly the original array again, element by
        // element.
        Assert.Equal(original, renderer.sharedMaterials);
    }

    /// <summary>
    /// Two players with a durability multiplier of 2 get six weapons near the truck, registered in
    /// StatsManager, and the leftovers are gone after the next round starts.
    /// </summary>
    [Fact]
    public void J16_WeaponPileAtTheTruckLeavesTheStatsAndItsLeftoversGo()
    {
        Arena.Round(() => GladiatorConfig.WeaponDurabilityMultiplier.Value = 2f, players: 2);
        var items = UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.InstanceID);
        // 4 for the first player and 2 for the second; no level bonus on the first level.
        Assert.Equal(6, items.Length);
        Assert.Contains(items, i => i.item.itemType == SemiFunc.itemType.gun);
        var truck = LevelGenerator.Instance.LevelPathTruck.transform.position;
        // Every weapon lies between 1 and 4 units from the truck's path point.
        Assert.All(items, i => Assert.InRange(Vector3.Distance(i.transform.position, truck), 1f, 4f));
        foreach (var i in items.Where(i => i.GetComponent<ItemBattery>() != null))
            Assert.Equal(i.item.prefab.GetComponent<ItemBattery>().batteryDrainRate / 2f, i.GetComponent<ItemBattery>().batteryDrainRate);
        var stats = StatsManager.instance;
        Assert.All(items, i => Assert.True(stats.item.ContainsKey(i.instanceName)));

        Arena.Game.ForgetArenaWeapons();
        // After ForgetArenaWeapons, no weapon name is left in either the item table or
        // takenItemNames.
        Assert.All(items, i => Assert.False(stats.item.ContainsKey(i.instanceName) || stats.takenItemNames.Contains(i.instanceName)));
        Arena.Game.ForceStartRound();
        Arena.Until(() => Arena.Game.RoundLive);
        // A new round destroys the old pile, and Unity's == null reports the destroyed items as
        // null.
        Assert.All(items, i => Assert.True(i == null));
    }

    /// <summary>
    /// Entering a level with patches on: enemy spawns are blocked, the level size is capped, the
    /// charging station is filled, a lost level leads to the lobby, and the shop has no items.
    /// </summary>
    [Fact]
    public void J17_LevelPatchesBlockSpawnsCleanTheShopSkipTheLoserArenaFillTheStationAndCapTheSize()
    {
        // Sets a level-size cap of 2 and marks 6 levels as completed, so the cap has something to
        // shrink.
        Arena.Config(() => GladiatorConfig.MaxLevelSizeLevel.Value = 2);
        RunManager.instance.levelsCompleted = 6;
        int mark = Arena.Mark();
        RunManager.instance.EnterLevel();
        Assert.Contains("blocked", Arena.Since(mark));
        Assert.DoesNotContain(EnemyDirector.instance.enemiesSpawned, p => p != null);
        // Cap 2 reports one completed level while generating: 12 + 4 points, not 12 + 24.
        Assert.Equal(16, LevelGenerator.Instance.LevelPathPoints.Count(p => !p.Truck));
        Arena.Run(0.1f);
        var station = UnityEngine.Object.FindFirstObjectByType<ChargingStation>();
        // The station reports a total of 100 while keeping 1000 in chargeInt.
        Assert.Equal(100, station.chargeTotal);
        // The charge that Start took from the raised crystal count is kept.
        Assert.Equal(1000, station.chargeInt);
        // The second argument marks a lost level, and the run goes to the lobby instead of the
        // arena.
        RunManager.instance.ChangeLevel(false, true, RunManager.ChangeLevelType.Normal);
        Assert.Same(RunManager.instance.levelLobby, RunManager.instance.levelCurrent);
        RunManager.instance.EnterShop();
        Arena.Run(0.1f);
        // In the shop, both the regular and the secret potential item lists are empty.
        Assert.Empty(ShopManager.instance.potentialItems);
        Assert.Empty(ShopManager.instance.potentialSecretItems);
    }

    /// <summary>
    /// Records the host's events, then replays them as a client: the client must rebuild the round,
    /// show the prompt, send its vote only to the master, and accept Won.
    /// </summary>
    [Fact]
    public void J18_AClientAppliesTheHostsEventsAndSendsItsVoteToTheMaster()
    {
        var s = Arena.Round(() =>
        {
            GladiatorConfig.MinMonsterCount.Value = 2;
            GladiatorConfig.MaxMonsterCount.Value = 2;
            GladiatorConfig.RespawnTimerSeconds.Value = 30f;
        }, players: 2);
        // The host ignores what only clients should apply.
        NetworkedEvent.Deliver("GladiatorArena_Won", new object[] { s.RoundId });
        Assert.DoesNotContain("ARENA CLEARED", Arena.Texts());
        Arena.Kill(1);
        // One kill and 31 s let the 30 s respawn prompt open, so its event is among those
        // recorded.
        Arena.Run(31f);
        var raised = NetworkedEvent.Raised.ToList();

        // From here on this process acts as a client, and each recorded event is delivered in the
        // order it was raised.
        PhotonNetwork.BecomeClient();
        foreach (var e in raised) NetworkedEvent.Deliver(e.Name, e.Content);
        var mine = Arena.Game.Current;
        Assert.Equal(s.RoundId, mine.RoundId);
        // The client builds its own RoundSetup with the host's RoundId and Remaining counts, not a
        // shared object.
        Assert.NotSame(s, mine);
        Assert.Equal(s.Pools.Select(p => p.Remaining), mine.Pools.Select(p => p.Remaining));
        Arena.Run(0.1f);
        Assert.Contains("MONSTER MISSING / STUCK?", Arena.Texts());
        NetworkedEvent.Raised.Clear();
        Keyboard.current.Press(Key.P);
        Arena.Run(0.1f);
        var vote = NetworkedEvent.Raised.Single(e => e.Name == "GladiatorArena_VoteCast");
        // The vote goes only to the master client.
        Assert.Equal(("GladiatorArena_VoteCast", ReceiverGroup.MasterClient), (vote.Name, vote.Receivers));
        NetworkedEvent.Deliver("GladiatorArena_Won", new object[] { s.RoundId });
        Assert.Contains("ARENA CLEARED", Arena.Texts());
    }

    /// <summary>
    /// The public methods other mods call: counting, cleaning up and respawning monsters, and
    /// paying the reward.
    /// </summary>
    [Fact]
    public void J19_PublicApiForOtherMods()
    {
        var s = Arena.Round(() => { GladiatorConfig.MinMonsterCount.Value = 3; GladiatorConfig.MaxMonsterCount.Value = 3; });
        var gm = Arena.Game;
        Assert.True(gm.RoundLive);
        Arena.Kill(1);
        Arena.Run(0.5f);
        Assert.Equal(2, gm.GetRemainingMonstersCount());
        // CleanupRemainingMonsters returns how many it removed, 2 here, and leaves none in the
        // scene.
        Assert.Equal(2, gm.CleanupRemainingMonsters());
        Assert.Empty(Arena.Monsters());
        // SpawnMissingMonsters returns how many it spawns; they exist in the scene after 1 s.
        Assert.Equal(2, gm.SpawnMissingMonsters());
        Arena.Run(1f);
        Assert.Equal(2, Arena.Monsters().Count);
        int before = SemiFunc.StatGetRunCurrency();
        gm.PayReward(false);
        // With one player and one kill, PayReward(false) adds 50 to run currency.
        Assert.Equal(before + 50, SemiFunc.StatGetRunCurrency());
    }

    /// <summary>
    /// The built-in victory clip plays at the SFX volume; a kill.wav in the sfx folder beside the
    /// plug-in replaces the built-in kill clip.
    /// </summary>
    [Fact]
    public void J20_SoundsPlayAtTheVolumeAndAWavReplacesAClip()
    {
        Arena.Config(() => GladiatorConfig.SFXVolume.Value = 0.5f);
        GladiatorAudio.Instance.Victory();
        Assert.Equal("ga_victory", AudioSource.LastPlayedClip.name);
        // The built-in victory clip is 2.2 s long, checked to two decimals.
        Assert.Equal(2.2f, AudioSource.LastPlayedClip.length, 2);
        Assert.Equal(0.5f, AudioSource.LastPlayedVolume);

        string sfx = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "sfx");
        Directory.CreateDirectory(sfx);
        // 11025 silent 16-bit mono samples at 22050 Hz make a 0.5 s clip.
        File.WriteAllBytes(Path.Combine(sfx, "kill.wav"), Wav.Pcm16(22050, 1, new short[11025]));
        var original = GladiatorAudio.Instance;
        var go = new GameObject("audio test");
        try
        {
            // A fresh GladiatorAudio component reads the sfx folder, and its kill sound keeps the
            // name ga_kill even when loaded from the file.
            go.AddComponent<GladiatorAudio>().Kill();
            Assert.Equal("ga_kill", AudioSource.LastPlayedClip.name);
            Assert.Equal(0.5f, AudioSource.LastPlayedClip.length, 3);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(go);
            Directory.Delete(sfx, true);
            // The static Instance is put back by reflection so later facts keep using the host's
            // audio component.
            typeof(GladiatorAudio).GetProperty("Instance").SetValue(null, original);
        }
    }

    /// <summary>
    /// The catalogue lists every enemy, modded ones included, while the wheel holds only unmodded
    /// ones; portraits and icons are checked as well.
    /// </summary>
    [Fact]
    public void J21_CatalogueNamesTheVanillaMonstersAndPortraitsFallBack()
    {
        Arena.Level();
        var all = EnemyCatalog.AllEnemies();
        Assert.Contains(all, e => e.DisplayName == "Pocket Gremlin" && e.Modded);
        var wheel = MonsterDatabase.Available();
        Assert.DoesNotContain(wheel, m => m.Name == "Pocket Gremlin");
        var imp = wheel.Single(m => m.Id == "Enemy - Bramble Imp");
        // The id "Enemy - Bramble Imp" gives the display name "Bramble Imp" and tier 1.
        Assert.Equal(("Bramble Imp", 1), (imp.Name, imp.Tier));
        Assert.Equal(3, wheel.Single(m => m.Name == "Iron Matron").Tier);

        // No renderer: every portrait comes out blank, fails once and the wheel shows initials.
        PortraitCache.EnsureAll(new[] { imp.Id });
        Assert.Null(PortraitCache.Get(imp.Id));
        Assert.Equal("BI", WheelWidget.Initials(imp.Name));
        Assert.NotNull(SpecialIcons.For("!double"));
        // Special slots get their icon from SpecialIcons, and the portrait cache returns the very
        // same object for them.
        Assert.Same(SpecialIcons.For("!quint"), PortraitCache.Get("!quint"));
    }
}
