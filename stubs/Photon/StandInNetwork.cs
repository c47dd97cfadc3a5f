// Stand-in host's control of the network layer (not Photon API): the room's state, the master-client switch and the RPC wire.
using System.Collections.Generic;
using Photon.Pun;

namespace StandIn
{
    using Photon.Realtime;

    public static class Network
    {
        // What went over the wire: the target is an RpcTarget or a Player.
        public record Rpc(int ViewId, string Method, object Target, object[] Args, Player Sender);

        /// <summary>True (default): the local player is the master client of the offline room. False: the room's
        /// master is the remote <see cref="RemoteMaster"/> and the local player is a plain client.</summary>
        public static bool LocalIsMasterClient { get; set; }
        public static Player Local { get; private set; }
        public static Player RemoteMaster { get; private set; }
        /// <summary>Every RPC sent, in order, whoever it was for.</summary>
        public static readonly List<Rpc> Sent = new();
        /// <summary>The RPCs sent buffered and not yet removed; <see cref="ReplayBuffered"/> gives them to a late joiner.</summary>
        public static readonly List<Rpc> Buffered = new();
        internal static readonly Dictionary<int, PhotonView> Views = new();
        internal static Room Room;
        internal static DefaultPool Pool;
        private static int lastViewId;

        static Network()
        {
            Clear();
            Host.OnReset += Clear;
        }

        internal static int NextViewId() => ++lastViewId;

        /// <summary>Runs an RPC on this side as if it had arrived from <paramref name="sender"/>.</summary>
        public static void Receive(PhotonView view, string method, Player sender, params object[] args)
            => PhotonNetwork.Execute(view, method, args ?? [], sender);

        /// <summary>Runs the buffered RPCs whose views still exist on this side, as a player joining now receives them.</summary>
        public static void ReplayBuffered()
        {
            foreach (Rpc rpc in Buffered.ToArray())
                if (PhotonView.Find(rpc.ViewId) is { } view) PhotonNetwork.Execute(view, rpc.Method, rpc.Args, rpc.Sender);
        }

        /// <summary>Gives a view to a player (null: to the room, i.e. whoever is master client).</summary>

        private static void Clear()
        {
            LocalIsMasterClient = true;
            Local = new Player(1, "Player");
            RemoteMaster = new Player(2, "Host");
            Sent.Clear();
            Buffered.Clear();
            Views.Clear();
            Room = new Room();
            Pool = new DefaultPool();
            lastViewId = 0;
        }
    }
}
