using System.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace BingBongContracts.Tests;

/// <summary>A player's trade with the keeper, made through the calls that the game itself makes.</summary>
internal static class Trade
{
    internal static Character Keeper => PhotonView.Find((int)Game.State()["keeper"]).GetComponent<Character>();

    internal static BackpackData Storage => Keeper.GetComponent<ShopBackpackInventory>().Data;

    /// <summary>A world with the first campfire lit and its shop stock open.</summary>
    internal static World OpenShop()
    {
        var world = new World();
        world.Light(world.First);
        Host.StepSeconds(3f);
        return world;
    }

    internal static void StandAt(Character player, Vector3 point, float distance) =>
        player.transform.position += point + Vector3.back * distance - player.Center;

    /// <summary>An item of that name is put down by the player and picked up, as the game's pick-up does.</summary>
    internal static Item Give(Character player, string name)
    {
        var item = PhotonNetwork.InstantiateItemRoom(name, player.Center, Quaternion.identity, true).GetComponent<Item>();
        item.RequestPickup(player.photonView);
        Host.Step();
        return player.data.currentItem;
    }

    /// <summary>Stashes the held item into the keeper's first free backpack slot, from a given distance.</summary>
    internal static void Stash(Character player, float distance = 2f)
    {
        Character keeper = Keeper;
        StandAt(player, keeper.Center, distance);
        byte free = (byte)System.Array.FindIndex(Storage.itemSlots, s => s.IsEmpty());
        keeper.refs.backpackHandler.StashInBackpack(player, free);
        Host.Step(3);
    }

    internal static void Sell(Character player, params string[] names)
    {
        foreach (string name in names)
        {
            Give(player, name);
            Stash(player);
        }
    }

    /// <summary>The emotes played on the keeper since the wire was last cleared.</summary>
    internal static string[] Emotes(Character keeper) => Network.Sent
        .Where(r => r.ViewId == keeper.photonView.ViewID && r.Method == "RPCA_PlayRemove").Select(r => (string)r.Args[0]).ToArray();

    /// <summary>The first of the names that the shop's recycle requests do not ask for, so it goes to sale.</summary>
    internal static string NotRequested(params string[] names)
    {
        string requests = Host.Log.Last(line => line.Contains("recycle request(s)"));
        return names.First(name => !requests.Contains(" " + name + "#"));
    }

    /// <summary>The shop's progress, which prices rise with.</summary>
    internal static int Progress => (int)Game.State()["progress"];
}

