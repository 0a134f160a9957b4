using System;
using UnityEngine;

namespace GladiatorArena.Game
{
    /// <summary>
    /// Network-Time helpers. NetTime.Now is the one synchronized "When is it?"
    /// value used after setup reaches every player.
    /// </summary>
    internal static class NetTime
    {
        /// <summary>True only when there is an actual networked room to sync with.</summary>
        public static bool IsOnline
        {
            // Multiplayer alone is not enough. Without a joined Photon room, everything falls back
            // to local behaviour.
            get { return SemiFunc.IsMultiplayer() && Photon.Pun.PhotonNetwork.InRoom; }
        }

        public static double Now
        {
            // Online, this is Photon's shared clock, so the host's StartTime means the same moment
            // on every client. Offline it is local realtime, which only this machine uses.
            get { return IsOnline ? Photon.Pun.PhotonNetwork.Time : Time.realtimeSinceStartupAsDouble; }
        }

        public static int LocalActor
        {
            // Offline this is 0, the value pools must carry to count as local in LocalPool.
            get { return IsOnline ? Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber : 0; }
        }
    }

    /// <summary>
    /// One monster pool of a round. Sequential Extreme Mode creates up to five
    /// pools for the same player; Phase says which stop it belongs to.
    /// </summary>
    internal sealed class Pool
    {
        public int Owner;
        public string OwnerName;
        public int MonsterIndex;
        public int Phase;                    // 0 = first/normal stop
        public int ExtremeSlot;              // WheelIds index of the extreme field
        public int DisplayIndex;             // picker highlight for this phase

        /// <summary>
        /// Per-pool modifiers, bit-packed for the wire in one int.
        /// </summary>
        public int Flags;                    // 1 = mystery, 2 = elite
        public bool Mystery
        {
            // Flags is a bitmask, so a pool can be both mystery (1) and elite (2). Flags 3 sets
            // both.
            get { return (Flags & 1) != 0; }
        }
        public bool Elite
        {
            get { return (Flags & 2) != 0; }
        }

        public string MonsterId;             // for stats key
        public int Total;                    // actual count to defeat
        public int Remaining;                // live, host-authoritative

        // Host-chosen scroll distances so every client lands identically.
        public float JitterMonster;
        public float JitterCount;
    }

    /// <summary>
    /// Everything a round is, decided once by the host and shipped to all
    /// clients as a payload: rolls, challenge and the extreme variant picks.
    /// </summary>
    internal sealed class RoundSetup
    {
        public int RoundId;
        public double StartTime;             // shared clock moment rolling begins
        public float Spin;                   // seconds per wheel
        public const float Intro = 0.7f;
        public const float CountLag = 0.9f;  // final tick settles before locking
        public const float Hold = 1.9f;      // result shown on both wheels
        public const float Exit = 0.55f;     // wheels leave frame, world opens
        public const float Reveal = 1.6f;    // extreme: pool hangs before the mania
        public const float Between = 1.5f;   // extreme: same-monster-twice pause
        public int CountMin, CountMax;
        public int Picks = 1;                // Extreme Mode: 1 normal / up to 5 extreme
        public string[] WheelIds;             // eligible monsters

        /// <summary>
        /// The reward table frozen with the round: a host Config change
        /// mid-run can never split the team between two sets of numbers.
        /// </summary>
        public RewardRules Reward = RewardRules.FromConfig();
        public Pool[] Pools;                 // one per (player, phase) stop
        public bool Extreme { get { return Picks > 1; } }

        /// <summary>Kills settled so far in this level: locked counts minus what's left alive.</summary>
        public int Kills
        {
            get
            {
                int k = BonusKills;
                // The floor keeps a Remaining above Total from subtracting kills. Example: pools
                // 10/4 and 5/5 plus 2 bonus give 6 + 0 + 2 = 8.
                foreach (var p in Pools) k += Mathf.Max(p.Total - p.Remaining, 0);
                return k;
            }
        }

        /// <summary>Challenge shown after the rolls settle, one of the ArenaChallenges ids.</summary>
        public int Challenge;                // ArenaChallenges.None when no challenge was rolled
        public int TargetActor;              // ArenaChallenges.Marked: the player the monsters hunt
        public const float ChallengeShow = 2.0f;
        public int BonusKills;               // extra kills from elites, on top of the pool kills

        /// <summary>Offset from StartTime at which the first monster pool starts rolling.</summary>
        public float FirstPhaseStart { get { return Extreme ? Intro + Spin + Reveal : Intro; } }

        /// <summary>Time phase p's monster wheels begin rolling; phase spans spin + counts-lag + pause.</summary>
        public float PhaseStart(int phase)
        {
            // Worked timeline, Spin 3. Normal round: CountStop 0.7+3+0.9 = 4.6, ChallengeAt 6.2,
            // SpawnAt 6.5 (8.5 with a challenge). Extreme with Picks 3: FirstPhaseStart 5.3, each phase 5.4
            // later, phase 2 at 16.1, CountStop 20.0.
            return FirstPhaseStart + phase * (Spin + CountLag + Between);
        }

        /// <summary>Offset at which the last phase's counts settle.</summary>
        public float CountStop { get { return PhaseStart(Picks - 1) + Spin + CountLag; } }

        /// <summary>Offer goes out just before the hold ends.</summary>
        public float ChallengeAt { get { return CountStop + Hold - 0.3f; } }

