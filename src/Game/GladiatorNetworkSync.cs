/*
 * Carries the Gladiator round state between players over REPOLib networked events. Register
 * creates one event per message kind and attaches a handler that unpacks the payload and passes it
 * to the game manager, respawn handler, twists, cosmetics or UI. Each Send method packs its fields
 * into an object array, most often a single int[] at index 0, and the receiving handler reads them
 * back by the same positions. Host-to-client handlers return at once on the master client or in
 * singleplayer. Vote casts are the reverse: only the master handles them. Register must run before
 * any send, or the events stay null and sends are dropped.
 */
using ExitGames.Client.Photon;
using REPOLib.Modules;
using Photon.Realtime;
using UnityEngine;

namespace GladiatorArena.Game
{
    /// <summary>
    /// All Gladiator co-op traffic rides on REPOLib networked events.
    /// </summary>
    internal static class GladiatorNetworkSync
    {
        /// <summary>
        /// Each field stays null until Register runs, and Raise and SendVoteCast skip a null event.
        /// </summary>
        private static NetworkedEvent _setup;
        private static NetworkedEvent _counts;
        private static NetworkedEvent _won;
        private static NetworkedEvent _cosmetic;

        private static NetworkedEvent _voteState;

        private static NetworkedEvent _voteCast;

        private static NetworkedEvent _announce;

        private static NetworkedEvent _mark;

        private static NetworkedEvent _swap;
        private static NetworkedEvent _mvp;

        private static NetworkedEvent _reward;

        public static void Register()
        {
            _setup = new NetworkedEvent("GladiatorArena_Setup", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                // FromPayload returns null for a short or badly typed payload, and the handler
                // then ignores the message.
                var s = RoundSetup.FromPayload(e.CustomData);
                if (s != null) GladiatorGameManager.Instance?.ClientReceiveSetup(s);
            });

            _counts = new NetworkedEvent("GladiatorArena_Counts", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                // The layout matches SendCounts: d[0] is the round id, d[1] the remaining counts
                // per pool, d[2] the totals per pool, and d[3] the bonus kills.
                if (e.CustomData is object[] d && d.Length >= 3 &&
                    GladiatorGameManager.Instance is { } gm)
                {
                    // A 4th field carries the mid-round bonus kills; older
                    // senders omit it, so reads stay length-tolerant.
                    int bonus = d.Length >= 4 && d[3] is int b ? b : 0;
                    gm.ClientReceiveCounts((int)d[0], (int[])d[1], (int[])d[2], bonus);
                }
            });

