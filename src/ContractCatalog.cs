/*
 * Loads an item catalog and a table of special task rewards from CSV files under the BepInEx
 * config folder, writing the embedded default file there first when it is missing. It then uses
 * them to price items and to draw random contract offers. Catalog rows are joined to the game's
 * ItemDatabase by prefab name and indexed by prefab name and item ID in static collections.
 * Loading is lazy: EnsureItems does nothing until the database has objects, and EnsureAncientItems
 * caches the legendary item box pool on first use. BuildContracts assembles an offer list from the
 * collection, transport and special builders, and GetBuyPrice is the basis for the sell, recycle
 * and transport values. InitializeTable should run once per process, because the reward table is
 * filled with Dictionary.Add and a second load would throw on the repeated task names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zorro.Core;

namespace BingBongContracts
{
    /// <summary>
    /// All state below is static and shared by every caller, and no member takes a lock.
    /// </summary>
    internal static class ContractCatalog
    {
        /// <summary>
        /// One catalog CSV row resolved to the matching game Item, holding the pricing numbers and
        /// tag flags the contract builders filter on.
        /// </summary>
        internal sealed class CatalogItem
        {
            /// <summary>
            /// The database Item whose gameObject name equals the row's first cell exactly
            /// (ordinal), after trimming.
            /// </summary>
            public Item Item;
            /// <summary>
            /// Column 3. Null when the cell is blank or not an integer; such entries price at 0 and
            /// FindItems never returns them.
            /// </summary>
            public int? BasePrice;
            /// <summary>
            /// Column 4, added once per point of shop or delivery progress in GetBuyPrice; 0 when
            /// blank.
            /// </summary>
            public int ProgressPriceStep;
            /// <summary>
            /// Column 5. Besides adding to transport and collection rewards, having any value lets
            /// a non-PeakStore entry pass the tag search in FindItems and is required by
            /// ChooseAncientItem.
            /// </summary>
            public int? TransportWeightBonus;
            /// <summary>
            /// Column 6, subtracted from a transport offer's Reward only; PenaltyRewardBase keeps
            /// the unreduced amount.
            /// </summary>
            public int TransportValueReverseAdjustment;
            /// <summary>
            /// Column 7, parsed by ParseTags, which may add the default Stock, RecycleRequest and
            /// Transport flags.
            /// </summary>
            public ModTag Tags;
            public bool HasPrice => BasePrice.HasValue;
        }

        /// <summary>
        /// Probability, compared with NextDouble, that ChooseHighValueRecycleItem first tries a
        /// legendary-pool item.
        /// </summary>
        private const double AncientRecycleChance = 0.10;
        /// <summary>
        /// Probability that ChooseOrdinaryRecycleItem first draws from items tagged for the next
        /// region's collection.
        /// </summary>
        private const double NextRegionRecycleChance = 0.60;
        /// <summary>
        /// Probability that BuildContracts replaces its first offer with a special collection when
        /// candidates exist.
        /// </summary>
        internal const double SpecialCollectionChance = 0.70;
        /// <summary>
        /// When both region and general special tasks are available, the chance that the region
        /// list is used.
        /// </summary>
        private const double RegionSpecialTaskChance = 0.70;
        /// <summary>
        /// Subfolder of BepInEx.Paths.ConfigPath that holds both CSV files; each is created from an
        /// embedded resource if absent.
        /// </summary>
        private const string CatalogDirectoryName = "BingBongContracts";
        private const string CatalogFileName = "CatalogItems.csv";
        private const string SpecialTaskFileName = "SpecialTasks.csv";
        /// <summary>
        /// IDs of every item in the legendary item box spawn pool, treated as ancient items; filled
        /// once by EnsureAncientItems.
        /// </summary>
        private static readonly HashSet<ushort> AncientItemIds = new HashSet<ushort>();
        /// <summary>
        /// Catalog entries in CSV order, which FindItems keeps, so a given Random seed and file
        /// give the same picks.
        /// </summary>
        internal static readonly List<CatalogItem> items = new List<CatalogItem>();
        /// <summary>
        /// Keyed by the raw prefab name; used to keep the first row per prefab and to find the
        /// plain twin of a poison mushroom.
        /// </summary>
        private static readonly Dictionary<string, CatalogItem> itemsByPrefab = new Dictionary<string, CatalogItem>(StringComparer.Ordinal);
        /// <summary>
        /// Filled by assignment, so a later row for a different prefab that shares an item ID
        /// replaces the earlier entry here.
        /// </summary>
        private static readonly Dictionary<ushort, CatalogItem> itemsById = new Dictionary<ushort, CatalogItem>();
        /// <summary>
        /// Task reward amounts read from the special task CSV; CreateSpecialContract falls back to
        /// built-in values for two tasks.
        /// </summary>
        private static readonly Dictionary<SpecialTaskId, int> specialTaskRewards = new Dictionary<SpecialTaskId, int>();
        /// <summary>
        /// Set only after a full catalog load; stays false while the ItemDatabase is empty so the
        /// load is retried on the next lookup.
        /// </summary>
        private static bool itemsLoaded;
        private static bool ancientItemsInitialized;
        /// <summary>
        /// Union of the seven regional collection flags; IsFoodOrMapHarvest treats any of them as a
        /// map harvest.
        /// </summary>
        private const ModTag CollectionTags = ModTag.CollectShore | ModTag.CollectTropics | ModTag.CollectRoots | ModTag.CollectAlpine | ModTag.CollectMesa | ModTag.CollectCaldera | ModTag.CollectGloom;
        /// <summary>
        /// Color family mask. Families are compared with == on the masked value, so an entry with
        /// two color flags forms a family of its own.
        /// </summary>
        private const ModTag ColorTags = ModTag.ColorMushroom | ModTag.ColorApple | ModTag.ColorBerrynana | ModTag.ColorClusterberry | ModTag.ColorKingberry | ModTag.ColorPrickleberry | ModTag.ColorShroomberry | ModTag.ColorWinterberry;

        /// <summary>
        /// EnsureItems may return false here if the item database is not ready; the catalog then
        /// loads on the first later lookup, while the reward table loads now regardless.
        /// </summary>
        public static void InitializeTable()
        {
            EnsureItems();
            LoadSpecialTaskRewards();
        }

        /// <summary>
        /// Maps the route segment index plus the current biome to a region. For example segment 2
        /// gives Mesa only when the biome is Mesa and Alpine otherwise; indexes below 0 or above 4
        /// give Peak.
        /// </summary>
        public static RouteRegion ResolveRegion(int routeSegmentIndex, Biome.BiomeType biome)
        {
            RouteRegion region;
            switch (routeSegmentIndex)
            {
                case 0:
                    region = RouteRegion.Shore;
                    break;
                case 1:
                    region = biome == Biome.BiomeType.Roots ? RouteRegion.Roots : RouteRegion.Tropics;
                    break;
                case 2:
                    region = biome == Biome.BiomeType.Mesa ? RouteRegion.Mesa : RouteRegion.Alpine;
                    break;
                case 3:
                    region = biome == Biome.BiomeType.Krakenreach ? RouteRegion.Gloom : RouteRegion.Caldera;
                    break;
                case 4:
                    region = biome == Biome.BiomeType.Krakenreach ? RouteRegion.Citadel : RouteRegion.Kiln;
                    break;
                default:
                    region = RouteRegion.Peak;
                    break;
            }

            return region;
        }

        /// <summary>
        /// Picks one item uniformly from catalog entries carrying every flag in tags, optionally
        /// limited to a spawn pool and a caller filter. The caller must make sure at least one
        /// candidate survives, since the final index into an empty list throws.
        /// </summary>
        public static Item DrawProduct(System.Random random, SpawnPool pool, ModTag tags, Func<Item, bool> filter = null)
        {
            // SpawnPool.Nothing means no pool restriction; otherwise only item IDs that the loot
            // table lists for that pool are allowed.
            HashSet<ushort> poolIds = pool == SpawnPool.Nothing
                ? null
                : new HashSet<ushort>(LootData.GetAllItemsInPool(pool).Select(item => item.itemID));

            // FindItems with a non-empty tag set only returns priced entries that are PeakStore or
            // have a transport weight bonus. When Stock is asked for, legendary-pool items are
            // dropped here as well.
            List<Item> candidates = FindItems(tags).Select(entry => entry.Item)
                .Where(item => (tags & ModTag.Stock) == 0 || !IsAncientItem(item))
                .Where(item => poolIds == null || poolIds.Contains(item.itemID))
                .Where(item => filter == null || filter(item))
                .ToList();
            return candidates[random.Next(candidates.Count)];
        }

        /// <summary>
        /// Returns at most three offers: a collection (or a transport when the region has no
        /// collection items), transports until two offers exist, then one special task. In Alpine,
        /// Gloom and eligible Mesa, a special collection may then overwrite the first slot.
        /// </summary>
        public static List<ContractOffer> BuildContracts(
            RouteRegion region,
            int rewardProgress,
            System.Random random,
            bool mesaSpecialCollectionEligible = false,
            bool multiplayer = false,
            int ascent = -1,
            bool hasStageAmulet = false,
            bool hasNapberry = true,
            ISet<SpecialTaskId> excludedSpecialTasks = null)
        {
            // Capacity 3 matches the most offers this method can add.
            List<ContractOffer> contracts = new List<ContractOffer>(3);
            // Returns null when the region has no non-special collection items, for example Kiln,
            // Citadel and Peak, whose CollectionTag is None.
            ContractOffer collectionContract = BuildCollectionContract(region, rewardProgress, random);
            if (collectionContract != null)
            {
                contracts.Add(collectionContract);
            }
            else
            {
                // The fallback keeps the first slot filled; it can still be null when the randomly
                // chosen transport bucket is empty.
                ContractOffer fallbackTransportContract = BuildTransportContract(rewardProgress, random);
                if (fallbackTransportContract != null)
                {
                    contracts.Add(fallbackTransportContract);
                }
            }

            // Transport picks are independent draws, so this offer can target the same item as the
            // fallback above.
            ContractOffer firstTransportContract = BuildTransportContract(rewardProgress, random);
            if (firstTransportContract != null)
            {
                contracts.Add(firstTransportContract);
            }

            // Only tops up to two offers and gives up at the first null, so an empty catalog ends
            // with fewer than two.
            while (contracts.Count < 2)
            {
                ContractOffer transportContract = BuildTransportContract(rewardProgress, random);
                if (transportContract == null)
                {
                    break;
                }

                contracts.Add(transportContract);
            }

            // Appended after the first two offers; null when every task is excluded or the chosen
            // task has no reward.
            ContractOffer specialContract = BuildSpecialContract(region, random, multiplayer, ascent, hasStageAmulet, excludedSpecialTasks);
            if (specialContract != null)
            {
                contracts.Add(specialContract);
            }

            // Alpine and Gloom always try a special collection; Mesa does so only when the caller
            // marks it eligible.
            bool tryMesaSpecialCollection = mesaSpecialCollectionEligible && region == RouteRegion.Mesa;
            if (!tryMesaSpecialCollection && region != RouteRegion.Alpine && region != RouteRegion.Gloom)
            {
                return contracts;
            }

            // The full regional list, special items included, is kept so the color family below
            // can mix special and ordinary items.
            List<CatalogItem> allCollectionCandidates = FindRegionCollectionItems(region);
            List<CatalogItem> specialCandidates = FindSpecialCollectionCandidates(allCollectionCandidates, region, hasNapberry);
            // A special candidate is chosen with probability SpecialCollectionChance, uniformly
            // among candidates.
            CatalogItem selectedSpecialTarget = specialCandidates.Count > 0 && random.NextDouble() < SpecialCollectionChance
                ? specialCandidates[random.Next(specialCandidates.Count)]
                : null;
            if (selectedSpecialTarget != null)
            {
                // The family is every regional item with exactly the same color mask; it always
                // includes the selected target itself.
                ModTag specialColor = selectedSpecialTarget.Tags & ColorTags;
                List<Item> colorFamily = specialColor == ModTag.None
                    ? null
                    : allCollectionCandidates
                        .Where(entry => (entry.Tags & ColorTags) == specialColor)
                        .Select(entry => entry.Item)
                        .ToList();
                // Count > 1 means at least one other member shares the color, giving a one-of-each
                // contract; otherwise the target alone is asked for once.
                ContractOffer specialCollectionContract = colorFamily != null && colorFamily.Count > 1
                    ? CreateCollectionContract(colorFamily, rewardProgress)
                    : CreateCollectionContract(selectedSpecialTarget.Item, 1, rewardProgress);
                // The Mesa flag lets callers tell this offer apart, since only Mesa needs
                // eligibility.
                specialCollectionContract.IsMesaSpecialCollection = region == RouteRegion.Mesa;
                // The special collection replaces the first offer instead of being added; with an
                // empty list it is dropped.
                if (contracts.Count > 0)
                {
                    contracts[0] = specialCollectionContract;
                }
            }

            return contracts;
        }

        /// <summary>
        /// Filters the region's collection items to those tagged SpecialCollection. In Alpine,
        /// Napberry is removed when hasNapberry is false, so it cannot become the target.
        /// </summary>
        private static List<CatalogItem> FindSpecialCollectionCandidates(List<CatalogItem> regionItems, RouteRegion region, bool hasNapberry)
        {
            List<CatalogItem> candidates = regionItems.Where(entry => Has(entry.Tags, ModTag.SpecialCollection)).ToList();
            if (region == RouteRegion.Alpine && !hasNapberry)
            {
                candidates.RemoveAll(entry => CleanPrefabName(entry.Item) == "Napberry");
            }

            return candidates;
        }

        /// <summary>
        /// Strips Unity's "(Clone)" suffix and trims, giving the prefab name for comparisons; null
        /// becomes an empty string.
        /// </summary>
        private static string CleanPrefabName(Item item)
        {
            return item == null
                ? string.Empty
                : item.gameObject.name.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Builds a special task offer with the reward from the loaded table. A task missing from
        /// the table uses a built-in amount for two tasks and otherwise yields null, which callers
        /// treat as not offerable.
        /// </summary>
        internal static ContractOffer CreateSpecialContract(
            SpecialTaskId task,
            string localizationKey,
            int requiredCount,
            Item visualItem = null)
        {
            if (!specialTaskRewards.TryGetValue(task, out int reward))
            {
                reward = task switch
                {
                    SpecialTaskId.ThrowDifferentBananaPeels => 35,
                    SpecialTaskId.ThrowDynamite => 40,
                    _ => 0
                };
                if (reward <= 0)
                {
                    return null;
                }
            }

            return new ContractOffer
            {
                Kind = ContractKind.Special,
                SpecialTask = task,
                SpecialTaskLocalizationKey = localizationKey,
                TargetItem = visualItem,
                RequiredCount = Math.Max(1, requiredCount),
                Reward = reward,
                PenaltyRewardBase = reward
            };
        }

        /// <summary>
        /// Recognises five mushroom prefabs by their cleaned names; null and any other name give
        /// false.
        /// </summary>
        internal static bool IsDeployableMushroom(Item item)
        {
            if (item == null)
            {
                return false;
            }

            string name = item.gameObject.name.Replace("(Clone)", string.Empty).Trim();
            return name == "BounceShroom" ||
                name == "CloudFungus" ||
                name == "HealingPuffShroom" ||
                name == "ShelfShroom" ||
                name == "WarpFungus";
        }

        /// <summary>
        /// Price = BasePrice + ProgressPriceStep × shopProgress + cooking adjustment, floored at 1.
        /// Example: base 20, step 3, progress 2, cooked amount 3 gives 20 + 6 − 5 = 21. Unknown or
        /// unpriced items return 0.
        /// </summary>
        public static int GetBuyPrice(Item item, int shopProgress, ItemInstanceData data = null)
        {
            CatalogItem entry = GetEntry(item);
            if (entry == null || !entry.HasPrice)
            {
                return 0;
            }

            return Math.Max(1, entry.BasePrice.Value + entry.ProgressPriceStep * shopProgress + GetCookingPriceAdjustment(data));
        }

        public static bool IsNaturalFood(Item item)
        {
            // True when the game item tags include a berry or mushroom flag; null gives false.
            return item != null && (item.itemTags & (Item.ItemTags.Berry | Item.ItemTags.Mushroom)) != 0;
        }

        public static bool IsPackagedFood(Item item)
        {
            return item != null && (item.itemTags & Item.ItemTags.PackagedFood) != 0;
        }

        public static bool IsMushroomShopItem(Item item)
        {
            // True when either the Consumable or the Mushroom flag is present, not only when both
            // are.
            return item != null && (item.itemTags & (Item.ItemTags.Consumable | Item.ItemTags.Mushroom)) != 0;
        }

        public static bool IsHighValueItem(Item item)
        {
            CatalogItem entry = GetEntry(item);
            // The lifted comparison is false when BasePrice is null, so unpriced entries never
            // count as high value; the progress step is ignored.
            return entry != null && entry.BasePrice >= 35;
        }

        public static bool IsStockItem(Item item)
        {
            CatalogItem entry = GetEntry(item);
            // Requires the Stock flag, which ParseTags adds by default to non-special rows.
            return entry != null && Has(entry.Tags, ModTag.Stock);
        }

        /// <summary>
        /// Value = max(1, buy price × priceRatio) × remaining use ratio, truncated. Example: buy
        /// price 21 at ratio 0.6 gives 12.6; half the uses left gives 6.3, cast to 6. With no uses
        /// left the result is 0 despite the floor.
        /// </summary>
        public static int GetSellValue(Item item, ItemInstanceData data, int shopProgress, float priceRatio = 0.6f)
        {
            CatalogItem entry = GetEntry(item);
            return entry != null && entry.HasPrice
                ? (int)(Math.Max(1f, GetBuyPrice(item, shopProgress, data) * priceRatio) * GetRemainingUseRatio(item, data))
                : 0;
        }

        /// <summary>
        /// Only RecycleRequest items with a price get a value: buy price × 1.5 × remaining use
        /// ratio, truncated. For instance a buy price of 21 at full uses gives 31.
        /// </summary>
        public static int GetRecycleValue(Item item, int shopProgress, ItemInstanceData data = null)
        {
            CatalogItem entry = GetEntry(item);
            return entry != null && Has(entry.Tags, ModTag.RecycleRequest) && entry.HasPrice
                ? (int)(GetBuyPrice(item, shopProgress, data) * 1.5f * GetRemainingUseRatio(item, data))
                : 0;
        }

        public static bool IsRestockableProduct(Item item)
        {
            CatalogItem entry = GetEntry(item);
            // Any color family flag makes an entry restockable.
            return entry != null && (entry.Tags & ColorTags) != 0;
        }

        /// <summary>
        /// Replaces an item with a random Stock item of exactly the same color mask, which may be
        /// the same item. Items with no color, and colors with no candidate, return the original
        /// item.
        /// </summary>
        public static Item ChooseRestockItem(Item item, System.Random random)
        {
            CatalogItem original = GetEntry(item);
            ModTag colorTag = original == null ? ModTag.None : original.Tags & ColorTags;
            return (colorTag == ModTag.None
                ? null
                : ChooseItem(
                    ModTag.Stock,
                    candidate => IsRestockableProduct(candidate.Item) &&
                        (candidate.Tags & ColorTags) == colorTag,
                    random)?.Item)
                ?? item;
        }

        /// <summary>
        /// Gives the ID used to count distinct collection variants. For ColorMushroom entries, a
        /// prefab named "X Poison" maps to the ID of the catalog entry for prefab "X", so both
        /// count as one variant. A null item returns 0.
        /// </summary>
        public static ushort GetCollectionVariantId(Item item)
        {
            if (item == null)
            {
                return 0;
            }

            CatalogItem entry = GetEntry(item);
            if (entry == null || !Has(entry.Tags, ModTag.ColorMushroom))
            {
                return item.itemID;
            }

            string name = item.gameObject.name;
            // The name must end exactly with " Poison" and the plain name must be in the catalog;
            // otherwise the item's own ID is kept.
            return name.EndsWith(" Poison", StringComparison.Ordinal) &&
                itemsByPrefab.TryGetValue(name.Substring(0, name.Length - " Poison".Length), out CatalogItem normal)
                    ? normal.Item.itemID
                    : item.itemID;
        }

        internal static ModTag GetCollectionColorFamily(Item item)
        {
            CatalogItem entry = GetEntry(item);
            // Returns the masked color flags, or None for unknown items.
            return entry == null ? ModTag.None : entry.Tags & ColorTags;
        }

        /// <summary>
        /// Ten percent of calls first try a legendary-pool item with RecycleRequest; if none
        /// qualifies, or the roll fails, a non-ancient RecycleRequest item with a base price of at
        /// least 35 is drawn. Null when nothing is left after exclusions.
        /// </summary>
        public static Item ChooseHighValueRecycleItem(System.Random random, HashSet<ushort> excluded)
        {
            if (random.NextDouble() < AncientRecycleChance)
            {
                Item ancientItem = ChooseAncientItem(ModTag.RecycleRequest, excluded, random);
                if (ancientItem != null)
                {
                    return ancientItem;
                }
            }

            return ChooseItem(
                ModTag.RecycleRequest,
                entry => !IsAncientItem(entry.Item) && IsHighValueItem(entry.Item) && (excluded == null || !excluded.Contains(entry.Item.itemID)),
                random)?.Item;
        }

        // Picks a random non-ancient ordinary recycle item biased toward the next region.
        public static Item ChooseOrdinaryRecycleItem(RouteRegion? nextRegion, System.Random random, HashSet<ushort> excluded)
        {
            // Kiln, Citadel, Peak and a null next region have no collection tag, so these skip the
            // biased draw.
            ModTag nextRegionTag = nextRegion.HasValue ? CollectionTag(nextRegion.Value) : ModTag.None;
            if (nextRegionTag != ModTag.None && random.NextDouble() < NextRegionRecycleChance)
            {
                // Needs both RecycleRequest and the next region's collect flag; Stock is not
                // required on this path.
                CatalogItem nextRegionItem = ChooseItem(
                    ModTag.RecycleRequest | nextRegionTag,
                    entry => !IsAncientItem(entry.Item) && (excluded == null || !excluded.Contains(entry.Item.itemID)),
                    random);
                if (nextRegionItem != null)
                {
                    return nextRegionItem.Item;
                }
            }

            // The fallback needs Stock and RecycleRequest, so next-region items without Stock are
            // reachable only through the biased draw above.
            return ChooseItem(
                ModTag.Stock | ModTag.RecycleRequest,
                entry => !IsAncientItem(entry.Item) && (excluded == null || !excluded.Contains(entry.Item.itemID)),
                random)?.Item;
        }

        /// <summary>
        /// Draws a collection offer from the region's non-special items: a roll below 0.50 asks for
        /// one of a random item, below 0.80 for two, and the rest asks for one of each variant of a
        /// color family. When no family has two variants, it asks for one of a single item.
        /// </summary>
        private static ContractOffer BuildCollectionContract(RouteRegion region, int rewardProgress, System.Random random)
        {
            List<CatalogItem> candidates = FindRegionCollectionItems(region).Where(entry => !Has(entry.Tags, ModTag.SpecialCollection)).ToList();
            if (candidates.Count == 0)
            {
                return null;
            }

            double roll = random.NextDouble();
            if (roll < 0.50)
            {
                return CreateCollectionContract(candidates[random.Next(candidates.Count)].Item, 1, rewardProgress);
            }

            if (roll < 0.80)
            {
                return CreateCollectionContract(candidates[random.Next(candidates.Count)].Item, 2, rewardProgress);
            }

            List<Item> colorFamily = ChooseCollectionColorFamily(region, random);
            return colorFamily != null ? CreateCollectionContract(colorFamily, rewardProgress) : CreateCollectionContract(candidates[random.Next(candidates.Count)].Item, 1, rewardProgress);
        }

        /// <summary>
        /// Splits a roll into buckets: 50% legendary-pool Transport items, 20% storable food or map
        /// harvest, 20% other storable non-ancient items, 10% items that cannot be pocketed or
        /// backpacked. An empty bucket yields null with no second draw.
        /// </summary>
        private static ContractOffer BuildTransportContract(int rewardProgress, System.Random random)
        {
            double roll = random.NextDouble();
            CatalogItem target;
            if (roll < 0.50)
            {
                Item drawn = ChooseAncientItem(ModTag.Transport, null, random);
                // ChooseAncientItem returns the vanilla Item, so its catalog entry is looked up
                // again for pricing.
                target = drawn != null ? GetEntry(drawn) : null;
            }
            else if (roll < 0.70)
            {
                target = ChooseItem(ModTag.Transport, entry => CanStore(entry.Item) && IsFoodOrMapHarvest(entry), random);
            }
            else if (roll < 0.90)
            {
                target = ChooseItem(ModTag.Transport, entry => CanStore(entry.Item) && !IsAncientItem(entry.Item) && !IsFoodOrMapHarvest(entry), random);
            }
            else
            {
                target = ChooseItem(ModTag.Transport, entry => !CanStore(entry.Item), random);
            }

            return target != null ? CreateTransportContract(target, rewardProgress) : null;
        }

        /// <summary>
        /// Builds one special task offer. General tasks go in one list and region tasks in another,
        /// and exclusions are removed from both. The region list is used with probability
        /// RegionSpecialTaskChance, or always when the general list is empty.
        /// </summary>
        private static ContractOffer BuildSpecialContract(
            RouteRegion region,
            System.Random random,
            bool multiplayer,
            int ascent,
            bool hasStageAmulet,
            ISet<SpecialTaskId> excludedSpecialTasks)
        {
            List<SpecialTaskId> tasks = new List<SpecialTaskId>
            {
                SpecialTaskId.EatFood,
                SpecialTaskId.UseConsumableItem,
                SpecialTaskId.NoFoodUntilNextShop,
                SpecialTaskId.NoItemUseUntilNextShop,
                SpecialTaskId.SprintDistance,
                SpecialTaskId.PickDifferentItems,
                SpecialTaskId.DescendWithoutGround,
                SpecialTaskId.CookItems,
                SpecialTaskId.CookDifferentDoneness,
            };
            // Luggage opening is left out in Kiln and Citadel.
            if (region != RouteRegion.Kiln && region != RouteRegion.Citadel)
            {
                tasks.Add(SpecialTaskId.OpenLuggage);
            }
            if (hasStageAmulet)
            {
                tasks.Add(SpecialTaskId.UseStageAmulet);
            }

            List<SpecialTaskId> regionTasks = new List<SpecialTaskId>();
            AddRegionSpecialTasks(regionTasks, region);
            // The three team tasks are only offered in multiplayer; WarmTogether also needs Alpine
            // or an ascent of at least 5, which the default of −1 never meets.
            if (multiplayer)
            {
                tasks.Add(SpecialTaskId.FeedTeammate);
                tasks.Add(SpecialTaskId.PullTeammate);
                if (region == RouteRegion.Alpine || ascent >= 5)
                {
                    tasks.Add(SpecialTaskId.WarmTogether);
                }
            }

            if (excludedSpecialTasks != null)
            {
                tasks.RemoveAll(task => excludedSpecialTasks.Contains(task));
                regionTasks.RemoveAll(task => excludedSpecialTasks.Contains(task));
            }
            // Null when exclusions remove every task.
            if (tasks.Count == 0 && regionTasks.Count == 0)
            {
                return null;
            }

            if (regionTasks.Count > 0 && (tasks.Count == 0 || random.NextDouble() < RegionSpecialTaskChance))
            {
                // CreateSpecialContract can still return null for a task without a reward, and no
                // other task is tried.
                return CreateSpecialContract(regionTasks[random.Next(regionTasks.Count)]);
            }

            return CreateSpecialContract(tasks[random.Next(tasks.Count)]);
        }

        /// <summary>
        /// Appends the region's own tasks. VineTravel appears in both Tropics and Roots, and
        /// SoakHotSpring in both Alpine and Mesa; Peak adds none.
        /// </summary>
        private static void AddRegionSpecialTasks(List<SpecialTaskId> tasks, RouteRegion region)
        {
            if (region == RouteRegion.Shore)
            {
                tasks.Add(SpecialTaskId.KnockCoconuts);
            }
            if (region == RouteRegion.Tropics)
            {
                tasks.AddRange(new[] { SpecialTaskId.RainClimb, SpecialTaskId.VineTravel, SpecialTaskId.ThrowDifferentBananaPeels });
            }
            if (region == RouteRegion.Roots)
            {
                tasks.AddRange(new[] { SpecialTaskId.VineTravel, SpecialTaskId.EatDifferentMushrooms, SpecialTaskId.PlaceMushroomItems, SpecialTaskId.MushroomBounce });
            }
            if (region == RouteRegion.Alpine || region == RouteRegion.Mesa)
            {
                tasks.Add(SpecialTaskId.SoakHotSpring);
            }
            if (region == RouteRegion.Mesa)
            {
                tasks.Add(SpecialTaskId.ThrowDynamite);
            }
            if (region == RouteRegion.Alpine)
            {
                tasks.Add(SpecialTaskId.WarmByGeyser);
            }
            if (region == RouteRegion.Caldera)
            {
                tasks.AddRange(new[] { SpecialTaskId.BreakCalderaEggs, SpecialTaskId.GeothermalCook });
            }
            if (region == RouteRegion.Gloom)
            {
                tasks.AddRange(new[] { SpecialTaskId.LightGloomBells, SpecialTaskId.BreakGloomEggs });
            }
            if (region == RouteRegion.Kiln || region == RouteRegion.Citadel)
            {
                tasks.AddRange(new[] { SpecialTaskId.ThrowIntoLava, SpecialTaskId.OpenChests });
            }
        }

        /// <summary>
        /// Maps each task to its localization key and required count, which the public overload
        /// clamps to at least 1; a task not listed gives null.
        /// </summary>
        private static ContractOffer CreateSpecialContract(SpecialTaskId task) => task switch
        {
            SpecialTaskId.LightGloomBells => CreateSpecialContract(task, "BINGBONG_SPECIAL_LIGHT_BELLS", 3),
            SpecialTaskId.BreakCalderaEggs => CreateSpecialContract(task, "BINGBONG_SPECIAL_BREAK_CALDERA_EGGS", 3),
            SpecialTaskId.BreakGloomEggs => CreateSpecialContract(task, "BINGBONG_SPECIAL_BREAK_GLOOM_EGGS", 4),
            SpecialTaskId.OpenLuggage => CreateSpecialContract(task, "BINGBONG_SPECIAL_OPEN_LUGGAGE", 5),
            SpecialTaskId.OpenChests => CreateSpecialContract(task, "BINGBONG_SPECIAL_OPEN_CHESTS", 3),
            SpecialTaskId.FeedTeammate => CreateSpecialContract(task, "BINGBONG_SPECIAL_FEED_TEAMMATE", 3),
            SpecialTaskId.PullTeammate => CreateSpecialContract(task, "BINGBONG_SPECIAL_PULL_TEAMMATE", 10),
            SpecialTaskId.EatFood => CreateSpecialContract(task, "BINGBONG_SPECIAL_EAT_FOOD", 5),
            SpecialTaskId.UseConsumableItem => CreateSpecialContract(task, "BINGBONG_SPECIAL_USE_ITEM", 5),
            SpecialTaskId.WarmTogether => CreateSpecialContract(task, "BINGBONG_SPECIAL_WARM_TOGETHER", 20),
            SpecialTaskId.RainClimb => CreateSpecialContract(task, "BINGBONG_SPECIAL_RAIN_CLIMB", 10),
            SpecialTaskId.VineTravel => CreateSpecialContract(task, "BINGBONG_SPECIAL_VINE_TRAVEL", 150),
            SpecialTaskId.EatDifferentMushrooms => CreateSpecialContract(task, "BINGBONG_SPECIAL_EAT_MUSHROOMS", 4),
            SpecialTaskId.PlaceMushroomItems => CreateSpecialContract(task, "BINGBONG_SPECIAL_PLACE_MUSHROOMS", 2),
            SpecialTaskId.MushroomBounce => CreateSpecialContract(task, "BINGBONG_SPECIAL_MUSHROOM_BOUNCE", 10),
            SpecialTaskId.KnockCoconuts => CreateSpecialContract(task, "BINGBONG_SPECIAL_KNOCK_COCONUTS", 4),
            SpecialTaskId.SoakHotSpring => CreateSpecialContract(task, "BINGBONG_SPECIAL_HOT_SPRING", 20),
            SpecialTaskId.WarmByGeyser => CreateSpecialContract(task, "BINGBONG_SPECIAL_GEYSER_WARM", 10),
            SpecialTaskId.GeothermalCook => CreateSpecialContract(task, "BINGBONG_SPECIAL_GEOTHERMAL_COOK", 4),
            SpecialTaskId.ThrowIntoLava => CreateSpecialContract(task, "BINGBONG_SPECIAL_THROW_INTO_LAVA", 4),
            SpecialTaskId.NoFoodUntilNextShop => CreateSpecialContract(task, "BINGBONG_SPECIAL_NO_FOOD", 1),
            SpecialTaskId.NoItemUseUntilNextShop => CreateSpecialContract(task, "BINGBONG_SPECIAL_NO_ITEM_USE", 1),
            SpecialTaskId.SprintDistance => CreateSpecialContract(task, "BINGBONG_SPECIAL_SPRINT", 500),
            SpecialTaskId.PickDifferentItems => CreateSpecialContract(task, "BINGBONG_SPECIAL_PICK_ITEMS", 7),
            SpecialTaskId.UseStageAmulet => CreateSpecialContract(task, "BINGBONG_SPECIAL_USE_AMULET", 1),
            SpecialTaskId.DescendWithoutGround => CreateSpecialContract(task, "BINGBONG_SPECIAL_DESCEND", 30),
            SpecialTaskId.CookItems => CreateSpecialContract(task, "BINGBONG_SPECIAL_COOK_ITEMS", 5),
            SpecialTaskId.CookDifferentDoneness => CreateSpecialContract(task, "BINGBONG_SPECIAL_COOK_DONENESS", 3),
            SpecialTaskId.ThrowDifferentBananaPeels => CreateSpecialContract(task, "BINGBONG_SPECIAL_THROW_BANANA_PEELS", 3),
            SpecialTaskId.ThrowDynamite => CreateSpecialContract(task, "BINGBONG_SPECIAL_THROW_DYNAMITE", 5),
            _ => null
        };

        /// <summary>
        /// Exposes the private task mapping so a task's offer can be inspected directly.
        /// </summary>
        internal static ContractOffer CreateSpecialContractForTest(SpecialTaskId task)
        {
            return CreateSpecialContract(task);
        }

        /// <summary>
        /// Looks up the task's localization key, upper-cased, in the main table and returns column
        /// 9 when the row has it and it is not blank. Otherwise, including when the task has no
        /// offer, it returns the enum name.
        /// </summary>
        internal static string GetSpecialTaskChineseNameForTest(SpecialTaskId task)
        {
            ContractOffer offer = CreateSpecialContract(task);
            string key = offer?.SpecialTaskLocalizationKey;
            if (!string.IsNullOrEmpty(key) && LocalizedText.mainTable.TryGetValue(key.ToUpperInvariant(), out List<string> row) && row != null && row.Count > 9 && !string.IsNullOrWhiteSpace(row[9]))
            {
                return row[9];
            }

            return task.ToString();
        }

        internal static bool IsMultiplayerOnlySpecialTaskForTest(SpecialTaskId task)
        {
            // Matches the three tasks that BuildSpecialContract adds only in multiplayer.
            return task == SpecialTaskId.FeedTeammate || task == SpecialTaskId.PullTeammate || task == SpecialTaskId.WarmTogether;
        }

        /// <summary>
        /// Lists the tasks AddRegionSpecialTasks can add; both must change together to stay in
        /// agreement.
        /// </summary>
        internal static bool IsRegionSpecialTaskForTest(SpecialTaskId task)
        {
            switch (task)
            {
                case SpecialTaskId.LightGloomBells:
                case SpecialTaskId.BreakCalderaEggs:
                case SpecialTaskId.BreakGloomEggs:
                case SpecialTaskId.OpenChests:
                case SpecialTaskId.RainClimb:
                case SpecialTaskId.VineTravel:
                case SpecialTaskId.EatDifferentMushrooms:
                case SpecialTaskId.PlaceMushroomItems:
                case SpecialTaskId.MushroomBounce:
                case SpecialTaskId.KnockCoconuts:
                case SpecialTaskId.SoakHotSpring:
                case SpecialTaskId.WarmByGeyser:
                case SpecialTaskId.GeothermalCook:
                case SpecialTaskId.ThrowIntoLava:
                case SpecialTaskId.ThrowDifferentBananaPeels:
                case SpecialTaskId.ThrowDynamite:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Mirrors the region rules of BuildSpecialContract. Any non-region task is available
        /// everywhere except OpenLuggage in Kiln and Citadel, and the multiplayer, ascent and
        /// amulet conditions are not considered.
        /// </summary>
        internal static bool IsSpecialTaskAvailableInRegionForTest(SpecialTaskId task, RouteRegion region)
        {
            if (!IsRegionSpecialTaskForTest(task))
            {
                if (task != SpecialTaskId.OpenLuggage)
                {
                    return true;
                }

                return region != RouteRegion.Kiln && region != RouteRegion.Citadel;
            }

            switch (region)
            {
                case RouteRegion.Shore:
                    return task == SpecialTaskId.KnockCoconuts;
                case RouteRegion.Tropics:
                    return task == SpecialTaskId.RainClimb || task == SpecialTaskId.VineTravel || task == SpecialTaskId.ThrowDifferentBananaPeels;
                case RouteRegion.Roots:
                    return task == SpecialTaskId.VineTravel || task == SpecialTaskId.EatDifferentMushrooms || task == SpecialTaskId.PlaceMushroomItems || task == SpecialTaskId.MushroomBounce;
                case RouteRegion.Alpine:
                    return task == SpecialTaskId.SoakHotSpring || task == SpecialTaskId.WarmByGeyser;
                case RouteRegion.Mesa:
                    return task == SpecialTaskId.SoakHotSpring || task == SpecialTaskId.ThrowDynamite;
                case RouteRegion.Caldera:
                    return task == SpecialTaskId.BreakCalderaEggs || task == SpecialTaskId.GeothermalCook;
                case RouteRegion.Gloom:
                    return task == SpecialTaskId.LightGloomBells || task == SpecialTaskId.BreakGloomEggs;
                case RouteRegion.Kiln:
                case RouteRegion.Citadel:
                    return task == SpecialTaskId.OpenChests || task == SpecialTaskId.ThrowIntoLava;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Fills specialTaskRewards from the special task CSV, copying the embedded default there
        /// first if the file is missing.
        /// </summary>
        private static void LoadSpecialTaskRewards()
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, CatalogDirectoryName, SpecialTaskFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                using (Stream resource = typeof(ContractCatalog).Assembly.GetManifestResourceStream("BingBongContracts.SpecialTasks.csv"))
                using (FileStream output = File.Create(path))
                {
                    resource.CopyTo(output);
                }
            }

            // Row 0 is a header. Every other row must have an exact, case-sensitive SpecialTaskId
            // name in column 0 and an integer in column 1, or Enum.Parse or int.Parse throws; a
            // repeated task name makes Add throw.
            foreach (string[] row in ReadCsv(path).Skip(1))
            {
                SpecialTaskId task = Enum.Parse<SpecialTaskId>(Value(row, 0).Trim());
                specialTaskRewards.Add(task, int.Parse(Value(row, 1).Trim()));
            }
        }

        /// <summary>
        /// True for a collection offer when any listed target, or else the TargetItem, has a
        /// SpecialCollection catalog entry.
        /// </summary>
        internal static bool IsSpecialCollectionOfferForTest(ContractOffer offer)
        {
            if (offer == null || offer.Kind != ContractKind.Collection)
            {
                return false;
            }

            if (offer.CollectionTargets.Count > 0)
            {
                for (int i = 0; i < offer.CollectionTargets.Count; i++)
                {
                    CatalogItem entry = GetEntry(offer.CollectionTargets[i]);
                    if (entry != null && Has(entry.Tags, ModTag.SpecialCollection))
                    {
                        return true;
                    }
                }
            }

            CatalogItem singleEntry = GetEntry(offer.TargetItem);
            return singleEntry != null && Has(singleEntry.Tags, ModTag.SpecialCollection);
        }

        /// <summary>
        /// Describes the region's special candidates as text, for example "A =&gt; [A / B]" for an
        /// item whose color family has more than one member. Entries are joined by "; ", and the
        /// text is "(none)" when there are no candidates.
        /// </summary>
        internal static string DescribeSpecialCollectionCandidatesForTest(RouteRegion region, bool hasNapberry = true)
        {
            List<CatalogItem> allCandidates = FindRegionCollectionItems(region);
            List<CatalogItem> specialCandidates = FindSpecialCollectionCandidates(allCandidates, region, hasNapberry);
            if (specialCandidates.Count == 0)
            {
                return "(none)";
            }

            List<string> names = new List<string>(specialCandidates.Count);
            for (int i = 0; i < specialCandidates.Count; i++)
            {
                CatalogItem entry = specialCandidates[i];
                string cleanName = CleanPrefabName(entry.Item);
                ModTag color = entry.Tags & ColorTags;
                if (color == ModTag.None)
                {
                    names.Add(cleanName);
                    continue;
                }

                List<string> family = allCandidates
                    .Where(candidate => (candidate.Tags & ColorTags) == color)
                    .Select(candidate => CleanPrefabName(candidate.Item))
                    .ToList();
                names.Add(family.Count > 1 ? cleanName + " => [" + string.Join(" / ", family) + "]" : cleanName);
            }

            return string.Join("; ", names);
        }

        /// <summary>
        /// A single-item collection offer priced as requiredCount copies of the entry. Example:
        /// base 12, weight bonus 4, count 2 gives 12 + 12 + 4 + 5 = 33. PenaltyRewardBase copies
        /// the reward.
        /// </summary>
        private static ContractOffer CreateCollectionContract(Item target, int requiredCount, int rewardProgress)
        {
            CatalogItem entry = GetEntry(target);
            ContractOffer contract = new ContractOffer
            {
                Kind = ContractKind.Collection,
                TargetItem = target,
                RequiredCount = requiredCount,
                Reward = GetCollectionReward(entry, requiredCount, rewardProgress)
            };
            contract.PenaltyRewardBase = contract.Reward;
            contract.CollectionTargets.Add(target);
            return contract;
        }

        // 同系列集合合同会要求“该系列里的任意一个变体”各 1 个。
        private static ContractOffer CreateCollectionContract(List<Item> targets, int rewardProgress)
        {
            // TargetItem is the first listed variant, and RequiredCount equals the number of
            // variants, one of each.
            ContractOffer contract = new ContractOffer
            {
                Kind = ContractKind.Collection,
                TargetItem = targets[0],
                RequiredCount = targets.Count,
                Reward = GetCollectionReward(targets.Select(GetEntry), rewardProgress)
            };
            contract.PenaltyRewardBase = contract.Reward;
            contract.CollectionTargets.AddRange(targets);
            return contract;
        }

        /// <summary>
        /// Repeats the same entry requiredCount times so single-item and family contracts share one
        /// formula.
        /// </summary>
        private static int GetCollectionReward(CatalogItem entry, int requiredCount, int rewardProgress)
        {
            return GetCollectionReward(Enumerable.Repeat(entry, requiredCount), rewardProgress);
        }

        /// <summary>
        /// Reward = sum of base prices + the largest weight bonus (not the sum) + 5 for each item
        /// after the first. Example: bases 10, 12, 15 with bonuses 0, 6, 3 give 37 + 6 + 10 = 53.
        /// Null entries or prices add 0.
        /// </summary>
        private static int GetCollectionReward(IEnumerable<CatalogItem> entries, int rewardProgress)
        {
            int sum = 0;
            int count = 0;
            int weightBonus = 0;
            foreach (CatalogItem entry in entries)
            {
                sum += entry?.BasePrice ?? 0;
                weightBonus = Math.Max(weightBonus, entry?.TransportWeightBonus ?? 0);
                count++;
            }

            return sum + weightBonus + Math.Max(0, count - 1) * 5;
        }

        /// <summary>
        /// The reward is the buy price at this progress plus the weight bonus. The offered Reward
        /// subtracts the reverse adjustment, floored at 0, while PenaltyRewardBase keeps the full
        /// amount. Example: price 30, bonus 10, adjustment 15 gives a reward of 25 and a penalty
        /// base of 40.
        /// </summary>
        private static ContractOffer CreateTransportContract(CatalogItem target, int rewardProgress)
        {
            int reward = GetContractItemReward(target, rewardProgress);
            return new ContractOffer
            {
                Kind = ContractKind.Transport,
                TargetItem = target.Item,
                RequiredCount = 1,
                Reward = Math.Max(0, reward - target.TransportValueReverseAdjustment),
                PenaltyRewardBase = reward
            };
        }

        private static int GetContractItemReward(CatalogItem entry, int deliveryProgress)
        {
            // Includes the progress step through GetBuyPrice, unlike the collection formula, which
            // uses base prices only.
            return GetBuyPrice(entry.Item, deliveryProgress) + (entry.TransportWeightBonus ?? 0);
        }

        // 随机抽一个真实贩卖机颜色族；返回的是实际可买到、因此存在有效价格的物品。
        private static List<Item> ChooseCollectionColorFamily(RouteRegion region, System.Random random)
        {
            // 先按颜色族分组。毒/非毒蘑菇只算 1 个收集物；包含不止 1 个物品的颜色族才可作为合同。
            var families = new Dictionary<ModTag, Dictionary<ushort, Item>>();
            // Only non-special regional items that carry a color mask are grouped.
            foreach (CatalogItem entry in FindRegionCollectionItems(region).Where(item => !Has(item.Tags, ModTag.SpecialCollection)))
            {
                ModTag color = entry.Tags & ColorTags;
                if (color == ModTag.None)
                {
                    continue;
                }

                if (!families.TryGetValue(color, out Dictionary<ushort, Item> itemsInFamily))
                {
                    itemsInFamily = new Dictionary<ushort, Item>();
                    families.Add(color, itemsInFamily);
                }

                // Keying by variant ID puts a poison mushroom and its plain twin in one slot. The
                // plain item, whose ID equals the key, overwrites a poison one seen first, and a
                // poison one never replaces the plain item.
                ushort variantId = GetCollectionVariantId(entry.Item);
                if (!itemsInFamily.ContainsKey(variantId) || entry.Item.itemID == variantId)
                {
                    itemsInFamily[variantId] = entry.Item;
                }
            }

            // Families with a single distinct variant are dropped, because a one-of-each contract
            // needs at least two.
            List<List<Item>> candidates = families.Values
                .Where(itemsInFamily => itemsInFamily.Count > 1)
                .Select(itemsInFamily => itemsInFamily.Values.ToList())
                .ToList();
            // Each qualifying family is equally likely, whatever its size.
            return candidates.Count == 0 ? null : candidates[random.Next(candidates.Count)];
        }

        /// <summary>
        /// Regions without a collection tag get an empty list; passing None to FindItems would
        /// instead match every priced entry.
        /// </summary>
        private static List<CatalogItem> FindRegionCollectionItems(RouteRegion region)
        {
            ModTag tag = CollectionTag(region);
            return tag == ModTag.None ? new List<CatalogItem>() : FindItems(tag);
        }

        /// <summary>
        /// Draws from the legendary item box pool, keeping items whose catalog entry has a price, a
        /// weight bonus and every required flag, and which are not excluded. Null when none
        /// qualify.
        /// </summary>
        private static Item ChooseAncientItem(ModTag required, HashSet<ushort> excluded, System.Random random)
        {
            EnsureAncientItems();
            List<Item> candidates = new List<Item>();
            foreach (Item vanillaItem in LootData.GetAllItemsInPool(SpawnPool.ItemBoxLegendary))
            {
                CatalogItem entry = GetEntry(vanillaItem);
                if (entry != null && entry.HasPrice && entry.TransportWeightBonus.HasValue
                    && Has(entry.Tags, required) && (excluded == null || !excluded.Contains(vanillaItem.itemID)))
                {
                    candidates.Add(vanillaItem);
                }
            }

            return candidates.Count == 0 ? null : candidates[random.Next(candidates.Count)];
        }

        private static CatalogItem ChooseItem(ModTag required, Func<CatalogItem, bool> filter, System.Random random)
        {
            List<CatalogItem> candidates = FindItems(required, filter);
            // Uniform pick among FindItems results; null when the list is empty.
            return candidates.Count == 0 ? null : candidates[random.Next(candidates.Count)];
        }

        /// <summary>
        /// Scans the catalog in file order and keeps entries with a price. When tags are required,
        /// an entry also needs PeakStore or a weight bonus and must hold all required flags, then
        /// pass the filter. An unloaded catalog gives an empty list.
        /// </summary>
        private static List<CatalogItem> FindItems(ModTag required, Func<CatalogItem, bool> filter = null)
        {
            if (!EnsureItems())
            {
                return new List<CatalogItem>();
            }

            List<CatalogItem> result = new List<CatalogItem>();
            foreach (CatalogItem entry in items)
            {
                if (!entry.HasPrice)
                {
                    continue;
                }

                if (required != ModTag.None && !Has(entry.Tags, ModTag.PeakStore) && !entry.TransportWeightBonus.HasValue)
                {
                    continue;
                }

                if (!Has(entry.Tags, required))
                {
                    continue;
                }

                if (filter != null && !filter(entry))
                {
                    continue;
                }

                result.Add(entry);
            }

            return result;
        }

        private static CatalogItem GetEntry(Item item)
        {
            // Lookup by item ID, which also triggers the lazy catalog load; unknown items and an
            // unready database give null.
            return item == null || !EnsureItems()
                ? null
                : itemsById.TryGetValue(item.itemID, out CatalogItem entry) ? entry : null;
        }

        /// <summary>
        /// Loads the catalog once. Returns false without caching anything while the ItemDatabase is
        /// missing or empty, so a later call tries again.
        /// </summary>
        private static bool EnsureItems()
        {
            if (itemsLoaded)
            {
                return true;
            }

            if (SingletonAsset<ItemDatabase>.Instance == null || SingletonAsset<ItemDatabase>.Instance.Objects == null || SingletonAsset<ItemDatabase>.Instance.Objects.Count == 0)
            {
                return false;
            }

            string path = Path.Combine(BepInEx.Paths.ConfigPath, CatalogDirectoryName, CatalogFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                using (Stream resource = typeof(ContractCatalog).Assembly.GetManifestResourceStream("BingBongContracts.CatalogItems.csv"))
                using (FileStream output = File.Create(path))
                {
                    resource.CopyTo(output);
                }
            }

            // The join keys are exact gameObject names, compared ordinally against the trimmed
            // first cell of each row.
            Dictionary<string, Item> originals = SingletonAsset<ItemDatabase>.Instance.Objects
                .Where(item => item != null)
                .ToDictionary(item => item.gameObject.name, item => item, StringComparer.Ordinal);
            // Skips the header; rows naming no database item are ignored, and only the first row
            // for each prefab is kept.
            foreach (string[] row in ReadCsv(path).Skip(1))
            {
                if (TryReadItem(row, originals, out CatalogItem item) && !itemsByPrefab.ContainsKey(item.Item.gameObject.name))
                {
                    items.Add(item);
                    itemsByPrefab.Add(item.Item.gameObject.name, item);
                    itemsById[item.Item.itemID] = item;
                }
            }

            // Set only after every row is processed, so an exception during file access or parsing
            // leaves the load to be retried.
            itemsLoaded = true;
            return true;
        }

        /// <summary>
        /// Reads column 0 as the prefab name and columns 3 to 7 as base price, progress step,
        /// weight bonus, reverse adjustment and tags; columns 1 and 2 are not read.
        /// </summary>
        private static bool TryReadItem(string[] row, Dictionary<string, Item> originals, out CatalogItem item)
        {
            item = null;
            if (row.Length == 0 || !originals.TryGetValue(row[0].Trim(), out Item vanillaItem))
            {
                return false;
            }

            item = new CatalogItem
            {
                Item = vanillaItem,
                BasePrice = ParseOptionalInt(Value(row, 3)),
                ProgressPriceStep = ParseOptionalInt(Value(row, 4)) ?? 0,
                TransportWeightBonus = ParseOptionalInt(Value(row, 5)),
                TransportValueReverseAdjustment = ParseOptionalInt(Value(row, 6)) ?? 0,
                Tags = ParseTags(Value(row, 7))
            };
            return true;
        }

        /// <summary>
        /// Minimal CSV reader. A double quote toggles quoted mode and is dropped, so a doubled
        /// quote simply vanishes. Commas and newlines inside quotes stay in the field, and carriage
        /// returns outside quotes are ignored. Example: a,"b,c" followed by CRLF gives the row
        /// ["a", "b,c"]. A blank line becomes a row with one empty field.
        /// </summary>
        private static List<string[]> ReadCsv(string path)
        {
            List<string[]> rows = new List<string[]>();
            List<string> current = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            string text = File.ReadAllText(path, Encoding.UTF8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    quoted = !quoted;
                    continue;
                }

                if (c == ',' && !quoted)
                {
                    current.Add(field.ToString());
                    field.Clear();
                    continue;
                }

                if ((c == '\n' || c == '\r') && !quoted)
                {
                    if (c == '\r')
                    {
                        continue;
                    }

                    current.Add(field.ToString());
                    field.Clear();
                    rows.Add(current.ToArray());
                    current.Clear();
                    continue;
                }

                field.Append(c);
            }

            // Keeps a last row that has no newline at the end; a trailing newline adds no extra
            // row.
            if (field.Length > 0 || current.Count > 0)
            {
                current.Add(field.ToString());
                rows.Add(current.ToArray());
            }

            return rows;
        }

        /// <summary>
        /// Turns a list of numeric codes separated by ';', '|' or ',' into flags; unknown or
        /// non-numeric parts are skipped. A blank cell or code 0 marks the row for the default
        /// flags unless it is a special collection. Example: "0;21;45" gives CollectTropics,
        /// ColorApple, Stock, RecycleRequest and Transport; "21" alone gives only CollectTropics.
        /// </summary>
        private static ModTag ParseTags(string value)
        {
            ModTag tags = ModTag.None;
            bool hasExplicit = string.IsNullOrWhiteSpace(value);
            foreach (string part in value.Split(new[] { ';', '|', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(part.Trim(), out int tag))
                {
                    continue;
                }

                switch (tag)
                {
                    case 0: hasExplicit = true; break;
                    case 1: tags |= ModTag.Transport; break;
                    case 2: tags |= ModTag.SpecialCollection; break;
                    case 3: tags |= ModTag.PeakStore; break;
                    case 10: tags |= ModTag.RecommendTropics; break;
                    case 11: tags |= ModTag.RecommendRoots; break;
                    case 12: tags |= ModTag.RecommendAlpine; break;
                    case 13: tags |= ModTag.RecommendMesa; break;
                    case 14: tags |= ModTag.RecommendCaldera; break;
                    case 15: tags |= ModTag.RecommendGloom; break;
                    case 16: tags |= ModTag.RecommendKiln; break;
                    case 17: tags |= ModTag.RecommendCitadel; break;
                    case 20: tags |= ModTag.CollectShore; break;
                    case 21: tags |= ModTag.CollectTropics; break;
                    case 22: tags |= ModTag.CollectRoots; break;
                    case 23: tags |= ModTag.CollectAlpine; break;
                    case 24: tags |= ModTag.CollectMesa; break;
                    case 25: tags |= ModTag.CollectCaldera; break;
                    case 26: tags |= ModTag.CollectGloom; break;
                    case 40: tags |= ModTag.ColorMushroom; break;
                    case 41: tags |= ModTag.ColorWinterberry; break;
                    case 42: tags |= ModTag.ColorShroomberry; break;
                    case 43: tags |= ModTag.ColorPrickleberry; break;
                    case 44: tags |= ModTag.ColorKingberry; break;
                    case 45: tags |= ModTag.ColorApple; break;
                    case 46: tags |= ModTag.ColorClusterberry; break;
                    case 47: tags |= ModTag.ColorBerrynana; break;
                }
            }

            // SpecialCollection rows never receive the default Stock, RecycleRequest and Transport
            // flags, even when blank or marked with 0.
            if (hasExplicit && !Has(tags, ModTag.SpecialCollection))
            {
                tags |= ModTag.Stock | ModTag.RecycleRequest | ModTag.Transport;
            }

            return tags;
        }

        private static int? ParseOptionalInt(string value)
        {
            // Blank or non-numeric cells give null, which callers read as "no value" or replace
            // with 0.
            return int.TryParse(value, out int parsed) ? (int?)parsed : null;
        }

        private static string Value(string[] row, int index)
        {
            // Short rows read as empty cells instead of throwing, and every cell is trimmed.
            return index < row.Length ? row[index].Trim() : string.Empty;
        }

        /// <summary>
        /// Only the seven collection regions have a tag; Kiln, Citadel, Peak and any other value
        /// give None.
        /// </summary>
        private static ModTag CollectionTag(RouteRegion region)
        {
            switch (region)
            {
                case RouteRegion.Shore:
                    return ModTag.CollectShore;
                case RouteRegion.Tropics:
                    return ModTag.CollectTropics;
                case RouteRegion.Roots:
                    return ModTag.CollectRoots;
                case RouteRegion.Alpine:
                    return ModTag.CollectAlpine;
                case RouteRegion.Mesa:
                    return ModTag.CollectMesa;
                case RouteRegion.Caldera:
                    return ModTag.CollectCaldera;
                case RouteRegion.Gloom:
                    return ModTag.CollectGloom;
                default:
                    return ModTag.None;
            }
        }

        /// <summary>
        /// Shore and Peak have no recommendation flag and give None.
        /// </summary>
        internal static ModTag RecommendationTag(RouteRegion region)
        {
            switch (region)
            {
                case RouteRegion.Tropics:
                    return ModTag.RecommendTropics;
                case RouteRegion.Roots:
                    return ModTag.RecommendRoots;
                case RouteRegion.Alpine:
                    return ModTag.RecommendAlpine;
                case RouteRegion.Mesa:
                    return ModTag.RecommendMesa;
                case RouteRegion.Caldera:
                    return ModTag.RecommendCaldera;
                case RouteRegion.Gloom:
                    return ModTag.RecommendGloom;
                case RouteRegion.Kiln:
                    return ModTag.RecommendKiln;
                case RouteRegion.Citadel:
                    return ModTag.RecommendCitadel;
                default:
                    return ModTag.None;
            }
        }

        private static bool Has(ModTag tags, ModTag required)
        {
            // True only when all required bits are present; Has(x, None) is always true.
            return (tags & required) == required;
        }

        private static bool HasAny(ModTag tags, ModTag required)
        {
            // True when any of the given bits is present.
            return (tags & required) != 0L;
        }

        private static bool CanStore(Item item)
        {
            // Items without UIData count as not storable and land in the non-storable transport
            // bucket.
            return item.UIData != null && (item.UIData.canPocket || item.UIData.canBackpack);
        }

        private static bool IsFoodOrMapHarvest(CatalogItem entry)
        {
            // Game food and mushroom tags, or any regional collect flag, mark an entry as food or
            // map harvest.
            return (entry.Item.itemTags & (Item.ItemTags.PackagedFood | Item.ItemTags.Berry | Item.ItemTags.Mushroom)) != 0 ||
                HasAny(entry.Tags, CollectionTags);
        }

        /// <summary>
        /// Triggers the one-time pool scan, then checks the cached ID set; null gives false.
        /// </summary>
        private static bool IsAncientItem(Item item)
        {
            EnsureAncientItems();
            return item != null && AncientItemIds.Contains(item.itemID);
        }

        internal static bool IsAncientRecycleItem(Item item)
        {
            return IsAncientItem(item);
        }

        /// <summary>
        /// Reads the legendary pool once. The flag is set even if the pool was empty, so the set is
        /// never refreshed afterwards.
        /// </summary>
        private static void EnsureAncientItems()
        {
            if (ancientItemsInitialized)
            {
                return;
            }

            foreach (Item item in LootData.GetAllItemsInPool(SpawnPool.ItemBoxLegendary))
            {
                if (item != null)
                {
                    AncientItemIds.Add(item.itemID);
                }
            }

            ancientItemsInitialized = true;
        }

        /// <summary>
        /// Prefers a RemainingUses float, clamped to 0–1. Otherwise it divides an ItemUses count by
        /// the item's totalUses; for example 2 of 5 gives 0.4. Missing data, or a negative or unset
        /// count, gives 1.
        /// </summary>
        private static float GetRemainingUseRatio(Item item, ItemInstanceData data)
        {
            if (data?.data == null)
            {
                return 1f;
            }

            if (data.data.TryGetValue(DataEntryKey.RemainingUses, out DataEntryValue value) &&
                value is FloatItemData floatData)
            {
                return Math.Clamp(floatData.Value, 0f, 1f);
            }

            if (data.data.TryGetValue(DataEntryKey.ItemUses, out value))
            {
                int remaining = value is IntItemData intData
                    ? intData.Value
                    : value is OptionableIntItemData optionalData && optionalData.HasData
                        ? optionalData.Value
                        : -1;
                if (remaining >= 0 && item.totalUses > 0)
                {
                    return Math.Clamp((float)remaining / item.totalUses, 0f, 1f);
                }
            }

            return 1f;
        }

        private static int GetCookingPriceAdjustment(ItemInstanceData data)
        {
            // Only an integer CookedAmount entry changes the price; any other case adds 0.
            return data?.data != null && data.data.TryGetValue(DataEntryKey.CookedAmount, out DataEntryValue value) &&
                value is IntItemData cooking
                ? GetCookingPriceAdjustment(cooking.Value)
                : 0;
        }

        private static int GetCookingPriceAdjustment(int cookedAmount)
        {
            // Cooked amounts 1 and 2 add 5, 3 subtracts 5, and 4 or more subtract 10; 0 and
            // negative values add nothing.
            return cookedAmount == 1 || cookedAmount == 2 ? 5
                : cookedAmount == 3 ? -5
                : cookedAmount >= 4 ? -10
                : 0;
        }
    }
}
