/*
 * Checks the paper burn that ends a contract's guidebook page, and the outline highlights on shop
 * displays. SettlementPage accepts a transport contract at the first shop and lights the second
 * campfire, which leaves that contract's page waiting; stashing the page, or forfeiting it with
 * two pings, starts the burn. The tests advance host time, find the burn's material, textures and
 * flame by their object names, and finish by requiring that no exceptions were logged.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace BingBongContracts.Tests;

[Collection("host")]
public class BurnTests
{
    /// <summary>
    /// The expected _BurnColor for a completed and for a forfeited burn, compared exactly.
    /// </summary>
    private static readonly Color Gold = new(9f, 3.8f, 0.08f, 1f), Forfeit = new(0.62f, 0.018f, 0.07f, 1f);

    [Fact]
    public void ACompletedContractsPageBurnsAndIsDestroyedAtTheEndOfTheBurn()
    {
        var (world, page) = SettlementPage();
        Acts.Stash(world.Player, frames: 2);
        Assert.True(page.GetComponent<PaperBurnDissolveEffect>().IsBurning);

        Host.StepSeconds(PaperBurnDissolveEffect.Duration + 0.2f);
        Assert.True(page == null);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void ABurnRequestWhileThePageWaitsToBurnIsRefusedAndTheFirstStillEndsIt()
    {
        var (world, page) = SettlementPage();
        // The page takes a new render target that its camera has not taken yet, so the burn waits.
        page.currentRenderTexture = new RenderTexture(512, 256, 0);
        Acts.Stash(world.Player, frames: 2);
        Assert.True(page.GetComponent<PaperBurnDissolveEffect>().IsBurning);
        // While the first burn is waiting, a second request returns false.
        Assert.False(PaperBurnDissolveEffect.TryPlay(page, Color.red, () => { }));

        // Giving the camera the new target lets the waiting burn go ahead.
        page.renderCamera.targetTexture = (RenderTexture)page.currentRenderTexture;
        Host.StepSeconds(PaperBurnDissolveEffect.Duration + 0.5f);
        Assert.True(page == null);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AGoldBurnFreezesThePageAndDissolvesItOverTheBurn()
    {
        var (world, page) = SettlementPage();
        var drawn = new Texture2D(4, 4);
        drawn.SetPixels(Enumerable.Repeat(Color.red, 16).ToArray());
        // Fills the page's render target with red, so the frozen copy can be checked against it.
        Graphics.Blit(drawn, (RenderTexture)page.currentRenderTexture);
        Acts.Stash(world.Player, frames: 2);

        Material burn = Newest<Material>("BingBong Paper Burn Texture Processor");
        Assert.Equal(Color.red, PixelOf(Newest<RenderTexture>("BingBong Frozen Guidebook Page")));
        Assert.Equal(Gold, burn.GetColor("_BurnColor"));
        Assert.Equal(0f, burn.GetFloat("_ForfeitStyle"));
        var burning = Newest<RenderTexture>("BingBong Burning Guidebook Page");
        // Every page renderer's property block shows the burning texture in place of its base
        // texture.
        Assert.All(page.pageRenderers, r => Assert.Same(burning, Block(r).GetTexture(Guidebook.BASETEX)));

        var dissolve = new List<float>();
        // Samples _Dissolve every 0.25 seconds until the page is destroyed; 10 to 12 samples put
        // the end of the burn between about 2.25 and 3 seconds after the stash, and each sample
        // must exceed the one before.
        while (page != null)
        {
            dissolve.Add(burn.GetFloat("_Dissolve"));
            Host.StepSeconds(0.25f);
        }
        Assert.InRange(dissolve.Count, 10, 12);
        Assert.True(dissolve.Zip(dissolve.Skip(1)).All(p => p.Second > p.First));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void HoveringAnActivePageLightsAFlameAndAForfeitFlaresItBeforeTheBurn()
    {
        var (world, page) = SettlementPage();
        // The first two page renderers are left out; the materials of the rest, and their render
        // queues, are kept to compare after hovering.
        Material[] pageMaterials = page.pageRenderers.Skip(2).SelectMany(r => r.sharedMaterials).ToArray();
        int[] queues = pageMaterials.Select(m => m.renderQueue).ToArray();

        Acts.Look(page);
        Host.StepSeconds(0.3f);
        MeshRenderer flame = page.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "BingBong Cartoon Edge Fire");
        Assert.True(flame.enabled);
        Assert.True(DisplayHighlightResources.IsForfeitFlame(flame.sharedMaterial));
        Assert.Equal(1f, flame.sharedMaterial.GetFloat("_GlobalAlpha"));
        pageMaterials = page.pageRenderers.Skip(2).SelectMany(r => r.sharedMaterials).ToArray();
        // While the page is hovered, every such material is raised to render queue 3999.
        Assert.All(pageMaterials, m => Assert.Equal(3999, m.renderQueue));

        Acts.Look(null);
        Host.StepSeconds(0.4f);
        Assert.False(flame.enabled);
        // After 0.4 seconds of looking away, the materials read while hovered are back at the
        // queues first recorded.
        Assert.Equal(queues, pageMaterials.Select(m => m.renderQueue));

        Acts.Look(page);
        Host.StepSeconds(0.3f);
        int balance = (int)Game.State()["balance"];
        // Two pings on an active page forfeit it, which costs coins.
        Acts.PingTwice(world.Player, page, frames: 30);
        Material burn = Newest<Material>("BingBong Paper Burn Texture Processor");
        Assert.Equal(Forfeit, burn.GetColor("_BurnColor"));
        Assert.Equal(1f, burn.GetFloat("_ForfeitStyle"));
        Assert.True((int)Game.State()["balance"] < balance);
        var alpha = new List<float>();
        // A disabled flame counts as alpha 0; over five samples 0.25 seconds apart the alpha must
        // fall each time and reach 0, all before the page is destroyed.
        for (int i = 0; i < 5; i++)
        {
            alpha.Add(flame.enabled ? flame.sharedMaterial.GetFloat("_GlobalAlpha") : 0f);
            Host.StepSeconds(0.25f);
        }
        Assert.True(alpha.Zip(alpha.Skip(1)).All(p => p.Second < p.First));
        Assert.Equal(0f, alpha[^1]);
        Assert.False(page == null);
        // The page goes only after another 1.5 seconds.
        Host.StepSeconds(1.5f);
        Assert.True(page == null);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void DisplaysGetOutlineCopiesInTheirStatesColour()
    {
        Acts.OpenShop();
        // A display offers a contract when its contract index is 0 or more.
        var displays = Game.State()["displays"].Select(d => (Item: Acts.ItemOf(d), Offer: (int)d["contract"] >= 0)).ToList();
        var offers = displays.Where(d => d.Offer).Select(d => Outlines(d.Item).ToList()).ToList();
        Assert.Equal(3, offers.Count);
        Assert.All(offers, Assert.NotEmpty);
        Assert.All(offers.SelectMany(o => o), o =>
        {
            Assert.True(o.enabled);
            Assert.Same(DisplayHighlightResources.ContractOfferOutlineMaterial, o.sharedMaterial);
        });

        // The first display that is neither an offer nor a gift is an ordinary product, which has
        // no outline until it is hovered.
        Item product = displays.First(d => !d.Offer && !GiftItemRegistry.IsGift(d.Item)).Item;
        Assert.Empty(Outlines(product));
        Acts.Look(product);
        MeshRenderer outline = Outlines(product).Single();
        Assert.True(outline.enabled);
        Assert.Same(DisplayHighlightResources.HoverMaterial, outline.sharedMaterial);
        Assert.Equal(product.GetComponentInChildren<MeshFilter>().sharedMesh, outline.GetComponent<MeshFilter>().sharedMesh);
        Acts.Look(null);
        Assert.False(outline.enabled);

        Acts.Look(product);
        // Destroying the product's renderer must take its outline with it within two frames.
        Object.Destroy(product.GetComponentInChildren<MeshRenderer>());
        Host.Step(2);
        Assert.True(outline == null);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheHelicopterTicketAtTheGreedyPeakShopGetsTheTicketOutline()
    {
        // A Greedy run (display ascent 8) whose party reaches the last progress point, in the Peak.
        new World(startRun: false).StartRun(GreedyAscentRegistry.DisplayAscentIndex);
        Acts.ReachPeak();

        // The display flagged special 1 is the helicopter ticket, read as a Guidebook.
        var ticket = (Guidebook)Acts.ItemOf(Game.State()["displays"].Single(d => (int)d["special"] == 1));
        Acts.Look(ticket);
        // There is one ticket outline for each page renderer.
        Assert.Equal(ticket.pageRenderers.Length, Outlines(ticket).Count());
        Assert.All(Outlines(ticket), o =>
        {
            Assert.True(o.enabled);
            Assert.Same(DisplayHighlightResources.TicketHoverMaterial, o.sharedMaterial);
        });
        Assert.Empty(Host.Exceptions);
    }

    // A transport contract accepted at the first shop; at the second its page waits to be settled.
    private static (World, Guidebook) SettlementPage()
    {
        World world = Acts.OpenShop();
        int transport = (int)Game.State()["contracts"].First(c => Acts.Is(c, ContractKind.Transport))["id"];
        // Pinging the transport contract's display twice accepts it.
        Acts.PingTwice(world.Player, Acts.Display(transport));
        world.Light(world.Second);
        Host.StepSeconds(3f);
        return (world, (Guidebook)Acts.Display(transport));
    }

    private static IEnumerable<MeshRenderer> Outlines(Item item) =>
        item.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "BingBong Display Highlight");

    /// <summary>
    /// Takes the last object with that name among all loaded objects of the type.
    /// </summary>
    private static T Newest<T>(string name) where T : Object =>
        Resources.FindObjectsOfTypeAll<T>().Last(o => o.name == name);

    private static MaterialPropertyBlock Block(Renderer renderer)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block;
    }

    /// <summary>
    /// Copies the render texture through RenderTexture.active and ReadPixels, then reads pixel (1,
    /// 1); active is reset to null afterwards.
    /// </summary>
    private static Color PixelOf(RenderTexture texture)
    {
        RenderTexture.active = texture;
        var read = new Texture2D(texture.width, texture.height);
        read.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        RenderTexture.active = null;
        return read.GetPixel(1, 1);
    }
}