[Collection("host")]
public class SellingTests
{
    [Fact]
    public void StashingAPricedItemCreditsItsSellValue()
    {
        var world = Trade.OpenShop();
        Network.Sent.Clear();
        int serial = Game.Shop.CoinChangeSerial;
        Trade.Give(world.Player, "ScoutEffigy");

        Trade.Stash(world.Player);

        Assert.Equal(30, Game.Shop.CoinBalance); // 50 x 0.6
        Assert.True(world.Player.player.GetItemSlot(0).IsEmpty());
        Assert.Equal(serial + 1, Game.Shop.CoinChangeSerial);
        Assert.Equal(30, Game.Shop.LastCoinChangeAmount);
        Assert.All(Trade.Storage.itemSlots, slot => Assert.True(slot.IsEmpty()));
        Assert.Contains("A_Scout_Emote_Think", Trade.Emotes(Trade.Keeper));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void EachStashedItemCreditsItsOwnValueByPriceUsesLeftAndPackagedFood()
    {
        var world = Trade.OpenShop();
        int progress = Trade.Progress, serial = Game.Shop.CoinChangeSerial;
        Trade.Sell(world.Player, "ScoutEffigy");
        Assert.Equal(30, Game.Shop.CoinBalance);

        // Bandages (base 14, +2 a shop; a first aid kit 30, +3) with one use left of two (of three) sells for that share.
        string kit = Trade.NotRequested("Bandages", "FirstAidKit");
        Trade.Give(world.Player, kit).GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value = 1;
        Trade.Stash(world.Player);
        int used = kit == "Bandages" ? (int)((14 + 2 * progress) * 0.6f * 0.5f) : (int)((30 + 3 * progress) * 0.6f * (1f / 3f));
        Assert.Equal(30 + used, Game.Shop.CoinBalance);
        Assert.Equal(used, Game.Shop.LastCoinChangeAmount);

        // A keeper whose variant keeps the usual multiplier buys packaged food (base 10, +1 a shop) at 0.6 too.
        Assert.NotEqual((int)NpcVariant.PlayerZombie, (int)Game.State()["variant"]);
        Trade.Sell(world.Player, Trade.NotRequested("Granola Bar", "TrailMix"));
        Assert.Equal(30 + used + (int)((10 + progress) * 0.6f), Game.Shop.CoinBalance);
        Assert.Equal(serial + 3, Game.Shop.CoinChangeSerial);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void APlayerZombieKeeperPaysItsOwnMultiplierForPackagedFood()
    {
        // Only an Alpine shop may have a player zombie keeper, and the keeper is drawn at random.
        World world = null;
        for (int i = 0; i < 80 && (world == null || (int)Game.State()["variant"] != (int)NpcVariant.PlayerZombie); i++)
        {
            world = new World();
            world.Light(world.Second);
            Host.StepSeconds(3f); // a shop replaced while its luggage still opens leaves a lid fade without its luggage
        }
        Assert.Equal((int)NpcVariant.PlayerZombie, (int)Game.State()["variant"]);
        int progress = Trade.Progress;

        Trade.Sell(world.Player, Trade.NotRequested("Granola Bar", "TrailMix"));
        Assert.Equal((int)((10 + progress) * 1.2f), Game.Shop.CoinBalance);
        Trade.Sell(world.Player, "Napberry"); // not packaged: the usual 0.6
        Assert.Equal((int)((10 + progress) * 1.2f) + 12, Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void APlayerFurtherThanSevenMetresIsRefused()
    {
        var world = Trade.OpenShop();
        int serial = Game.Shop.CoinChangeSerial;
        Trade.Give(world.Player, "ScoutEffigy");

        Trade.Stash(world.Player, 7.5f);

        Assert.Equal(0, Game.Shop.CoinBalance);
        Assert.Equal(serial, Game.Shop.CoinChangeSerial);
        Assert.Equal("ScoutEffigy", world.Player.player.GetItemSlot(0).prefab?.name);
        Assert.All(Trade.Storage.itemSlots, slot => Assert.True(slot.IsEmpty()));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AnUnpricedItemStaysInTheKeepersStorageUntilTakenBackOut()
    {
        var world = Trade.OpenShop();
        Character keeper = Trade.Keeper;
        Network.Sent.Clear();
        int serial = Game.Shop.CoinChangeSerial;
        Trade.Give(world.Player, "GuidebookPage");
        Trade.Stash(world.Player);

        Assert.Equal(0, Game.Shop.CoinBalance);
        Assert.Equal(serial, Game.Shop.CoinChangeSerial);
        Assert.True(world.Player.player.GetItemSlot(0).IsEmpty());
        Assert.Equal("GuidebookPage", Trade.Storage.itemSlots[0].prefab?.name);
        Assert.DoesNotContain("A_Scout_Emote_Think", Trade.Emotes(keeper));

        // The game reads the keeper's storage wherever it reads a worn backpack.
        var reference = new BackpackReference { type = BackpackReference.BackpackType.JungleBackpack, view = keeper.photonView };
        var inventory = keeper.GetComponent<ShopBackpackInventory>();
        Assert.Same(inventory.Data, reference.GetData());
        Assert.Same(inventory.ItemData, reference.GetItemInstanceData());
        Assert.False(reference.IsOnMyBack());
        Assert.Same(inventory.Visual, keeper.refs.backpackHandler.activeBackpackVisuals);
        Assert.Contains(Trade.Storage.itemSlots[0].prefab, inventory.Visual.shownItems);

        // Taken back out: the item the game spawns from the slot clears its backpack data.
        ItemSlot stored = Trade.Storage.itemSlots[0];
        var taken = PhotonNetwork.InstantiateItemRoom(stored.prefab.name, keeper.Center, Quaternion.identity, true).GetComponent<Item>();
        taken.data = stored.data;
        taken.backpackReference = Optionable<(byte, BackpackReference)>.Some((0, reference));
        int syncs = Network.Sent.Count(r => r.ViewId == keeper.photonView.ViewID && r.Method == "SyncRpc");
        taken.ClearDataFromBackpack();

        Assert.True(Trade.Storage.itemSlots[0].IsEmpty());
        Assert.DoesNotContain(inventory.Visual.shownItems, shown => shown != null);
        Assert.Equal(syncs + 1, Network.Sent.Count(r => r.ViewId == keeper.photonView.ViewID && r.Method == "SyncRpc"));
        Assert.Empty(Host.Exceptions);
    }
}
