/*
 * Tests the special tasks a shop offers, one task per test. Accept has Game.Shop force the chosen
 * task onto a scroll and accepts it. Small helpers then perform the game's actions: eating,
 * opening luggage, throwing, and using an item. After each action the host is stepped, so the shop
 * can count progress, complete the task and credit its reward. Several tests first add map pieces
 * to the scene: biomes, hot springs, a geyser, a rain zone and an amulet statue. Region-bound
 * tasks need these to be offered and counted. Each test ends by requiring that the host logged no
 * exceptions.
 */
using System.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

namespace BingBongContracts.Tests;

[Collection("host")]
public class SpecialTaskTests
{
    // Places the chosen task on a scroll of the open shop and accepts it the player's way.
    // `before` runs while the task is only offered.
    private static ContractOffer Accept(World world, SpecialTaskId task, System.Action before = null)
    {
        // Acts.Force places the task on a scroll of the open shop; until accepted it is only
        // offered.
        ContractOffer offer = Acts.Force(task);
        // The hook runs while the offer is not yet active, so actions taken here must not count.
        before?.Invoke();
        Acts.Accept(world.Player, offer.Id);
        // A task returns from Accept only if it became Active.
        Assert.Equal(ContractState.Active, offer.State);
        return offer;
    }

    private static void Eat(Character eater, string itemName)
    {
        // The item is picked into the eater's hands and consumed under the eater's own view ID.
        Acts.Pick(eater, itemName).Consume(eater.photonView.ViewID);
        // One host step lets the consumption reach the shop's counting.
        Host.Step();
    }

    private static void OpenLuggage(Vector3 at)
    {
        // The luggage is spawned as a room object, so it is owned by the room and not by a player.
        var luggage = PhotonNetwork.InstantiateRoomObject("0_Items/LuggageSmall", at, Quaternion.identity).GetComponent<Luggage>();
        // The open RPC is sent to all clients.
        luggage.GetComponent<PhotonView>().RPC(nameof(Luggage.OpenLuggageRPC), RpcTarget.All, true);
        Host.Step();
    }

    // A throw as the game makes it: the item lands in the world with its thrower set on it.
    private static Item Throw(Character thrower, string itemName)
    {
        // The item appears 3 metres in front of the thrower.
        Item item = PhotonNetwork.InstantiateItemRoom(itemName, thrower.Center + Vector3.forward * 3f, Quaternion.identity, true).GetComponent<Item>();
        // RPC_SetThrownData records the thrower's view ID on the item, marking it as thrown.
        item.photonView.RPC(nameof(Item.RPC_SetThrownData), RpcTarget.All, thrower.photonView.ViewID);
        return item;
    }

    // Picks the item up, uses it in hand and puts it down again.
    private static void Use(Character user, string itemName)
    {
        // FinishCastPrimary completes the item's primary use while it is held.
        Acts.Pick(user, itemName).FinishCastPrimary();
        // Dropping the item from the selected slot frees the hands for the next pick.
        user.refs.items.DropItemRpc(user.refs.items.currentSelectedSlot.Value, user.Center, null);
        Host.Step();
    }

