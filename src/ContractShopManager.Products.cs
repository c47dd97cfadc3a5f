/*
 * Builds and runs the departure-camp shop: it spawns a networked keeper NPC, fills its luggage
 * with priced display items, and handles purchases that charge the coins balance, hand the bought
 * item to the buyer and restock the slot. ActivateDepartureShop sets up a shop in order: clear old
 * displays, spawn luggage, products, recycle requests and scrolls, then try to open stock.
 * GetDisplaySlots caches each luggage's slots and pose source in luggageSpawnLayouts, and the
 * slot-based SpawnDisplayItem reads that cache, so slots must be resolved before items are placed
 * there. Purchases go ahead only while the shop's stock state is Open. Helpers also build search
 * positions and offset grids, aim the NPC's gaze, set its collision and place standing papers.
 */
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Peak;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable disable warnings

namespace BingBongContracts;

internal sealed partial class ContractShopManager : MonoBehaviour
{
    /// <summary>
    /// Returns candidate points on rings around lookTarget, all at the preferred height, sorted by
    /// horizontal distance from preferredPosition. The first ring has the preferred point's
    /// horizontal radius, and each further ring is 0.5 smaller. For radius 2, levelCount =
    /// floor(min(3, 1.5) / 0.5) = 3, giving rings at 2, 1.5, 1 and 0.5. For radius 5, the cap of 3
    /// gives 6 levels, with rings from 5 down to 2. The smallest ring is never below 0.5, so the
    /// division at the sample step never divides by zero.
    /// </summary>
    private static Vector3[] CreateTowardTargetSearchPositions(
        Vector3 preferredPosition,
        Vector3 lookTarget)
    {
        var radial = Vector3.ProjectOnPlane(
            preferredPosition - lookTarget,
            Vector3.up);
        var radius = radial.magnitude;

        // When the preferred point is almost straight above or below the target there is no
        // horizontal outward direction, so the preferred point is the only candidate.
        if (radius < 0.01f)
        {
            return new[] { preferredPosition };
        }

        var outward = radial / radius;
        // Outward and lateral form a horizontal basis, so each ring point is outward·cos +
        // lateral·sin.
        var lateral = Vector3.Cross(Vector3.up, outward).normalized;
        var levelCount = Mathf.FloorToInt(Mathf.Min(
            3f,
            Mathf.Max(0f, radius - 0.5f)) / 0.5f);
        var searchPositions = new List<(Vector3 Position, float DistanceSquared)>();

        for (var level = 0; level <= levelCount; level++)
        {
            var searchRadius = radius - level * 0.5f;
            // The angular step spaces samples about 0.5 apart along the ring, kept between 5 and
            // 20 degrees. At radius 2 the step is 0.25 rad, giving ceil(2π/0.25) = 26 samples. At
            // radius 10 the raw 0.05 rad is raised to 5 degrees, giving 72 samples.
            var sampleStep = Mathf.Clamp(
                0.5f / searchRadius,
                5f * Mathf.Deg2Rad,
                20f * Mathf.Deg2Rad);
            var sampleCount = Mathf.CeilToInt((Mathf.PI * 2f) / sampleStep);

            for (var sample = 0; sample < sampleCount; sample++)
            {
                // Sample 0 is angle 0, the ring point directly toward preferredPosition, so it is
                // the nearest point on its ring.
                var angle = sample * Mathf.PI * 2f / sampleCount;
                if (angle > Mathf.PI)
                {
                    angle -= Mathf.PI * 2f;
                }

                var direction = outward * Mathf.Cos(angle)
                    + lateral * Mathf.Sin(angle);
                var candidate = lookTarget + direction * searchRadius;
                // Forcing the preferred height keeps the sort key purely horizontal.
                candidate.y = preferredPosition.y;

                var flatOffset = Vector3.ProjectOnPlane(
                    candidate - preferredPosition,
                    Vector3.up);
                searchPositions.Add((candidate, flatOffset.sqrMagnitude));
            }
        }

        // Mirrored samples at ±angle have equal distances, and List.Sort is not stable, so their
        // relative order is not fixed.
        searchPositions.Sort((left, right) => left.DistanceSquared.CompareTo(right.DistanceSquared));

        var ordered = new Vector3[searchPositions.Count];
        for (var index = 0; index < searchPositions.Count; index++)
        {
            ordered[index] = searchPositions[index].Position;
        }

        return ordered;
    }

