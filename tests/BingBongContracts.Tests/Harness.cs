// Test-only helpers: load the plug-in once in the stand-in host, as the loader does, and build a small
// world for each test through plain stand-in calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BingBongContracts;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace BingBongContracts.Tests;

// The stand-in host, Harmony and the plug-in are process-wide, so every test class shares one
// collection and runs one at a time.
[CollectionDefinition("host", DisableParallelization = true)]
public sealed class HostCollection { }

internal static class Game
{
    private static HashSet<GameObject> kept;

    internal static string Root { get; } = Path.Combine(Path.GetTempPath(), "bingbong-tests-" + System.Environment.ProcessId);

    /// <summary>Loads the plug-in once per process and steps until its Start and the Greedy Ascent are done.</summary>
    internal static void Load()
    {
        if (kept != null) return;
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Host.RootFolder = Root;
        GameContent.Load();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Assert.True(Host.StepUntil(() => Host.Log.Any(line => line.Contains("Registered Greedy ascent"))));
        Assert.Empty(Host.Exceptions);
        kept = SceneRoots().ToHashSet();
        LoadLog = Host.Log.ToList();
    }

    /// <summary>The log written while the plug-in loaded; each world clears Host.Log for its own test.</summary>
    internal static List<string> LoadLog { get; private set; }

    internal static bool Kept(GameObject root) => kept.Contains(root);

    internal static IEnumerable<GameObject> SceneRoots() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();

    internal static ContractShopManager Shop => ContractShopManager.Instance;

    /// <summary>The host's shop state as the plug-in writes it into the room for the other players.</summary>
    internal static JObject State() =>
        JObject.Parse((string)PhotonNetwork.CurrentRoom.CustomProperties["BingBong.Shop.v1"] ?? "{}");
}

/// <summary>A ground, a map with two campfires of different segments, the game's UI singletons and the
/// local player's character, with a run started from the kiosk.</summary>
internal sealed class World
{
    internal readonly Campfire First, Second;
    internal readonly Character Player;
    internal readonly AirportCheckInKiosk Kiosk;

    internal World(bool startRun = true)
    {
        Game.Load();
        // The previous test's shop finishes opening before its world is taken down.
        Host.StepSeconds(2f);
        foreach (GameObject root in Game.SceneRoots().ToArray()) if (!Game.Kept(root)) Object.DestroyImmediate(root);
        Host.Log.Clear();
        Host.Exceptions.Clear();
        Network.LocalIsMasterClient = true;

        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Map") };
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);

        var map = new GameObject("Map").AddComponent<MapHandler>();
        map.biomes.AddRange(new[] { Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine, Biome.BiomeType.Volcano });
        First = NewCampfire("Campfire A", new Vector3(0f, 0f, 0f), Segment.Tropics);
        Second = NewCampfire("Campfire B", new Vector3(0f, 0f, 120f), Segment.Alpine);
        for (int i = 0; i < 4; i++)
        {
            var statue = new GameObject("Scout Statue " + i).AddComponent<RespawnChest>();
            // The base-camp statue of segment i stands beside the campfire that leads to it.
            statue.transform.position = new Vector3(-12f, 0f, (i - 1) * 120f);
            map.baseCampScoutStatues.Add(statue);
        }

        foreach (System.Type type in new[] { typeof(GUIManager), typeof(Interaction), typeof(MainCamera), typeof(UIPlayerNames), typeof(RunManager) })
            new GameObject(type.Name).AddComponent(type);
        Kiosk = new GameObject("Kiosk", typeof(PhotonView)).AddComponent<AirportCheckInKiosk>();
        Player = PhotonNetwork.Instantiate("Character", new Vector3(0f, 0f, -6f), Quaternion.identity).GetComponent<Character>();
        Host.Step();
        if (startRun) StartRun(0);
    }

    internal void StartRun(int ascent)
    {
        Kiosk.StartGame(ascent);
        Host.Step(5);
    }

    private static Campfire NewCampfire(string name, Vector3 position, Segment segment)
    {
        var campfire = new GameObject(name).AddComponent<Campfire>();
        campfire.transform.position = position;
        campfire.advanceToSegment = segment;
        return campfire;
    }

    /// <summary>The host lights a campfire as the game does, and the frames after it run.</summary>
    internal void Light(Campfire campfire)
    {
        campfire.Light_Rpc(true);
        Host.Step(5);
    }
}