    [Fact]
    public void AcceptedCountingTaskCompletesAndPaysAfterItsCount()
    {
        // The five openings are placed 5 metres apart along z at x = 20.
        var world = Acts.OpenShop();
        ContractOffer offer = Accept(world, SpecialTaskId.OpenLuggage);
        int before = Game.Shop.CoinBalance;
        for (int i = 0; i < 4; i++) OpenLuggage(new Vector3(20f, 0f, 5f * i));
        // Four openings leave the task Active at 4, so the count is five.
        Assert.Equal(4, offer.Progress);
        Assert.Equal(ContractState.Active, offer.State);
        OpenLuggage(new Vector3(20f, 0f, 25f));
        Assert.Equal(ContractState.Completed, offer.State);
        Assert.Equal(before + offer.Reward, Game.Shop.CoinBalance);
        // This task pays 25.
        Assert.Equal(25, offer.Reward);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void EatFoodCountsOnlyAcceptedFoodAndItsPageBurnsGoldAtTheNextShop()
    {
        var world = new World();
        // The ascent UI must exist before the task is accepted, so it can later show the task's
        // progress line.
        var ascent = new GameObject("AscentUI").AddComponent<AscentUI>();
        Acts.Open(world, world.First);
        // The apple is eaten while the task is only offered, so it must not count.
        ContractOffer offer = Accept(world, SpecialTaskId.EatFood, () => Eat(world.Player, "Apple Berry Red"));
        Eat(world.Player, "Flare");
        Eat(world.Player, "Bandages");
        // A flare and bandages are not food, and the earlier apple came before acceptance, so
        // progress is still 0.
        Assert.Equal(0, offer.Progress);
        Eat(world.Player, "Apple Berry Red");
        Eat(world.Player, "Granola Bar");
        // An apple and a granola bar, both eaten after acceptance, bring the count to 2.
        Assert.Equal(2, offer.Progress);

        // Still open at the next camp: its open page stands at the next shop as a settlement page.
        world.Light(world.Second);
        Item page = null;
        // The test steps until the task's page appears on a display of the next shop.
        Assert.True(Host.StepUntil(() => (page = Acts.Display(offer.Id)) != null));
        // The settlement page is a Guidebook item.
        Assert.IsType<Guidebook>(page);
        int before = Game.Shop.CoinBalance;
        // Three more mushrooms take the count from 2 to 5, which completes the task.
        for (int i = 0; i < 3; i++) Eat(world.Player, "Mushroom Normie");
        Assert.Equal(ContractState.Completed, offer.State);
        Assert.Equal(5, offer.Progress);
        // The reward of 20 is credited at the shop where the page stands.
        Assert.Equal(before + 20, Game.Shop.CoinBalance);
        Assert.True(page.GetComponent<PaperBurnDissolveEffect>().IsBurning);
        // The burning page is destroyed after a few steps.
        Assert.True(Host.StepUntil(() => page == null));

        // One more step lets the ascent UI refresh after the page is gone.
        Host.Step();
        var progress = ascent.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Single(t => t.name == "Progress" && t.gameObject.activeInHierarchy);
        // The active progress line reads "5 / 5" and carries a "Strike" image.
        Assert.Equal("5 / 5", progress.text);
        Assert.Contains(progress.GetComponentsInChildren<UnityEngine.UI.Image>(), strike => strike.name == "Strike");
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void DifferentKindsTasksCountEachKindOnce()
    {
        var world = new World();
        // The test sets the second biome entry to Roots, and the shop at the first campfire then
        // reports Roots as its region.
        MapHandler.Instance.biomes[1] = Biome.BiomeType.Roots;
        Acts.Open(world, world.First);
        ContractOffer mushrooms = Accept(world, SpecialTaskId.EatDifferentMushrooms);
        Assert.Equal(RouteRegion.Roots, mushrooms.OriginRegion);
        Eat(world.Player, "Mushroom Normie");
        Eat(world.Player, "Mushroom Normie");
        Eat(world.Player, "Apple Berry Red");
        // Two identical mushrooms count once, and the apple is not a mushroom, so progress is 1.
        Assert.Equal(1, mushrooms.Progress);
        int before = Game.Shop.CoinBalance;
        // Three more kinds bring the count to 4, which completes the task and pays 30.
        foreach (string kind in new[] { "Mushroom Lace", "Mushroom Chubby", "Mushroom Cluster" }) Eat(world.Player, kind);
        Assert.Equal(ContractState.Completed, mushrooms.State);
        Assert.Equal(before + 30, Game.Shop.CoinBalance);

        // Pick-ups reach the host through the player's relay; a kind picked again counts once.
        ContractOffer picks = Accept(world, SpecialTaskId.PickDifferentItems);
        // The eight picks hold six distinct kinds: Compass, Flare, Lantern, Rope Spool, Binoculars
        // and Bandages.
        string[] kinds = { "Compass", "Compass", "Flare", "Lantern", "Rope Spool", "Binoculars", "Compass", "Bandages" };
        foreach (string kind in kinds)
        {
            Acts.Pick(world.Player, kind);
            // Each item is dropped right away, so the next pick starts with empty hands.
            world.Player.refs.items.DropItemRpc(world.Player.refs.items.currentSelectedSlot.Value, world.Player.Center, null);
        }
        Assert.Equal(6, picks.Progress);
        Assert.Equal(ContractState.Active, picks.State);
        // A seventh distinct kind completes the task.
        Acts.Pick(world.Player, "Skull");
        Assert.Equal(ContractState.Completed, picks.State);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void SoakingInAnAlpineHotSpringCountsTheSecondsSpentInItsWater()
    {
        var world = new World();
        // An Alpine spring 30 metres east of the second campfire, and a Tropics spring 20 metres
        // farther east.
        Vector3 spring = world.Second.transform.position + new Vector3(30f, 0f, 0f);
        NewOnsen(Biome.BiomeType.Alpine, spring);
        NewOnsen(Biome.BiomeType.Tropics, spring + new Vector3(20f, 0f, 0f));
        Acts.Open(world, world.Second);
        ContractOffer offer = Accept(world, SpecialTaskId.SoakHotSpring);
        // The shop at the second campfire reports Alpine, so only the Alpine spring counts.
        Assert.Equal(RouteRegion.Alpine, offer.OriginRegion);
        int before = Game.Shop.CoinBalance;

        // Beside the water, and in the water of a spring outside the region, nothing counts.
        world.Player.transform.position = spring + new Vector3(5f, 0f, 0f);
        Host.StepSeconds(2f);
        // This is the centre of the Tropics spring, outside the task's region.
        world.Player.transform.position = spring + new Vector3(20f, 0f, 0f);
        Host.StepSeconds(2f);
        Assert.Equal(0f, offer.SpecialProgressFloat);

        world.Player.transform.position = spring;
        Host.StepSeconds(5f);
        // Five seconds in the water count as 4 to 5.01 seconds, allowing for the step in which the
        // player arrives.
        Assert.InRange(offer.SpecialProgressFloat, 4f, 5.01f);
        // Progress is the soaked seconds truncated to whole seconds.
        Assert.Equal((int)offer.SpecialProgressFloat, offer.Progress);
        Host.StepSeconds(16f);
        // After about 21 seconds in the water the task is complete and has paid 25.
        Assert.Equal(ContractState.Completed, offer.State);
        Assert.Equal(before + 25, Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    // A hot spring as the map has it: "Onsen" holding its "Water", inside a biome.
    private static void NewOnsen(Biome.BiomeType biomeType, Vector3 at)
    {
        // The biome object is named after its type; the spring is a child "Onsen" that holds
        // "Water".
        var biome = new GameObject(biomeType.ToString()).AddComponent<Biome>();
        biome.biomeType = biomeType;
        var onsen = new GameObject("Onsen");
        onsen.transform.SetParent(biome.transform);
        var water = new GameObject("Water");
        water.transform.SetParent(onsen.transform);
        // The water sits 0.5 above the given point.
        water.transform.position = at + Vector3.up * 0.5f;
        // The mesh bounds give the water a 6 × 1 × 6 extent around its position.
        water.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(6f, 1f, 6f)) };
        water.AddComponent<MeshRenderer>();
    }

    [Fact]
    public void SprintDistanceCountsHorizontalSprintingOnTheGround()
    {
        var world = new World();
        // A campfire named "Campfire Beach" at z = -60 gives the shop the Shore region.
        var beach = new GameObject("Campfire Beach").AddComponent<Campfire>();
        beach.transform.position = new Vector3(0f, 0f, -60f);
        Acts.Open(world, beach);
        ContractOffer offer = Accept(world, SpecialTaskId.SprintDistance);
        Assert.Equal(RouteRegion.Shore, offer.OriginRegion);
        int before = Game.Shop.CoinBalance;
        CharacterData data = world.Player.data;

        // Each frame the player is moved by the step and the host is stepped once.
        void Move(Vector3 step, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                world.Player.transform.position += step;
                Host.Step();
            }
        }

        // 40 metres run without sprinting count nothing.
        Move(Vector3.right * 2f, 20);
        Assert.Equal(0f, offer.SpecialProgressFloat);
        data.isSprinting = true;
        // 51 sprinted steps of 2 metres move 102 metres, yet the count must read 100.
        Move(Vector3.right * 2f, 51);
        Assert.InRange(offer.SpecialProgressFloat, 99.9f, 100.1f);
        // Rising 20 metres straight up adds nothing, because only horizontal distance counts.
        Move(Vector3.up * 2f, 10);
        // Three jumps of 10 metres in a single frame each add nothing either.
        Move(Vector3.left * 10f, 3);
        data.isGrounded = false;
        // Sprinting while not grounded adds nothing.
        Move(Vector3.left * 2f, 10);
        Assert.InRange(offer.SpecialProgressFloat, 99.9f, 100.1f);
        Assert.Equal(100, offer.Progress);

        data.isGrounded = true;
        // 101 steps of 4 metres cover 404 metres, which completes the task and pays 25.
        Move(Vector3.forward * 4f, 101);
        Assert.Equal(ContractState.Completed, offer.State);
        Assert.Equal(before + 25, Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void NoFoodFailsForTheAccepterWhoEatsAndPaysAtTheNextShopOtherwise()
    {
        // The test runs twice with fresh worlds: once with the accepter eating and once without.
        foreach (bool accepterEats in new[] { true, false })
        {
            var world = new World();
            // A second character, the mate, is spawned near the player; food it eats must not fail
            // the task.
            Character mate = PhotonNetwork.Instantiate("Character", new Vector3(3f, 0f, -6f), Quaternion.identity).GetComponent<Character>();
            Acts.Open(world, world.First);
            ContractOffer offer = Accept(world, SpecialTaskId.NoFoodUntilNextShop);
            Eat(mate, "Apple Berry Red");
            Assert.False(offer.SpecialFailed);
            if (accepterEats) Eat(world.Player, "Granola Bar");
            // Only the accepter's eating marks the task as failed.
            Assert.Equal(accepterEats, offer.SpecialFailed);
            int before = Game.Shop.CoinBalance;

            world.Light(world.Second);
            Host.StepSeconds(2f);
            // At the next shop a failed task stays Active and pays nothing; an unfailed one
            // completes and pays 20.
            Assert.Equal(accepterEats ? ContractState.Active : ContractState.Completed, offer.State);
            Assert.Equal(accepterEats ? before : before + 20, Game.Shop.CoinBalance);
        }
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void GeyserWarmthNeedsAnAlpineGeyserAndCountsTimeInsideItsTrigger()
    {
        var world = new World();
        Acts.Open(world, world.Second);
        // Without an Alpine geyser in the scene the shop refuses to offer this task.
        Assert.False(Game.Shop.TryForceSpecialTaskForTest(SpecialTaskId.WarmByGeyser, out _, out _));

        var alpine = new GameObject("Alpine").AddComponent<Biome>();
        alpine.biomeType = Biome.BiomeType.Alpine;
        // The biome gets a "Geyser Variant" child carrying a BiomeVariant, along with the geyser
        // itself.
        new GameObject("Geyser Variant").AddComponent<BiomeVariant>().transform.SetParent(alpine.transform);
        var geyser = new GameObject("Geyser");
        geyser.transform.SetParent(alpine.transform);
        // The geyser stands 30 metres west of the second campfire and 1 metre up.
        geyser.transform.position = world.Second.transform.position + new Vector3(-30f, 1f, 0f);
        var area = geyser.AddComponent<SphereCollider>();
        area.radius = 3f;
        // Its warm area is a trigger sphere of radius 3.
        area.isTrigger = true;
        ContractOffer offer = Accept(world, SpecialTaskId.WarmByGeyser);
        int before = Game.Shop.CoinBalance;

        // At 5 metres to the side the player is outside the radius-3 sphere, so nothing counts.
        world.Player.transform.position = geyser.transform.position + new Vector3(5f, -1f, 0f);
        Host.StepSeconds(2f);
        Assert.Equal(0f, offer.SpecialProgressFloat);
        // One metre below the geyser's centre the player is inside the sphere.
        world.Player.transform.position = geyser.transform.position + Vector3.down;
        // Eleven seconds inside complete the task and pay 25.
        Host.StepSeconds(11f);
        Assert.Equal(ContractState.Completed, offer.State);
        Assert.Equal(before + 25, Game.Shop.CoinBalance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void RainClimbCountsOneUnbrokenClimbInTheRain()
    {
        var world = new World();
        var zone = new GameObject("Rain Zone").AddComponent<WindChillZone>();
        // The rain zone spans x from -50 to -30 and y from 0 to 40.
        zone.windZoneBounds = new Bounds(new Vector3(-40f, 20f, 0f), new Vector3(20f, 40f, 20f));
        zone.windActive = true;
        var storm = new GameObject("Rain").AddComponent<StormVisual>();
        // The zone holds a "Rain" child carrying a StormVisual.
        storm.transform.SetParent(zone.transform);
        Acts.Open(world, world.First);
        ContractOffer offer = Accept(world, SpecialTaskId.RainClimb);
        world.Player.data.isClimbing = true;

        // The player is placed at x and height 0, climbs 1 metre per step, and a final step
        // records the last height.
        void Climb(float x, float meters)
        {
            world.Player.transform.position = new Vector3(x, 0f, 0f);
            for (int i = 0; i < meters; i++)
            {
                Host.Step();
                world.Player.transform.position += Vector3.up;
            }
            Host.Step();
        }

        // At x = 0 the player is outside the rain zone, so a 12-metre climb counts nothing.
        Climb(0f, 12f);
        Assert.Equal(0, offer.Progress);
        // Inside the zone, 6 metres count 6.
        Climb(-40f, 6f);
        Assert.Equal(6, offer.Progress);
        world.Player.data.isClimbing = false;
        Host.Step();
        // Letting go of the wall resets the count to 0, because only one unbroken climb counts.
        Assert.Equal(0, offer.Progress);
        world.Player.data.isClimbing = true;
        Climb(-40f, 10f);
        // A fresh 10-metre climb in the rain completes the task.
        Assert.Equal(ContractState.Completed, offer.State);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ThrownPeelsCountByKindAndCoconutsAndMushroomsCountOnTheirFirstHit()
    {
        var world = Acts.OpenShop();
        ContractOffer peels = Accept(world, SpecialTaskId.ThrowDifferentBananaPeels);
        foreach (string kind in new[] { "Berrynana Peel Yellow", "Berrynana Peel Yellow", "Berrynana Peel Blue" }) Throw(world.Player, kind);
        // Yellow twice and blue once make two kinds.
        Assert.Equal(2, peels.Progress);
        int before = Game.Shop.CoinBalance;
        // A third kind, pink, completes the task.
        Throw(world.Player, "Berrynana Peel Pink");
        Assert.Equal(ContractState.Completed, peels.State);
        Assert.Equal(before + peels.Reward, Game.Shop.CoinBalance);

        ContractOffer coconuts = Accept(world, SpecialTaskId.KnockCoconuts);
        // The coconut starts 4 metres up, so the collision stands for it being knocked down and
        // landing.
        Item first = PhotonNetwork.InstantiateItemRoom("Item_Coconut", new Vector3(10f, 4f, 0f), Quaternion.identity, true).GetComponent<Item>();
        Host.Collide(first.gameObject);
        Host.Collide(first.gameObject);
        // A second hit on the same coconut does not count again.
        Assert.Equal(1, coconuts.Progress);
        for (int i = 0; i < 3; i++)
            Host.Collide(PhotonNetwork.InstantiateItemRoom("Item_Coconut", new Vector3(12f + i, 4f, 0f), Quaternion.identity, true));
        Assert.Equal(ContractState.Completed, coconuts.State);

        // A mushroom is placed when it lands after the local player threw it, once.
        ContractOffer mushrooms = Accept(world, SpecialTaskId.PlaceMushroomItems);
        // A mushroom that lands without having been thrown does not count.
        Host.Collide(PhotonNetwork.InstantiateItemRoom("ShelfShroom", new Vector3(8f, 0f, 0f), Quaternion.identity, true));
        Item shelf = Throw(world.Player, "ShelfShroom");
        Host.Collide(shelf.gameObject);
        Host.Collide(shelf.gameObject);
        // A thrown mushroom counts once, even if it lands twice.
        Assert.Equal(1, mushrooms.Progress);
        // A second thrown mushroom completes the task.
        Host.Collide(Throw(world.Player, "WarpFungus").gameObject);
        Assert.Equal(ContractState.Completed, mushrooms.State);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheRegionsStageAmuletTakenFromItsStatueAndAPlacedStoveCountAsUses()
    {
        var world = Acts.OpenShop();
        // The region's statue, as the map has it: a spawner whose first child holds the amulet that lies there.
        var tropics = new GameObject("Tropics").AddComponent<Biome>();
        tropics.biomeType = Biome.BiomeType.Tropics;
        var spawner = new GameObject("Amulet Statues").AddComponent<PropSpawner_AmuletStatues>();
        spawner.transform.SetParent(tropics.transform);
        var statue = new GameObject("Statue");
        statue.transform.SetParent(spawner.transform);
        var lying = new GameObject("Amulet").AddComponent<FakeItem>();
        lying.transform.SetParent(statue.transform);
        // The lying FakeItem's real prefab is looked up in the item database by ID 53.
        ItemDatabase.TryGetItem(53, out lying.realItemPrefab);

        ContractOffer amulet = Accept(world, SpecialTaskId.UseStageAmulet);
        // The task's target is the lying amulet's item ID.
        Assert.Equal(53, amulet.SpecialTargetItemId);
        Use(world.Player, "Amulet_Healing");
        Use(world.Player, "Amulet_Clone");
        // While the statue's amulet is still lying there, neither amulet use completes the task.
        Assert.Equal(ContractState.Active, amulet.State);
        int before = Game.Shop.CoinBalance;
        lying.pickedUp = true;
        // Once the statue's amulet is marked as picked up, a further use completes the task and
        // pays its reward.
        Use(world.Player, "Amulet_Healing");
        Assert.Equal(ContractState.Completed, amulet.State);
        Assert.Equal(before + amulet.Reward, Game.Shop.CoinBalance);

        ContractOffer uses = Accept(world, SpecialTaskId.UseConsumableItem);
        Use(world.Player, "Portable Stove");
        // Placing a portable stove counts as one item use.
        Assert.Equal(1, uses.Progress);
        // No ConstructablePreview is left behind after the stove is placed, including inactive
        // ones.
        Assert.Empty(Object.FindObjectsByType<ConstructablePreview>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        ContractOffer noUse = Accept(world, SpecialTaskId.NoItemUseUntilNextShop);
        Use(world.Player, "Portable Stove");
        // Using an item after accepting the no-item-use task marks it as failed.
        Assert.True(noUse.SpecialFailed);
        Assert.Empty(Host.Exceptions);
    }
}