            _won = new NetworkedEvent("GladiatorArena_Won", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (e.CustomData is object[] d && d.Length >= 1)
                    GladiatorGameManager.Instance?.ClientReceiveWon((int)d[0]);
            });

            _voteState = new NetworkedEvent("GladiatorArena_VoteState", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Order: round id, open flag, ready count, total count, respawned flag. The flags
                // travel as 0 or 1 and are read back as != 0.
                if (e.CustomData is object[] d && d.Length >= 1 && d[0] is int[] p && p.Length >= 5)
                    ArenaRespawnHandler.Instance?.ClientReceiveState(p[0], p[1] != 0, p[2], p[3], p[4] != 0);
            });

            _voteCast = new NetworkedEvent("GladiatorArena_VoteCast", e =>
            {
                // Only the host handles votes, since it is the only peer that SendVoteCast
                // addresses.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (e.CustomData is object[] d && d.Length >= 1 && d[0] is int[] p && p.Length >= 2)
                    ArenaRespawnHandler.Instance?.HostReceiveVote(p[0], p[1]);
            });

            _announce = new NetworkedEvent("GladiatorArena_Announce", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Unpacks the 24-bit RGB built by SendAnnounce, and the byte casts keep only the
                // low 8 bits of each shift. Orange (255,122,26) travels as 16742938 and comes back
                // as (255,122,26) with alpha forced to 255.
                if (e.CustomData is object[] d && d.Length >= 2 && d[0] is string t && d[1] is int hex)
                    ArenaTwists.ShowLocal(t, new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255));
            });

            _mark = new NetworkedEvent("GladiatorArena_Mark", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (e.CustomData is object[] d && d.Length >= 1 && d[0] is int[] p && p.Length >= 2)
                    ArenaTwists.ClientMark(p[0], p[1]);
            });

            _swap = new NetworkedEvent("GladiatorArena_Swap", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (e.CustomData is object[] d && d.Length >= 1 && d[0] is int[] p && p.Length >= 3)
                    GladiatorGameManager.Instance?.ClientReceiveSwap(p[0], p[1], p[2]);
            });

            _mvp = new NetworkedEvent("GladiatorArena_Mvp", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                // The tier travels as (int)RewardTier, so sender and receiver must share the enum
                // order.
                if (e.CustomData is object[] d && d.Length >= 1 && d[0] is int[] p && p.Length >= 2)
                    GladiatorCosmeticManager.ReceiveMvpToken(p[0], (RewardTier)p[1]);
            });

            _cosmetic = new NetworkedEvent("GladiatorArena_Cosmetic", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Order: round id, tier, fields, mask, target, the same as SendCosmetic packs
                // them.
                if (e.CustomData is object[] d && d.Length >= 1 && d[0] is int[] p && p.Length >= 5)
                    GladiatorCosmeticManager.Apply(p[0], (RewardTier)p[1], p[2], p[3], p[4]);
            });

            _reward = new NetworkedEvent("GladiatorArena_Reward", e =>
            {
                if (SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Six ints in RewardPayout order; AtVictory travels as 0 or 1.
                if (e.CustomData is object[] d && d.Length >= 1 && d[0] is int[] p && p.Length >= 6)
                    GladiatorArena.UI.GladiatorUIManager.Instance?.ShowReward(new RewardPayout
                    {
                        Tier = (RewardTier)p[0], PerPlayerK = p[1], Players = p[2],
                        TotalK = p[3], Kills = p[4], AtVictory = p[5] != 0
                    });
            });
        }

        public static void SendCosmetic(int roundId, RewardTier tier, int fields, int mask, int target)
        {
            // The int[] is wrapped in an object[] so the handler finds it at d[0], as its int[]
            // pattern check expects.
            Raise(_cosmetic, new object[] { new[] { roundId, (int)tier, fields, mask, target } });
        }

        public static void SendVoteState(int roundId, bool open, int ready, int total, bool respawned)
        {
            Raise(_voteState, new object[]
            {
                new[] { roundId, open ? 1 : 0, ready, total, respawned ? 1 : 0 }
            });
        }

        public static void SendVoteCast(int roundId, int actor)
        {
            if (!NetTime.IsOnline || _voteCast == null) return;
            // Unlike Raise, this goes only to the master client; offline it sends nothing.
            _voteCast.RaiseEvent(new object[] { new[] { roundId, actor } },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        public static void SendReward(RewardPayout p)
        {
            Raise(_reward, new object[]
            {
                new[] { (int)p.Tier, p.PerPlayerK, p.Players, p.TotalK, p.Kills,
                        p.AtVictory ? 1 : 0 }
            });
        }

        public static void SendSetup(RoundSetup s)
        {
            // The setup array is sent as the payload itself, not wrapped, and FromPayload needs at
            // least 12 elements.
            Raise(_setup, s.ToPayload());
        }

        public static void SendCounts(int roundId, int[] remaining, int[] totals, int bonus)
        {
            // Four top-level fields, not a wrapped int[], so the handler can check d[3] for the
            // bonus on its own.
            Raise(_counts, new object[] { roundId, remaining, totals, bonus });
        }

        public static void SendAnnounce(string text, Color c)
        {
            Color32 c32 = c;
            // Converting to Color32 first turns the channels into bytes, 0 to 255; alpha is
            // dropped from the packed value.
            int hex = (c32.r << 16) | (c32.g << 8) | c32.b;
            Raise(_announce, new object[] { text, hex });
        }

        public static void SendMark(int viewId, int kind)
        {
            Raise(_mark, new object[] { new[] { viewId, kind } });
        }

        public static void SendSwap(int roundId, int a, int b)
        {
            Raise(_swap, new object[] { new[] { roundId, a, b } });
        }

        public static void SendMvp(int actor, RewardTier tier)
        {
            Raise(_mvp, new object[] { new[] { actor, (int)tier } });
        }

        public static void SendWon(int roundId)
        {
            // A bare round id in an object[], read back as (int)d[0].
            Raise(_won, new object[] { roundId });
        }

        private static void Raise(NetworkedEvent ev, object[] payload)
        {
            // Offline means singleplayer or not in a room, and then nothing is sent.
            // ReceiverGroup.Others leaves out the sender, so the sender never gets its own event.
            if (!NetTime.IsOnline || ev == null) return;
            ev.RaiseEvent(payload,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendReliable);
        }
    }
}
