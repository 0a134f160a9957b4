// Stand-in for Photon PUN's PhotonNetwork and Player (one local peer, no server; not Photon's code).
using System;
using System.Linq;

namespace Photon.Realtime
{
    /// <summary>A peer in the room, known by its actor number.</summary>
    public class Player
    {
        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    /// <summary>
    /// The network state as this peer sees it. Offline by default; the host builds a room of N players
    /// with CreateRoom, leaves it with LeaveRoom, or hands the master role away with BecomeClient.
    /// </summary>
    public static class PhotonNetwork
    {
        private static readonly Player Local = new Player(1, "Player1", true);
        private static Player[] _players = { Local };
        private static Player _master;
        private static bool _inRoom;

        public static bool InRoom => _inRoom;

        /// <summary>As in PUN: only a peer in a room can be the master client.</summary>
        public static bool IsMasterClient => _inRoom && _master == Local;

        public static Player LocalPlayer => Local;

        /// <summary>A copy, so callers cannot change the room's list.</summary>
        public static Player[] PlayerList => (Player[])_players.Clone();

        /// <summary>The shared clock; every peer here lives in one process, so the engine's real time serves.</summary>
        public static double Time => UnityEngine.Time.realtimeSinceStartupAsDouble;

        /// <summary>There is no server to tell, so removing a networked object is a local destroy.</summary>
        public static void Destroy(UnityEngine.GameObject targetGo)
        {
            UnityEngine.Object.Destroy(targetGo);
        }

        // ── HOST-FACING (not PUN API): lets the example host and the tests set up the session. ──

        /// <summary>Joins a room of <paramref name="players"/> peers: this one is actor 1 and the master, the others are actors 2..N named "Player2".."PlayerN".</summary>
        public static void CreateRoom(int players)
        {
            if (players < 1) throw new ArgumentOutOfRangeException(nameof(players), "A room holds at least this peer.");
            _players = new[] { Local }
                .Concat(Enumerable.Range(2, players - 1).Select(n => new Player(n, "Player" + n, false)))
                .ToArray();
            _master = Local;
            _inRoom = true;
        }

        /// <summary>Back offline: no room, no master, this peer alone in the player list.</summary>
        public static void LeaveRoom()
        {
            _players = new[] { Local };
            _master = null;
            _inRoom = false;
        }

        /// <summary>This peer stays in the room, but actor 2 becomes the master client.</summary>
        public static void BecomeClient()
        {
            Player other = _inRoom ? _players.FirstOrDefault(p => p.ActorNumber == 2) : null;
            if (other == null) throw new InvalidOperationException("BecomeClient needs a room of at least 2 players (CreateRoom).");
            _master = other;
        }
    }
}