/// <summary>The player's acts at a shop, made with the calls the game itself makes, and what the host shows of its shop.</summary>
internal static class Acts
{
    /// <summary>The keeper of the open shop.</summary>
    internal static Character Keeper => Object.FindFirstObjectByType<ShopBackpackInventory>().GetComponent<Character>();

    /// <summary>The keeper's storage, the backpack that players stash items into.</summary>
    internal static BackpackData Storage => Keeper.GetComponent<ShopBackpackInventory>().Data;

    /// <summary>A new world whose first campfire's shop is open.</summary>
    internal static World OpenShop()
    {
        var world = new World();
        Open(world, world.First);
        return world;
    }

    /// <summary>Lights the campfire and steps until its shop has unlocked its stock and the luggage lids have faded.</summary>
    internal static void Open(World world, Campfire campfire)
    {
        int from = Host.Log.Count;
        world.Light(campfire);
        Assert.True(Host.StepUntil(() => Host.Log.Skip(from).Any(line => line.Contains("Shop stock unlocked"))));
        Host.StepSeconds(1f);
    }

    /// <summary>Builds worlds until the first shop offers a contract that is wanted.</summary>
    internal static (World, JToken) ShopOffering(System.Func<JToken, bool> wanted)
    {
        for (int attempt = 0; attempt < 40; attempt++)
        {
            World world = OpenShop();
            if (Offer(wanted) is { } offer) return (world, offer);
        }
        throw new Xunit.Sdk.XunitException("no shop offered the wanted contract");
    }

    /// <summary>The party reaches the summit, the map's last progress point, in the Peak; its shop opens.</summary>
    internal static void ReachPeak()
    {
        var summit = new GameObject("Summit").transform;
        summit.position = new Vector3(60f, 0f, 40f);
        var progress = new GameObject("Mountain Progress").AddComponent<MountainProgressHandler>();
        progress.progressPoints = [new() { transform = summit, biome = Biome.BiomeType.Peak }];
        Host.StepUntil(() => Time.time > 2.1f); // the plug-in ignores progress triggers in the first two seconds
        progress.TriggerReached(progress.progressPoints[0], true);
        Host.StepSeconds(3f);
    }

    /// <summary>The first offered contract that is wanted, from the room state.</summary>
    internal static JToken Offer(System.Func<JToken, bool> wanted) =>
        Game.State()["contracts"].FirstOrDefault(c => (int)c["state"] == 0 && wanted(c));

    /// <summary>Whether a contract of the room state is of that kind.</summary>
    internal static bool Is(JToken contract, ContractKind kind) => (int)contract["kind"] == (int)kind;

    /// <summary>Forces a special task onto a scroll of the open shop.</summary>
    internal static ContractOffer Force(SpecialTaskId task)
    {
        Assert.True(Game.Shop.TryForceSpecialTaskForTest(task, out int id, out string message), message);
        return Game.Shop.ContractOffers.Single(o => o.Id == id);
    }

    /// <summary>The item of a display of the room state, or null once it is gone.</summary>
    internal static Item ItemOf(JToken display) => PhotonView.Find((int)display["view"])?.GetComponent<Item>();

    /// <summary>The first existing display item of the room state that matches.</summary>
    internal static Item Display(System.Func<JToken, bool> match) =>
        Game.State()["displays"]?.Where(match).Select(ItemOf).FirstOrDefault(item => item != null);

    /// <summary>The scroll or page of a contract.</summary>
    internal static Item Display(int contract) => Display(d => (int)d["contract"] == contract);

    /// <summary>Moves the player so that its centre is `distance` metres short of the point.</summary>
    internal static void StandAt(Character player, Vector3 point, float distance = 2f) =>
        player.transform.position += point + Vector3.back * distance - player.Center;

