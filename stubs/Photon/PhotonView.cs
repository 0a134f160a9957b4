// Stand-in for Photon PUN's PhotonView (local registry of view ids; not Photon's code).
using System.Collections.Generic;
using Photon.Realtime;

namespace Photon.Pun
{
    /// <summary>Gives a GameObject a network id that every peer can look it up by.</summary>
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _lastId;

        private Player _owner;

        public int ViewID { get; private set; }

        /// <summary>Views this peer made belong to the local player until the game hands them to someone.</summary>
        public Player Owner
        {
            get => _owner ?? PhotonNetwork.LocalPlayer;
            set => _owner = value;
        }

        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        /// <summary>Null when no live view has the id.</summary>
        public static PhotonView Find(int viewID)
        {
            return Views.TryGetValue(viewID, out var view) && view != null ? view : null;
        }

        // Each view (clones included, whose copied id is replaced here) gets its own fresh id.
        private void Awake()
        {
            ViewID = ++_lastId;
            Views[ViewID] = this;
        }

        private void OnDestroy()
        {
            if (Views.TryGetValue(ViewID, out var view) && ReferenceEquals(view, this)) Views.Remove(ViewID);
        }
    }
}
