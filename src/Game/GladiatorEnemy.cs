/*
 * Reads and changes the game's enemy state through Harmony patches and named private-field
 * accessors, for a level that counts as an arena. The patches record which enemy parents have died
 * (by instance id) and where enemy orb valuables recently appeared; other code asks IsDead and
 * OrbNear about these. Further helpers read, scale or place an enemy's health and center, find the
 * level's floor height, and push vanilla despawn and respawn timers out of reach. Host-side
 * patches empty the regular enemy count, clear the shop item lists, swap the target level after a
 * team wipe, pay the reward on completion and fill charging stations. ArenaRespawnHandler is a
 * per-frame vote: after a timer, if monsters are still missing, the host opens a vote and collects
 * player votes. Clients mirror the vote state through GladiatorNetworkSync until everyone is
 * ready, then the host clears and respawns the missing monsters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GladiatorArena.Data;
using GladiatorArena.UI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GladiatorArena.Game
{
    internal static class ArenaEnemyPatcher
    {
        /// <summary>
        /// Key in StatsManager.itemsPurchased that FullCrystals raises and later restores.
        /// </summary>
        private const string CrystalItem = "Item Power Crystal";

        // A regular run level with gladiator mode on (not the arena, shop or tutorial).
        public static bool ArenaLevel =>
            GladiatorConfig.GladiatorModeEnabled.Value && SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena()
            && !SemiFunc.RunIsShop() && !SemiFunc.RunIsTutorial();

        /// <summary>
        /// Each FieldRef is bound once by field name and then reads or writes that private field
        /// directly, without reflection per call.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyParent, bool> SpawnedRef =
            AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");

        private static readonly AccessTools.FieldRef<EnemyParent, Enemy> EnemyRef =
            AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");

        private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> HealthRef =
            AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");

        private static readonly AccessTools.FieldRef<EnemyHealth, bool> DeadRef =
            AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");

        private static readonly AccessTools.FieldRef<EnemyHealth, Enemy> HealthEnemyRef =
            AccessTools.FieldRefAccess<EnemyHealth, Enemy>("enemy");

        /// <summary>
        /// A null parent counts as not spawned.
        /// </summary>
        public static bool IsSpawned(EnemyParent p) => p != null && SpawnedRef.Invoke(p);

        // Instance ids of enemy parents whose monster has died.
        public static readonly HashSet<int> Died =
            new HashSet<int>();

        // Where and when each enemy orb valuable spawned, so it can be found again by position.
        public static readonly List<KeyValuePair<Vector3, float>> RecentOrbs =
            new List<KeyValuePair<Vector3, float>>();

        /// <summary>
        /// The squared distance under 100 means within 10 units, and only orbs recorded at or after
        /// since count. An orb at (0,0,0) at time 20 matches pos (6,0,7) (sqr 85) for any since up
        /// to 20.
        /// </summary>
        public static bool OrbNear(Vector3 pos, float since)
        {
            foreach (var o in RecentOrbs)
                if (o.Value >= since && (o.Key - pos).sqrMagnitude < 100f) return true;
            return false;
        }

        // Hook the game's own death event: EnemyHealth.Death on the host, DeathRPC on clients.
        [HarmonyPatch(typeof(EnemyHealth), "Death")]
        [HarmonyPriority(Priority.First)]
        private static class TrackDeath
        {
            /// <summary>
            /// With Priority.First this prefix runs before other prefixes and before the original
            /// Death body, so the death is recorded even if later code changes the enemy.
            /// </summary>
            private static void Prefix(EnemyHealth __instance) { MarkDied(__instance); }
        }

        [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
        private static class TrackDeathRpc
        {
            /// <summary>
            /// Clients get the death through the RPC; the postfix records it after the original has
            /// run.
            /// </summary>
            private static void Postfix(EnemyHealth __instance) { MarkDied(__instance); }
        }

        /// <summary>
        /// The parent is found through Enemy.EnemyParent first, then by searching up the hierarchy
        /// including inactive objects. Adding to the HashSet twice is harmless, so both hooks may
        /// fire for one death.
        /// </summary>
        private static void MarkDied(EnemyHealth h)
        {
            if (h == null) return;
            var enemy = HealthEnemyRef.Invoke(h);
            var ep = enemy != null ? EnemyParentRef.Invoke(enemy) : null;
            if (ep == null) ep = h.GetComponentInParent<EnemyParent>(true);
            if (ep != null) Died.Add(ep.GetInstanceID());
        }

        // A despawn with the monster's health at 0 counts as a kill.
        [HarmonyPatch(typeof(EnemyParent), "Despawn")]
        [HarmonyPriority(Priority.First)]
        private static class TrackOrbDespawn
        {
            /// <summary>
            /// Enemies without a health component give false from HealthOf and are not counted as
            /// kills here.
            /// </summary>
            private static void Prefix(EnemyParent __instance)
            {
                int hp;
                if (__instance != null && HealthOf(__instance, out hp) && hp <= 0)
                    Died.Add(__instance.GetInstanceID());
            }
        }

        [HarmonyPatch(typeof(EnemyValuable), "Start")]
        private static class TrackOrbSpawn
        {
            private static void Postfix(EnemyValuable __instance)
            {
                if (__instance == null) return;
                // Entries older than 15 seconds are dropped each time a new orb appears, so
                // OrbNear never sees orbs older than that window as of the last spawn.
                RecentOrbs.RemoveAll(o => Time.time - o.Value > 15f);
                RecentOrbs.Add(new KeyValuePair<Vector3, float>(
                    __instance.transform.position, Time.time));
            }
        }

        /// <summary>
        /// The maximum health field is read by reflection; BoostHealth scales it only when it is an
        /// int.
        /// </summary>
        private static readonly FieldInfo HealthMaxField = AccessTools.Field(typeof(EnemyHealth), "health");

        /// <summary>
        /// Returns -1 when the enemy has no readable health.
        /// </summary>
        public static int Health(EnemyParent p)
        {
            int hp;
            return HealthOf(p, out hp) ? hp : -1;
        }

        private static bool HealthOf(EnemyParent p, out int hp)
        {
            // hp starts at 1, so a false return never leaves a value at or below 0 behind.
            hp = 1;
            var enemy = p != null ? EnemyRef.Invoke(p) : null;
            if (enemy == null || !HasHealthRef.Invoke(enemy)) return false;
            var h = HealthRef.Invoke(enemy);
            if (h == null) return false;
            hp = HealthCurrentRef.Invoke(h);
            return true;
        }

        private static readonly AccessTools.FieldRef<Enemy, EnemyParent> EnemyParentRef =
            AccessTools.FieldRefAccess<Enemy, EnemyParent>("EnemyParent");
        private static readonly AccessTools.FieldRef<Enemy, bool> HasHealthRef =
            AccessTools.FieldRefAccess<Enemy, bool>("HasHealth");
        private static readonly AccessTools.FieldRef<EnemyHealth, int> HealthCurrentRef =
            AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");

        /// <summary>
        /// The checks run from cheapest to most specific. Until seenAlive is true, only a missing
        /// parent or a recorded death counts, so a spawned enemy whose health still reads 0 is not
        /// reported dead early.
        /// </summary>
        public static bool IsDead(EnemyParent p, bool seenAlive)
        {
            if (p == null) return true; // destroyed / despawned / gone
            if (Died.Contains(p.GetInstanceID())) return true;
            if (!seenAlive) return false; // not yet seen alive since this wave
            var enemy = EnemyRef.Invoke(p);
            if (enemy == null) return false;
            var h = HealthRef.Invoke(enemy);
            if (h == null) return false;
            // Dead if the game's own dead flag is set, or if the enemy uses health and its current
            // health is at or below 0.
            return DeadRef.Invoke(h) || (HasHealthRef.Invoke(enemy) && HealthCurrentRef.Invoke(h) <= 0);
        }

        // The enemy's center transform, falling back to the enemy's or the parent's transform.
        public static Transform Center(EnemyParent p)
        {
            if (p == null) return null;
            var enemy = EnemyRef.Invoke(p);
            // Prefers Enemy.CenterTransform, then the enemy's transform, then the parent's
            // transform.
            return enemy != null && enemy.CenterTransform != null ? enemy.CenterTransform : (enemy != null ? enemy.transform : p.transform);
        }

        /// <summary>
        /// Current and maximum health are scaled by the same factor and rounded, so a 100/100 enemy
        /// with mult 1.5 becomes 150/150 and one at 40 becomes 60. Returns false when the enemy has
        /// no health or the write throws.
        /// </summary>
        public static bool BoostHealth(EnemyParent p, float mult)
        {
            var enemy = p != null ? EnemyRef.Invoke(p) : null;
            if (enemy == null || !HasHealthRef.Invoke(enemy)) return false;
            var h = HealthRef.Invoke(enemy);
            if (h == null) return false;
            try
            {
                // When the maximum field is missing or not an int, only current health is scaled.
                if (HealthMaxField != null && HealthMaxField.FieldType == typeof(int))
                    HealthMaxField.SetValue(h, Mathf.RoundToInt((int)HealthMaxField.GetValue(h) * mult));
                HealthCurrentRef.Invoke(h) = Mathf.RoundToInt(HealthCurrentRef.Invoke(h) * mult);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Elite health boost failed: {e.Message}");
                return false;
            }
        }

        public static Vector3 Position(EnemyParent p)
        {
            // A null parent gives the world origin; otherwise the same fallback order as Center is
            // used.
            if (p == null) return Vector3.zero;
            var enemy = EnemyRef.Invoke(p);
            if (enemy == null) return p.transform.position;
            return enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
        }

        /// <summary>
        /// The instance id of the LevelGenerator that _floorY was computed for, used as the cache
        /// key.
        /// </summary>
        private static int _floorLevel;
        private static float _floorY;

        // The LOWEST level path point is taken as the floor of this level.
        // Cached until the level changes.
        public static float LowestLevelY()
        {
            var lg = LevelGenerator.Instance;
            // -1000 is returned when there are no path points; it is also cached below when every
            // point is null.
            if (lg == null || lg.LevelPathPoints == null || lg.LevelPathPoints.Count == 0) return -1000f;
            if (_floorLevel == lg.GetInstanceID()) return _floorY;
            float min = float.MaxValue;
            foreach (var pt in lg.LevelPathPoints)
                if (pt != null) min = Mathf.Min(min, pt.transform.position.y);
            _floorLevel = lg.GetInstanceID();
            _floorY = min == float.MaxValue ? -1000f : min;
            return _floorY;
        }

        /// <summary>
        /// Large enough that the timers set from it do not run out in a level.
        /// </summary>
        private const float Forever = 999999f;

        // Keep the vanilla spawned timer from ever running out (when despawning is disabled in the config).
        public static void KeepAlive(EnemyParent p)
        {
            // Gated on DisableMonsterDespawn, unlike PreventRespawn below, which always applies.
            if (p == null || !GladiatorConfig.DisableMonsterDespawn.Value) return;
            p.SpawnedTimeMin = Forever;
            p.SpawnedTimeMax = Forever;
            p.SpawnedTimer = Forever;
        }

        // Keep a despawned monster from ever coming back on the vanilla respawn timer.
        public static void PreventRespawn(EnemyParent p)
        {
            if (p == null) return;
            p.DespawnedTimeMin = Forever;
            p.DespawnedTimeMax = Forever;
            p.DespawnedTimer = Forever;
        }

        // Arena levels get no regular enemies (host only, config-gated).
        [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
        private static class BlockLevelSpawns
        {
            /// <summary>
            /// The triple-underscore parameter is Harmony's by-ref access to EnemyDirector's
            /// private totalAmount, overwritten after AmountSetup has computed it.
            /// </summary>
            private static void Postfix(ref int ___totalAmount)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !ArenaLevel || !GladiatorConfig.PreventAllOtherSpawns.Value) return;
                if (___totalAmount > 0)
                    Plugin.Log.LogInfo($"Gladiator Arena: blocked {___totalAmount} regular enemy spawns.");
                ___totalAmount = 0;
            }
        }

        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        private static class CleanShop
        {
            /// <summary>
            /// Runs after the lists are filled, so both candidate lists end up empty; null lists
            /// are skipped.
            /// </summary>
            private static void Postfix(ShopManager __instance)
            {
                if (!GladiatorConfig.GladiatorModeEnabled.Value || !GladiatorConfig.CleanShop.Value) return;
                __instance.potentialItems?.Clear();
                __instance.potentialSecretItems?.Clear();
            }
        }

        // A team wipe on an arena level goes straight on instead of to the loser arena.
        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        private static class SkipLoserArena
        {
            /// <summary>
            /// Priority.Last places this prefix after the other ChangeLevel prefixes, including
            /// PayOnLevelComplete, which uses Priority.First.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(RunManager __instance, bool _completedLevel, bool _levelFailed)
            {
                // Acts only on a failure that is not also a completion.
                if (_completedLevel || !_levelFailed) return;
                if (!GladiatorConfig.GladiatorModeEnabled.Value || !GladiatorConfig.DisableLoserArena.Value) return;
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !ArenaLevel) return;
                if (__instance.levelArena == null || __instance.levelArena.Count == 0) return;
                Plugin.Log.LogInfo("Gladiator Arena: team wiped, loser arena skipped");
                // levelCurrent is replaced with the first levelArena entry before the original
                // ChangeLevel body runs.
                __instance.levelCurrent = __instance.levelArena[0];
            }
        }

        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        private static class PayOnLevelComplete
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(bool _completedLevel, bool _levelFailed)
            {
                // Weapon cleanup happens on every host level change, before any reward. Each call
                // has its own try, so a failed cleanup does not stop the payout.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                try { GladiatorGameManager.Instance?.ForgetArenaWeapons(); }
                catch (Exception e) { Plugin.Log.LogError($"Gladiator Arena weapon cleanup failed: {e}"); }
                // The reward is paid only when the level was completed and not failed.
                if (!_completedLevel || _levelFailed) return;
                try { GladiatorGameManager.Instance?.PayReward(false); }
                catch (Exception e) { Plugin.Log.LogError($"Gladiator Arena reward failed: {e}"); }
            }
        }

        // Charging stations on arena levels start full: the crystal purchase count is raised
        // for the station's Start and put back afterwards.
        [HarmonyPatch(typeof(ChargingStation), "Start")]
        private static class FullCrystals
        {
            /// <summary>
            /// __state carries the prior crystal count to Restore: int.MinValue means nothing was
            /// changed, -1 means the key was absent, and any other value is the old count.
            /// </summary>
            private static void Prefix(out int __state)
            {
                __state = int.MinValue;
                if (!ArenaLevel || !GladiatorConfig.FullEnergyCrystals.Value) return;
                var sm = StatsManager.instance;
                if (sm == null || sm.runStats == null || sm.itemsPurchased == null) return;
                // The charge-total stat is set to 100 here; only the crystal count is put back
                // afterwards.
                sm.runStats["chargingStationChargeTotal"] = 100;
                __state = sm.itemsPurchased.TryGetValue(CrystalItem, out var owned) ? owned : -1;
                // When the key was absent, owned is 0, so the count becomes 1000; an existing
                // count above 1000 is kept.
                sm.itemsPurchased[CrystalItem] = Mathf.Max(owned, 1000);
            }

            private static void Postfix(int __state)
            {
                Restore(__state);
            }

            /// <summary>
            /// The finalizer also runs when Start throws, and returning __exception rethrows it
            /// unchanged. On a normal run Restore is called twice, which writes the same value
            /// again.
            /// </summary>
            private static Exception Finalizer(Exception __exception, int __state)
            {
                Restore(__state);
                return __exception;
            }

            private static void Restore(int state)
            {
                // A state of -1 removes the key, so the dictionary looks the same as before Start.
                if (state == int.MinValue) return;
                var sm = StatsManager.instance;
                if (sm == null || sm.itemsPurchased == null) return;
                if (state < 0) sm.itemsPurchased.Remove(CrystalItem);
                else sm.itemsPurchased[CrystalItem] = state;
            }
        }
    }

    // Respawn vote: when monsters are still missing after the round timer, the host opens a
    // vote; once every player is ready the stuck monsters are removed and respawned.
    internal sealed class ArenaRespawnHandler : MonoBehaviour
    {
        /// <summary>
        /// Read so the vote key is ignored while the chat is being typed in.
        /// </summary>
        private static readonly AccessTools.FieldRef<ChatManager, bool> ChatActiveRef =
            AccessTools.FieldRefAccess<ChatManager, bool>("chatActive");

        /// <summary>
        /// Static cache of the last KeyCode converted by TryMapKey and its result.
        /// </summary>
        private static KeyCode _mappedCode = KeyCode.None;
        private static Key _mappedKey = Key.None;

        /// <summary>
        /// _open means a vote is showing. _ready and _total are the counts shown in the panel.
        /// _readyActors holds the actor numbers that have voted and is filled only on the host.
        /// _roundId of -1 means no live round.
        /// </summary>
        private bool _open;
        private bool _localReady;
        private int _ready;
        private int _total;
        private float _timerEnd;
        private float _nextRefresh;
        private int _roundId = -1;
        private readonly HashSet<int> _readyActors = new HashSet<int>();

        public static ArenaRespawnHandler Instance { get; private set; }

        /// <summary>
        /// The last instance to wake up becomes Instance.
        /// </summary>
        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            var gm = GladiatorGameManager.Instance;
            var round = gm != null ? gm.Current : null;
            // With no live round, any open vote closes and the round id resets, so the next round
            // is treated as new.
            if (round == null || !gm.RoundLive)
            {
                if (_open) Close(false);
                _roundId = -1;
                return;
            }
            // A new round closes any leftover vote and starts a fresh timer.
            if (round.RoundId != _roundId)
            {
                _roundId = round.RoundId;
                if (_open) Close(false);
                RestartTimer();
            }
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            if (host) HostTick(gm);
            if (!_open) return;
            // Each player can vote once per open vote. The host counts its own vote directly,
            // while a client sends it through GladiatorNetworkSync.
            if (!_localReady && KeyPressed(GladiatorConfig.RespawnVoteKey.Value) && !ChatOpen())
            {
                _localReady = true;
                if (host) HostReceiveVote(_roundId, NetTime.LocalActor);
                else GladiatorNetworkSync.SendVoteCast(_roundId, NetTime.LocalActor);
            }
            // _open is checked again because the host's own vote can pass and close the vote in
            // this frame.
            if (_open) ShowPanel(round);
        }

        private void RestartTimer()
        {
            // The configured delay is raised to at least 30 seconds.
            _timerEnd = Time.time + Mathf.Max(30f, GladiatorConfig.RespawnTimerSeconds.Value);
        }

        private static bool KeyPressed(KeyCode code)
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || !TryMapKey(code, out var key)) return false;
            // Keys the current keyboard does not expose throw ArgumentException and count as not
            // pressed.
            try { return keyboard[key].wasPressedThisFrame; }
            catch (ArgumentException) { return false; }
        }

        // Legacy KeyCode (config) → Input System key; the last mapping is cached.
        private static bool TryMapKey(KeyCode code, out Key key)
        {
            // A cache hit returns the stored key. KeyCode.None matches the initial cache and
            // returns false.
            if (code == _mappedCode)
            {
                key = _mappedKey;
                return key != Key.None;
            }
            string name = code.ToString();
            // Alpha1 becomes Digit1, and Keypad5 (seven characters ending in a digit) becomes
            // Numpad5. The listed keys are renamed, and other names are parsed case-insensitively.
            // A name that does not parse maps to Key.None and is never reported as pressed.
            if (name.StartsWith("Alpha")) name = "Digit" + name.Substring(5);
            else if (name.StartsWith("Keypad") && name.Length == 7 && char.IsDigit(name[6])) name = "Numpad" + name.Substring(6);
            else if (code == KeyCode.Return) name = "Enter";
            else if (code == KeyCode.KeypadEnter) name = "NumpadEnter";
            else if (code == KeyCode.LeftControl) name = "LeftCtrl";
            else if (code == KeyCode.RightControl) name = "RightCtrl";
            else if (code == KeyCode.BackQuote) name = "Backquote";
            if (!Enum.TryParse(name, true, out key)) key = Key.None;
            _mappedCode = code;
            _mappedKey = key;
            return key != Key.None;
        }

        private static bool ChatOpen()
        {
            var chat = ChatManager.instance;
            return chat != null && ChatActiveRef.Invoke(chat);
        }

        private static int PlayerCount()
        {
            var director = GameDirector.instance;
            int count = 0;
            if (director != null && director.PlayerList != null)
                foreach (var p in director.PlayerList)
                    if (p != null) count++;
            // At least 1, so a vote always needs one ready player.
            return Mathf.Max(1, count);
        }

        /// <summary>
        /// While closed, the vote opens once the timer has run out and monsters remain; if none
        /// remain, this is rechecked every frame. While open, the checks run once per second.
        /// </summary>
        private void HostTick(GladiatorGameManager gm)
        {
            int remaining = gm.GetRemainingMonstersCount();
            if (!_open)
            {
                if (Time.time >= _timerEnd && remaining > 0)
                {
                    _open = true;
                    _readyActors.Clear();
                    _localReady = false;
                    _ready = 0;
                    _total = PlayerCount();
                    Plugin.Log.LogInfo($"Gladiator Arena: {remaining} monster(s) still missing after the timer, respawn vote open");
                    GladiatorNetworkSync.SendVoteState(_roundId, true, _ready, _total, false);
                }
                return;
            }
            if (Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 1f;
            // The vote closes without a respawn when every monster has been accounted for.
            if (remaining == 0)
            {
                HostClose(false);
                return;
            }
            int players = PlayerCount();
            // A change in player count rechecks the votes, so a player leaving can complete the
            // vote.
            if (players != _total)
            {
                _total = players;
                HostCheckVotes();
            }
        }

        /// <summary>
        /// Votes from another round, votes while closed and repeated votes from the same actor are
        /// ignored.
        /// </summary>
        public void HostReceiveVote(int roundId, int actor)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !_open || roundId != _roundId) return;
            if (!_readyActors.Add(actor)) return;
            HostCheckVotes();
        }

        private void HostCheckVotes()
        {
            // The count is capped at the player total. If three players voted and one left, ready
            // becomes 2 of 2 and the vote passes.
            _ready = Mathf.Min(_readyActors.Count, _total);
            GladiatorNetworkSync.SendVoteState(_roundId, true, _ready, _total, false);
            if (_ready < _total) return;
            var gm = GladiatorGameManager.Instance;
            // Stuck monsters are removed first, then the missing ones are spawned.
            int removed = gm.CleanupRemainingMonsters();
            int spawned = gm.SpawnMissingMonsters();
            Plugin.Log.LogInfo($"Gladiator Arena: respawn vote passed, removed {removed} stuck monster(s), spawning {spawned}");
            HostClose(true);
        }

        private void HostClose(bool respawned)
        {
            // The closing state, including whether a respawn happened, goes out before the host
            // closes locally.
            GladiatorNetworkSync.SendVoteState(_roundId, false, _ready, _total, respawned);
            Close(respawned);
        }

        /// <summary>
        /// Clients accept state only for their current round. Opening clears their local vote, and
        /// the counts are taken from the host.
        /// </summary>
        public void ClientReceiveState(int roundId, bool open, int ready, int total, bool respawned)
        {
            if (roundId != _roundId) return;
            if (!open)
            {
                if (_open) Close(respawned);
                return;
            }
            if (!_open)
            {
                _open = true;
                _localReady = false;
            }
            _ready = ready;
            _total = total;
        }

        /// <summary>
        /// Shared by host and clients. Restarting the timer means another vote can open only after
        /// a full timer.
        /// </summary>
        private void Close(bool respawned)
        {
            _open = false;
            _localReady = false;
            _readyActors.Clear();
            _ready = 0;
            RestartTimer();
            GladiatorUIManager.Instance?.HideRespawnVote(respawned);
            // The ArenaXRay effect plays only after a passed vote.
            if (respawned) ArenaXRay.Play(1.5f, 5f);
        }

        /// <summary>
        /// Only pools with monsters still missing are listed. A pool with Total 5 and Remaining 2
        /// shows "Missing: 2x name (3 / 5 completed)", and the completed count never goes below 0.
        /// </summary>
        private void ShowPanel(RoundSetup s)
        {
            var lines = new List<string>();
            foreach (var pool in s.Pools)
            {
                if (pool.Remaining <= 0) continue;
                string name = MonsterDatabase.ById(pool.MonsterId).Name;
                int done = Mathf.Max(pool.Total - pool.Remaining, 0);
                lines.Add($"Missing: {pool.Remaining}x {name} <color=#9A9690>({done} / {pool.Total} completed)</color>");
            }
            GladiatorUIManager.Instance?.ShowRespawnVote(lines, GladiatorConfig.RespawnVoteKey.Value.ToString(), _ready, Mathf.Max(_total, 1), _localReady);
        }
    }
}
