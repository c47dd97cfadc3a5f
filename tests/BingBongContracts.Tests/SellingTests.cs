using System.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace BingBongContracts.Tests;

[Collection("host")]
public class SellingTests
{
    /// <summary>The first of the names that the shop's recycle requests do not ask for, so it goes to sale.</summary>
    private static string NotRequested(params string[] names)
    {
        string requests = Host.Log.Last(line => line.Contains("recycle request(s)"));
        return names.First(name => !requests.Contains(" " + name + "#"));
    }

    /// <summary>The shop's progress, which prices rise with.</summary>
    private static int Progress => (int)Game.State()["progress"];

    [Fact]
    public void StashingAPricedItemCreditsItsSellValue()
    {
        var world = Acts.OpenShop();
        Network.Sent.Clear();
        int serial = Game.Shop.CoinChangeSerial;
        Acts.Pick(world.Player, "ScoutEffigy");

        Acts.Stash(world.Player);

        Assert.Equal(30, Game.Shop.CoinBalance); // 50 x 0.6
        Assert.True(world.Player.player.GetItemSlot(0).IsEmpty());
        Assert.Equal(serial + 1, Game.Shop.CoinChangeSerial);
        Assert.Equal(30, Game.Shop.LastCoinChangeAmount);
        Assert.All(Acts.Storage.itemSlots, slot => Assert.True(slot.IsEmpty()));
        Assert.Contains("A_Scout_Emote_Think", Acts.Emotes(Acts.Keeper));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void EachStashedItemCreditsItsOwnValueByPriceUsesLeftAndPackagedFood()
    {
        var world = Acts.OpenShop();
        int progress = Progress, serial = Game.Shop.CoinChangeSerial;
        Acts.Sell(world.Player, "ScoutEffigy");
        Assert.Equal(30, Game.Shop.CoinBalance);

        // Bandages (base 14, +2 a shop; a first aid kit 30, +3) with one use left of two (of three) sells for that share.
        string kit = NotRequested("Bandages", "FirstAidKit");
        Acts.Pick(world.Player, kit).GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value = 1;
        Acts.Stash(world.Player);
        int used = kit == "Bandages" ? (int)((14 + 2 * progress) * 0.6f * 0.5f) : (int)((30 + 3 * progress) * 0.6f * (1f / 3f));
        Assert.Equal(30 + used, Game.Shop.CoinBalance);
        Assert.Equal(used, Game.Shop.LastCoinChangeAmount);

        // A keeper whose variant keeps the usual multiplier buys packaged food (base 10, +1 a shop) at 0.6 too.
        Assert.NotEqual((int)NpcVariant.PlayerZombie, (int)Game.State()["variant"]);
        Acts.Sell(world.Player, NotRequested("Granola Bar", "TrailMix"));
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
        int progress = Progress;

        Acts.Sell(world.Player, NotRequested("Granola Bar", "TrailMix"));
        Assert.Equal((int)((10 + progress) * 1.2f), Game.Shop.CoinBalance);
        Acts.Sell(world.Player, "Napberry"); // not packaged: the usual 0.6
        Assert.Equal((int)((10 + progress) * 1.2f) + 12, Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void APlayerFurtherThanSevenMetresIsRefused()
    {
        var world = Acts.OpenShop();
        int serial = Game.Shop.CoinChangeSerial;
        Acts.Pick(world.Player, "ScoutEffigy");

        Acts.Stash(world.Player, 7.5f);

        Assert.Equal(0, Game.Shop.CoinBalance);
        Assert.Equal(serial, Game.Shop.CoinChangeSerial);
        Assert.Equal("ScoutEffigy", world.Player.player.GetItemSlot(0).prefab?.name);
        Assert.All(Acts.Storage.itemSlots, slot => Assert.True(slot.IsEmpty()));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AnUnpricedItemStaysInTheKeepersStorageUntilTakenBackOut()
    {
        var world = Acts.OpenShop();
        Character keeper = Acts.Keeper;
        Network.Sent.Clear();
        int serial = Game.Shop.CoinChangeSerial;
        Acts.Pick(world.Player, "GuidebookPage");
        Acts.Stash(world.Player);

        Assert.Equal(0, Game.Shop.CoinBalance);
        Assert.Equal(serial, Game.Shop.CoinChangeSerial);
        Assert.True(world.Player.player.GetItemSlot(0).IsEmpty());
        Assert.Equal("GuidebookPage", Acts.Storage.itemSlots[0].prefab?.name);
        Assert.DoesNotContain("A_Scout_Emote_Think", Acts.Emotes(keeper));

        // The game reads the keeper's storage wherever it reads a worn backpack.
        var reference = new BackpackReference { type = BackpackReference.BackpackType.JungleBackpack, view = keeper.photonView };
        var inventory = keeper.GetComponent<ShopBackpackInventory>();
        Assert.Same(inventory.Data, reference.GetData());
        Assert.Same(inventory.ItemData, reference.GetItemInstanceData());
        Assert.False(reference.IsOnMyBack());
        Assert.Same(inventory.Visual, keeper.refs.backpackHandler.activeBackpackVisuals);
        Assert.Contains(Acts.Storage.itemSlots[0].prefab, inventory.Visual.shownItems);

        // Taken back out: the item the game spawns from the slot clears its backpack data.
        ItemSlot stored = Acts.Storage.itemSlots[0];
        var taken = PhotonNetwork.InstantiateItemRoom(stored.prefab.name, keeper.Center, Quaternion.identity, true).GetComponent<Item>();
        taken.data = stored.data;
        taken.backpackReference = Optionable<(byte, BackpackReference)>.Some((0, reference));
        int syncs = Network.Sent.Count(r => r.ViewId == keeper.photonView.ViewID && r.Method == "SyncRpc");
        taken.ClearDataFromBackpack();

        Assert.True(Acts.Storage.itemSlots[0].IsEmpty());
        Assert.DoesNotContain(inventory.Visual.shownItems, shown => shown != null);
        Assert.Equal(syncs + 1, Network.Sent.Count(r => r.ViewId == keeper.photonView.ViewID && r.Method == "SyncRpc"));
        Assert.Empty(Host.Exceptions);
    }
}