    /// <summary>
    /// Returns grid points spaced by step inside a disc of the given radius, nearest first. Ties
    /// are broken by smaller |y|, then by x, then by y. For radius 1 and step 0.5, 13 of the 25
    /// grid points pass the disc test. (0,0) comes first, then (-0.5,0) and (0.5,0) ahead of
    /// (0,-0.5) and (0,0.5). Points such as (1,0.5), with squared length 1.25, are dropped.
    /// </summary>
    private static Vector2[] CreateRadialOffsets(float radius, float step)
    {
        var offsets = new List<Vector2>();
        // Rounding can let the grid reach past the radius, but the disc test below still trims it.
        var maxStep = Mathf.RoundToInt(radius / step);

        for (var xStep = -maxStep; xStep <= maxStep; xStep++)
        {
            for (var yStep = -maxStep; yStep <= maxStep; yStep++)
            {
                var offset = new Vector2(xStep * step, yStep * step);
                if (offset.sqrMagnitude <= radius * radius)
                {
                    offsets.Add(offset);
                }
            }
        }

        offsets.Sort((left, right) =>
        {
            var result = left.sqrMagnitude.CompareTo(right.sqrMagnitude);
            if (result != 0)
            {
                return result;
            }

            result = Mathf.Abs(left.y).CompareTo(Mathf.Abs(right.y));
            if (result != 0)
            {
                return result;
            }

            result = left.x.CompareTo(right.x);
            return result != 0 ? result : left.y.CompareTo(right.y);
        });

        return offsets.ToArray();
    }

    /// <summary>
    /// Returns offsets along x only: zero first, then left and right pairs moving outward. Radius 1
    /// with step 0.5 gives (0,0), (-0.5,0), (0.5,0), (-1,0), (1,0).
    /// </summary>
    private static Vector2[] CreateLateralOffsets(float radius, float step)
    {
        var offsets = new List<Vector2> { Vector2.zero };
        var maxStep = Mathf.RoundToInt(radius / step);

        for (var distance = 1; distance <= maxStep; distance++)
        {
            offsets.Add(new Vector2(-distance * step, 0f));
            offsets.Add(new Vector2(distance * step, 0f));
        }

        return offsets.ToArray();
    }

    /// <summary>
    /// Network-instantiates the keeper NPC two units above the placement ground and wraps it in a
    /// CampShop, together with its backpack inventory and the luggage placements used later for
    /// displays.
    /// </summary>
    private CampShop CreateShop(
        int shopId,
        ShopPlacement placement,
        NpcAppearance appearance)
    {
        // Both zombie variants use the "MushroomZombie" prefab and every other variant uses
        // "Character". The appearance travels as instantiation data, so every client receives it
        // with the spawn.
        var npc = PhotonNetwork.Instantiate(
            appearance.Variant is NpcVariant.MushroomZombie or NpcVariant.PlayerZombie
                ? "MushroomZombie"
                : "Character",
            placement.NpcGround + Vector3.up * 2f,
            placement.NpcRotation,
            data: appearance.ToInstantiationData());
        var inventory = npc.GetComponent<ShopBackpackInventory>();
        return new CampShop(
            shopId,
            npc,
            inventory,
            appearance.Variant,
            placement.Luggage);
    }

    /// <summary>
    /// Turns the NPC's head toward the nearest living player in front of its body. Candidates with
    /// a dot product of zero or less against the body's forward direction are behind it and
    /// skipped. Candidates within 0.1 horizontally of the NPC are also skipped. If no one
    /// qualifies, or the heads nearly coincide, the look is left unchanged.
    /// </summary>
    private void ApplyNpcLook(GameObject npc)
    {
        var character = npc.GetComponent<Character>();
        var bodyForward = npc.transform.rotation * Vector3.forward;
        Character target = null;
        var bestDistance = float.MaxValue;

        foreach (var candidate in PlayerHandler.GetAllPlayerCharacters())
        {
            if (candidate.data.dead)
            {
                continue;
            }

            var offset = candidate.Center - character.Center;
            var horizontal = Vector3.ProjectOnPlane(offset, Vector3.up);
            if (horizontal.sqrMagnitude < 0.01f
                || Vector3.Dot(bodyForward, horizontal.normalized) <= 0f
                || offset.sqrMagnitude >= bestDistance)
            {
                continue;
            }

            target = candidate;
            bestDistance = offset.sqrMagnitude;
        }

        if (target == null)
        {
            return;
        }

        var toTarget = target.Head - character.Head;
        if (toTarget.sqrMagnitude < 0.01f)
        {
            return;
        }

        var horizontalTarget = Vector3.ProjectOnPlane(toTarget, Vector3.up);
        if (horizontalTarget.sqrMagnitude < 0.01f)
        {
            return;
        }

        var worldRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
        var euler = worldRotation.eulerAngles;
        // eulerAngles reports pitch in [0, 360), so values above 180 are folded to negative.
        // Looking 10° upward reads 350, becomes -10, and is stored as a pitch of +10.
        if (euler.x > 180f)
        {
            euler.x -= 360f;
        }

        // lookValues holds (yaw, pitch). The character's look directions are then recomputed
        // through the reflected method so the new values take effect.
        character.data.lookValues = new Vector2(euler.y, -euler.x);
        RecalculateLookDirectionsMethod.Invoke(character, null);
    }

