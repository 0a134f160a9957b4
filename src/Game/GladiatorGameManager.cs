/*
 * Runs a monster-fight round on the current level. The host rolls a wheel and per-player monster
 * pools, sends the setup to clients, spawns weapons and monsters, then tracks kills, replacements,
 * twists and the reward. Update detects a newly generated level and starts HostStartRound after a
 * configured delay. HostStartRound calls ApplySetup, sends the setup and starts the HostRun
 * coroutine, which waits for the shared spawn time and then polls UpdateTracking every 0.25 s
 * until victory or a level change. Per-pool arrays (_kills, _wanted, _refillAt, _refilling,
 * _refills, _eliteGiven) and each Tracked.Pool share one index: the pool's position in
 * Current.Pools. Clients only mirror state through the ClientReceive methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GladiatorArena.Data;
using GladiatorArena.UI;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace GladiatorArena.Game;

/// <summary>
/// Component acting as a singleton; the host drives the round, and clients only apply received
/// setups, counts, swaps and wins.
/// </summary>
internal sealed class GladiatorGameManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it refers to whichever instance awoke last.
    /// </summary>
    public static GladiatorGameManager Instance { get; private set; }
    /// <summary>
    /// Round being played on this machine, or null between rounds; ApplySetup sets it on host and
    /// clients, and EndRound clears it.
    /// </summary>
    public RoundSetup Current { get; private set; }

    /// <summary>
    /// One entry per monster spawned this round, replacements included; entries are only marked
    /// Done, never removed, until ApplySetup or EndRound clears the list.
    /// </summary>
    private readonly List<Tracked> _tracked = new();
    /// <summary>
    /// Incremented for each rolled round and used as RoundId, so clients drop network messages that
    /// belong to an older round.
    /// </summary>
    private int _roundCounter;
    /// <summary>
    /// Level key (see PlayableLevelId) whose round has already started, so the same level is never
    /// started twice by Update.
    /// </summary>
    private int _handledLevel;
    /// <summary>
    /// Level key waiting for its start delay; it is compared together with _handledLevel so a
    /// pending level is not rescheduled every frame.
    /// </summary>
    private int _pendingLevel;
    /// <summary>
    /// Time.time at which the pending round starts; -1 means nothing is scheduled.
    /// </summary>
    private float _startAt = -1f;
    /// <summary>
    /// Set once every pool has spawned; tracking, payment and the host's RoundLive stay off until
    /// then.
    /// </summary>
    private bool _spawningDone;
    private bool _won;
    private bool _paid;
    /// <summary>
    /// Time.time before which HuntPulse does nothing.
    /// </summary>
    private float _nextHuntPulse;
    /// <summary>
    /// Starts far in the past so the 60 s cooldown cannot block the first kill-streak heal.
    /// </summary>
    private float _lastHeal = -999f;
    /// <summary>
    /// Time.time of each recent kill; OnKilled drops entries older than 20 s.
    /// </summary>
    private readonly Queue<float> _streak = new();
    /// <summary>
    /// Weighted kill score per actor (elite 3, other 1) for the MVP; keys come from
    /// ArenaTwists.ActorOf.
    /// </summary>
    private readonly Dictionary<int, int> _killsByActor = new();
    private readonly Dictionary<int, string> _nameByActor = new();
    /// <summary>
    /// Per-pool kill counts; allocated in HostRun at spawn time, so null before the first spawn,
    /// which SpawnMissingMonsters checks.
    /// </summary>
    private int[] _kills;
    /// <summary>
    /// Earliest Time.time at which a pool may be refilled again; Refill sets it 4 s after
    /// finishing.
    /// </summary>
    private float[] _refillAt;
    /// <summary>
    /// True while a Refill coroutine runs for the pool, to keep two refills from overlapping.
    /// </summary>
    private bool[] _refilling;
    /// <summary>
    /// Replacements actually spawned per pool; UpdateTracking closes a pool once this passes its
    /// limit.
    /// </summary>
    private int[] _refills;
    /// <summary>
    /// Rolled Total of each pool at spawn time; the supply-drop half-way check uses these.
    /// </summary>
    private int[] _wanted;
    /// <summary>
    /// Allocated in ApplySetup; makes sure only the first monster of an elite pool is elite, so
    /// later replacements are not.
    /// </summary>
    private bool[] _eliteGiven;
    /// <summary>
    /// Once-per-round flags for the supply drop and the bounty payout; ApplySetup resets both.
    /// </summary>
    private bool _supplyDone;
    private bool _bountyClaimed;

    // Stable GameObject names of the arena weapons spawned for the current round (cleanup).
    private static readonly HashSet<string> ArenaWeaponNames = new();

    /// <summary>
    /// Harmony accessor for the private instanceName field of ItemAttributes, used as the key that
    /// recognises arena weapons again later.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<ItemAttributes, string> InstanceNameRef =
        HarmonyLib.AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");

    /// <summary>
    /// Harmony accessor for StatsManager's private takenItemNames list, which ForgetArenaWeapons
    /// scrubs.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<StatsManager, List<string>> TakenNamesRef =
        HarmonyLib.AccessTools.FieldRefAccess<StatsManager, List<string>>("takenItemNames");

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Runs on every machine each frame; only the host, inside an arena level, schedules and starts
    /// rounds.
    /// </summary>
    private void Update()
    {
        // Called before any early return, so challenges tick on clients and outside levels too.
        ArenaChallenges.Tick(Current, RoundLive);

        // Leaving the level ends any round and cancels a pending start.
        if (!SemiFunc.RunIsLevel())
        {
            if (Current != null) EndRound();
            _startAt = -1f;
            return;
        }

        // A result of 0 (not in the Main state, or no generated level) returns early without
        // cancelling _startAt, so a scheduled start keeps waiting.
        int levelId = PlayableLevelId();
        if (levelId == 0) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !ArenaEnemyPatcher.ArenaLevel) return;

        // New level: schedule its start. Example: a 10 s delay at Time.time 100 starts the round
        // at 110.
        if (levelId != _handledLevel && levelId != _pendingLevel)
        {
            _pendingLevel = levelId;
            _startAt = Time.time + GladiatorConfig.RoundStartDelaySeconds.Value;
        }

        // _startAt is cleared and the level marked handled before starting, so the round cannot
        // start again on the next frame.
        if (_startAt > 0f && levelId == _pendingLevel && Time.time >= _startAt)
        {
            _startAt = -1f;
            _handledLevel = levelId;
            HostStartRound(levelId);
        }
    }

    // Starts the arena on demand (host only, inside a level).
    public void ForceStartRound()
    {
        // Starts a round right away and replaces any round or pending start on this level.
        int levelId = PlayableLevelId();
        if (!SemiFunc.IsMasterClientOrSingleplayer() || levelId == 0)
        {
            SemiFunc.UIFocusText("Only the host can start the arena, inside a level.", Color.white, Color.red, 3f);
            return;
        }
        // Stops HostRun and refill coroutines of the previous round before rolling a new one.
        StopAllCoroutines();
        // Marking the level handled keeps Update from scheduling a second round for it afterwards.
        _handledLevel = levelId;
        _startAt = -1f;
        HostStartRound(levelId);
    }

    // Id of a real (generated, not shop/truck) level the run is currently playing, 0 otherwise.
    // Only while the game is running, or optionally in the state checked while dead.
    public static int PlayableLevelId(bool whileDead = false)
    {
        // The level key is the LevelGenerator's Unity instance id; 0 stands for arena, shop,
        // tutorial, not-a-level, ungenerated, or a non-playing state.
        if (!SemiFunc.RunIsLevel() || SemiFunc.RunIsArena() || SemiFunc.RunIsShop() || SemiFunc.RunIsTutorial()) return 0;
        LevelGenerator generator = LevelGenerator.Instance;
        if (generator == null || !generator.Generated) return 0;
        GameDirector director = GameDirector.instance;
        if (director == null) return 0;
        // whileDead also accepts the Death state, so host coroutines survive a team wipe instead
        // of seeing a level change.
        if (director.currentState != GameDirector.gameState.Main
            && !(whileDead && director.currentState == GameDirector.gameState.Death)) return 0;
        return generator.GetInstanceID();
    }

    // ---- Public API for other mods -------------------------------------------

    // True while a gladiator fight is actually running (spawned, not won yet).
    public bool RoundLive => Current != null && !_won
        && (SemiFunc.IsMasterClientOrSingleplayer() ? _spawningDone : NetTime.Now >= Current.StartTime + Current.SpawnAt + 2d);

    // Number of arena monsters still alive. 0 when no round is running.
    public int GetRemainingMonstersCount()
    {
        // Sums each pool's Remaining, clamped at 0; on clients these values come from
        // ClientReceiveCounts.
        RoundSetup s = Current;
        if (s == null) return 0;
        int total = 0;
        foreach (Pool p in s.Pools) total += Mathf.Max(p.Remaining, 0);
        return total;
    }

    // Despawns every arena monster that is still alive. Host only; returns how many were removed.
    public int CleanupRemainingMonsters()
    {
        // Entries are marked Done first, so UpdateTracking never counts them as kills.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return 0;
        int removed = 0;
        foreach (Tracked t in _tracked)
        {
            if (t.Done) continue;
            t.Done = true;
            // Unity null check: a destroyed parent is only marked done and not counted as removed.
            if (t.Parent == null) continue;
            ArenaEnemyPatcher.PreventRespawn(t.Parent);
            // PreventRespawn is applied before Despawn, and Despawn only runs when the monster is
            // actually spawned.
            if (ArenaEnemyPatcher.IsSpawned(t.Parent)) t.Parent.Despawn();
            removed++;
        }
        return removed;
    }

    // Host: respawns every missing arena monster into the live round, near the players.
    // Returns the number requested.
    public int SpawnMissingMonsters()
    {
        // Needs a live round with allocated per-pool arrays, so it does nothing before HostRun has
        // spawned.
        RoundSetup s = Current;
        if (s == null || _kills == null || !SemiFunc.IsMasterClientOrSingleplayer()) return 0;
        int requested = 0;
        for (int i = 0; i < s.Pools.Length; i++)
        {
            // Monsters still tracked are alive, so they are not missing.
            int alive = 0;
            foreach (Tracked t in _tracked) if (!t.Done && t.Pool == i) alive++;
            // Example: Total 8, 3 kills and 2 tracked alive leave 3 missing; the clamp keeps bonus
            // overcounts from going negative.
            int missing = Mathf.Max(s.Pools[i].Total - _kills[i] - alive, 0);
            // Pools with a refill already running are skipped to avoid doubling up.
            if (missing == 0 || _refilling[i]) continue;

            // Reset the refill limit of this pool.
            _refilling[i] = true;
            // Zeroing the counter restarts the replacement limit that UpdateTracking uses to close
            // a pool.
            _refills[i] = 0;
            // nearPlayers places the replacements 15 to 30 m from the players.
            StartCoroutine(Refill(s, i, missing, true));
            requested += missing;
        }
        return requested;
    }

    /// <summary>
    /// Called from Update when the run leaves a level; the coroutine stop also ends HostRun.
    /// </summary>
    private void EndRound()
    {
        StopAllCoroutines();
        _tracked.Clear();
        Current = null;
        GladiatorUIManager.Instance?.Clear();
    }

    // ---- Host: roll everything and kick the round off -------------------------

    private void HostStartRound(int levelId)
    {
        // Without any monster there is nothing to roll, and no round starts.
        List<MonsterInfo> available = MonsterDatabase.Available();
        if (available.Count == 0)
        {
            Plugin.Log.LogWarning("Gladiator Arena: no monsters found in this game version.");
            return;
        }

        // One entry per player. Online this uses Photon actor numbers and nicknames; offline there
        // is a single local entry with actor 0.
        List<(int Actor, string Name)> players = new();
        if (NetTime.IsOnline)
        {
            foreach (Player p in PhotonNetwork.PlayerList)
                players.Add((p.ActorNumber, string.IsNullOrEmpty(p.NickName) ? "Player" : p.NickName));
        }
        else
        {
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            players.Add((0, local != null ? SemiFunc.PlayerGetName(local) : "Player"));
        }

        // min is kept in 1..25 and max in min..25, so max is never below min. Example: min 30 and
        // max 5 both become 25.
        int min = Mathf.Clamp(GladiatorConfig.MinMonsterCount.Value, 1, 25);
        int max = Mathf.Clamp(GladiatorConfig.MaxMonsterCount.Value, min, 25);

        // Clears death records and orb positions from the previous round so they cannot count as
        // kills now.
        ArenaEnemyPatcher.Died.Clear();
        ArenaEnemyPatcher.RecentOrbs.Clear();

        // Special fields (double, triple, quad, quint, mystery) are spread over the wheel.
        bool extreme = GladiatorConfig.ExtremeEnabled.Value;
        // In extreme mode there is always at least one double field; the other special fields may
        // be zero. Two mystery fields appear whenever the mystery chance is above 0.
        int doubles = extreme ? Mathf.Clamp(GladiatorConfig.DoublePullFields.Value, 1, 8) : 0;
        int triples = extreme ? Mathf.Clamp(GladiatorConfig.TripleFields.Value, 0, 4) : 0;
        int quads = extreme ? Mathf.Clamp(GladiatorConfig.QuadFields.Value, 0, 4) : 0;
        int quints = extreme ? Mathf.Clamp(GladiatorConfig.QuintFields.Value, 0, 4) : 0;
        int mysteries = GladiatorConfig.MysteryPercent.Value > 0f ? 2 : 0;

        // Shuffle the available monsters and cap the list so the wheel stays readable.
        List<MonsterInfo> pool = new(available);
        Shuffle(pool);
        // At most 32 monsters go on the wheel; because the list was shuffled first, which ones
        // varies per round.
        if (pool.Count > 32) pool = pool.GetRange(0, 32);

        List<string> wheel = pool.ConvertAll(m => m.Id);
        List<string> markers = new();
        // Inserts are clamped to the list length, so they never go out of range. Example: two
        // doubles plus one triple give double, triple, double.
        for (int i = 0; i < doubles; i++) markers.Add("!double");
        for (int i = 0; i < triples; i++) markers.Insert(Mathf.Min(markers.Count, i * 3 + 1), "!triple");
        for (int i = 0; i < quads; i++) markers.Insert(Mathf.Min(markers.Count, i * 4 + 2), "!quad");
        for (int i = 0; i < quints; i++) markers.Insert(Mathf.Min(markers.Count, i * 4 + 3), "!quint");
        for (int i = 0; i < mysteries; i++) markers.Insert(Mathf.Min(markers.Count, i * 5), "!mystery");
        // Spreads markers evenly at slot round((m+0.5)*slots/markers). Example: 10 monsters and 2
        // markers give 12 slots, with inserts at 3 and then 9.
        int slots = wheel.Count + markers.Count;
        for (int m = 0; m < markers.Count; m++)
            wheel.Insert(Mathf.Min(wheel.Count, Mathf.RoundToInt((m + 0.5f) * slots / markers.Count)), markers[m]);

        // A roll of 0..100 is checked against cumulative bands: quint, quad, triple, then double.
        // Example: bands 5, 10, 15 and 20 with a roll of 12 give 4 picks.
        float pull = UnityEngine.Random.value * 100f;
        int picks = 1;
        // A band only counts if its field exists on the wheel and the pool has enough distinct
        // monsters for that many picks.
        float quintBand = quints > 0 && pool.Count >= 5 ? GladiatorConfig.QuintPullChance.Value : 0f;
        float quadBand = quads > 0 && pool.Count >= 4 ? GladiatorConfig.QuadPullChance.Value : 0f;
        float tripleBand = triples > 0 && pool.Count >= 3 ? GladiatorConfig.TriplePullChance.Value : 0f;
        if (pull < quintBand) picks = 5;
        else if (pull < quintBand + quadBand) picks = 4;
        else if (pull < quintBand + quadBand + tripleBand) picks = 3;
        else if (doubles > 0 && pool.Count >= 2
                 && pull < quintBand + quadBand + tripleBand + GladiatorConfig.DoublePullChance.Value) picks = 2;
        bool extremeRound = picks > 1;
        // "!double" is also the result when picks is 1, but then it is never used because
        // extremeRound is false.
        string extremeMarker = picks == 5 ? "!quint" : picks == 4 ? "!quad" : picks == 3
            ? "!triple" : "!double";

        // Positions of the mystery fields on the wheel.
        List<int> mysterySlots = new();
        // Wheel positions that a mystery pool may show in place of its real monster.
        for (int i = 0; i < wheel.Count; i++) if (wheel[i] == "!mystery") mysterySlots.Add(i);

        // Quint rounds cap each pool at max(min,10), and quad rounds at max(min,12), never above
        // max. Example: min 3, max 20 and five picks give up to 10 each.
        int maxCount = picks == 5 ? Mathf.Min(max, Mathf.Max(min, 10))
            : picks == 4 ? Mathf.Min(max, Mathf.Max(min, 12))
            : max;
        // Wheel positions of the marker matching the rolled pick count; these are never empty in
        // an extreme round, because that pick count requires its field.
        List<int> favourableSlots = new();
        for (int i = 0; i < wheel.Count; i++) if (wheel[i] == extremeMarker) favourableSlots.Add(i);
        // StartTime is shared NetTime plus 0.5 s. Pools hold picks entries per player, at index
        // player*picks+pick; TargetActor is the random player the Marked challenge hunts.
        RoundSetup setup = new()
        {
            RoundId = ++_roundCounter,
            StartTime = NetTime.Now + 0.5,
            Spin = GladiatorConfig.WheelSpinDurationSeconds.Value,
            CountMin = min,
            CountMax = max,
            WheelIds = wheel.ToArray(),
            Picks = picks,
            Challenge = ArenaChallenges.Roll(),
            TargetActor = players[UnityEngine.Random.Range(0, players.Count)].Actor,
            Pools = new Pool[players.Count * picks]
        };
        // Each player gets a separately shuffled copy, so a player's picks are distinct monsters,
        // while two players may share one.
        for (int i = 0; i < players.Count; i++)
        {
            var list = new List<MonsterInfo>(pool);
            Shuffle(list);
            for (int j = 0; j < picks; j++)
            {
                // list[j] exists because the bands only allow a pick count up to the pool size.
                MonsterInfo m = list[j];
                Pool p = new()
                {
                    Owner = players[i].Actor,
                    OwnerName = players[i].Name,
                    MonsterIndex = wheel.IndexOf(m.Id),
                    MonsterId = m.Id,
                    Phase = j,
                    ExtremeSlot = extremeRound ? favourableSlots[UnityEngine.Random.Range(0, favourableSlots.Count)] : 0,
                    Total = UnityEngine.Random.Range(min, maxCount + 1),
                    JitterMonster = UnityEngine.Random.Range(-0.38f, 0.38f),
                    JitterCount = UnityEngine.Random.Range(-0.38f, 0.38f)
                };
                // Remaining starts at Total; DisplayIndex is the wheel slot shown, which is the
                // monster's own slot unless it is replaced below.
                p.Remaining = p.Total;
                p.DisplayIndex = p.MonsterIndex;
                if (mysterySlots.Count > 0 && UnityEngine.Random.value * 100f < GladiatorConfig.MysteryPercent.Value)
                {
                    // Flag value 1, set with mystery, hides the monster behind a random mystery
                    // field.
                    p.Flags |= 1;
                    p.DisplayIndex = mysterySlots[UnityEngine.Random.Range(0, mysterySlots.Count)];
                }
                // Flag value 2 (elite) is rolled separately, so a pool can be both mystery and
                // elite.
                if (UnityEngine.Random.value * 100f < GladiatorConfig.ElitePercent.Value) p.Flags |= 2;
                setup.Pools[i * picks + j] = p;
                Plugin.Log.LogInfo($"Gladiator Arena: {players[i].Name} rolled {p.Total}x {m.Name}{(extremeRound ? $" (pick {j + 1}/{picks})" : "")}{(p.Mystery ? " [mystery]" : "")}{(p.Elite ? " [elite]" : "")}");
            }
        }
        // A challenge of 0 is not logged.
        if (setup.Challenge != 0)
            Plugin.Log.LogInfo("Gladiator Arena: challenge " + ArenaChallenges.Name(setup.Challenge));

        // Applies locally first, then sends to clients, then starts the host coroutine that waits
        // for the spawn time.
        ApplySetup(setup);
        GladiatorNetworkSync.SendSetup(setup);
        StartCoroutine(HostRun(setup, levelId));
    }

    /// <summary>
    /// Resets per-round state on host and clients; the per-pool kill arrays are allocated later, in
    /// HostRun.
    /// </summary>
    private void ApplySetup(RoundSetup s)
    {
        _tracked.Clear();
        _spawningDone = _won = _paid = false;
        _supplyDone = _bountyClaimed = false;
        _streak.Clear();
        _killsByActor.Clear();
        _nameByActor.Clear();
        // Sized to the new pool count so SpawnBatch can index it with any pool index of this
        // round.
        _eliteGiven = new bool[s.Pools.Length];
        Current = s;
        GladiatorUIManager.Instance?.PlayRound(s);
    }

    // ---- Host: wait for the intro, then run the fight -------------------------

    private IEnumerator HostRun(RoundSetup s, int levelId)
    {
        // Waits for the shared spawn moment and aborts if the level key changes or turns 0.
        double spawnAt = s.StartTime + s.SpawnAt;
        while (NetTime.Now < spawnAt)
        {
            if (PlayableLevelId(whileDead: true) != levelId) yield break;
            yield return null;
        }

        // Per-pool arrays are allocated only here, after the intro, all with the pool count n.
        int n = s.Pools.Length;
        // Old weapons are removed before new ones spawn, so the cleanup cannot catch this round's
        // weapons.
        RemoveLeftoverWeapons();
        _kills = new int[n];
        _wanted = new int[n];
        for (int i = 0; i < n; i++) _wanted[i] = s.Pools[i].Total;
        _refillAt = new float[n];
        _refilling = new bool[n];
        _refills = new int[n];
        // Pool count divided by Picks equals the player count.
        SpawnWeapons(n / s.Picks);
        // Pools spawn one after another, each waiting for its nested spawn coroutine.
        for (int i = 0; i < n; i++)
            yield return SpawnPool(s, i);
        // After spawning: counts go to clients, a possible owner swap happens, and a bounty is
        // picked among the tracked monsters.
        _spawningDone = true;
        BroadcastCounts();
        TrySwap(s);
        PickBounty();

        // Polls every 0.25 s; an exception is logged instead of ending the coroutine, so one bad
        // tick does not stop tracking.
        while (PlayableLevelId(whileDead: true) == levelId && !_won)
        {
            yield return new WaitForSeconds(0.25f);
            try
            {
                UpdateTracking();
                HuntPulse();
                ArenaChallenges.SecondLifeTick(Current, this);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Gladiator Arena tracking: " + ex);
            }
        }
    }

    /// <summary>
    /// Spawns one pool's monsters at level path points away from the players.
    /// </summary>
    private IEnumerator SpawnPool(RoundSetup s, int poolIndex)
    {
        Pool pool = s.Pools[poolIndex];
        MonsterInfo info = MonsterDatabase.ById(pool.MonsterId);
        // A monster without setup data gets a zero-sized pool, which counts as cleared
        // immediately.
        if (info.Setup == null) { pool.Total = pool.Remaining = 0; yield break; }

        // A one-element array carries the spawned count back, since iterator methods cannot take
        // out parameters.
        int[] result = new int[1];
        yield return SpawnBatch(info, poolIndex, pool.Total, result);
        // Remaining is Total even if fewer spawned; UpdateTracking sees remaining > alive and
        // refills the rest.
        pool.Remaining = pool.Total;
        Plugin.Log.LogInfo($"Gladiator Arena: spawned {result[0]}/{pool.Total}x {info.Name} for {pool.OwnerName}");
    }

    /// <summary>
    /// Tries to spawn count monsters, making at most count+10 attempts with 0.2 s between attempts.
    /// </summary>
    private IEnumerator SpawnBatch(MonsterInfo info, int poolIndex, int count, int[] result, bool nearPlayers = false)
    {
        List<Vector3> points = SpawnPoints(count, nearPlayers);
        int spawned = 0;
        int attempts = 0;
        while (spawned < count && attempts < count + 10)
        {
            // Cycles through the points; Max(1, …) guards the modulo. Example: with 3 points, the
            // first attempt uses index 1.
            Vector3 point = points[(spawned + ++attempts) % Mathf.Max(1, points.Count)];
            List<EnemyParent> parents = null;
            try
            {
                // A spawn call can return several parents; extras beyond count are despawned
                // below.
                parents = Enemies.SpawnEnemy(info.Setup, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Spawning " + info.Name + " failed: " + ex.Message);
            }
            if (parents != null)
            {
                foreach (EnemyParent parent in parents)
                {
                    if (parent == null) continue;
                    if (spawned >= count)
                    {
                        // PreventRespawn comes before Despawn so the surplus monster stays gone.
                        ArenaEnemyPatcher.PreventRespawn(parent);
                        parent.Despawn();
                        continue;
                    }
                    ArenaEnemyPatcher.KeepAlive(parent);
                    Tracked tracked = new() { Parent = parent, Pool = poolIndex, SpawnTime = Time.time };
                    // Only the first monster ever tracked for an elite pool this round becomes
                    // elite; later replacements do not.
                    if (Current != null && poolIndex < Current.Pools.Length
                        && Current.Pools[poolIndex].Elite && !_eliteGiven[poolIndex])
                    {
                        _eliteGiven[poolIndex] = true;
                        tracked.Elite = true;
                    }
                    _tracked.Add(tracked);
                    spawned++;
                }
            }
            yield return new WaitForSeconds(0.2f);
        }
        result[0] = spawned;
    }

    // ---- Host: progress tracking ---------------------------------------------

    private void UpdateTracking()
    {
        // Counts living monsters per pool, credits kills, retires lost monsters so they are
        // refilled, and detects victory.
        RoundSetup s = Current;
        if (s == null || !_spawningDone) return;

        int[] alive = new int[s.Pools.Length];
        // Anything 40 m below the lowest level point counts as fallen out.
        float death = ArenaEnemyPatcher.LowestLevelY() - 40f;
        foreach (Tracked t in _tracked)
        {
            if (t.Done) continue;
            // A confirmed death counts as a kill and is blocked from respawning.
            if (ArenaEnemyPatcher.IsDead(t.Parent, t.SeenAlive))
            {
                t.Done = true;
                OnKilled(t);
                ArenaEnemyPatcher.PreventRespawn(t.Parent);
                continue;
            }
            if (ArenaEnemyPatcher.IsSpawned(t.Parent))
            {
                if (!t.SeenAlive) OnFirstSeen(t);
                t.SeenAlive = true;
                t.GoneAt = -1f;
                int hp = ArenaEnemyPatcher.Health(t.Parent);
                // Only positive readings are kept, so a 0 read during death does not overwrite the
                // last known health.
                if (hp > 0)
                {
                    t.LastHp = hp;
                    t.MaxHp = Mathf.Max(t.MaxHp, hp);
                }
                t.LastPos = ArenaEnemyPatcher.Position(t.Parent);
                // Fell out of the level.
                if (ArenaEnemyPatcher.Position(t.Parent).y < death)
                {
                    // A fallen monster is retired without a kill, so its pool refills it.
                    t.Done = true;
                    ArenaEnemyPatcher.PreventRespawn(t.Parent);
                    t.Parent.Despawn();
                    continue;
                }
                alive[t.Pool]++;
            }
            else if (t.SeenAlive)
            {
                // Gone without a death flag yet: could be a death still replicating, or a glitch.
                if (t.GoneAt < 0f) t.GoneAt = Time.time;
                // Counts as a kill when an orb appeared where it vanished, or when it was
                // visibly hurt before vanishing.
                bool hurtWhenGone = t.MaxHp > 0 && t.LastHp < t.MaxHp; // visibly injured, then vanished
                // Kill if an orb appeared near the last position from 3 s before vanishing, or if
                // it was hurt and gone over 1.5 s. Example: MaxHp 100, LastHp 40, gone at 10.0
                // counts at 11.6.
                if (ArenaEnemyPatcher.OrbNear(t.LastPos, t.GoneAt - 3f)
                    || (hurtWhenGone && Time.time - t.GoneAt > 1.5f))
                {
                    t.Done = true;
                    OnKilled(t);
                    ArenaEnemyPatcher.PreventRespawn(t.Parent);
                }
                else if (Time.time - t.GoneAt < 2.5f)
                    alive[t.Pool]++;
                else
                {
                    // Removed without a death: glitch, respawn it.
                    t.Done = true;
                    // Gone 2.5 s with no kill evidence: retired without a kill, so the pool
                    // refills it.
                    ArenaEnemyPatcher.PreventRespawn(t.Parent);
                }
            }
            else if (Time.time - t.SpawnTime > 8f)
            {
                // Never showed up.
                t.Done = true;
                // Not spawned 8 s after creation: retired without a kill, so the pool refills it.
                ArenaEnemyPatcher.PreventRespawn(t.Parent);
            }
            else
            {
                // A monster still within its 8 s spawn window counts as alive, so no refill
                // doubles it.
                alive[t.Pool]++;
            }
        }

        bool changed = false;
        for (int i = 0; i < s.Pools.Length; i++)
        {
            Pool pool = s.Pools[i];
            // Remaining is Total minus kills, clamped at 0.
            int remaining = Mathf.Max(pool.Total - _kills[i], 0);
            if (remaining != pool.Remaining) { pool.Remaining = remaining; changed = true; }

            // Refill missing monsters. After too many replacements stop refilling and close
            // the pool once none of its monsters are alive.
            if (remaining > alive[i] && !_refilling[i] && Time.time >= _refillAt[i])
            {
                // Replacements are limited to Total*3+10 per pool (Example: Total 5 allows 25);
                // past that, the pool closes only when nothing of it is alive.
                if (_refills[i] < pool.Total * 3 + 10)
                    StartCoroutine(Refill(s, i, remaining - alive[i]));
                else if (alive[i] == 0)
                {
                    Plugin.Log.LogWarning("Gladiator Arena: " + pool.MonsterId + " for " + pool.OwnerName
                        + " cannot be spawned any more, pool closed");
                    // Setting kills to Total keeps later ticks from computing a non-zero remaining
                    // again.
                    _kills[i] = pool.Total;
                    pool.Remaining = 0;
                    changed = true;
                }
            }
        }
        // Counts go to clients only when a Remaining value changed.
        if (changed) BroadcastCounts();

        // All pools must be empty, and victory is handled only once, because _won also ends the
        // HostRun loop.
        bool allDead = true;
        foreach (Pool pool in s.Pools) if (pool.Remaining > 0) { allDead = false; break; }
        if (allDead && !_won)
        {
            _won = true;
            GladiatorUIManager.Instance?.ShowVictory();
            GladiatorNetworkSync.SendWon(s.RoundId);
            // Pays with the victory bonus, starts the cosmetic roll, then announces the MVP after
            // 4 s.
            PayReward(true);
            GladiatorCosmeticManager.HostRoll(s);
            StartCoroutine(MvpAfter(s, 4f));
            // Waits longer before an optional level change when a cosmetic drop also shows.
            float endDelay = GladiatorConfig.CosmeticDropEnabled.Value ? 7.5f : 5f;
            if (GladiatorConfig.EndLevelOnVictory.Value)
                StartCoroutine(NextLevelAfter(endDelay));
        }
    }

    // Pays the round's money reward based on the kills so far. Host only; pays once per round.
    public void PayReward(bool atVictory)
    {
        // Public, so it can also be called before victory; atVictory false then resets the win
        // streak.
        RoundSetup s = Current;
        if (s == null || _paid || !_spawningDone) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !GladiatorConfig.RewardEnabled.Value) return;
        // Set before any early return, so even a zero payout uses up this round's payment.
        _paid = true;
        int kills = s.Kills;
        RewardTier tier = s.Reward.TierFor(kills);
        int perPlayer = s.Reward.PerPlayerK(tier);

        if (GladiatorConfig.WinStreakBonus.Value)
        {
            if (atVictory)
            {
                // Streak bonus is 10% per win, capped at 50%. Example: 10 per player with a streak
                // of 3 gives 10*130/100 = 13.
                int pct = Mathf.Min(ArenaTwists.WinStreak, 5) * 10;
                if (pct > 0 && perPlayer > 0)
                {
                    perPlayer = perPlayer * (100 + pct) / 100;
                    ArenaTwists.Announce($"Win streak x{ArenaTwists.WinStreak}: +{pct}% money", GladiatorColors.Gold);
                }
                // The streak grows after its bonus is applied, so the first win pays no streak
                // bonus.
                ArenaTwists.WinStreak++;
            }
            else
                ArenaTwists.WinStreak = 0;
        }

        int challengePct = ArenaChallenges.BonusPct(s.Challenge);
        if (challengePct > 0 && perPlayer > 0)
        {
            // Applied on top of the streak-boosted value with integer truncation. Example: 13 at
            // +20% gives 15.
            perPlayer = perPlayer * (100 + challengePct) / 100;
            ArenaTwists.Announce($"{ArenaChallenges.Name(s.Challenge)} challenge: +{challengePct}% money", ArenaChallenges.ColorOf(s.Challenge));
        }

        // Each player owns Picks pools, so the pool count divided by Picks is the player count.
        int players = Mathf.Max(1, s.Pools.Length / s.Picks);
        RewardPayout payout = new()
        {
            Tier = tier,
            PerPlayerK = perPlayer,
            Players = players,
            TotalK = perPlayer * players,
            Kills = kills,
            AtVictory = atVictory
        };

        if (payout.TotalK > 0)
        {
            // Adds the total (per player times players) to the run's currency.
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + payout.TotalK);
            Plugin.Log.LogInfo($"Gladiator Arena: {kills} kills -> {RewardRules.Name(tier)} reward, {RewardRules.Money(perPlayer)} x {players} = +{RewardRules.Money(payout.TotalK)}");
        }
        GladiatorUIManager.Instance?.ShowReward(payout);
        GladiatorNetworkSync.SendReward(payout);
    }

    /// <summary>
    /// Sends remaining and total per pool plus BonusKills to the local UI and to clients.
    /// </summary>
    private void BroadcastCounts()
    {
        RoundSetup s = Current;
        if (s == null) return;
        int[] remaining = new int[s.Pools.Length];
        int[] totals = new int[s.Pools.Length];
        for (int i = 0; i < s.Pools.Length; i++)
        {
            remaining[i] = s.Pools[i].Remaining;
            totals[i] = s.Pools[i].Total;
        }
        GladiatorUIManager.Instance?.UpdateCounts(remaining, totals);
        GladiatorNetworkSync.SendCounts(s.RoundId, remaining, totals, s.BonusKills);
    }

    // ---- Twists: elites, bounty, supply drop, swap, MVP -----------------------

    // An elite just woke up: make it tougher and mark it.
    private void OnFirstSeen(Tracked t)
    {
        // Boosted makes sure the elite's health is doubled only once.
        if (t.Elite && !t.Boosted)
        {
            t.Boosted = true;
            ArenaEnemyPatcher.BoostHealth(t.Parent, 2f);
            ArenaTwists.Mark(t.Parent, ArenaTwists.MarkElite);
        }
        // Bounty monsters that were not yet visible when picked get their mark here.
        if (t.Bounty) ArenaTwists.Mark(t.Parent, ArenaTwists.MarkBounty);
        if (Current != null) ArenaChallenges.OnMonsterSeen(t.Parent, Current.Challenge);
    }

    private void OnKilled(Tracked t)
    {
        RoundSetup s = Current;
        // Counted before the null check so the per-pool count stays correct.
        _kills[t.Pool]++;
        if (s == null) return;

        MonsterInfo monster = MonsterDatabase.ById(s.Pools[t.Pool].MonsterId);
        // Credit goes to the player nearest the last known position; a zero position means none
        // was recorded, so the current one is used.
        PlayerAvatar killer = ArenaTwists.Nearest(t.LastPos != Vector3.zero ? t.LastPos : ArenaEnemyPatcher.Position(t.Parent));
        string who = ArenaTwists.NameOf(killer);
        int actor = ArenaTwists.ActorOf(killer);
        // Elite kills weigh 3 for the MVP score.
        _killsByActor[actor] = (_killsByActor.TryGetValue(actor, out int had) ? had : 0) + (t.Elite ? 3 : 1);
        _nameByActor[actor] = who;

        if (t.Elite)
        {
            // BonusKills rises by 2, on top of the pool kill already counted.
            s.BonusKills += 2;
            ArenaTwists.Announce($"Elite {monster.Name} down! +3 kills", ArenaTwists.EliteColor);
        }

        // Only the first bounty kill pays, and only a positive configured amount.
        if (t.Bounty && !_bountyClaimed)
        {
            _bountyClaimed = true;
            int bounty = Mathf.Max(0, GladiatorConfig.BountyRewardK.Value);
            if (bounty > 0)
                SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + bounty);
            ArenaTwists.Announce($"{who} claimed the bounty  +{RewardRules.Money(bounty)}", ArenaTwists.BountyColor);
        }

        if (GladiatorConfig.KillStreakHeal.Value)
        {
            // Three kills within 20 s heal everyone by 10, at most once per 60 s. Example: kills
            // at 100, 110 and 118 trigger it.
            _streak.Enqueue(Time.time);
            while (_streak.Count > 0 && Time.time - _streak.Peek() > 20f) _streak.Dequeue();
            if (_streak.Count >= 3 && Time.time - _lastHeal >= 60f)
            {
                _streak.Clear();
                _lastHeal = Time.time;
                if (ArenaTwists.HealAll(10) > 0)
                    ArenaTwists.Announce("Kill streak! Team healed +10", GladiatorColors.Green);
            }
        }

        if (GladiatorConfig.SupplyDropEnabled.Value && !_supplyDone)
        {
            int done = 0, wanted = 0;
            for (int i = 0; i < _kills.Length; i++) { done += _kills[i]; wanted += _wanted[i]; }
            // Triggers once at half of the rolled totals. Example: 6 kills of 12 wanted gives 12
            // >= 12.
            if (wanted > 1 && done * 2 >= wanted)
            {
                _supplyDone = true;
                SupplyDrop();
            }
        }
    }

    private void SupplyDrop()
    {
        // Drops the first found health item and the first damaging grenade in front of a random
        // player.
        PlayerAvatar target = ArenaTwists.RandomPlayer();
        if (target == null) return;

        Item health = null, grenade = null;
        try
        {
            foreach (Item item in Items.AllItems)
            {
                if (item == null || item.disabled) continue;
                string id = (item.itemName + " " + item.name).ToLowerInvariant();
                // A health item is matched by its type name or by "health" in its names.
                if (health == null && (item.itemType.ToString() == "healthPack" || id.Contains("health"))) health = item;
                if (grenade == null && item.itemType == SemiFunc.itemType.grenade && DealsDamage(item)) grenade = item;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Supply drop items unavailable: " + ex.Message);
            return;
        }

        Vector3 drop = target.transform.position + target.transform.forward * 1.2f + Vector3.up * 1.5f;
        int dropped = 0;
        // Spawned through TrySpawnLoot, so these items are also recorded for weapon cleanup; the
        // announcement only shows if something spawned.
        if (health != null && TrySpawnLoot(health, drop)) dropped++;
        if (grenade != null && TrySpawnLoot(grenade, drop + target.transform.right * 0.5f)) dropped++;
        if (dropped > 0)
            ArenaTwists.Announce("Supply drop next to " + ArenaTwists.NameOf(target), GladiatorColors.Cyan);
    }

    private void PickBounty()
    {
        // Picks one tracked entry at random; if it is already done, this round has no bounty.
        if (!GladiatorConfig.BountyEnabled.Value || _tracked.Count == 0) return;
        Tracked t = _tracked[UnityEngine.Random.Range(0, _tracked.Count)];
        if (t.Done) return;
        t.Bounty = true;
        // Marked now if already visible; otherwise OnFirstSeen marks it later.
        if (t.SeenAlive) ArenaTwists.Mark(t.Parent, ArenaTwists.MarkBounty);
        string monster = MonsterDatabase.ById(Current.Pools[t.Pool].MonsterId).Name;
        ArenaTwists.Announce($"Bounty on a gold {monster}  +{RewardRules.Money(GladiatorConfig.BountyRewardK.Value)}",
            ArenaTwists.BountyColor);
    }

    private void TrySwap(RoundSetup s)
    {
        // Online only, with a SwapPercent chance.
        if (!NetTime.IsOnline || UnityEngine.Random.value * 100f >= GladiatorConfig.SwapPercent.Value) return;

        List<int> picks = new();
        // Only each player's first pick (phase 0) can be swapped.
        for (int i = 0; i < s.Pools.Length; i++) if (s.Pools[i].Phase == 0) picks.Add(i);
        if (picks.Count < 2) return;
        Shuffle(picks);
        ApplySwap(s, picks[0], picks[1]);
        // Clients repeat the same swap by pool index.
        GladiatorNetworkSync.SendSwap(s.RoundId, picks[0], picks[1]);
        ArenaTwists.Announce($"Swap! {s.Pools[picks[1]].OwnerName} and {s.Pools[picks[0]].OwnerName} traded monsters",
            GladiatorColors.Cyan);
    }

    private static void ApplySwap(RoundSetup s, int a, int b)
    {
        // Only owners are exchanged; monster, counts and pool index stay in place.
        Pool pa = s.Pools[a], pb = s.Pools[b];
        (pa.Owner, pb.Owner) = (pb.Owner, pa.Owner);
        (pa.OwnerName, pb.OwnerName) = (pb.OwnerName, pa.OwnerName);
        GladiatorUIManager.Instance?.RebuildCards();
    }

    // ---- Weapons: two guaranteed weapons, every time ---------------------------

    // Item attributes of this level's spawned arena weapons (for the next cleanup).
    private readonly List<ItemAttributes> _arenaWeapons = new();
    /// <summary>
    /// Lower-case name fragments that mark an item as a gun.
    /// </summary>
    private static readonly string[] GunWords = { "gun", "shotgun", "phantom", "boltzap", "blaster", "rifle", "pistol", "launcher" };

    // Melee and guns, the things that end a fight.
    private static bool IsRealWeapon(SemiFunc.itemType t) =>
        t == SemiFunc.itemType.gun || t == SemiFunc.itemType.melee || t == SemiFunc.itemType.gun_shotgun;

    /// <summary>
    /// Weapons, grenades, mines or name-matched guns, minus anything DealsDamage rejects.
    /// </summary>
    private static bool IsArenaLoot(Item item) =>
        (IsRealWeapon(item.itemType) || item.itemType == SemiFunc.itemType.grenade
            || item.itemType == SemiFunc.itemType.mine || IsGun(item)) && DealsDamage(item);

    // Guns by item type first, then by name.
    private static bool IsGun(Item item)
    {
        // Gun item types count directly; otherwise either name is checked for a GunWords fragment.
        if (item.itemType == SemiFunc.itemType.gun || item.itemType == SemiFunc.itemType.gun_shotgun) return true;
        string n = (item.itemName + " " + item.name).ToLowerInvariant();
        foreach (string w in GunWords)
            if (n.Contains(w)) return true;
        return false;
    }

    private static bool DealsDamage(Item item)
    {
        // Filters by name only: items named stun or tranq are excluded.
        string n = (item.itemName + " " + item.name).ToLowerInvariant();
        // no killing power, never in an arena pile
        return !n.Contains("stun") && !n.Contains("tranq");
    }

    /// <summary>
    /// Spawns a ring of weapons around the truck for the given player count.
    /// </summary>
    private void SpawnWeapons(int players)
    {
        int level = SemiFunc.RunGetLevelsCompleted() + 1;
        // Example: 2 limited, 1 per extra player, 3 players and 4 levels completed give level 5,
        // base 4 and bonus 3, so 7 items before the MaxTruckItems cap.
        int basePile = GladiatorConfig.LimitedWeaponCount.Value + GladiatorConfig.WeaponsPerExtraPlayer.Value * Mathf.Max(0, players - 1);
        int count = Mathf.Min(basePile + Mathf.Max(0, level - 2), GladiatorConfig.MaxTruckItems.Value);
        LevelGenerator generator = LevelGenerator.Instance;
        // Nothing spawns without a positive count or a truck.
        if (count <= 0 || generator == null || generator.LevelPathTruck == null) return;

        List<Item> bestGuns = new(), guns = new(), loot = new(), otherGuns = new();
        try
        {
            // Sorts items into loot, gun-type items, name-matched other guns, and any weapon or
            // gun.
            foreach (Item item in Items.AllItems)
            {
                if (item == null || item.disabled) continue;
                if (!IsArenaLoot(item)) continue;
                loot.Add(item);
                if (item.itemType == SemiFunc.itemType.gun) bestGuns.Add(item);
                else if (IsGun(item)) otherGuns.Add(item);
                if (IsRealWeapon(item.itemType) || IsGun(item)) guns.Add(item);
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Item list unavailable: " + ex.Message); }
        // No eligible loot means no weapons.
        if (loot.Count == 0) return;
        // no item of the gun type: guns found by name count as the best guns
        if (bestGuns.Count == 0) bestGuns.AddRange(otherGuns);

        // Guaranteed weapons: the best gun first, then any weapon; duplicates are allowed.
        List<Item> chosen = new();
        // One guaranteed pick comes from the best guns (falling back to guns, then loot); a second
        // comes from guns or loot when count allows.
        int bestCount = Mathf.Min(2, count);
        List<Item> bestPool = bestGuns.Count > 0 ? bestGuns : guns.Count > 0 ? guns : loot;
        chosen.Add(bestPool[UnityEngine.Random.Range(0, bestPool.Count)]);
        if (bestCount > 1)
            chosen.Add(guns.Count > 0 ? guns[UnityEngine.Random.Range(0, guns.Count)] : loot[UnityEngine.Random.Range(0, loot.Count)]);
        // The first chosen Item; after the shuffle, its first position in ring order is treated as
        // the guaranteed one.
        Item ensured = chosen[0];

        while (chosen.Count < count) chosen.Add(loot[UnityEngine.Random.Range(0, loot.Count)]);
        // Shuffled so the guaranteed gun is not always at the same angle.
        Shuffle(chosen);

        Plugin.Log.LogInfo($"Gladiator Arena: level {level}, {count} items ({basePile} base + {Mathf.Max(0, level - 2)} level bonus, {bestCount} guaranteed weapons, gun: {ensured.itemName})");

        // In a ring around the truck.
        Vector3 center = generator.LevelPathTruck.transform.position;
        // Ring radius grows with the count and is capped at 3 m. Example: 10 items give 2.3 m.
        float ring = Mathf.Min(1.6f + count * 0.07f, 3f);
        for (int i = 0; i < chosen.Count; i++)
        {
            float angle = i / (float)chosen.Count * Mathf.PI * 2f;
            // Items are evenly spaced, with heights alternating between 1.2 and 1.55 m.
            Vector3 pos = center + new Vector3(Mathf.Cos(angle) * ring, 1.2f + (i % 2) * 0.35f, Mathf.Sin(angle) * ring);
            Item pick = chosen[i];
            bool spawned = TrySpawnLoot(pick, pos);
            // Cleared after its first occurrence, so duplicates of the same Item are not checked
            // again.
            if (ensured != null && pick == ensured)
            {
                ensured = null;
                if (!spawned)
                {
                    // The guaranteed gun failed to spawn: put another gun there instead
                    foreach (Item alt in bestGuns)
                    {
                        // Other best guns are tried at the same spot until one spawns.
                        if (alt == pick) continue;
                        if (TrySpawnLoot(alt, pos))
                        {
                            spawned = true;
                            Plugin.Log.LogInfo($"Gladiator Arena: gun replaced by {alt.itemName}");
                            break;
                        }
                    }
                    if (!spawned) Plugin.Log.LogWarning("Gladiator Arena: no gun could be spawned");
                }
            }
        }
    }

    /// <summary>
    /// Spawns an item, applies durability, and records its ItemAttributes for later cleanup;
    /// exceptions give false.
    /// </summary>
    private bool TrySpawnLoot(Item item, Vector3 pos)
    {
        try
        {
            GameObject go = Items.SpawnItem(item, pos, Quaternion.identity);
            if (go == null)
            {
                Plugin.Log.LogWarning("Item spawn " + item.itemName + " returned nothing");
                return false;
            }
            ApplyDurability(go);
            ItemAttributes attr = go.GetComponentInChildren<ItemAttributes>(true);
            if (attr != null) _arenaWeapons.Add(attr);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Item spawn " + item.itemName + " failed: " + ex.Message);
            return false;
        }
    }

    // Remembers the stable names of the spawned arena weapons and removes them from the
    // run's item stats so they don't carry over.
    public void ForgetArenaWeapons()
    {
        // Public; it does nothing when cleanup is off.
        if (!GladiatorConfig.CleanupArenaWeapons.Value) return;
        foreach (ItemAttributes attr in _arenaWeapons)
        {
            // Names of this level's weapons move into the static set, and the list is cleared.
            string name = attr != null ? InstanceNameRef(attr) : null;
            if (!string.IsNullOrEmpty(name)) ArenaWeaponNames.Add(name);
        }
        _arenaWeapons.Clear();

        StatsManager stats = StatsManager.instance;
        if (stats == null || ArenaWeaponNames.Count == 0) return;
        List<string> taken = TakenNamesRef(stats);
        // Each recorded name is removed from the stats' item and item-battery collections and from
        // the taken-names list.
        foreach (string name in ArenaWeaponNames)
        {
            stats.item?.Remove(name);
            stats.itemStatBattery?.Remove(name);
            taken?.Remove(name);
        }
    }

    // Destroys arena weapons left over from a previous round on the truck/map (player backpacks are never touched).
    private void RemoveLeftoverWeapons()
    {
        // Runs before SpawnWeapons, so clearing the list drops nothing from this round.
        if (!GladiatorConfig.CleanupArenaWeapons.Value) return;
        _arenaWeapons.Clear();
        if (ArenaWeaponNames.Count == 0) return;

        int removed = 0;
        // Searches the whole scene for items whose instance name was recorded.
        foreach (ItemAttributes attr in FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
        {
            string name = attr != null ? InstanceNameRef(attr) : null;
            if (string.IsNullOrEmpty(name) || !ArenaWeaponNames.Contains(name)) continue;
            PhysGrabObject grab = attr.GetComponent<PhysGrabObject>();
            // Destroyed through the grab object if present, otherwise network-destroyed in
            // multiplayer, or destroyed locally.
            if (grab != null) grab.DestroyPhysGrabObject();
            else if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(attr.gameObject);
            else Destroy(attr.gameObject);
            removed++;
        }
        // With the list empty, this only scrubs run stats for the recorded names, before the set
        // is cleared.
        ForgetArenaWeapons();
        ArenaWeaponNames.Clear();
        if (removed > 0)
            Plugin.Log.LogInfo($"Gladiator Arena: removed {removed} weapon(s) left over from the last round");
    }

    // A higher durability multiplier slows down the battery drain of the spawned weapon.
    private static void ApplyDurability(GameObject go)
    {
        // Drain is divided by the multiplier, which is floored at 0.1. Example: 2 halves the
        // drain; 0.05 acts as 0.1 and drains ten times faster.
        float m = GladiatorConfig.WeaponDurabilityMultiplier.Value;
        if (go == null || Mathf.Approximately(m, 1f)) return;
        foreach (ItemBattery battery in go.GetComponentsInChildren<ItemBattery>(true))
            battery.batteryDrainRate /= Mathf.Max(0.1f, m);
    }

    // ---- Helpers ---------------------------------------------------------------

    // Spawn points on the level path, preferably at least 15 m away from every player.
    private static List<Vector3> SpawnPoints(int count, bool nearPlayers = false)
    {
        // nearPlayers tries the 15 to 30 m band first and falls back if it is empty.
        if (nearPlayers)
        {
            List<Vector3> onWalkway = SpawnPointsNear(count);
            if (onWalkway.Count > 0) return onWalkway;
        }

        List<Vector3> points = new();
        LevelGenerator generator = LevelGenerator.Instance;
        // Returns an empty list without a generator or level path.
        if (generator == null || generator.LevelPathPoints == null) return points;

        List<Vector3> players = PlayerPositions();
        List<Vector3> far = new();
        List<Vector3> all = new();
        foreach (LevelPoint lp in generator.LevelPathPoints)
        {
            if (lp == null || lp.Truck) continue;
            Vector3 p = lp.transform.position;
            all.Add(p);
            float nearest = float.MaxValue;
            foreach (Vector3 pl in players) nearest = Mathf.Min(nearest, Vector3.Distance(pl, p));
            // Far points are at least 15 m from every player; if none exist, all non-truck points
            // are used.
            if (nearest >= 15f) far.Add(p);
        }
        List<Vector3> pool = far.Count > 0 ? far : all;
        Shuffle(pool);
        // Fills count entries by cycling the shuffled points. Example: 5 wanted from 3 points
        // gives indices 0, 1, 2, 0, 1.
        for (int i = 0; i < Mathf.Max(1, count); i++)
            if (pool.Count > 0) points.Add(pool[i % pool.Count]);
        // Falls back to the truck position, or the origin, when no path point exists.
        if (points.Count == 0) points.Add(generator.LevelPathTruck != null ? generator.LevelPathTruck.transform.position : Vector3.zero);
        return points;
    }

    // Level path points between 15 and 30 m from the nearest player.
    private static List<Vector3> SpawnPointsNear(int count)
    {
        List<Vector3> points = new();
        LevelGenerator generator = LevelGenerator.Instance;
        List<Vector3> players = PlayerPositions();
        // Without any player the list stays empty and the caller falls back.
        if (generator == null || generator.LevelPathPoints == null || players.Count == 0) return points;

        List<Vector3> nearby = new();
        foreach (LevelPoint lp in generator.LevelPathPoints)
        {
            if (lp == null || lp.Truck) continue;
            Vector3 p = lp.transform.position;
            float nearest = float.MaxValue;
            foreach (Vector3 pl in players) nearest = Mathf.Min(nearest, Vector3.Distance(pl, p));
            // Keeps points whose nearest player is 15 to 30 m away.
            if (nearest >= 15f && nearest <= 30f) nearby.Add(p);
        }
        if (nearby.Count == 0) return points;

        Shuffle(nearby);
        for (int i = 0; i < Mathf.Max(1, count); i++)
            points.Add(nearby[i % nearby.Count]);
        return points;
    }

    private static List<Vector3> PlayerPositions()
    {
        List<Vector3> list = new();
        GameDirector director = GameDirector.instance;
        if (director == null || director.PlayerList == null) return list;
        foreach (PlayerAvatar avatar in director.PlayerList)
            if (avatar != null) list.Add(avatar.transform.position);
        return list;
    }

    /// <summary>
    /// Fisher–Yates shuffle in place; Random.Range's exclusive upper bound makes i+1 include i.
    /// </summary>
    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    // ---- Called by the client when a setup arrives -----------------------------

    public void ClientReceiveSetup(RoundSetup s) => ApplySetup(s);

    /// <summary>
    /// Ignores counts for another round or with a different pool count; totals are copied too,
    /// because the host can change them.
    /// </summary>
    public void ClientReceiveCounts(int roundId, int[] remaining, int[] totals, int bonus)
    {
        RoundSetup s = Current;
        if (s == null || s.RoundId != roundId || remaining.Length != s.Pools.Length) return;
        s.BonusKills = bonus;
        for (int i = 0; i < s.Pools.Length; i++)
        {
            s.Pools[i].Remaining = remaining[i];
            s.Pools[i].Total = totals[i];
        }
        GladiatorUIManager.Instance?.UpdateCounts(remaining, totals);
    }

    // ---- Twists received by the client -----------------------------------------

    public void ClientReceiveSwap(int roundId, int a, int b)
    {
        // Out-of-range or stale swaps are ignored.
        RoundSetup s = Current;
        if (s == null || s.RoundId != roundId || a < 0 || b < 0 || a >= s.Pools.Length || b >= s.Pools.Length) return;
        ApplySwap(s, a, b);
    }

    public void ClientReceiveWon(int roundId)
    {
        if (Current != null && Current.RoundId == roundId) GladiatorUIManager.Instance?.ShowVictory();
    }

    // ---- MVP: most kills --------------------------------------------------------

    // Top killer of the round on the chat (online with more players), then the MVP cosmetic roll.
    private void AnnounceMvp(RoundSetup s)
    {
        // Strict > keeps the first entry found on ties; int.MinValue marks that no kills were
        // recorded, so nothing is announced.
        int topActor = int.MinValue, top = 0;
        foreach (KeyValuePair<int, int> kv in _killsByActor)
            if (kv.Value > top) { top = kv.Value; topActor = kv.Key; }
        if (topActor == int.MinValue) return;
        string who = _nameByActor.TryGetValue(topActor, out string n) ? n : "Someone";
        RewardTier tier = s.Reward.TierFor(s.Kills);
        // The chat line appears only online with more than one player, while the MVP cosmetic roll
        // always runs.
        if (NetTime.IsOnline && PhotonNetwork.PlayerList.Length > 1)
            ArenaTwists.Announce($"MVP: {who} with {top} kills", GladiatorColors.Gold);
        GladiatorCosmeticManager.HostMvpRoll(topActor, who, tier);
    }

    private IEnumerator MvpAfter(RoundSetup s, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // Skipped if the round ended or was replaced during the wait.
        if (ReferenceEquals(Current, s)) AnnounceMvp(s);
    }

    private IEnumerator NextLevelAfter(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // Re-checks host status and that a level is still being played before changing level.
        if (RunManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer() && PlayableLevelId(whileDead: true) != 0)
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
    }

    // Sends the monsters to investigate a player's position every few seconds.
    private void HuntPulse()
    {
        // Config toggle and timer gate every pulse.
        if (!GladiatorConfig.AggressiveMonsters.Value || Time.time < _nextHuntPulse) return;
        if (EnemyDirector.instance == null) return;

        // Target challenge: the targeted player is hunted directly.
        RoundSetup current = Current;
        // Marked challenge: the target is investigated every 6 s; if the target is missing, a
        // random player is used on the 12 s timer.
        if (current != null && current.Challenge == ArenaChallenges.Marked)
        {
            _nextHuntPulse = Time.time + 6f;
            PlayerAvatar target = ArenaChallenges.FindActor(current.TargetActor);
            if (target != null)
            {
                EnemyDirector.instance.SetInvestigate(target.transform.position, 45f, false);
                return;
            }
        }

        _nextHuntPulse = Time.time + 12f;
        List<Vector3> players = PlayerPositions();
        if (players.Count > 0)
        {
            int i = UnityEngine.Random.Range(0, players.Count);
            EnemyDirector.instance.SetInvestigate(players[i], 45f, false);
        }
    }

    // Replaces missing monsters of a pool. `nearPlayers` places them 15 to 30 m from the
    // players and is used by SpawnMissingMonsters.
    private IEnumerator Refill(RoundSetup s, int poolIndex, int missing, bool nearPlayers = false)
    {
        // Guard set at once, so UpdateTracking does not start a second refill for this pool.
        _refilling[poolIndex] = true;
        MonsterInfo info = MonsterDatabase.ById(s.Pools[poolIndex].MonsterId);
        if (info.Setup != null)
        {
            int[] result = new int[1];
            yield return SpawnBatch(info, poolIndex, missing, result, nearPlayers);
            // Only replacements that actually spawned count toward the pool's limit.
            _refills[poolIndex] += result[0];
            Plugin.Log.LogInfo($"Gladiator Arena: {missing} {info.Name} missing for {s.Pools[poolIndex].OwnerName}, spawned {result[0]} replacement(s)");
        }
        // A 4 s cooldown follows every refill, even when the monster had no setup data.
        _refillAt[poolIndex] = Time.time + 4f;
        _refilling[poolIndex] = false;
    }

    /// <summary>
    /// Host-side record of one spawned monster, owned by _tracked.
    /// </summary>
    private sealed class Tracked
    {
        /// <summary>
        /// Pool is the index into Current.Pools and all per-pool arrays.
        /// </summary>
        public EnemyParent Parent;
        public int Pool;
        /// <summary>
        /// Set the first time the monster is seen spawned; it changes how a disappearance is
        /// judged.
        /// </summary>
        public bool SeenAlive;
        public float SpawnTime;
        /// <summary>
        /// Finished entries are skipped by every tracking pass.
        /// </summary>
        public bool Done;
        public Vector3 LastPos;
        public bool Elite;
        public bool Boosted;
        public bool Bounty;
        /// <summary>
        /// -1 means no health has been read yet; LastHp &lt; MaxHp marks a visibly hurt monster.
        /// </summary>
        public int MaxHp = -1;
        public int LastHp = -1;
        /// <summary>
        /// -1 while visible; otherwise the Time.time at which it vanished.
        /// </summary>
        public float GoneAt = -1f;
    }
}
