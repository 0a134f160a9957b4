/*
 * Defines the optional round challenges (low gravity, frenzy, marked, thick skin, second life) and
 * carries out their effects in the game world. The id constants key the lookup tables for name,
 * rule text, bonus and colour, and Roll picks one of those ids. Tick runs every frame with the
 * current setup: it switches the gravity and marker effects on when their challenge is live and
 * off otherwise, keeping the previous values in static fields so they can be restored.
 * OnMonsterSeen scales each monster as it is first seen, and SecondLifeTick starts a timed revive
 * coroutine for each player who dies during a second-life round.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GladiatorArena.Data;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace GladiatorArena.Game
{
    /// <summary>
    /// Optional extra rules for a round, rolled on the server. Each is shown
    /// on the wheel first. World effects revert when the round ends.
    /// </summary>
    internal static class ArenaChallenges
    {
        public const int None = 0;
        public const int LowGravity = 1;
        public const int Frenzy = 2;
        public const int Marked = 3;
        public const int ThickSkin = 4;
        public const int SecondLife = 5;
        /// <summary>
        /// Count equals the highest id, and Roll relies on the ids running without gaps from 1 to
        /// Count.
        /// </summary>
        public const int Count = 5;

        /// <summary>
        /// None and any unknown id give an empty string, so the caller can show nothing.
        /// </summary>
        public static string Name(int id)
        {
            switch (id)
            {
                case LowGravity: return "Low gravity";
                case Frenzy: return "Frenzy";
                case Marked: return "Marked";
                case ThickSkin: return "Thick skin";
                case SecondLife: return "Second life";
                default: return "";
            }
        }

        public static string Rule(int id, string target = null)
        {
            switch (id)
            {
                case LowGravity: return "Players and items fall at half gravity";
                case Frenzy: return "Monsters move 30% faster";
                // A null or empty target falls back to the generic "One player", so the text still
                // reads correctly before the marked player is known.
                case Marked: return (string.IsNullOrEmpty(target) ? "One player" : target) + " is marked. Monsters hunt them first";
                case ThickSkin: return "Monsters have 25% more health";
                case SecondLife: return "Everyone gets a second life back at the truck";
                default: return "";
            }
        }

        /// <summary>The bonus percentage that goes with the rule, shown in the wheel.</summary>
        public static int BonusPct(int id)
        {
            switch (id)
            {
                case LowGravity: return 10;
                case Frenzy: return 25;
                case Marked: return 15;
                case ThickSkin: return 15;
                // Second life and None fall through to 0, so they carry no bonus.
                default: return 0;
            }
        }

        public static Color ColorOf(int id)
        {
            switch (id)
            {
                case LowGravity: return GladiatorColors.Cyan;
                case Frenzy: return GladiatorColors.Blood;
                case Marked: return GladiatorColors.Orange;
                case ThickSkin: return GladiatorColors.CoinPurple;
                case SecondLife: return GladiatorColors.Green;
                default: return GladiatorColors.TextDim;
            }
        }

        /// <summary>None if not rolled, otherwise one of the ids above. Server only.</summary>
        public static int Roll()
        {
            // Random.value lies in [0,1], so the roll is a percentage. With ChallengePercent 30, a
            // value of 0.25 gives 25, which is below 30, and a challenge is picked. A setting of 0
            // always returns None.
            if (UnityEngine.Random.value * 100f >= GladiatorConfig.ChallengePercent.Value) return None;
            // The integer Range excludes its upper bound, so this picks evenly from 1 to Count.
            return UnityEngine.Random.Range(1, Count + 1);
        }

        /// <summary>The marked player's name, for the roll card and popup.</summary>
        public static string TargetName(RoundSetup s)
        {
            // Returns null when there is no setup or the marked actor is no longer in the player
            // list.
            var a = s != null ? FindActor(s.TargetActor) : null;
            return a != null ? ArenaTwists.NameOf(a) : null;
        }

        public static PlayerAvatar FindActor(int actor)
        {
            List<PlayerAvatar> list = null;
            // If fetching the player list throws, the error is swallowed and the search just
            // reports no match.
            try { list = SemiFunc.PlayerGetList(); } catch { }
            if (list == null) return null;
            foreach (var a in list)
                if (a != null && ArenaTwists.ActorOf(a) == actor) return a;
            return null;
        }

        // ---------------------------------------------------- world effects

        static float _basePlayerGravity = -1f;
        /// <summary>
        /// Each reflected member is looked up once, and is null when the game lacks it. Every use
        /// checks for null before reading or writing.
        /// </summary>
        static readonly FieldInfo CustomGravityField = AccessTools.Field(typeof(PlayerController), "CustomGravity");
        static readonly Type EnemyAgentType = AccessTools.TypeByName("EnemyNavMeshAgent");
        static readonly FieldInfo DefaultSpeed = EnemyAgentType != null ? AccessTools.Field(EnemyAgentType, "DefaultSpeed") : null;
        static readonly FieldInfo DefaultAccel = EnemyAgentType != null ? AccessTools.Field(EnemyAgentType, "DefaultAcceleration") : null;

        /// <summary>
        /// Per-frame upkeep while a round is live: low gravity and the marked
        /// target's pulse. Both are reverted if the round ends.
        /// </summary>
        public static void Tick(RoundSetup s, bool live)
        {
            // When the round is not live, every effect is asked to switch off, which is how they
            // revert. TargetActor is read only for Marked, and that case already implies the setup
            // is not null.
            int ch = s != null && live ? s.Challenge : None;
            SetGravity(ch == LowGravity);
            UpdateTargetLight(ch == Marked ? s.TargetActor : int.MinValue);
        }

        static Vector3 _baseGravity;
        static bool _gravityOn;

        // Both the world gravity (so item physics follows) and
        // PlayerController's own CustomGravity float.
        static void SetGravity(bool on)
        {
            // Only a change of state does anything. Without this check the gravity would be halved
            // again on every frame.
            if (on == _gravityOn) return;
            _gravityOn = on;

            // The base is captured at the moment the effect turns on, so -9.81 becomes -4.905 and
            // is restored exactly when it turns off.
            if (on) { _baseGravity = Physics.gravity; Physics.gravity = _baseGravity * 0.5f; }
            else Physics.gravity = _baseGravity;

            var pc = AccessTools.Field(typeof(PlayerController), "instance")?.GetValue(null) as PlayerController;
            // Without a local controller or a float CustomGravity field, only the world gravity
            // changes.
            if (pc == null || CustomGravityField == null || CustomGravityField.FieldType != typeof(float)) return;
            if (on)
            {
                _basePlayerGravity = (float)CustomGravityField.GetValue(pc);
                CustomGravityField.SetValue(pc, _basePlayerGravity * 0.5f);
            }
            else if (_basePlayerGravity >= 0f)
            {
                CustomGravityField.SetValue(pc, _basePlayerGravity);
            }
        }

        static Light _targetLight;

        static void UpdateTargetLight(int actor)
        {
            // int.MinValue is the "no target" sentinel. It destroys any existing light.
            if (actor == int.MinValue)
            {
                if (_targetLight != null) Object.Destroy(_targetLight.gameObject);
                _targetLight = null;
                return;
            }

            // The light is created once and parented 2.2 units above the avatar so it follows
            // them. If the actor is not found yet, creation is tried again next frame.
            if (_targetLight == null)
            {
                var a = FindActor(actor);
                if (a == null) return;

                var go = new GameObject("GladiatorTarget");
                go.transform.SetParent(a.transform, false);
                go.transform.localPosition = new Vector3(0f, 2.2f, 0f);
                _targetLight = go.AddComponent<Light>();
                _targetLight.type = LightType.Point;
                _targetLight.color = GladiatorColors.Blood;
                _targetLight.range = 5f;
                _targetLight.shadows = LightShadows.None;
            }
            // The intensity swings between 1.0 and 3.4, with a period of 2π/5, about 1.26 seconds.
            _targetLight.intensity = 2.2f + 1.2f * Mathf.Sin(Time.time * 5f);
        }

        /// <summary>Applies thick skin and frenzy to a monster once it is seen.</summary>
        public static void OnMonsterSeen(EnemyParent p, int ch)
        {
            if (p == null) return;
            if (ch == ThickSkin) ArenaEnemyPatcher.BoostHealth(p, 1.25f);
            // Thick skin needs nothing more. Only frenzy goes on to scale movement.
            if (ch != Frenzy) return;

            try
            {
                // Inactive children are included. Each call multiplies again (a speed of 3.5
                // becomes 4.55), so a monster must be passed in only once.
                foreach (var ag in p.GetComponentsInChildren<NavMeshAgent>(true))
                {
                    ag.speed *= 1.3f;
                    ag.acceleration *= 1.3f;
                }
                // The game's own agent component keeps default speed values that are scaled as
                // well, when that type exists.
                if (EnemyAgentType == null) return;
                foreach (var c in p.GetComponentsInChildren(EnemyAgentType, true))
                {
                    Scale(DefaultSpeed, c, 1.3f);
                    Scale(DefaultAccel, c, 1.3f);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gladiator Arena frenzy: " + e.Message); }
        }

        static void Scale(FieldInfo f, object o, float mult)
        {
            // Skipped unless the field exists and holds a float.
            if (f != null && f.FieldType == typeof(float)) f.SetValue(o, (float)f.GetValue(o) * mult);
        }

        // ---------------------------------------------------- second life

        static readonly FieldInfo DeadField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        static readonly FieldInfo HeadField = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
        static readonly MethodInfo ReviveMethod = AccessTools.Method(typeof(PlayerAvatar), "Revive");
        /// <summary>
        /// Actors who have already received their second life this round. The round id starts at
        /// -1, so the first call resets the set.
        /// </summary>
        static readonly HashSet<int> _livesUsed = new HashSet<int>();
        static int _livesRound = -1;

        public static void SecondLifeTick(RoundSetup s, MonoBehaviour runner)
        {
            if (s == null || s.Challenge != SecondLife || DeadField == null || ReviveMethod == null) return;
            // A new round id clears the set, so every player gets one life per round.
            if (_livesRound != s.RoundId) { _livesRound = s.RoundId; _livesUsed.Clear(); }

            List<PlayerAvatar> list = null;
            try { list = SemiFunc.PlayerGetList(); } catch { }
            if (list == null) return;

            foreach (var a in list)
            {
                if (a == null) continue;
                object d = DeadField.GetValue(a);
                // deadSet counts only as a boxed true. Any other value means the player is alive.
                if (!(d is bool && (bool)d)) continue;
                int actor = ArenaTwists.ActorOf(a);
                // Add returns false for an actor who is already recorded. This stops a player who
                // stays dead across the seconds-long coroutine from being revived again.
                if (!_livesUsed.Add(actor)) continue;
                runner.StartCoroutine(ReviveAtTruck(a, s.RoundId));
            }
        }

        /// <summary>
        /// Moves a dead player's head to the level's truck, revives them there
        /// and heals them a moment later.
        /// </summary>
        static IEnumerator ReviveAtTruck(PlayerAvatar a, int roundId)
        {
            // After the delay the revive is dropped if the avatar is gone or the round has
            // changed.
            yield return new WaitForSeconds(3f);
            var gg = GladiatorGameManager.Instance;
            if (a == null || gg?.Current?.RoundId != roundId) yield break;
            var lg = LevelGenerator.Instance;

            // The death head goes to the truck first, so the revive happens there.
            try
            {
                // Each step in this reflection chain can be missing. In that case the teleport is
                // skipped and the revive happens wherever the head lies.
                object head = HeadField?.GetValue(a);
                object phys = head != null ? AccessTools.Field(head.GetType(), "physGrabObject")?.GetValue(head) : null;
                var tp = phys != null ? AccessTools.Method(phys.GetType(), "Teleport", new[] { typeof(Vector3), typeof(Quaternion) }) : null;
                if (tp != null && lg != null && lg.LevelPathTruck != null)
                    tp.Invoke(phys, new object[] { lg.LevelPathTruck.transform.position + Vector3.up * 1.2f, Quaternion.identity });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gladiator Arena second life teleport: " + e.Message); }

            // A short pause separates moving the head from reviving, so the revive happens at the
            // truck.
            yield return new WaitForSeconds(0.4f);
            try
            {
                // Each bool parameter gets true and every other parameter gets null, so a
                // Revive(bool) signature is called as Revive(true).
                var ps = ReviveMethod.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    args[i] = ps[i].ParameterType == typeof(bool) ? (object)true : null;
                ReviveMethod.Invoke(a, args);
                ArenaTwists.Announce(ArenaTwists.NameOf(a) + " used their second life", ArenaChallenges.ColorOf(SecondLife));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gladiator Arena second life revive: " + e.Message); yield break; }

            yield return new WaitForSeconds(1.5f);
            // The heal comes 1.5 seconds after the revive.
            ArenaTwists.HealOne(a, 100);
        }
    }
}