    /// <summary>
    /// Region and Progress are set before any products spawn because pricing reads shop.Progress
    /// and source tags read shop.Region. Luggage is spawned before products because products
    /// iterate shop.Containers.
    /// </summary>
    private void ActivateDepartureShop(CampShop shop, RouteRegion region)
    {
        ClearDepartureDisplays(shop);
        shop.Region = region;
        shop.Progress = campfireLightOrdinal;

        shop.RecycleRequests.Clear();
        SpawnLuggageDisplays(shop);
        SpawnShopProducts(shop);
        CreateRecycleRequests(shop);
        CreateSettlementScrolls(shop);
        TryOpenShopStock();
    }

    /// <summary>
    /// The first loop spawns every luggage. The second resolves each one's display slots so that
    /// luggageSpawnLayouts is filled before products look up slots.
    /// </summary>
    private void SpawnLuggageDisplays(CampShop shop)
    {
        var shopVariant = ShopVariants.For(shop.Variant);
        var containers = new Luggage[shop.DisplayLuggage.Length];

        for (var index = 0; index < containers.Length; index++)
        {
            containers[index] = SpawnDisplayLuggage(
                shop.DisplayLuggage[index],
                shopVariant.ApplyGhostMaterial);
            shop.Containers.Add(containers[index]);
        }

        for (var index = 0; index < containers.Length; index++)
        {
            var container = containers[index];
            // The returned list is discarded; the call is made so the slots get cached.
            GetDisplaySlots(container, GetDisplayLayout(shopVariant, container, index));
        }
    }

    /// <summary>
    /// The container index selects both the variant's source list and its layout, so the variant
    /// needs at least as many Sources and Layouts entries as there are containers.
    /// </summary>
    private void SpawnShopProducts(CampShop shop)
    {
        var shopVariant = ShopVariants.For(shop.Variant);

        for (var index = 0; index < shop.Containers.Count; index++)
        {
            var container = shop.Containers[index];
            SpawnBoxProducts(
                shop,
                container,
                index,
                GetDisplayLayout(shopVariant, container, index),
                shopVariant.Sources[index],
                shopVariant.FixedProducts);
        }
    }

    /// <summary>
    /// Clown luggage with no source list always uses the Big layout, whatever layout the variant
    /// names for that index.
    /// </summary>
    private static LuggageLayout GetDisplayLayout(
        ShopVariant shopVariant,
        Luggage container,
        int index) =>
        shopVariant.Sources[index] == null && IsClownLuggage(container)
            ? LuggageLayout.Big
            : shopVariant.Layouts[index];

    /// <summary>
    /// Spawns Count copies of each offer. The repeat index shifts each copy sideways.
    /// </summary>
    private void SpawnBlindBoxes(CampShop shop, IReadOnlyList<BlindBoxOffer> offers)
    {
        for (var offerIndex = 0; offerIndex < offers.Count; offerIndex++)
        {
            for (var repeat = 0; repeat < offers[offerIndex].Count; repeat++)
            {
                SpawnBlindBox(shop, offers[offerIndex], offerIndex, repeat);
            }
        }
    }

    private void SpawnBlindBox(
        CampShop shop,
        BlindBoxOffer offer,
        int index,
        int repeatIndex = 0)
    {
        // The first offer sits 2 to the NPC's right, and every other offer sits 2 to its left.
        // Repeated copies move further right by 0.6 each time.
        var sideOffset = index == 0 ? 2f : -2f;
        // Each box spawns one unit above the NPC, oriented along the NPC's forward direction.
        var item = GiftItemRegistry.Spawn(
            shop.Npc.transform.position
                + shop.Npc.transform.right * sideOffset
                + shop.Npc.transform.right * repeatIndex * 0.6f
                + Vector3.up,
            shop.Npc.transform.forward,
            offer.Kind);
        item.itemState = ItemState.Held;
        var giftInfo = GiftItemRegistry.GetInfo(offer.Kind);
        // The offer and its index are stored on the display so that buying the box can spawn a
        // replacement of the same offer in the same place.
        RegisterDisplay(
            shop,
            item,
            new ShopProduct(item, giftInfo.Price, giftInfo.Discounted),
            null,
            0,
            1,
            null,
            offer,
            index);
        shop.Npc.GetComponent<Character>().PlayPoofVFX(item.Center());
    }

