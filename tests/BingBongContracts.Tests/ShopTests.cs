/*
 * Tests where and when the contract shop appears. Each test builds a World, lights a campfire or
 * reaches the peak, steps the shared Host, and then reads Game.State(). The state's "keeper" is a
 * view ID, resolved with PhotonView.Find. "containers" and "displays" list the shop's other
 * network views. The tests cover these cases: a lit campfire opening a priced shop, the next
 * campfire replacing it, a campfire lit before the run started, the Scoutmaster's peak shop, and a
 * campfire with no free room.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

namespace BingBongContracts.Tests;

[Collection("host")]
public class ShopTests
{
    /// <summary>
    /// A keeper ID of 0 means no shop was built.
    /// </summary>
    private static PhotonView Keeper(JObject state) => PhotonView.Find((int)state["keeper"]);

    /// <summary>
    /// Distances are measured between transform positions.
    /// </summary>
    private static float Distance(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);

    [Fact]
    public void LightingACampfireOpensAPricedShopBesideIt()
    {
        var world = new World();
        world.Light(world.First);
        Host.StepSeconds(3f);

        var state = Game.State();
        Assert.NotNull(Keeper(state));
        // The keeper must stand between 1 and 20 metres from the campfire it was opened for.
        Assert.InRange(Distance(Keeper(state), world.First), 1f, 20f);
        // A shop opens with exactly three containers.
        Assert.Equal(3, state["containers"].Count());
        // At least one display must be a product with a positive price.
        Assert.Contains(state["displays"], d => (bool)d["product"] && (int)d["price"] > 0);
        // The shop logs its recycle requests when it opens.
        Assert.Contains(Host.Log, line => line.Contains("recycle request(s)"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheNextCampfireReplacesTheShopAndTheFirstShopIsGone()
    {
        var world = new World();
        world.Light(world.First);
        Host.StepSeconds(3f);
        var first = Game.State();
        // All view IDs belonging to the first shop are collected: its containers, its keeper and
        // each display's view.
        int[] firstViews = first["containers"].Select(v => (int)v).Append((int)first["keeper"])
            .Concat(first["displays"].Select(d => (int)d["view"])).ToArray();

        world.Light(world.Second);
        Host.StepSeconds(3f);

        var second = Game.State();
        Assert.NotEqual((int)first["keeper"], (int)second["keeper"]);
        Assert.InRange(Distance(Keeper(second), world.Second), 1f, 20f);
        // Every view of the first shop must be destroyed once the second shop opens.
        Assert.All(firstViews, view => Assert.Null(PhotonView.Find(view)));
        Assert.Contains(second["displays"], d => (bool)d["product"]);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheMaintenanceOpensAShopAtACampfireLitBeforeTheRunStarted()
    {
        // The world is built without starting the run, so the campfire can be lit before the run
        // is active.
        var world = new World(startRun: false);
        // The campfire is lit while the island loads, before the run is active.
        world.Kiosk.StartGame(0);
        // The campfire is lit directly through its RPC while loading, not through the helper that
        // first starts the run.
        world.First.Light_Rpc(true);
        Host.StepSeconds(3f);

        var state = Game.State();
        Assert.InRange(Distance(Keeper(state), world.First), 1f, 20f);
        Assert.Contains(state["displays"], d => (bool)d["product"]);
    }

    [Fact]
    public void ReachingTheSummitBuildsTheScoutmastersPeakShop()
    {
        new World();
        Acts.ReachPeak();

        var state = Game.State();
        // The peak shop reports the Peak region and the Scoutmaster keeper variant.
        Assert.Equal((int)RouteRegion.Peak, (int)state["region"]);
        Assert.Equal((int)NpcVariant.Scoutmaster, (int)state["variant"]);
        // The shop stands 48 ahead of the summit marker and 7 to its side.
        Assert.InRange(Vector3.Distance(Keeper(state).transform.position, new Vector3(67f, 0f, 88f)), 0f, 15f);
        // No host exceptions may be logged while building the peak shop.
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ACampfireWithNoRoomGetsNoShopAndAWarning()
    {
        var world = new World();
        // A 120 × 120 × 30 box collider centred on the campfire fills the space around it, leaving
        // no spot for a shop.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.size = new Vector3(120f, 30f, 120f);
        wall.transform.position = world.First.transform.position;

        world.Light(world.First);
        Host.StepSeconds(1f);

        // The keeper ID stays 0 when no shop could be placed.
        Assert.Equal(0, (int)Game.State()["keeper"]);
        Assert.Contains(Host.Log, line => line.Contains("Could not create the newly lit campfire shop."));
        Assert.Empty(Host.Exceptions);
    }
}
