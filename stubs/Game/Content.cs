// Stand-in for the game's content, built in code: the item database, the guidebook pages and the prefabs loaded by name ("0_Items/<item>", "0_Items/Luggage*").
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace StandIn
{
    public static partial class GameContent
    {
        // The items, registered as "0_Items/<name>": name | id | Item.ItemTags | SpawnPool flags | parts ("-" for none).
        // Parts: food (Action_RestoreHunger), uses:N (N uses, Action_ReduceUses), peel, dynamite, lantern, rope, snowball,
        // construct, cloud, shelf, bounce, warp (WarpOnThrow), warpbiome (Action_WarpToBiome), mandrake, amulet:N, breakable,
        // coconut (EventOnItemCollision), bingbong, skull, big (fits neither pocket nor backpack), page (a Guidebook page).
        private const string ItemTable = """
            Apple Berry Red|1|Berry|Shore Clown SnowGlobeBelieverMisc|food
            Apple Berry Yellow|2|Berry|Shore Clown SnowGlobeBelieverMisc|food
            Apple Berry Green|3|Berry|Shore|food
            Berrynana Yellow|4|Berry|Shore Clown|food
            Berrynana Blue|5|Berry|Shore|food
            Berrynana Peel Yellow|6|-|-|peel
            Berrynana Peel Blue|7|-|-|peel
            Berrynana Peel Pink|67|-|-|peel
            Clusterberry Red|8|Berry|Shore|food
            Clusterberry Yellow|9|Berry|Shore|food
            Kingberry Purple|10|Berry|Shore|food
            Kingberry Green|11|Berry|Shore|food
            Prickleberry Red|12|Berry|Shore|food
            Prickleberry Gold|13|Berry|Shore|food
            Shroomberry Red|14|Berry|Shore|food
            Shroomberry Blue|15|Berry|Shore|food
            Winterberry Orange|16|Berry|Shore|food
            Winterberry Yellow|17|Berry|Shore|food
            Napberry|18|Berry|Shore|food
            Mushroom Normie|19|Mushroom|Shore|food
            Mushroom Normie Poison|20|Mushroom|Shore|food
            Mushroom Lace|21|Mushroom|Shore|food
            Mushroom Lace Poison|22|Mushroom|Shore|food
            Mushroom Chubby|23|Mushroom|Shore|food
            Mushroom Cluster|24|Mushroom|Shore|food
            BounceShroom|25|Consumable|Shore|bounce
            CloudFungus|26|Consumable|Shore|cloud
            HealingPuffShroom|27|Consumable|Shore|-
            ShelfShroom|28|Consumable|Shore|shelf
            WarpFungus|29|Consumable|Shore|warp
            Granola Bar|30|PackagedFood|Shore SnowGlobeBelieverMisc|food
            TrailMix|31|PackagedFood|Shore Clown|food
            Airline Food|32|PackagedFood|Shore|food
            Energy Drink|33|PackagedFood Consumable|Shore|food
            Item_Coconut|34|-|Shore|coconut
            Item_Coconut_half|35|-|Shore|food
            Item_Honeycomb|36|-|Shore|food
            NestEgg|37|-|Shore|breakable
            NestEgg_Raven|38|-|Shore|breakable
            Bandages|39|Consumable|Shore Clown SnowGlobeBelieverMisc|uses:2
            FirstAidKit|40|Consumable|Shore CalderaMisc|uses:3
            Rope Spool|41|-|Shore SnowGlobeBelieverMisc|rope
            Lantern|42|-|Shore CalderaMisc|lantern
            Flare|43|Consumable|Shore Clown SnowGlobeBelieverMisc|-
            Compass|44|-|Shore|-
            Binoculars|45|-|Shore|-
            ClimbingSpike|46|-|Shore|-
            Dynamite|47|Consumable|Shore CalderaMisc|dynamite
            Snowball|48|-|Shore|snowball
            Warpsketball|49|-|Shore Clown|-
            Portable Stove|50|-|Shore CalderaMisc|construct big
            WarpCompass|51|Consumable|Shore|warpbiome
            Mandrake|52|-|Shore|mandrake
            Amulet_Healing|53|card|-|amulet:0
            Amulet_Clone|54|card|-|amulet:1
            Amulet_InfiniteStamina|55|card|-|amulet:2
            Amulet_SuperJump|56|card|-|amulet:3
            ScoutEffigy|57|-|-|-
            BingBong|58|-|Clown|bingbong
            Bugle|59|-|Clown SnowGlobeBelieverMisc|-
            Bugle_Magic|60|-|Clown|-
            Bugle_Scoutmaster Variant|61|-|-|-
            Skull|62|-|CalderaMisc|skull
            Ancient Idol|63|-|ItemBoxLegendary|big
            Ancient Urn|64|-|ItemBoxLegendary|-
            GuidebookPageScroll Variant|65|-|-|-
            GuidebookPage|66|-|-|page
            """;

        // Luggage: name | half footprint x, z | spawn pool | spot count | weighted spot set sizes.
        private static readonly (string Name, Vector2 Half, SpawnPool Pool, int Spots, int[] Weighted)[] LuggageTable =
        {
            ("LuggageSmall", new(0.985f, 0.625f), SpawnPool.Shore, 2, Array.Empty<int>()),
            ("LuggageBig", new(1.23f, 0.7566f), SpawnPool.Shore, 3, new[] { 2, 4 }),
            ("LuggageEpic", new(1.23f, 0.7566f), SpawnPool.Shore, 3, Array.Empty<int>()),
            ("LuggageAncient", new(1.147f, 0.8441f), SpawnPool.ItemBoxLegendary, 3, Array.Empty<int>()),
            ("LuggageClown", new(1.23f, 0.7567f), SpawnPool.Clown, 3, Array.Empty<int>()),
        };

        private const float LuggageHeight = 0.6f;
        private static bool loaded;
        private static Material material;
        private static Texture2D icon;

        static GameContent() => Host.OnReset += () => loaded = false;

        // The characters' prefabs, built by the characters' part of the stand-in.
        static partial void LoadCharacters();

        /// <summary>Builds the item database and the prefabs once after each Host.Reset.</summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            material = new Material(Shader.Find("W/Character")) { name = "M_Item" };
            icon = new Texture2D(16, 16) { name = "ItemIcon" };
            var database = ScriptableObject.CreateInstance<ItemDatabase>();
            database.name = "ItemDatabase";
            ItemDatabase.Instance = database;
            var pages = ScriptableObject.CreateInstance<GuidebookPageCollection>();
            GuidebookPageCollection.Instance = pages;
            foreach (string line in ItemTable.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] f = line.Split('|');
                Item item = BuildItem(f[0], ushort.Parse(f[1]), Flags<Item.ItemTags>(f[2]), Flags<SpawnPool>(f[3]),
                    f[4] == "-" ? Array.Empty<string>() : f[4].Split(' '));
                database.Objects.Add(item);
                database.itemLookup[item.itemID] = item;
                if (item is Guidebook page) pages.pages = pages.pages.Append(page).ToArray();
            }
            var clip = new AnimationClip { name = "Luggage_Open", length = 0.75f };
            var controller = new RuntimeAnimatorController { name = "Luggage", animationClips = new[] { clip } };
            foreach (var row in LuggageTable) BuildLuggage(row.Name, row.Half, row.Pool, row.Spots, row.Weighted, controller);
            LoadCharacters();
        }

        private static T Flags<T>(string text) where T : struct, Enum =>
            text == "-" ? default : (T)Enum.ToObject(typeof(T), text.Split(' ').Aggregate(0, (all, flag) => all | Convert.ToInt32(Enum.Parse<T>(flag))));

        private static Item BuildItem(string name, ushort id, Item.ItemTags tags, SpawnPool pools, string[] parts)
        {
            GameObject go = Host.NewPrefab(name);
            go.layer = LayerMask.NameToLayer("Item");
            go.AddComponent<PhotonView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            Item item = (Item)go.AddComponent(parts.Contains("page") ? typeof(Guidebook) : typeof(Item));
            item.itemID = id;
            item.itemTags = tags;
            bool big = parts.Contains("big");
            item.UIData = new Item.ItemUIData { itemName = name.Replace('_', ' ').ToUpperInvariant(), icon = icon, canPocket = !big, canBackpack = !big };
            if (pools != SpawnPool.None) go.AddComponent<LootData>().spawnLocations = pools;
            Visual(go.transform, "Mesh", Vector3.zero, Vector3.one * 0.3f);
            if (!parts.Contains("skull")) go.AddComponent<ItemCooking>();
            foreach (string part in parts)
            {
                string[] p = part.Split(':');
                switch (p[0])
                {
                    case "food": go.AddComponent<Action_RestoreHunger>(); break;
                    case "uses": item.totalUses = int.Parse(p[1]); go.AddComponent<Action_ReduceUses>(); break;
                    case "peel": go.AddComponent<BananaPeel>(); break;
                    case "dynamite": go.AddComponent<Dynamite>(); break;
                    case "lantern": go.AddComponent<Lantern>(); break;
                    case "rope": go.AddComponent<RopeSpool>(); go.AddComponent<RopeTier>(); break;
                    case "snowball": go.AddComponent<Snowball>(); break;
                    case "cloud": go.AddComponent<CloudFungus>(); break;
                    case "shelf": go.AddComponent<ShelfShroom>(); break;
                    case "bounce": go.AddComponent<MushroomBounceBadgeTracker>(); break;
                    case "warp": go.AddComponent<Peak.WarpOnThrow>(); break;
                    case "warpbiome": go.AddComponent<Action_WarpToBiome>(); break;
                    case "mandrake": go.AddComponent<Mandrake>(); break;
                    case "amulet": go.AddComponent<AmuletBase>().amuletIndex = int.Parse(p[1]); break;
                    case "breakable": go.AddComponent<Breakable>(); break;
                    case "coconut": go.AddComponent<EventOnItemCollision>(); break;
                    case "skull": go.AddComponent<ItemImpactSFX>(); go.AddComponent<ItemParticles>(); break;
                    case "bingbong": Child(go.transform, "AskBingBong").AddComponent<Action_AskBingBong>().squeak = ScriptableObject.CreateInstance<SFX_Instance>(); break;
                    case "construct": go.AddComponent<Constructable>().previewPrefab = BuildPreview(name + " Preview"); break;
                    case "page": BuildPage((Guidebook)item); break;
                }
            }
            Host.RegisterResource("0_Items/" + name, go);
            return item;
        }

        // A standing page: four page renderers in its book, a canvas with a text, and the camera that renders it.
        private static void BuildPage(Guidebook page)
        {
            page.isSinglePage = true;
            page.pageFlag = GuidebookData.GUIDEBOOKPAGEFLAGS.Open;
            page.bookTransform = Child(page.transform, "Book").transform;
            var pageMaterial = new Material(material) { name = "M_GuidebookPage" };
            pageMaterial.SetTexture(Guidebook.BASETEX, null);
            page.pageRenderers = Enumerable.Range(0, 4)
                .Select(i => Visual(page.bookTransform, "Page" + i, new Vector3(i * 0.1f - 0.15f, 0f, 0f), new Vector3(0.1f, 0.3f, 0.01f), pageMaterial))
                .ToArray<Renderer>();
            GameObject canvas = Child(page.transform, "Canvas", true);
            canvas.AddComponent<Canvas>();
            page.canvasScaler = canvas.AddComponent<CanvasScaler>();
            Child(canvas.transform, "Text", true).AddComponent<TextMeshProUGUI>();
            page.renderCamera = Child(page.transform, "Camera").AddComponent<Camera>();
        }

        private static ConstructablePreview BuildPreview(string name)
        {
            GameObject go = Host.NewPrefab(name);
            var preview = go.AddComponent<ConstructablePreview>();
            var valid = new Material(material) { name = "ItemPreviewValid" };
            valid.SetColor("_Color0", new Color(0.3f, 0.9f, 0.4f, 0.5f));
            preview.enableIfValid = Visual(go.transform, "Valid", Vector3.zero, Vector3.one * 0.5f, valid).gameObject;
            return preview;
        }

        // Luggage: a body with its lid ("luggage/Lid"), spawn spots on top, and the open clip; the clown's shell is "ClownLuggage/ClownBase" with its confetti.
        private static void BuildLuggage(string name, Vector2 half, SpawnPool pool, int spots, int[] weighted, RuntimeAnimatorController controller)
        {
            GameObject go = Host.NewPrefab(name);
            go.AddComponent<PhotonView>();
            go.AddComponent<Animator>().runtimeAnimatorController = controller;
            var luggage = go.AddComponent<Luggage>();
            luggage.spawnPool = pool;
            var size = new Vector3(half.x * 2f, LuggageHeight, half.y * 2f);
            BoxCollider body = go.AddComponent<BoxCollider>();
            body.center = Vector3.up * (LuggageHeight * 0.5f);
            body.size = size;
            if (name == "LuggageClown")
            {
                Transform shell = Child(go.transform, "ClownLuggage").transform;
                var skinned = Child(shell, "ClownBase").AddComponent<SkinnedMeshRenderer>();
                skinned.sharedMesh = new Mesh { name = "ClownLuggage", bounds = new Bounds(body.center, size) };
                skinned.sharedMaterial = material;
                GameObject confetti = Child(shell, "Confetti");
                confetti.AddComponent<ParticleSystem>();
                confetti.SetActive(false);
            }
            else
            {
                Transform shell = Child(go.transform, "luggage").transform;
                Visual(shell, "Body", body.center, size);
                GameObject lid = Child(shell, "Lid");
                lid.transform.localPosition = Vector3.up * LuggageHeight;
                var lidSize = new Vector3(size.x, 0.06f, size.z);
                lid.AddComponent<BoxCollider>().size = lidSize;
                Visual(lid.transform, "Mesh", Vector3.zero, lidSize);
            }
            Transform spotRoot = Child(go.transform, "SpawnSpots").transform;
            List<Transform> Spots(string prefix, int count) => Enumerable.Range(0, count).Select(i =>
            {
                Transform spot = Child(spotRoot, prefix + i).transform;
                spot.localPosition = new Vector3((i - (count - 1) * 0.5f) * size.x * 0.8f / count, LuggageHeight + 0.2f, 0f);
                return spot;
            }).ToList();
            luggage.spawnSpots = Spots("Spot", spots);
            foreach (int count in weighted) luggage.weightedSpawnSpots.Add(new Spawner.SpawnSpotSet { spawnSpots = Spots("Set" + count + "_", count) });
            Host.RegisterResource("0_Items/" + name, go);
        }

        // Children are parented before their components are added, so a prefab's parts get no messages.
        private static GameObject Child(Transform parent, string name, bool rect = false)
        {
            var go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            return go;
        }

        private static MeshRenderer Visual(Transform parent, string name, Vector3 localPosition, Vector3 size, Material shared = null)
        {
            GameObject go = Child(parent, name);
            go.transform.localPosition = localPosition;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = shared ?? material;
            return renderer;
        }
    }
}