    /// <summary>
    /// Fills one luggage in priority order. Fixed products for this container come first, then
    /// weighted sources, then the clown luggage's own pool with the Stock tag. Next come random
    /// vanilla loot for non-original layouts, and finally the luggage's native SpawnItems for the
    /// original layout.
    /// </summary>
    private void SpawnBoxProducts(
        CampShop shop,
        Luggage container,
        int containerIndex,
        LuggageLayout layout,
        IReadOnlyList<ShopSource> sources,
        IReadOnlyList<FixedProduct> fixedProducts)
    {
        var spots = GetDisplaySlots(container, layout);
        // If any fixed product targets this container, nothing else is spawned in it, so slots
        // without a fixed product stay empty.
        var handledFixed = false;

        for (var index = 0; index < fixedProducts.Count; index++)
        {
            var product = fixedProducts[index];
            if (product.BoxIndex != containerIndex)
            {
                continue;
            }

            handledFixed = true;
            ItemDatabase.TryGetItem(product.ItemName, out var item);
            RegisterLuggageProduct(
                shop,
                container,
                new ShopProduct(
                    item,
                    ContractCatalog.GetBuyPrice(item, shop.Progress, null),
                    false),
                product.SlotIndex,
                1);
        }

        if (handledFixed)
        {
            return;
        }

        if (sources != null)
        {
            SpawnSourceProducts(shop, container, spots, sources);
            return;
        }

        if (IsClownLuggage(container)) {
            for (var slot = 0; slot < spots.Count; slot++) {
                var item = ContractCatalog.DrawProduct(
                    random,
                    container.spawnPool,
                    ModTag.Stock,
                    null);
                RegisterLuggageProduct(
                    shop,
                    container,
                    new ShopProduct(item, ContractCatalog.GetBuyPrice(item, shop.Progress, null), false),
                    slot,
                    1);
            }

            return;
        }

        // Non-original layouts draw one loot template per slot. Price uses the spawned item's
        // data.
        if (layout != LuggageLayout.Original)
        {
            for (var slot = 0; slot < spots.Count; slot++)
            {
                var vanillaTemplate = LootData
                    .GetRandomItems(container.spawnPool, 1, true, container.fallbackSpawn)[0]
                    .GetComponent<Item>();
                var item = SpawnDisplayItem(container, vanillaTemplate, slot);
                RegisterDisplay(
                    shop,
                    item,
                    new ShopProduct(
                        item,
                        ContractCatalog.GetBuyPrice(item, shop.Progress, item.data),
                        false),
                    null,
                    slot,
                    1,
                    container);
            }

            return;
        }

        // The native spawner fills the spots itself. EnsureItemData runs before pricing because
        // the price is read from item.data.
        var items = container.SpawnItems(spots);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index].GetComponent<Item>();
            EnsureItemData(item);
            RegisterDisplay(
                shop,
                item,
                new ShopProduct(
                    item,
                    ContractCatalog.GetBuyPrice(item, shop.Progress, item.data),
                    false),
                null,
                index,
                1,
                container);
        }
    }

    /// <summary>
    /// Fills every slot through weighted selection over sources. With weights 3 and 1 the total is
    /// 4. A draw of 2.5 goes below zero after subtracting 3 and picks the first source. A draw of
    /// 3.5 leaves 0.5, then drops to -0.5 and picks the second. If rounding never drives the draw
    /// below zero, the last source stays selected.
    /// </summary>
    private void SpawnSourceProducts(
        CampShop shop,
        Luggage container,
        List<Transform> spots,
        IReadOnlyList<ShopSource> sources)
    {
        var total = 0d;
        foreach (var source in sources)
        {
            total += source.Weight;
        }

        for (var slot = 0; slot < spots.Count; slot++)
        {
            var draw = random.NextDouble() * total;
            var selected = sources[0];
            foreach (var source in sources)
            {
                selected = source;
                draw -= source.Weight;
                if (draw < 0)
                {
                    break;
                }
            }

            var item = ContractCatalog.DrawProduct(
                random,
                selected.Pool,
                selected.Tags(shop.Region),
                selected.Filter);
            // Integer math truncates: a price of 25 at 60 percent gives 15, and a price of 1 at 60
            // percent gives 0. That 0 is then raised to 1 below. The product is marked discounted
            // whenever the percent is under 100.
            var basePrice = ContractCatalog.GetBuyPrice(item, shop.Progress, null) * selected.PricePercent / 100;
            RegisterLuggageProduct(
                shop,
                container,
                new ShopProduct(item, Math.Max(1, basePrice), selected.PricePercent < 100),
                slot,
                1);
        }
    }

    /// <summary>
    /// Sells a displayed product while its shop is Open. Price comes from GetPurchasePrice,
    /// including any greedy-sash discount. If coins fall short, the keeper plays a refusal emote
    /// and nothing changes. Otherwise a fresh item is spawned 0.6 along the buyer's look direction
    /// and one unit up. The display's instance data is copied onto it for all clients, and pickup
    /// is requested for the buyer. Coins are deducted and published, and the display is removed.
    /// The emote and the refill below use departureShop rather than display.Shop.
    /// </summary>
    private void Purchase(Character buyer, DisplayItem display)
    {
        var product = display.Product;
        if (product == null || display.Shop.StockState != ShopStockState.Open)
        {
            return;
        }

        var isGift = GiftItemRegistry.IsGift(product.Item);
        var teamHasGreedySash = TeamHasGreedySash();
        var price = GetPurchasePrice(product, teamHasGreedySash);
        log.LogInfo($"Purchase price check: greedy={teamHasGreedySash}, "
            + $"base={product.Price}, "
            + $"effective={price}, "
            + $"item={product.Item.gameObject.name}");
        if (coins < price)
        {
            departureShop.Npc.GetComponent<KeeperActionController>()
                .Play("A_Scout_Emote_Nono");
            return;
        }

        var position = buyer.Center + buyer.data.lookDirection.normalized
                    * 0.6f
                + Vector3.up;
        ItemDatabase.TryGetItem(product.Item.itemID, out var prefab);

        var item = isGift
            ? GiftItemRegistry.Spawn(
                position,
                buyer.data.lookDirection.normalized,
                GiftItemRegistry.GetKind(display.Item))
            : PhotonNetwork.InstantiateItemRoom(
                prefab.gameObject.name,
                position,
                Quaternion.LookRotation(
                    buyer.data.lookDirection.normalized,
                    Vector3.up),
                true).GetComponent<Item>();
        item.itemState = ItemState.Ground;
        item.photonView.RPC(
            "SetItemInstanceDataRPC",
            RpcTarget.All,
            display.Item.data);
        item.RequestPickup(buyer.photonView);
        coins -= price;
        PublishCoinChange(-price, false);
        RemoveDisplay(display, true, PaperBurnStyle.None);
        departureShop.Npc.GetComponent<KeeperActionController>()
            .Play("A_Scout_Emote_ThumbsUp");

        // Gifts respawn their blind-box offer. Peak shops put the same product back at the same
        // spot with an unchanged sale count. Elsewhere a restock happens only by chance, for
        // restockable products below MaxProductStock sales, and each restock raises the sale count
        // by one.
        if (isGift)
        {
            SpawnBlindBox(
                departureShop,
                display.BlindBox.Value,
                display.BlindBoxIndex,
                0);
        }
        else
        {
            if (departureShop.Region == RouteRegion.Peak)
            {
                RegisterLuggageProduct(
                    departureShop,
                    display.Container,
                    product,
                    display.SpotIndex,
                    display.SaleCount);
            }
            else if (display.SaleCount < MaxProductStock
                && ContractCatalog.IsRestockableProduct(product.Item)
                && random.NextDouble() < FoodRestockChance)
            {
                var restockItem = ContractCatalog.ChooseRestockItem(product.Item, random);
                var restockPrice = ContractCatalog.GetBuyPrice(
                    restockItem,
                    departureShop.Progress,
                    null);
                var playerDiscount = departureShop.Variant == NpcVariant.PlayerZombie
                    && ContractCatalog.IsNaturalFood(restockItem);
                if (playerDiscount)
                {
                    // Player-zombie keepers sell natural food at 60 percent. For example, 12
                    // becomes 720 / 100 = 7, with a floor of 1.
                    restockPrice = Math.Max(1, restockPrice * 60 / 100);
                }

                var restockProduct = new ShopProduct(
                    restockItem,
                    restockPrice,
                    playerDiscount);
                RegisterLuggageProduct(
                    departureShop,
                    display.Container,
                    restockProduct,
                    display.SpotIndex,
                    display.SaleCount + 1);
            }
        }

        log.LogInfo($"Bought {product.Item.gameObject.name}: -{price} "
                    + $"(base {product.Price}, balance {coins})");
    }

    /// <summary>
    /// A null product costs 0. With the sash active, integer math applies the percent. If the
    /// percent were 50, a base of 10 would give 5, and a base of 1 would give 0, raised to 1.
    /// </summary>
    private static int GetPurchasePrice(ShopProduct product, bool greedyDiscountActive)
    {
        if (product == null)
        {
            return 0;
        }

        var basePrice = product.Price;
        return !greedyDiscountActive
            ? basePrice
            : Math.Max(1, (basePrice * GreedySashPricePercent) / 100);
    }

    /// <summary>
    /// Checks, in order, the local equip flag, each room player's saved sash index, and each
    /// character's sash renderer. It returns on the first match. A negative registry index means
    /// the greedy sash is not known, so the answer is false without further checks.
    /// </summary>
    private static bool TeamHasGreedySash()
    {
        if (GreedyAscentRegistry.GreedySashIndex < 0)
        {
            return false;
        }

        if (GreedyAscentRegistry.LocalGreedyEquipped)
        {
            return true;
        }

        var persistentData = GameHandler.GetService<PersistentPlayerDataService>();
        if (persistentData != null)
        {
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player == null)
                {
                    continue;
                }

                var data = persistentData.GetPlayerData(player);
                if (data != null && GreedyAscentRegistry.IsGreedySashIndex(CharacterCustomization.GetSashIndex(data)))
                {
                    return true;
                }
            }
        }

        for (var i = 0; i < Character.AllCharacters.Count; i++)
        {
            var character = Character.AllCharacters[i];
            if (character == null)
            {
                continue;
            }

            var renderer = character.refs?.customization?.refs?.sashRenderer;
            if (renderer != null && GreedyAscentRegistry.RendererUsesGreedySash(renderer))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sells the helicopter ticket for a flat price from the display's own shop. It sets
    /// helicopterTicketPurchased, burns the paper in gold, and asks every scout statue to
    /// re-evaluate.
    /// </summary>
    private void PurchaseHelicopterTicket(Character buyer, DisplayItem display)
    {
        if (display.SpecialType != SpecialDisplayType.HelicopterTicket
            || display.Shop.StockState != ShopStockState.Open) return;
        if (coins < HelicopterTicketPrice)
        {
            display.Shop.Npc.GetComponent<KeeperActionController>()
                .Play("A_Scout_Emote_Nono");
            return;
        }

        coins -= HelicopterTicketPrice;
        PublishCoinChange(-HelicopterTicketPrice, false);
        helicopterTicketPurchased = true;
        RemoveDisplay(
            display,
            true,
            PaperBurnStyle.Gold);
        display.Shop.Npc.GetComponent<KeeperActionController>()
            .Play("A_Scout_Emote_ThumbsUp");
        RecheckGreedyScoutStatues();
        log.LogInfo(
            $"Bought helicopter ticket: -{HelicopterTicketPrice} "
                    + $"(balance {coins})");
    }

    /// <summary>
    /// Offers one helicopter ticket on the second luggage of a peak shop,
    /// unless that shop already shows one.
    /// </summary>
    private void SpawnHelicopterTicket(CampShop shop)
    {
        if (shop == null
            || shop.Region != RouteRegion.Peak
            || shop.Containers.Count < 2)
        {
            return;
        }

        for (var index = 0; index < shop.Displays.Count; index++)
        {
            if (shop.Displays[index].SpecialType
                == SpecialDisplayType.HelicopterTicket)
            {
                return;
            }
        }

        // The ticket stands above the second luggage. Index 0 of a count of 1 gives zero lateral
        // offset, so it is centred.
        var container = shop.Containers[1];
        var position = GetStandingPaperPosition(shop, container, 0, 1);
        var item = SpawnDisplayItem(
            container,
            BingBongContractVisuals.OpenPage,
            position,
            Quaternion.identity,
            null);
        AlignStandingPaper((Guidebook)item, shop, position);
        BingBongContractPageVisual.AttachTicket((Guidebook)item);
        // Registered with no product and a blind-box index of -1. The special type routes
        // purchases to PurchaseHelicopterTicket.
        RegisterDisplay(
            shop,
            item,
            null,
            null,
            0,
            1,
            container,
            null,
            -1,
            SpecialDisplayType.HelicopterTicket);
        PlayGoldenPoof(shop.Npc.GetComponent<Character>(), item.Center());
    }

    /// <summary>
    /// Calls ScoutStatue's OnAmuletsChanged through reflection on every statue, inactive ones
    /// included. If the method cannot be found, nothing happens.
    /// </summary>
    private void RecheckGreedyScoutStatues()
    {
        var method = AccessTools.Method(
            typeof(ScoutStatue),
            "OnAmuletsChanged");
        if (method == null)
        {
            return;
        }

        var statues = UnityEngine.Object.FindObjectsByType<ScoutStatue>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (var index = 0; index < statues.Length; index++)
        {
            method.Invoke(statues[index], null);
        }
    }

    /// <summary>
    /// Returns the display nearest to point within PingTargetRadius, comparing squared distances.
    /// The limit tightens to each new best. Displays whose item is gone are skipped. Product
    /// displays are skipped while their shop is not Open, but product-less special displays stay
    /// selectable.
    /// </summary>
    private DisplayItem FindDisplay(Vector3 point)
    {
        DisplayItem nearest = null;
        var maxDistance = PingTargetRadius * PingTargetRadius;

        foreach (var display in displays.Values)
        {
            if (display.Item == null || display.Product != null && display.Shop.StockState != ShopStockState.Open)
            {
                continue;
            }

            var distance = (display.Item.transform.position - point).sqrMagnitude;
            if (distance > maxDistance)
            {
                continue;
            }

            nearest = display;
            maxDistance = distance;
        }

        return nearest;
    }

    /// <summary>
    /// Only the departure shop can match, identified by its backpack's PhotonView ID. Any other ID
    /// returns null.
    /// </summary>
    private CampShop FindShop(int backpackViewId)
    {
        return departureShop != null && departureShop.Inventory.photonView.ViewID == backpackViewId
            ? departureShop
            : null;
    }

    /// <summary>
    /// Anchors the keeper and stops its ragdoll parts from colliding with characters or default
    /// geometry. It then adds a kinematic capsule on the Character layer, below the body centre at
    /// local height -1.1, so players bump into it instead.
    /// </summary>
    public static void ConfigureShopNpcCollision(Character character)
    {
        KeeperPositionAnchor.Attach(character);

        foreach (Bodypart bodypart in character.refs.ragdoll.partList)
        {
            bodypart.Rig.includeLayers = LayerMask.GetMask();
            bodypart.Rig.excludeLayers = HelperFunctions.CharacterAndDefaultMask;
        }

        var blocker = new GameObject("Keeper Player Blocker")
        {
            layer = LayerMask.NameToLayer("Character")
        };
        blocker.transform.SetParent(character.transform, false);
        var relativeCenter = character.transform.InverseTransformPoint(character.Center);
        blocker.transform.localPosition = new Vector3(
            relativeCenter.x,
            -1.1f,
            relativeCenter.z);

        var collider = blocker.AddComponent<CapsuleCollider>();
        collider.radius = CampfireNpcCapsuleRadius;
        collider.height = CampfireNpcCapsuleHeight;

        var body = blocker.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        body.includeLayers = HelperFunctions.CharacterMask;
        // The blocker interacts only with the character layers and excludes every other layer.
        body.excludeLayers = ~HelperFunctions.CharacterMask.value;
    }

    /// <summary>
    /// Places an item at a cached slot. The cache entry for this container must already exist,
    /// which GetDisplaySlots provides. The entry's pose source is passed along so borrowed layouts
    /// can map their tilt target.
    /// </summary>
    private Item SpawnDisplayItem(
        Luggage container,
        Item prefab,
        int spotIndex)
    {
        var layout = luggageSpawnLayouts[container];
        var spot = layout.spawnSpots[spotIndex];
        return SpawnDisplayItem(
            container,
            prefab,
            spot.position,
            spot.rotation,
            layout.layoutSource);
    }

    /// <summary>
    /// Items whose loot spawn locations overlap OriginalLuggageSpawnPools, when a pose source
    /// exists, get the luggage-style pose: tilted toward the source's up-target, centred if the
    /// source centres items, then passed through the luggage's offset-spawn routine. All other
    /// items are just centred on the position. Every item then gets a special pose, item data and
    /// the spawner's physics setup.
    /// </summary>
    private Item SpawnDisplayItem(
        Luggage container,
        Item prefab,
        Vector3 position,
        Quaternion rotation,
        Luggage poseSource)
    {
        var lootData = prefab.GetComponent<LootData>();
        var offsetSpawn = poseSource != null
            && lootData != null
            && (lootData.spawnLocations & OriginalLuggageSpawnPools) != 0;

        var item = PhotonNetwork.InstantiateItemRoom(
            prefab.gameObject.name,
            position,
            rotation,
            true).GetComponent<Item>();

        if (offsetSpawn)
        {
            if (poseSource.spawnUpTowardsTarget != null)
            {
                // When the pose source is a different luggage, the target is converted from the
                // source's local space into this container's space, so the tilt matches the
                // borrowed layout.
                var target = poseSource == container
                    ? poseSource.spawnUpTowardsTarget.position
                    : container.transform.TransformPoint(
                        poseSource.transform.InverseTransformPoint(
                            poseSource.spawnUpTowardsTarget.position));
                item.transform.up = (target - item.transform.position).normalized;
            }

            if (poseSource.centerItemsVisually)
            {
                item.transform.position += position - item.Center();
            }

            LuggageOffsetSpawnMethod.Invoke(container, new object[] { item });
        }

        if (!offsetSpawn)
        {
            item.transform.position += position - item.Center();
        }

        ApplySpecialDisplayPose(item, prefab.gameObject.name, container);
        EnsureItemData(item);
        SpawnerInitializePhysicsMethod.Invoke(container, new object[] { item });
        return item;
    }

    /// <summary>
    /// Place standing papers above the luggage, spread sideways relative to
    /// the direction the NPC faces.
    /// </summary>
    private Vector3 GetStandingPaperPosition(
        CampShop shop,
        Luggage container,
        int displayIndex,
        int displayCount)
    {
        // Spreads papers sideways, perpendicular to the NPC's horizontal facing, centred over the
        // luggage bounds and StandingPaperHeight above their top. With three papers the offsets
        // are -1, 0 and +1 times StandingPaperSpacing.
        var bounds = HelperFunctions.GetTotalBounds(container.gameObject);
        var outward = Vector3.ProjectOnPlane(shop.Npc.transform.forward, Vector3.up);
        // A facing that is nearly vertical has no horizontal component, so world forward is used
        // instead.
        if (outward.sqrMagnitude < 0.0001f)
        {
            outward = Vector3.forward;
        }

        outward.Normalize();
        var lateral = Vector3.Cross(Vector3.up, outward).normalized;
        var lateralOffset = (displayIndex - (displayCount - 1) * 0.5f) * StandingPaperSpacing;
        return new Vector3(
            bounds.center.x,
            bounds.max.y + StandingPaperHeight,
            bounds.center.z)
            + lateral * lateralOffset;
    }

    /// <summary>
    /// Turn the page so its book transform faces back along the NPC's outward
    /// direction, centre it on the target and pin it kinematic for everyone.
    /// </summary>
    private static void AlignStandingPaper(
        Guidebook page,
        CampShop shop,
        Vector3 targetCenter)
    {
        var outward = Vector3.ProjectOnPlane(shop.Npc.transform.forward, Vector3.up);
        if (outward.sqrMagnitude < 0.0001f)
        {
            outward = Vector3.forward;
        }

        outward.Normalize();
        var pageTransform = page.bookTransform != null
            ? page.bookTransform
            : page.transform;
        // Measures the book transform's rotation relative to the root, so the root can be rotated
        // until the book itself faces -outward.
        var pageLocalRotation = Quaternion.Inverse(page.transform.rotation)
            * pageTransform.rotation;
        var desiredRotation = Quaternion.LookRotation(-outward, Vector3.up);
        page.transform.rotation = desiredRotation
            * Quaternion.Inverse(pageLocalRotation);
        // Moving by the difference between the target and the current centre puts the page's
        // visual centre on the target.
        page.transform.position += targetCenter - page.Center();

        // A ViewID of 0 means no network identity has been assigned. The buffered RPC also reaches
        // players who join later.
        if (page.photonView != null && page.photonView.ViewID != 0
            && PhotonNetwork.InRoom)
        {
            page.photonView.RPC(
                "SetKinematicRPC",
                RpcTarget.AllBuffered,
                true,
                page.transform.position,
                page.transform.rotation);
        }
    }

    /// <summary>
    /// Reuses the character's poof particle system and sounds at the given position, tinted with
    /// TicketGold. It does nothing when the character or its poof is missing.
    /// </summary>
    private static void PlayGoldenPoof(Character source, Vector3 position)
    {
        if (source == null || source.refs?.poof == null)
        {
            return;
        }

        source.refs.poof.transform.position = position;
        var poofMain = source.refs.poof.main;
        poofMain.startColor = TicketGold;
        source.refs.poof.Play();
        for (var index = 0; index < source.poofSFX.Length; index++)
        {
            source.poofSFX[index].Play(position);
        }
    }

    /// <summary>
    /// Spawns the product's item at the given slot of the luggage and registers it. saleCount
    /// carries restock history forward.
    /// </summary>
    private void RegisterLuggageProduct(
        CampShop shop,
        Luggage container,
        ShopProduct product,
        int spotIndex,
        int saleCount = 1)
    {
        var item = SpawnDisplayItem(container, product.Item, spotIndex);
        RegisterDisplay(shop, item, product, null, spotIndex, saleCount, container);
    }

    /// <summary>
    /// Returns the cached slots for a luggage, or builds them. Original layouts use the luggage's
    /// own spawn spots, with the luggage as its own pose source. Other layouts copy slot positions
    /// from the LuggageBig prefab: Big uses its GetSpawnSpots result, LargestBig uses the largest
    /// weighted slot set, and any other layout uses its plain spawnSpots.
    /// </summary>
    private List<Transform> GetDisplaySlots(
        Luggage container,
        LuggageLayout layout)
    {
        if (luggageSpawnLayouts.TryGetValue(container, out var entry))
        {
            return entry.spawnSpots;
        }

        if (layout is LuggageLayout.Original)
        {
            var nativeSlots = (List<Transform>)LuggageGetSpawnSpotsMethod.Invoke(container, null);
            luggageSpawnLayouts[container] = (nativeSlots, container);
            return nativeSlots;
        }

        var layoutSource = LoadLuggagePrefab("0_Items/LuggageBig");
        var sourceSlots = layout == LuggageLayout.Big
            ? (List<Transform>)LuggageGetSpawnSpotsMethod.Invoke(layoutSource, null)
            : layoutSource.spawnSpots;
        if (layout == LuggageLayout.LargestBig)
        {
            for (var weightedIndex = 0;
                weightedIndex < layoutSource.weightedSpawnSpots.Count;
                weightedIndex++)
            {
                var candidate = layoutSource.weightedSpawnSpots[weightedIndex].spawnSpots;
                // Only a strictly larger set replaces the current one, so ties keep the earlier
                // set. The starting set is the prefab's plain spawnSpots.
                if (candidate.Count > sourceSlots.Count)
                {
                    sourceSlots = candidate;
                }
            }
        }

        var slots = new List<Transform>(sourceSlots.Count);
        for (var index = 0; index < sourceSlots.Count; index++)
        {
            var sourceSlot = sourceSlots[index];
            // Each slot is a new child of the container, placed and rotated relative to the
            // container the same way the source slot sits relative to the prefab root.
            var slot = new GameObject("BingBong Display Slot").transform;
            slot.SetParent(container.transform, false);
            slot.localPosition = layoutSource.transform.InverseTransformPoint(sourceSlot.position);
            slot.localRotation = Quaternion.Inverse(layoutSource.transform.rotation) * sourceSlot.rotation;
            slots.Add(slot);
        }

        // The prefab is cached as the pose source, which SpawnDisplayItem uses to map its tilt
        // target onto this container.
        luggageSpawnLayouts[container] = (slots, layoutSource);
        return slots;
    }
}
