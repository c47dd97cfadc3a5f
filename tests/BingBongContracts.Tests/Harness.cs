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