    /// <summary>Walks the player up to a point and pings it, as PointPinger's RPC delivers a ping.</summary>
    internal static void Ping(Character player, Vector3 point, float distance = 2f)
    {
        StandAt(player, point, distance);
        player.photonView.RPC(nameof(PointPinger.ReceivePoint_Rpc), RpcTarget.All, point, Vector3.up);
        Host.Step();
    }

    /// <summary>Two pings on a display (which buy or accept it), then `frames` frames run.</summary>
    internal static void PingTwice(Character player, Item display, float distance = 2f, int frames = 18)
    {
        Ping(player, display.transform.position, distance);
        Ping(player, display.transform.position, distance);
        Host.Step(frames);
    }

    /// <summary>Accepts a contract with two pings on its scroll, once the scroll stands.</summary>
    internal static void Accept(Character player, int contract)
    {
        Item scroll = null;
        Assert.True(Host.StepUntil(() => (scroll = Display(contract)) != null));
        PingTwice(player, scroll);
    }

    /// <summary>The prefab name of an item id.</summary>
    internal static string Name(int itemId)
    {
        Assert.True(ItemDatabase.TryGetItem((ushort)itemId, out Item prefab));
        return prefab.gameObject.name;
    }

    /// <summary>An item of that name is spawned at the player, who picks it up and holds it.</summary>
    internal static Item Pick(Character player, string name)
    {
        Item item = PhotonNetwork.InstantiateItemRoom(name, player.Center, Quaternion.identity, true).GetComponent<Item>();
        item.RequestPickup(player.photonView);
        Host.Step();
        Assert.True(item == null); // picked up: the copy on the ground is gone
        return player.data.currentItem;
    }

    /// <summary>The player's slot holding an item of that id (255 if none).</summary>
    internal static byte SlotOf(Character player, int itemId) =>
        (byte)System.Array.FindIndex(player.player.itemSlots, s => s.prefab != null && s.prefab.itemID == itemId);

    /// <summary>The player takes the carried item of that id into the hand.</summary>
    internal static void Hold(Character player, int itemId) => player.refs.items.EquipSlot(Optionable<byte>.Some(SlotOf(player, itemId)));

    /// <summary>The player stands at the keeper and stashes the held item into its first free storage slot.</summary>
    internal static void Stash(Character player, float distance = 2f, int frames = 18)
    {
        Character keeper = Keeper;
        StandAt(player, keeper.Center, distance);
        keeper.refs.backpackHandler.StashInBackpack(player, (byte)System.Array.FindIndex(Storage.itemSlots, s => s.IsEmpty()));
        Host.Step(frames);
    }

    /// <summary>Picks up and stashes each named item, one after the other.</summary>
    internal static void Sell(Character player, params string[] names)
    {
        foreach (string name in names)
        {
            Pick(player, name);
            Stash(player);
        }
    }

    /// <summary>The recycle requests circling the keeper's head.</summary>
    internal static Item[] Orbit() =>
        Object.FindObjectsByType<RecycleOrbitHoverTarget>(FindObjectsSortMode.None).Select(t => t.GetComponent<Item>()).ToArray();

    /// <summary>The emotes played on the keeper since the wire was last cleared.</summary>
    internal static string[] Emotes(Character keeper) => Network.Sent
        .Where(r => r.ViewId == keeper.photonView.ViewID && r.Method == "RPCA_PlayRemove").Select(r => (string)r.Args[0]).ToArray();

    /// <summary>Points the main camera down at the item from just above it, or up at the empty sky; two frames run.</summary>
    internal static void Look(Item item)
    {
        Transform camera = MainCamera.instance.transform;
        camera.position = item == null ? new Vector3(0f, 50f, 0f) : item.GetComponentInChildren<Collider>().bounds.center + Vector3.up * 2f;
        camera.rotation = Quaternion.LookRotation(item == null ? Vector3.up : Vector3.down, Vector3.forward);
        Host.Step(2);
    }
}