        /// <summary>Monsters drop after the shown result's hold, plus the challenge time when there is one.</summary>
        public float SpawnAt { get { return CountStop + Hold + (Challenge != 0 ? ChallengeShow : 0f); } }

        /// <summary>Wire format the host raises once. Array form is plain photon-safe.</summary>
        public object[] ToPayload()
        {
            // Pools must be set before this is called.
            int n = Pools.Length;
            int[] owners = new int[n], idx = new int[n], totals = new int[n];
            string[] names = new string[n];
            float[] jm = new float[n], jc = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Null owner names go out as empty strings.
                owners[i] = Pools[i].Owner; names[i] = Pools[i].OwnerName ?? "";
                idx[i] = Pools[i].MonsterIndex; totals[i] = Pools[i].Total;
                jm[i] = Pools[i].JitterMonster; jc[i] = Pools[i].JitterCount;
            }
            int[] phases = new int[n], slots = new int[n];
            int[] flags = new int[n], disp = new int[n];
            for (int i = 0; i < n; i++)
            {
                phases[i] = Pools[i].Phase; slots[i] = Pools[i].ExtremeSlot;
                flags[i] = Pools[i].Flags; disp[i] = Pools[i].DisplayIndex;
            }
            // Index order is the contract with FromPayload. Indices 0-11 are required and 12
            // onward are optional, so new fields belong at the end.
            return new object[] { RoundId, StartTime, Spin, CountMin, CountMax,
                                  WheelIds, owners, names, idx, totals, jm, jc,
                                  Reward.ToArray(), Picks, phases, slots, flags, disp,
                                  Challenge, TargetActor };
        }

        public static RoundSetup FromPayload(object data)
        {
            var a = data as object[];
            // Fewer than 12 entries means no setup; the client ignores it.
            if (a == null || a.Length < 12) return null;
            try
            {
                // The Reward initializer runs here as well. A client keeps its own config's table
                // unless index 12 carries one.
                var s = new RoundSetup
                {
                    RoundId = (int)a[0],
                    StartTime = (double)a[1],
                    Spin = (float)a[2],
                    CountMin = (int)a[3],
                    CountMax = (int)a[4],
                    WheelIds = (string[])a[5]
                };
                // Shorter payloads from older versions leave the later fields
                // at their defaults: normal rounds, no modifier flags, no challenge.
                if (a.Length >= 13 && a[12] is int[] rw) s.Reward = RewardRules.FromArray(rw);
                int[] owners = (int[])a[6];
                string[] names = (string[])a[7];
                int[] idx = (int[])a[8];
                int[] totals = (int[])a[9];
                float[] jm = (float[])a[10];
                float[] jc = (float[])a[11];
                // The pool count comes from owners. Any shorter parallel array throws, and the
                // whole setup is discarded by the catch below.
                s.Pools = new Pool[owners.Length];
                for (int i = 0; i < owners.Length; i++)
                {
                    // Indices are clamped into WheelIds, so MonsterId always comes from the
                    // shipped list.
                    int mi = Mathf.Clamp(idx[i], 0, s.WheelIds.Length - 1);
                    s.Pools[i] = new Pool
                    {
                        Owner = owners[i], OwnerName = names[i],
                        MonsterIndex = mi, MonsterId = s.WheelIds[mi],
                        Total = totals[i], Remaining = totals[i],
                        JitterMonster = jm[i], JitterCount = jc[i],
                        DisplayIndex = mi
                    };
                }
                if (a.Length >= 16 && a[14] is int[] ph && a[15] is int[] sl)
                {
                    // Without phase arrays, Picks stays 1 and every pool is phase 0, which makes
                    // the round normal.
                    s.Picks = Mathf.Clamp((int)a[13], 1, 5);
                    for (int i = 0; i < s.Pools.Length && i < ph.Length && i < sl.Length; i++)
                    {
                        s.Pools[i].Phase = ph[i];
                        s.Pools[i].ExtremeSlot = Mathf.Clamp(sl[i], 0, s.WheelIds.Length - 1);
                    }
                }
                if (a.Length >= 18 && a[16] is int[] fl && a[17] is int[] dp)
                    for (int i = 0; i < s.Pools.Length && i < fl.Length && i < dp.Length; i++)
                    {
                        s.Pools[i].Flags = fl[i];
                        // When these arrays are absent, DisplayIndex stays equal to MonsterIndex
                        // and Flags stays 0.
                        s.Pools[i].DisplayIndex = Mathf.Clamp(dp[i], 0, s.WheelIds.Length - 1);
                    }
                if (a.Length >= 20 && a[18] is int ci && a[19] is int ti)
                {
                    s.Challenge = ci; s.TargetActor = ti;
                }
                return s;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Invalid round setup: " + e.Message);
                return null;
            }
        }

        /// <summary>This client's pool for one phase, or null if they have none.</summary>
        public Pool LocalPool(int phase)
        {
            // The order of preference is this actor's pool, then the phase's first pool, then
            // Pools[0] for phase 0. A later phase with no pool at all returns null.
            foreach (var p in Pools)
                if (p.Owner == NetTime.LocalActor && p.Phase == phase) return p;
            // No pool for this actor: fall back to first pool of the phase.
            Pool first = null;
            foreach (var p in Pools) { if (p.Phase == phase) { first = p; break; } }
            return first ?? (phase == 0 && Pools.Length > 0 ? Pools[0] : null);
        }

        /// <summary>Phase 0 pool, kept for existing call sites.</summary>
        public Pool LocalPool() { return LocalPool(0); }
    }
}
