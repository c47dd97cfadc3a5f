/*
 * Routes special-task events from a player's own client to the master client, and only the master
 * passes them to ContractShopManager. Ensure attaches a relay to a non-bot character when it is
 * first needed. Report applies the event directly on the master and sends it by RPC from any other
 * client. The master then checks that the sender owns that character before dispatching.
 */
using HarmonyLib;
using Photon.Pun;

namespace BingBongContracts;

/// <summary>
/// Sent over the network as a byte, with values starting at 1.
/// </summary>
internal enum SpecialTaskNetworkEvent : byte
{
    PickedItem = 1,
    PlacedMushroom,
    BouncedOnMushroom,
    UsedItem,
    UsedStageAmulet,
    UsedOneShotItem,
    ConsumedItem,
    ThrownBananaPeel
}

internal sealed class SpecialTaskEventRelay : MonoBehaviourPun
{
    private Character character;

    /// <summary>
    /// Returns null for a null or bot character. RefreshRpcMonoBehaviourCache lets the PhotonView
    /// find the RPC methods of the component just added.
    /// </summary>
    internal static SpecialTaskEventRelay Ensure(Character character)
    {
        if (character == null || character.isBot) return null;
        var relay = character.GetComponent<SpecialTaskEventRelay>();
        if (relay == null)
        {
            relay = character.gameObject.AddComponent<SpecialTaskEventRelay>();
            character.photonView.RefreshRpcMonoBehaviourCache();
        }
        return relay;
    }

    private void Awake() => character = GetComponent<Character>();

    /// <summary>
    /// Only events from the local character in a room are reported. The value is cast to ushort on
    /// dispatch, so only values from 0 to 65535 arrive unchanged.
    /// </summary>
    internal void Report(SpecialTaskNetworkEvent taskEvent, int value = 0)
    {
        if (character == null || !character.IsLocal || !PhotonNetwork.InRoom) return;
        if (PhotonNetwork.IsMasterClient) Apply(taskEvent, value);
        else photonView.RPC(nameof(ReportRPC), RpcTarget.MasterClient, (byte)taskEvent, value);
    }

    [PunRPC]
    private void ReportRPC(byte eventId, int value, PhotonMessageInfo info)
    {
        if (!PhotonNetwork.IsMasterClient || info.Sender != photonView.Owner) return;
        Apply((SpecialTaskNetworkEvent)eventId, value);
    }

    /// <summary>
    /// Does nothing if there is no manager instance or no character. Unknown event ids match no
    /// case and are ignored.
    /// </summary>
    private void Apply(SpecialTaskNetworkEvent taskEvent, int value)
    {
        var manager = ContractShopManager.Instance;
        if (manager == null || character == null) return;
        switch (taskEvent)
        {
            case SpecialTaskNetworkEvent.PickedItem:
                manager.HandleItemPickedUp(character, (ushort)value);
                break;
            case SpecialTaskNetworkEvent.PlacedMushroom:
                manager.HandleMushroomPlaced((ushort)value);
                break;
            case SpecialTaskNetworkEvent.BouncedOnMushroom:
                manager.HandleMushroomBounce(character);
                break;
            case SpecialTaskNetworkEvent.UsedItem:
                manager.HandlePlayerUsedItem(character, (ushort)value);
                break;
            case SpecialTaskNetworkEvent.UsedStageAmulet:
                manager.HandleStageAmuletUsed((ushort)value);
                break;
            case SpecialTaskNetworkEvent.UsedOneShotItem:
                manager.HandleOneShotItemUsed((ushort)value);
                break;
            case SpecialTaskNetworkEvent.ConsumedItem:
                manager.HandleConsumedItem(character, (ushort)value);
                break;
            case SpecialTaskNetworkEvent.ThrownBananaPeel:
                manager.HandleBananaPeelThrown((ushort)value);
                break;
        }
    }
}
