// Stand-in for the network layer's players, room and property table (Photon.Realtime, ExitGames.Client.Photon).
using System.Collections.Generic;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsMasterClient => ReferenceEquals(this, Photon.Pun.PhotonNetwork.MasterClient);

        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            // UserId is built from nick and actor number here; Photon sets it at authentication.
            UserId = nickName + "#" + actorNumber;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new();

        // A null value removes the property.
        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            }
            return true;
        }
    }
}

namespace ExitGames.Client.Photon
{
    // A missing key reads as null.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}
