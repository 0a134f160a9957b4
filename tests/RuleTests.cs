/*
 * Checks the arena mode's rules, branches and error paths through the Arena harness. Each test
 * configures settings, builds or starts a round, and advances simulated time with Run or Until. It
 * then inspects round state, run currency, spawned objects, logged text or raised network events.
 * The tests share global singletons such as GladiatorConfig, RunManager and PhotonNetwork, so each
 * one resets them through Arena.Config, Level or Round before acting. The xUnit collection
 * attribute keeps these tests from running in parallel.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using GladiatorArena;
using GladiatorArena.Data;
using GladiatorArena.Game;
using GladiatorArena.UI;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on, related cases together.</summary>
[Collection(ArenaCollection.Name)]
public sealed class RuleTests
{
    /// <summary>
    /// Invokes a private static method by name and casts its result. A renamed or missing method
    /// makes GetMethod return null, so the test fails with an exception rather than an assertion.
    /// </summary>
    private static T Call<T>(Type type, string method, params object[] args) =>
        (T)type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);

    /// <summary>
    /// Reads a private instance field by name. An array comes back by reference, so writing into a
    /// returned int[] changes the live object.
    /// </summary>
    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    // ---- round setup and its wire format -----------------------------------------------

    [Fact]
    public void SetupPayloadRoundTripsAndShortOrInvalidOnesAreRejected()
    {
        // Reapplies the baseline configuration, which the twelve-field case below relies on for
        // its fallback reward table.
        Arena.Config();
        var s = new RoundSetup
        {
            RoundId = 4, StartTime = 12.5, Spin = 3f, CountMin = 2, CountMax = 9, Picks = 2,
            WheelIds = new[] { "a", "!double", "b" }, Challenge = 3, TargetActor = 2,
            Reward = new RewardRules { LowMaxKills = 4, LegendaryK = 1500 },
            Pools = new[]
            {
                new Pool { Owner = 1, OwnerName = null, MonsterIndex = 0, MonsterId = "a", Total = 5, Phase = 0, ExtremeSlot = 1, Flags = 3, DisplayIndex = 2, JitterMonster = 0.1f },
                new Pool { Owner = 2, OwnerName = "Bo", MonsterIndex = 2, MonsterId = "b", Total = 7, Phase = 1, ExtremeSlot = 1, JitterCount = -0.2f }
            }
        };
        // A full payload must round-trip every written field, apart from the normalisations
        // asserted below.
        var back = RoundSetup.FromPayload(s.ToPayload());
        Assert.Equal((4, 12.5, 3f, 2, 9, 2, 3, 2), (back.RoundId, back.StartTime, back.Spin, back.CountMin, back.CountMax, back.Picks, back.Challenge, back.TargetActor));
        Assert.Equal((4, 1500), (back.Reward.LowMaxKills, back.Reward.LegendaryK));
        // A null OwnerName decodes as an empty string. Remaining is never written, so it starts
        // equal to Total, here 5.
        Assert.Equal(("", "a", 5, 5, 3, 2, 0.1f), (back.Pools[0].OwnerName, back.Pools[0].MonsterId, back.Pools[0].Total, back.Pools[0].Remaining, back.Pools[0].Flags, back.Pools[0].DisplayIndex, back.Pools[0].JitterMonster));
        // Flags 3 sets both the Mystery and Elite properties on the decoded pool.
        Assert.True(back.Pools[0].Mystery && back.Pools[0].Elite);
        Assert.Equal(("Bo", "b", 1, 1, -0.2f), (back.Pools[1].OwnerName, back.Pools[1].MonsterId, back.Pools[1].Phase, back.Pools[1].ExtremeSlot, back.Pools[1].JitterCount));

        // An older sender's twelve fields: a normal round, no flags, its own reward table.
        var old = s.ToPayload().Take(12).ToArray();
        ((int[])old[8])[1] = 99;
        var plain = RoundSetup.FromPayload(old);
        // Without the newer fields the round has one pick, no challenge and no flags, and every
        // pool is in phase 0.
        Assert.Equal((1, 0, 0, 0), (plain.Picks, plain.Challenge, plain.Pools[0].Flags, plain.Pools[1].Phase));
        Assert.Equal("b", plain.Pools[1].MonsterId);
        // DisplayIndex falls back to MonsterIndex when the payload does not carry it.
        Assert.Equal(plain.Pools[0].MonsterIndex, plain.Pools[0].DisplayIndex);
        // The reward table comes from local config, not from the sender's payload.
        Assert.Equal(RewardRules.FromConfig().LowMaxKills, plain.Reward.LowMaxKills);

        // Eleven fields is too few, so the result is null. A plain string is not a payload either.
        Assert.Null(RoundSetup.FromPayload(s.ToPayload().Take(11).ToArray()));
        Assert.Null(RoundSetup.FromPayload("not a setup"));
        var broken = s.ToPayload();
        // Putting a one-entry array at element 9 makes decoding fail. FromPayload then logs and
        // returns null instead of throwing.
        broken[9] = new[] { 5 };
        int mark = Arena.Mark();
        Assert.Null(RoundSetup.FromPayload(broken));
        Assert.Contains("Invalid round setup", Arena.Since(mark));
    }

    [Fact]
    public void TimelineOffsetsAndTheLocalPool()
    {
        Arena.Config();
        var normal = new RoundSetup { Spin = 3f, Picks = 1, Pools = new Pool[0] };
        // With a 3 s spin, the expected offsets step 1.6 s to the count stop (4.6), another 1.6 s
        // to the challenge (6.2), and 0.3 s more to spawning (6.5).
        Assert.Equal(4.6f, normal.CountStop, 3);
        Assert.Equal(6.2f, normal.ChallengeAt, 3);
        Assert.Equal(6.5f, normal.SpawnAt, 3);
        // Setting a challenge pushes spawning 2 s later, from 6.5 to 8.5.
        normal.Challenge = 2;
        Assert.Equal(8.5f, normal.SpawnAt, 3);
        var extreme = new RoundSetup { Spin = 3f, Picks = 3 };
        // With three picks the first phase starts at 5.3 and phase 2 at 16.1, 5.4 s per phase.
        // Counting stops at 20.0.
        Assert.Equal(5.3f, extreme.FirstPhaseStart, 3);
        Assert.Equal(16.1f, extreme.PhaseStart(2), 3);
        Assert.Equal(20.0f, extreme.CountStop, 3);

        // Offline the local actor is 0; a setup without its pool falls back to the phase's first.
        var pools = new[] { new Pool { Owner = 5, Phase = 0 }, new Pool { Owner = 0, Phase = 0 }, new Pool { Owner = 5, Phase = 1 } };
        var s = new RoundSetup { Pools = pools };
        // Actor 0 owns a phase-0 pool, so it gets that pool rather than the earlier one owned by
        // 5.
        Assert.Same(pools[1], s.LocalPool(0));
        // No pool in phase 1 belongs to actor 0, so the phase's first pool is used. Phase 2 has no
        // pools at all, so the result is null.
        Assert.Same(pools[2], s.LocalPool(1));
        Assert.Null(s.LocalPool(2));
        // Called with no arguments and holding only a pool owned by 5, LocalPool still falls back
        // to that pool.
        Assert.Same(pools[0], new RoundSetup { Pools = new[] { pools[0] } }.LocalPool());
        // Negative counts never take kills away; bonus kills add.
        Assert.Equal(6 + 0 + 2, new RoundSetup { BonusKills = 2, Pools = new[] { new Pool { Total = 10, Remaining = 4 }, new Pool { Total = 5, Remaining = 7 } } }.Kills);
    }

    [Fact]
    public void RewardRulesTiersForcedTopsNextTierWireAndMoney()
    {
        var r = new RewardRules();
        // Default tiers: 0 kills is None, 1–5 Low, 6–15 Medium, 16–29 High, 30 reaches Extreme, 79
        // is still Insane, and 80 is Legendary.
        Assert.Equal(new[] { RewardTier.None, RewardTier.Low, RewardTier.Medium, RewardTier.Medium, RewardTier.High, RewardTier.Extreme, RewardTier.Insane, RewardTier.Legendary },
            new[] { 0, 5, 6, 15, 16, 30, 79, 80 }.Select(r.TierFor));
        // NextTierAt gives the kill count of the next tier: 1 from 0 kills, 16 from 10 kills. At
        // 80, the top tier, it gives 0.
        Assert.Equal((1, 16, 0), (r.NextTierAt(0), r.NextTierAt(10), r.NextTierAt(80)));
        Assert.Equal((0, 350, 1000), (r.PerPlayerK(RewardTier.None), r.PerPlayerK(RewardTier.Extreme), r.PerPlayerK(RewardTier.Legendary)));
        Assert.Equal(("Jackpot", "None", "High"), (RewardRules.Name(RewardTier.Legendary), RewardRules.Name(RewardTier.None), RewardRules.Name(RewardTier.High)));
        // Amounts are in thousands. Below 1000 they print with K, 1500 prints as $1.5M, and whole
        // millions drop the decimal.
        Assert.Equal(("$999K", "$1.5M", "$2M"), (RewardRules.Money(999), RewardRules.Money(1500), RewardRules.Money(2000)));

        // The low, medium and high maxima are configured out of order on purpose.
        Arena.Config(() =>
        {
            GladiatorConfig.RewardLowMaxKills.Value = 5;
            GladiatorConfig.RewardMediumMaxKills.Value = 3;
            GladiatorConfig.RewardHighMaxKills.Value = 4;
        });
        // Each top is raised to at least one above the previous one. Medium 3 becomes 6 and High 4
        // becomes 7; the upper two tops keep 49 and 79.
        Assert.Equal(new[] { 5, 6, 7, 49, 79 }, RewardRules.FromConfig().Tops);

        // A full array from ToArray restores every field, including non-default values.
        var full = RewardRules.FromArray(new RewardRules { HighMaxKills = 33, ExtremeK = 7, InsaneMaxKills = 90, LegendaryK = 3 }.ToArray());
        Assert.Equal((33, 7, 90, 3), (full.HighMaxKills, full.ExtremeK, full.InsaneMaxKills, full.LegendaryK));
        // An eight-entry array sets HighMaxKills 6 and ExtremeK 7 from its entries but keeps the
        // defaults ExtremeMaxKills 49 and LegendaryK 1000.
        var seven = RewardRules.FromArray(new[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        Assert.Equal((6, 7, 49, 1000), (seven.HighMaxKills, seven.ExtremeK, seven.ExtremeMaxKills, seven.LegendaryK));
        // A four-entry array, like null, yields the default table with LowMaxKills 5.
        Assert.Equal(5, RewardRules.FromArray(new[] { 1, 2, 3, 4 }).LowMaxKills);
        Assert.Equal(5, RewardRules.FromArray(null).LowMaxKills);
    }

    // ---- host rolls -------------------------------------------------------------------------

    [Fact]
    public void PickBandsStackFromQuintDownAndCapTheCounts()
    {
        // Rebuilds a level with extreme rounds enabled and a minimum count of 3, applies one more
        // setting, then forces a round as host.
        RoundSetup Roll(Action configure)
        {
            Arena.Level(() =>
            {
                Arena.Extreme(1);
                GladiatorConfig.MinMonsterCount.Value = 3;
                configure();
            });
            Arena.Game.ForceStartRound();
            return Arena.Game.Current;
        }

        var quint = Roll(() => GladiatorConfig.QuintPullChance.Value = 100f);
        Assert.Equal(5, quint.Picks);
        // Quint pools are capped at 10 monsters each and quad pools at 12. Each of the five quint
        // picks is a different monster.
        Assert.All(quint.Pools, p => Assert.InRange(p.Total, 3, 10));
        Assert.Equal(5, quint.Pools.Select(p => p.MonsterId).Distinct().Count());
        var quad = Roll(() => GladiatorConfig.QuadPullChance.Value = 100f);
        Assert.Equal(4, quad.Picks);
        Assert.All(quad.Pools, p => Assert.InRange(p.Total, 3, 12));
        // A band whose field kind is off is zero, so the roll falls through to the next one.
        var noQuint = Roll(() => { GladiatorConfig.QuintFields.Value = 0; GladiatorConfig.QuintPullChance.Value = 100f; GladiatorConfig.TriplePullChance.Value = 100f; });
        Assert.Equal(3, noQuint.Picks);
        // The disabled quint band also leaves its marker out of the wheel ids.
        Assert.DoesNotContain("!quint", noQuint.WheelIds);
        // The cap never goes below the minimum.
        var high = Roll(() => { GladiatorConfig.MinMonsterCount.Value = 14; GladiatorConfig.QuintPullChance.Value = 100f; });
        // A minimum of 14 exceeds the quint cap of 10, so every total lands exactly on 14.
        Assert.All(high.Pools, p => Assert.Equal(14, p.Total));
        var normal = Roll(() => GladiatorConfig.ExtremeEnabled.Value = false);
        Assert.Equal(1, normal.Picks);
        // With extreme rounds off there is a single pick, and no wheel entry carries the "!"
        // marker.
        Assert.DoesNotContain(normal.WheelIds, id => id.StartsWith("!"));
    }

    [Fact]
    public void RoundsStartOnlyForTheHostInAPlayableLevelWithTheModeOn()
    {
        // Enters a place, waits 8 s of game time, and expects that no round was created.
        void NoRound(Action enter)
        {
            enter();
            Arena.Run(8f);
            Assert.Null(Arena.Game.Current);
        }

        Arena.Level();
        NoRound(() => RunManager.instance.EnterShop());
        // The arena level and the tutorial are not playable levels for the mode.
        NoRound(() => RunManager.instance.Load(RunManager.instance.levelArena[0]));
        NoRound(() => RunManager.instance.Load(RunManager.instance.levelTutorial));
        Arena.Config(() => GladiatorConfig.GladiatorModeEnabled.Value = false);
        NoRound(() => RunManager.instance.EnterLevel());
        // Restores the mode, passes through the shop, then joins a room as a non-host client. Even
        // a proper level then starts no round.
        Arena.Config();
        RunManager.instance.EnterShop();
        Engine.Step();
        PhotonNetwork.CreateRoom(2);
        PhotonNetwork.BecomeClient();
        NoRound(() => RunManager.instance.EnterLevel());
    }

    [Fact]
    public void WeaponPileGrowsWithLevelsAndIsCappedByMaxTruckItems()
    {
        // Sets the truck item cap and the completed level count, then counts item objects once the
        // round is live.
        int Pile(int completed, int max)
        {
            Arena.Config(() => GladiatorConfig.MaxTruckItems.Value = max);
            // Leaving any room runs the round offline, where this instance starts rounds itself.
            PhotonNetwork.LeaveRoom();
            RunManager.instance.levelsCompleted = completed;
            RunManager.instance.EnterLevel();
            Arena.Game.ForceStartRound();
            Arena.Until(() => Arena.Game.RoundLive);
            return UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Length;
        }

        // Level 5 brings a bonus of 3 on top of the 4 base weapons.
        Assert.Equal(7, Pile(4, 25));
        // A cap of 5 trims the same pile from 7 to 5.
        Assert.Equal(5, Pile(4, 5));
    }

    // ---- kill tracking ------------------------------------------------------------------------

    [Fact]
    public void VanishedMonstersCountAsKillsOnlyWithAnOrbNearOrAfterBeingHurt()
    {
        // A round with exactly four monsters gives the following cases one monster each.
        RoundSetup s = Arena.Round(() => { GladiatorConfig.MinMonsterCount.Value = 4; GladiatorConfig.MaxMonsterCount.Value = 4; });
        var m = Arena.Monsters();

        // Hurt, then gone without a death: a kill once it stays gone for 1.5 s.
        m[0].Enemy.Health.healthCurrent -= 1;
        Arena.Run(0.5f);
        m[0].Despawn();
        // One second after vanishing it is not yet counted. At 2.2 s it has passed the 1.5 s wait
        // and counts as a kill.
        Arena.Run(1f);
        Assert.Equal(0, s.Kills);
        Arena.Run(1.2f);
        Assert.Equal(1, s.Kills);

        // Gone with an orb where it vanished: a kill at once.
        Arena.Run(3.5f);
        m[1].Despawn();
        // An orb is placed at the monster's centre position, where it vanished.
        new GameObject("orb").AddComponent<EnemyValuable>().transform.position = m[1].Enemy.CenterTransform.position;
        Arena.Run(0.6f);
        Assert.Equal(2, s.Kills);

        // Gone unhurt and without an orb: a glitch, replaced and not counted.
        Arena.Run(3.5f);
        m[2].Despawn();
        Arena.Run(8f);
        Assert.Equal(2, s.Kills);
        // Two of the four were killed. The two alive are the untouched one and the replacement for
        // the glitched one.
        Assert.Equal(2, Arena.Monsters().Count);

        // Out of the level: not a kill, replaced.
        Arena.Monsters()[0].transform.position += Vector3.down * 500f;
        Arena.Run(5f);
        Assert.Equal(2, s.Kills);
        Assert.Equal(2, Arena.Monsters().Count);
        Assert.True(Arena.Monsters().All(p => p.transform.position.y > -100f));
    }

    [Fact]
    public void NeverSeenMonstersAreReplacedAndAPoolOutOfRefillsCloses()
    {
        // A single-monster pool makes the empty and refilled states easy to see.
        Arena.Level(() => { GladiatorConfig.MinMonsterCount.Value = 1; GladiatorConfig.MaxMonsterCount.Value = 1; });
        Arena.Game.ForceStartRound();
        var s = Arena.Game.Current;
        Arena.Until(() => Arena.Game.RoundLive);
        // Gone before the first tracking tick ever saw it: alive for 8 s, then replaced.
        Arena.Monsters()[0].Despawn();
        Arena.Run(6f);
        Assert.Empty(Arena.Monsters());
        // At 6 s the list is still empty. By 10 s the 8 s limit has passed and a replacement
        // exists.
        Arena.Run(4f);
        Assert.Single(Arena.Monsters());

        // Once the replacements are used up, a pool with nothing alive closes as done.
        Field<int[]>(Arena.Game, "_refills")[0] = 1000;
        int mark = Arena.Mark();
        Arena.Monsters()[0].Despawn();
        Arena.Run(7f);
        Assert.Contains("cannot be spawned any more, pool closed", Arena.Since(mark));
        // The closed pool reports 0 remaining, which ends the round with the cleared banner.
        Assert.Equal(0, s.Pools[0].Remaining);
        Assert.Contains("ARENA CLEARED", Arena.Texts());
    }

    // ---- reward modifiers -----------------------------------------------------------------------

    [Fact]
    public void WinStreakAndChallengeBonusesCompoundAndAFailureResetsTheStreak()
    {
        // Plays a seven-kill round, a Medium reward, with a given streak and challenge. It returns
        // the currency the victory paid.
        int Victory(int streak, int challenge, bool reward = true)
        {
            var s = Arena.Round(() =>
            {
                GladiatorConfig.MinMonsterCount.Value = 7;
                GladiatorConfig.MaxMonsterCount.Value = 7;
                GladiatorConfig.RewardEnabled.Value = reward;
            });
            ArenaTwists.WinStreak = streak;
            s.Challenge = challenge;
            int before = SemiFunc.StatGetRunCurrency();
            Arena.Kill();
            Arena.Run(0.5f);
            return SemiFunc.StatGetRunCurrency() - before;
        }

        // Medium pays 100: +30% for three wins, then +25% frenzy on top.
        Assert.Equal(162, Victory(3, ArenaChallenges.Frenzy));
        // The victory itself raises the streak from 3 to 4.
        Assert.Equal(4, ArenaTwists.WinStreak);
        // Nine wins add only 50%, so the streak bonus does not grow by 10% per win beyond that.
        Assert.Equal(150, Victory(9, ArenaChallenges.None));
        Assert.Equal(100, Victory(0, ArenaChallenges.SecondLife));
        // This level change ends the streak, and WinStreak returns to 0.
        RunManager.instance.ChangeLevel(false, true, RunManager.ChangeLevelType.Normal);
        Assert.Equal(0, ArenaTwists.WinStreak);

        // With rewards disabled, a won round pays nothing.
        Assert.Equal(0, Victory(0, ArenaChallenges.None, reward: false));
    }

    [Fact]
    public void CosmeticOddsFollowTheTierAndBothGrantPathsAddTheToken()
    {
        Assert.Equal(("1 in 2", "1 in 3", "1 in 4", "1 in 1"), (GladiatorCosmeticManager.Odds(4, 2), GladiatorCosmeticManager.Odds(3, 1), GladiatorCosmeticManager.Odds(4, 1), GladiatorCosmeticManager.Odds(3, 3)));
        // Rarity climbs one step per tier from Low to Extreme. Legendary shares Extreme's 3.
        Assert.Equal(new[] { 0, 1, 2, 3, 3 }, new[] { RewardTier.Low, RewardTier.Medium, RewardTier.High, RewardTier.Extreme, RewardTier.Legendary }.Select(GladiatorCosmeticManager.RarityFor));

        // Builds a round 50 whose one pool of n monsters is fully killed, so n is the kill count.
        RoundSetup Kills(int n) => new RoundSetup { RoundId = 50, Pools = new[] { new Pool { Total = n, Remaining = 0 } } };
        Arena.Level();
        int mark = Arena.Mark();
        // Thirty seeds fix Random's sequence, covering many rolls for a 20-kill High round.
        for (int seed = 0; seed < 30; seed++)
        {
            UnityEngine.Random.InitState(seed);
            GladiatorCosmeticManager.HostRoll(Kills(20));
        }
        // High never gets the 1 in 4 wheel.
        Assert.DoesNotContain("cosmetic roll 1 in 4", Arena.Since(mark));
        // With random odds off, the configured 1 in 5 is logged as is. A configured 1 is logged as
        // 1 in 2.
        Arena.Config(() => { GladiatorConfig.CosmeticRandomOdds.Value = false; GladiatorConfig.CosmeticDropChanceOneIn.Value = 5; });
        mark = Arena.Mark();
        GladiatorCosmeticManager.HostRoll(Kills(3));
        GladiatorConfig.CosmeticDropChanceOneIn.Value = 1;
        GladiatorCosmeticManager.HostRoll(Kills(3));
        Assert.Contains("cosmetic roll 1 in 5", Arena.Since(mark));
        Assert.Contains("cosmetic roll 1 in 2", Arena.Since(mark));
        Arena.Run(6f);

        var meta = MetaManager.instance;
        // Both paths, with the token HUD present and after destroying it, must add the token and
        // save.
        foreach (bool hud in new[] { true, false })
        {
            if (!hud) UnityEngine.Object.DestroyImmediate(CosmeticTokenUI.instance);
            int tokens = meta.cosmeticTokens.Count, saves = meta.SaveCount;
            GladiatorCosmeticManager.Apply(51, RewardTier.Medium, 2, 3, 1);
            Arena.Run(5f);
            // Exactly one token, value 1, is appended, and the meta data is saved once.
            Assert.Equal(new[] { 1 }, meta.cosmeticTokens.Skip(tokens));
            Assert.Equal(saves + 1, meta.SaveCount);
        }
        // A miss grants nothing.
        int none = meta.cosmeticTokens.Count;
        // Only the fourth argument differs from the granting calls (1 instead of 3). This call
        // shows NO TOKEN and leaves the token list unchanged.
        GladiatorCosmeticManager.Apply(52, RewardTier.Medium, 2, 1, 1);
        Arena.Until(() => Arena.Texts().Contains("NO TOKEN"), 6f);
        Arena.Run(2f);
        Assert.Equal(none, meta.cosmeticTokens.Count);
    }

    // ---- challenges --------------------------------------------------------------------------------

    [Fact]
    public void ChallengesFrenzyThickSkinMarkedAndSecondLife()
    {
        // Loads a level and forces a round, setting the challenge before the round goes live so
        // that spawning applies it.
        RoundSetup Challenge(int id)
        {
            Arena.Level();
            Arena.Game.ForceStartRound();
            Arena.Game.Current.Challenge = id;
            Arena.Until(() => Arena.Game.RoundLive);
            Arena.Run(0.3f);
            return Arena.Game.Current;
        }

        // Reads the unmodified health from the monster's database prefab, the baseline for the
        // multiplier.
        EnemyHealth PrefabHealth(EnemyParent p) =>
            MonsterDatabase.Available().Single(m => m.Name == p.enemyName).Setup.spawnObjects[0].Prefab.GetComponentInChildren<EnemyHealth>(true);

        Challenge(ArenaChallenges.Frenzy);
        var fast = Arena.Monsters()[0];
        // Frenzy multiplies the 3.5 default speed by 1.3 on both agents.
        Assert.Equal(3.5f * 1.3f, fast.GetComponentInChildren<NavMeshAgent>().speed, 3);
        Assert.Equal(3.5f * 1.3f, fast.GetComponentInChildren<EnemyNavMeshAgent>().DefaultSpeed, 3);

        Challenge(ArenaChallenges.ThickSkin);
        var thick = Arena.Monsters()[0];
        // Thick skin is prefab health × 1.25, rounded to an int.
        Assert.Equal(Mathf.RoundToInt(PrefabHealth(thick).health * 1.25f), thick.Enemy.Health.health);

        var marked = Challenge(ArenaChallenges.Marked);
        var target = Arena.Players()[0];
        Assert.NotNull(target.transform.Find("GladiatorTarget").GetComponent<Light>());
        var points = EnemyDirector.instance.investigatePoints;
        int had = points.Count;
        Arena.Run(6.5f);
        // Within 6.5 s, one or two investigate points are added, and the newest sits on the marked
        // player.
        Assert.InRange(points.Count - had, 1, 2);
        Assert.Equal(target.transform.position, points[points.Count - 1]);
        Assert.Equal(15, ArenaChallenges.BonusPct(marked.Challenge));

        Challenge(ArenaChallenges.SecondLife);
        var player = Arena.Players()[0];
        // Moving the player away from the truck lets the revive be checked by where the player
        // ends up.
        player.transform.position = new Vector3(30f, 0f, 30f);
        player.playerHealth.Hurt(200, false);
        Assert.True(player.deadSet);
        Arena.Run(6f);
        Assert.False(player.deadSet);
        // After 6 s the player is alive again within 3 units of the truck, at full health.
        Assert.True(Vector3.Distance(player.transform.position, LevelGenerator.Instance.LevelPathTruck.transform.position) < 3f);
        Assert.Equal(player.playerHealth.maxHealth, player.playerHealth.health);
        Assert.Equal(0, ArenaChallenges.BonusPct(ArenaChallenges.SecondLife));
    }

    // ---- respawn vote --------------------------------------------------------------------------------

    [Fact]
    public void VoteCountsEachActorOnceForTheCurrentRoundAndPassesWhenAllAreReady()
    {
        // Three players and a 30 s timer. Running 31 s lets the timer expire so the vote opens.
        var s = Arena.Round(() => GladiatorConfig.RespawnTimerSeconds.Value = 30f, players: 3);
        Arena.Run(31f);
        var handler = ArenaRespawnHandler.Instance;
        // Delivers a vote event as if received from the network, carrying a round id and an actor
        // number.
        void Vote(int round, int actor) => NetworkedEvent.Deliver("GladiatorArena_VoteCast", new object[] { new[] { round, actor } });
        int Ready() => Field<int>(handler, "_ready");

        Vote(s.RoundId, 2);
        Vote(s.RoundId, 2);
        Vote(s.RoundId + 1, 3);
        // A repeated vote from actor 2 and a vote for the next round leave one ready actor.
        Assert.Equal(1, Ready());
        Arena.Run(0.1f);
        Assert.Contains(Arena.Texts(), t => t.StartsWith("Ready: 1 / 3 Players"));
        // Chat open: the key types, it does not vote.
        ChatManager.instance.chatActive = true;
        Keyboard.current.Press(Key.P);
        Arena.Run(0.1f);
        ChatManager.instance.chatActive = false;
        Assert.Equal(1, Ready());
        Vote(s.RoundId, 3);
        // Actor 3's vote for the current round counts, making two of three.
        Assert.Equal(2, Ready());
        int mark = Arena.Mark();
        // The local key press adds the last vote, and all three ready passes the vote.
        Keyboard.current.Press(Key.P);
        Arena.Run(0.1f);
        Assert.Contains("respawn vote passed", Arena.Since(mark));
        var closed = (int[])((object[])NetworkedEvent.Raised.Last(e => e.Name == "GladiatorArena_VoteState").Content)[0];
        // The last VoteState broadcast starts with the round id, followed by 0, 3, 3, 1.
        Assert.Equal(new[] { s.RoundId, 0, 3, 3, 1 }, closed);
    }

    [Fact]
    public void TheVoteKeyMapsFromTheConfigKeyCode()
    {
        // TryMapKey returns its result through an out parameter, which reflection writes back into
        // args[1].
        Key Map(KeyCode code)
        {
            var args = new object[] { code, null };
            bool ok = (bool)typeof(ArenaRespawnHandler).GetMethod("TryMapKey", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
            return ok ? (Key)args[1] : Key.None;
        }

        // Letters, digits, keypad, enter, control and function keys map to their Input System
        // keys. Mouse0 has no key and maps to None.
        Assert.Equal(new[] { Key.P, Key.Digit1, Key.Numpad5, Key.Enter, Key.NumpadEnter, Key.LeftCtrl, Key.RightCtrl, Key.Backquote, Key.F5, Key.None },
            new[] { KeyCode.P, KeyCode.Alpha1, KeyCode.Keypad5, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.BackQuote, KeyCode.F5, KeyCode.Mouse0 }.Select(Map));
    }

    // ---- client side ----------------------------------------------------------------------------------

    [Fact]
    public void ClientIgnoresCountsAndSwapsOfAnotherRoundOrLayoutAndDecodesAnnouncements()
    {
        // The round is built as host, and then the same instance turns client and receives its
        // setup.
        var s = Arena.Round(players: 2);
        var payload = s.ToPayload();
        PhotonNetwork.BecomeClient();
        NetworkedEvent.Deliver("GladiatorArena_Setup", payload);
        var mine = Arena.Game.Current;
        int[] totals = mine.Pools.Select(p => p.Total).ToArray();

        // Counts for another round id are ignored.
        NetworkedEvent.Deliver("GladiatorArena_Counts", new object[] { s.RoundId + 1, new[] { 0, 0 }, totals, 0 });
        // One-entry arrays do not match the two pools, so these counts are also ignored.
        NetworkedEvent.Deliver("GladiatorArena_Counts", new object[] { s.RoundId, new[] { 0 }, new[] { 1 }, 0 });
        // A swap whose third value is 5 leaves remaining counts and owners unchanged.
        NetworkedEvent.Deliver("GladiatorArena_Swap", new object[] { new[] { s.RoundId, 0, 5 } });
        Assert.Equal(totals, mine.Pools.Select(p => p.Remaining));
        Assert.Equal(new[] { 1, 2 }, mine.Pools.Select(p => p.Owner));

        // Matching counts apply remaining values and bonus kills. Swapping with 1 exchanges the
        // two owners to 2, 1.
        NetworkedEvent.Deliver("GladiatorArena_Counts", new object[] { s.RoundId, new[] { 1, 0 }, totals, 3 });
        NetworkedEvent.Deliver("GladiatorArena_Swap", new object[] { new[] { s.RoundId, 0, 1 } });
        Assert.Equal((1, 0, 3), (mine.Pools[0].Remaining, mine.Pools[1].Remaining, mine.BonusKills));
        Assert.Equal(new[] { 2, 1 }, mine.Pools.Select(p => p.Owner));
        // A two-field setup is too short, so the current round object stays the same instance.
        NetworkedEvent.Deliver("GladiatorArena_Setup", new object[] { 1, 2.0 });
        Assert.Same(mine, Arena.Game.Current);

        int mark = Arena.Mark();
        NetworkedEvent.Deliver("GladiatorArena_Announce", new object[] { "Swap!", 0xFF7A1A });
        Assert.Contains("[focus] Swap!", Arena.Since(mark));
        var monster = Arena.Monsters()[0];
        // Marking a monster's view id as a bounty colours its light with the bounty colour.
        NetworkedEvent.Deliver("GladiatorArena_Mark", new object[] { new[] { monster.GetComponentInChildren<PhotonView>(true).ViewID, ArenaTwists.MarkBounty } });
        Assert.Equal(ArenaTwists.BountyColor, monster.GetComponentInChildren<Light>(true).color);
    }

    // ---- sound files ------------------------------------------------------------------------------------

    [Fact]
    public void WavReaderTakesSixteenBitChunksAndRejectsTheRest()
    {
        // Calls the private ReadWav with a clip name. It returns null for input it rejects.
        AudioClip Read(byte[] b) => Call<AudioClip>(typeof(GladiatorAudio), "ReadWav", b, "ga_test");

        // Four interleaved stereo values make two frames per channel.
        var stereo = Read(Wav.Pcm16(8000, 2, new short[] { 16384, -16384, 0, 32767 }));
        Assert.Equal((2, 2, 8000), (stereo.samples, stereo.channels, stereo.frequency));
        var data = new float[4];
        stereo.GetData(data, 0);
        // Samples are divided by 32768: 16384 gives 0.5, and 32767 gives just under 1.
        Assert.Equal(new[] { 0.5f, -0.5f, 0f, 32767 / 32768f }, data);

        // A header claiming 8 bits, a 20-byte buffer and a file whose tag is not RIFF are all
        // rejected.
        Assert.Null(Read(Wav.Pcm16(8000, 1, new short[40], bits: 8)));
        Assert.Null(Read(new byte[20]));
        Assert.Null(Read(Encoding.ASCII.GetBytes("XIFF").Concat(Wav.Pcm16(8000, 1, new short[40]).Skip(4)).ToArray()));

        // An odd-sized chunk before the samples is skipped with its pad byte.
        var plain = Wav.Pcm16(8000, 1, new short[] { 1000, 2000, 3000 });
        // Inserts a LIST chunk of size 3 after the fmt chunk at offset 36. Its three bytes are
        // followed by one pad byte.
        var padded = plain.Take(36).Concat(Encoding.ASCII.GetBytes("LIST")).Concat(BitConverter.GetBytes(3))
            .Concat(new byte[] { 1, 2, 3, 0 }).Concat(plain.Skip(36)).ToArray();
        Assert.Equal(3, Read(padded).samples);
    }
}
