/*
 * Keeps a host-side count of arenas survived in a row and resets it to zero in a Harmony prefix on
 * RunManager.ChangeLevel when the level has failed. Announcements are shown on this machine and
 * then passed to GladiatorNetworkSync. Enemies can be tagged with a colored point light on their
 * center; the host adds the light and sends the PhotonView id and mark kind, and clients add the
 * same light through ClientMark. The player helpers look up game fields by name once, then use
 * them to list living players, pick the nearest or a random one, and heal them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GladiatorArena.Data;
using GladiatorArena.UI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GladiatorArena.Game
{
    internal static class ArenaTwists
    {
        // Consecutive arenas survived (losses reset it). Host-side.
        public static int WinStreak;

        /// <summary>
        /// AddGlow uses this color for every mark kind except MarkBounty.
        /// </summary>
        public static readonly Color EliteColor = GladiatorColors.Orange;
        public static readonly Color BountyColor = GladiatorColors.CoinGold;

        /// <summary>
        /// Mark kinds travel as plain ints through SendMark and come back into ClientMark
        /// unchanged.
        /// </summary>
        public const int MarkElite = 1;
        public const int MarkBounty = 2;

        // Twist announcements go to everyone.
        public static void Announce(string text, Color color)
        {
            // The local copy is shown first, so the announcement also appears on the machine that
            // makes it.
            ShowLocal(text, color);
            GladiatorNetworkSync.SendAnnounce(text, color);
        }

        public static void ShowLocal(string text, Color color)
        {
            // A failing focus-text call is only logged; the tier-up sound below is outside the try
            // and still plays.
            try { SemiFunc.UIFocusText(text, Color.white, color, 3.5f); }
            catch (Exception e) { Plugin.Log.LogWarning($"Gladiator Arena announce: {e.Message}"); }
            GladiatorAudio.Instance?.TierUp();
        }

        // ── Color markers: a point light on the monster's center so tiers can be told
        //    apart. Synced so everyone sees it. ──
        public static void Mark(EnemyParent p, int kind)
        {
            // With no center transform nothing glows and nothing is sent.
            var center = ArenaEnemyPatcher.Center(p);
            if (center == null) return;
            AddGlow(center, kind);
            // Inactive children are searched too, so a PhotonView on a disabled child is still
            // found.
            var pv = p.GetComponentInChildren<PhotonView>(true);
            if (pv != null) GladiatorNetworkSync.SendMark(pv.ViewID, kind);
        }

        public static void ClientMark(int viewId, int kind)
        {
            var pv = PhotonView.Find(viewId);
            if (pv == null) return;
            // Looks for the EnemyParent above first, then below; with none, the glow goes on the
            // PhotonView's own transform.
            var ep = pv.GetComponentInParent<EnemyParent>() ?? pv.GetComponentInChildren<EnemyParent>(true);
            var center = ep != null ? ArenaEnemyPatcher.Center(ep) : pv.transform;
            if (center != null) AddGlow(center, kind);
        }

        private static void AddGlow(Transform center, int kind)
        {
            // The check is by child name, so repeated marks on one center add only one light.
            if (center.Find("GladiatorGlow") != null) return;   // already marked
            var go = new GameObject("GladiatorGlow");
            go.transform.SetParent(center, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = kind == MarkBounty ? BountyColor : EliteColor;
            l.range = 4.5f;
            l.intensity = 2.6f;
            l.shadows = LightShadows.None;
        }

        // ── Player & heal helpers (reflection guarded against game updates) ──
        private static IEnumerable<PlayerAvatar> LivingPlayers()
        {
            // Any exception from the player list is swallowed and the sequence is empty. Because
            // this is an iterator, the list is read only when a caller starts enumerating.
            List<PlayerAvatar> list = null;
            try { list = SemiFunc.PlayerGetList(); } catch { }
            if (list == null) { yield break; }
            foreach (var p in list)
            {
                if (p == null) continue;
                // The disabled filter applies only when the field exists and is a bool; otherwise
                // every non-null avatar counts as living.
                if (DisabledField != null && DisabledField.FieldType == typeof(bool) && (bool)DisabledField.GetValue(p)) continue;
                yield return p;
            }
        }

        /// <summary>
        /// These are resolved once by name; each is null when the game has no such member, and
        /// HealOne then warns and returns false.
        /// </summary>
        private static readonly FieldInfo DisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo HealthField = AccessTools.Field(typeof(PlayerAvatar), "playerHealth");
        private static readonly MethodInfo HealOther = AccessTools.Method(typeof(PlayerHealth), "HealOther");

        // Photon actor number of an avatar's owner — 0 outside a networked room.
        public static int ActorOf(PlayerAvatar a)
        {
            // Returns 0 for a null avatar, outside an online session, or when the view has no
            // owner.
            var pv = a != null ? a.GetComponent<PhotonView>() : null;
            return NetTime.IsOnline && pv != null && pv.Owner != null
                ? pv.Owner.ActorNumber
                : 0;
        }

        public static PlayerAvatar Nearest(Vector3 pos)
        {
            PlayerAvatar best = null;
            float bd = float.MaxValue;
            foreach (var p in LivingPlayers())
            {
                // Squared distance keeps the ordering without a square root; on a tie the first
                // player found stays. Returns null when nobody is living.
                float d = (p.transform.position - pos).sqrMagnitude;
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        public static PlayerAvatar RandomPlayer()
        {
            var list = new List<PlayerAvatar>(LivingPlayers());
            // The integer Random.Range excludes its upper bound, so the index is always in 0 to
            // Count - 1.
            return list.Count > 0 ? list[Random.Range(0, list.Count)] : null;
        }

        public static string NameOf(PlayerAvatar a)
        {
            // "Someone" is returned both for a null avatar and when the name lookup throws.
            try { return a != null ? SemiFunc.PlayerGetName(a) : "Someone"; } catch { return "Someone"; }
        }

        public static int HealAll(int amount)
        {
            // Only heals that HealOne reports as successful are counted.
            int healed = 0;
            foreach (var p in LivingPlayers())
                if (HealOne(p, amount)) healed++;
            return healed;
        }

        public static bool HealOne(PlayerAvatar a, int amount)
        {
            if (HealOther == null || HealthField == null)
            {
                Plugin.Log.LogWarning("Gladiator Arena: heal not available in this game version");
                return false;
            }
            var health = a != null ? HealthField.GetValue(a) : null;
            if (health == null) return false;
            try
            {
                // Arguments are built from the found signature: the first gets the amount, every
                // further bool parameter gets true and any other gets null. A method taking (int,
                // bool) is called with (amount, true).
                var ps = HealOther.GetParameters();
                var args = new object[ps.Length];
                args[0] = amount;
                for (int i = 1; i < ps.Length; i++) args[i] = ps[i].ParameterType == typeof(bool) ? (object)true : null;
                HealOther.Invoke(health, args);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Gladiator Arena heal: {e.Message}");
                return false;
            }
        }
    }

    // The win streak is earned by surviving; a loss (in any mode) erases it. Host resets it
    // at the moment the round resolves as a failure.
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    internal static class WinStreakReset
    {
        /// <summary>
        /// Harmony fills the parameter by name, so it must match the original ChangeLevel
        /// parameter. Only the master client or a single-player game clears the streak.
        /// </summary>
        private static void Prefix(bool _levelFailed)
        {
            if (_levelFailed && SemiFunc.IsMasterClientOrSingleplayer())
                ArenaTwists.WinStreak = 0;
        }
    }
}
