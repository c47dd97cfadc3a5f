/*
 * Exercises the shop keeper NPC: its look survives the round trip through Photon instantiation
 * data, malformed payloads yield an ordinary scout, it is named and badged with the coin and held
 * in place, and its emotes follow the player's distance and purchases on the master client only.
 * Spawn instantiates a Character or MushroomZombie prefab with a payload and steps three frames.
 * Look reads the drawn customization back into a pipe-joined string, and Expected builds the same
 * string from the appearance data, so comparing the two checks what was applied. NextEmote
 * measures emote timing.
 */
using System.Linq;
using System.Reflection;
using Photon.Pun;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zorro.Core;

namespace BingBongContracts.Tests;

[Collection("host")]
public class KeeperTests
{
    /// <summary>
    /// Steps three frames after instantiating so the spawned character's setup has run before
    /// callers inspect it.
    /// </summary>
    private static Character Spawn(object[] data, bool zombie, Vector3 at)
    {
        GameObject spawned = PhotonNetwork.Instantiate(zombie ? "MushroomZombie" : "Character", at, Quaternion.identity, 0, data);
        Host.Step(3);
        return spawned.GetComponent<Character>();
    }

    /// <summary>
    /// The scoutmaster has one fixed appearance. Every other variant draws from a generator seeded
    /// with 7 plus its enum value, so each variant's random choices repeat from run to run.
    /// </summary>
    private static NpcAppearance Appearance(NpcVariant variant) => variant == NpcVariant.Scoutmaster
        ? NpcAppearance.CreateScoutmaster()
        : NpcAppearance.CreateForVariant(variant, new System.Random(7 + (int)variant));

    /// <summary>What the scout is drawn with: skin (or the ghost), outfit, hat, sash, skeleton, mushroom.</summary>
    private static string Look(Character keeper)
    {
        CustomizationRefs refs = keeper.refs.customization.refs;
        Material body = refs.mainRenderer.sharedMaterial;
        // The ghost shader takes the place of skin colour. A missing texture yields null through
        // ?. and joins as an empty field.
        return string.Join("|", body.shader.name == "W/ScoutmasterGhost" ? "ghost" : body.GetColor("_SkinColor").ToString(),
            body.GetTexture("_MainTex")?.name, refs.playerHats[0].sharedMaterial.GetTexture("_MainTex")?.name, refs.sashRenderer.sharedMaterial.name,
            refs.transform.Find("Skeleton").GetComponent<Renderer>().enabled, refs.transform.Find("Mushroom").GetComponent<Renderer>().enabled);
    }

    /// <summary>
    /// Produces fields in the same order as Look; the two must stay in step or every equality check
    /// fails.
    /// </summary>
    private static string Expected(NpcAppearance appearance, CustomizationRefs refs)
    {
        Customization options = Singleton<Customization>.Instance;
        CharacterCustomizationData d = appearance.Customization;
        return string.Join("|", appearance.Variant == NpcVariant.Scoutmaster ? "ghost" : options.skins[d.currentSkin].color.ToString(),
            options.fits[d.currentOutfit].texture.name, options.hats[d.currentHat].texture.name, refs.sashAscentMaterials[d.currentSash].name,
            appearance.Variant == NpcVariant.RandomSkeleton, appearance.Variant == NpcVariant.MushroomZombie);
    }

    /// <summary>Steps until the keeper plays its next emote; gives it and the seconds waited.</summary>
    private static (string Emote, float After) NextEmote(Character keeper)
    {
        int before = Acts.Emotes(keeper).Length;
        float start = Time.time;
        // Fails the assertion if no new emote appears within 20 * 60 steps. The elapsed time is
        // read from Time.time, not counted in steps.
        Assert.True(Host.StepUntil(() => Acts.Emotes(keeper).Length > before, 20 * 60));
        return (Acts.Emotes(keeper).Last(), Time.time - start);
    }

    [Fact]
    public void AKeepersAppearanceSurvivesItsInstantiationData()
    {
        new World();
        int x = 0;
        foreach (NpcVariant variant in System.Enum.GetValues<NpcVariant>())
        {
            NpcAppearance appearance = Appearance(variant);
            // Both zombie variants spawn from the MushroomZombie prefab.
            bool zombie = variant is NpcVariant.MushroomZombie or NpcVariant.PlayerZombie;
            // x grows by 3 with each spawn, so characters stand at x = 3, 6, 9 and so on and never
            // overlap.
            Character first = Spawn(appearance.ToInstantiationData(), zombie, new Vector3(x += 3, 0f, 20f));
            Character second = Spawn(appearance.ToInstantiationData(), zombie, new Vector3(x += 3, 0f, 20f));

            Assert.True(NpcAppearance.TryGetAppearance(first.photonView, out NpcAppearance read));
            Assert.Equal(variant, read.Variant);
            Assert.Equal(Expected(appearance, first.refs.customization.refs), Look(first));
            // Two spawns from identical data must look identical, so applying the appearance is
            // deterministic.
            Assert.Equal(Look(first), Look(second));
        }
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void APayloadOfTheWrongLengthMarkerOrVersionIsNoKeeper()
    {
        new World();
        // Builds four rejected payloads from a valid one: its first ten entries, the full payload
        // plus one extra entry, a different marker in slot 0, and version 3 in slot 1.
        object[] good = Appearance(NpcVariant.RandomPlayer).ToInstantiationData();
        object[] otherMarker = (object[])good.Clone();
        otherMarker[0] = "Another.Npc";
        object[] otherVersion = (object[])good.Clone();
        otherVersion[1] = 3;
        foreach (object[] data in new[] { good[..10], good.Append(0).ToArray(), otherMarker, otherVersion })
        {
            Character scout = Spawn(data, false, new Vector3(5f, 0f, 20f));
            Assert.False(NpcAppearance.TryGetVariant(scout.photonView, out _));
            // A rejected payload gets no shop inventory or keeper controller and keeps its own
            // name.
            Assert.Null(scout.GetComponent<ShopBackpackInventory>());
            Assert.Null(scout.GetComponent<KeeperActionController>());
            Assert.NotEqual("Keeper", scout.characterName);
        }
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void TheKeeperIsNamedKeeperWearsTheCoinAndCannotBeHurtFelledPushedOrDriven()
    {
        var world = new World();
        Character keeper = Spawn(Appearance(NpcVariant.PlayerZombie).ToInstantiationData(), true, new Vector3(6f, 0f, 6f));
        Host.Step(3);
        Assert.Equal("Keeper", keeper.characterName);
        Assert.NotEqual("Keeper", world.Player.characterName);

        // Single fails unless exactly one name tag belongs to the keeper.
        PlayerName tag = Object.FindFirstObjectByType<UIPlayerNames>().playerNameText.Single(t => t.characterInteractable.character == keeper);
        Image icon = tag.hostStar.GetComponentInChildren<Image>(true);
        Assert.Equal("Keeper", tag.text.text);
        Assert.True(tag.hostStar.activeSelf);
        Assert.Same(BingBongUiResources.CoinSprite, icon.sprite);
        Assert.Equal(new Vector3(1.4f, 1.4f, 1f), icon.rectTransform.localScale);
        // Every name update starts from the first layout, so the coin does not drift from frame to frame.
        Assert.Equal(new Vector2(-33f, -2f), tag.hostStar.GetComponent<RectTransform>().anchoredPosition);

        // isInvincible is private, so it is read through reflection.
        FieldInfo invincible = typeof(CharacterData).GetField("isInvincible", BindingFlags.Instance | BindingFlags.NonPublic);
        Assert.True((bool)invincible.GetValue(keeper.data));
        Vector3 hip = keeper.Center;
        // Pushes, fells and turns the keeper; two steps later its centre is unchanged, it is still
        // fully conscious and the zombie stays in its Cooking state.
        keeper.AddForce(new Vector3(0f, 0f, 500f));
        keeper.Fall(3f);
        // Its body keeps facing where it was placed, whatever it looks at.
        keeper.data.lookValues = new Vector2(90f, 0f);
        Host.Step(2);
        Assert.Equal(keeper.transform.rotation, keeper.refs.rigCreator.rotation);
        Assert.Equal(hip, keeper.Center);
        Assert.True(keeper.data.fullyConscious);
        Assert.Equal(MushroomZombie.State.Cooking, keeper.GetComponent<MushroomZombie>().currentState);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void KeeperPositionAnchorMovesADisplacedKeeperBack()
    {
        var world = new World();
        world.Light(world.First);
        Character keeper = Acts.Keeper;
        Vector3 anchored = keeper.Center;

        // Moves every rig by (1.5, 0.5, -1). The anchor restores x and z to three decimals but
        // leaves the 0.5 m lift in y.
        keeper.refs.ragdoll.MoveAllRigsInDirection(new Vector3(1.5f, 0.5f, -1f));
        Host.Step(2);

        Assert.Equal(anchored.x, keeper.Center.x, 3);
        Assert.Equal(anchored.z, keeper.Center.z, 3);
        Assert.Equal(anchored.y + 0.5f, keeper.Center.y, 3);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void OnTheMasterTheKeeperWavesIdlesAndAnswersPurchases()
    {
        var world = new World();
        world.Light(world.First);
        Character keeper = Acts.Keeper;
        // With the player beside it, the keeper waves about five seconds later.
        Acts.StandAt(world.Player, keeper.Center);

        var (emote, after) = NextEmote(keeper);
        Assert.Equal("A_Scout_Emote_Wave", emote);
        Assert.InRange(after, 4.8f, 5.1f);
        // Out of reach (more than 10 m), the keeper turns to its own idle emote.
        world.Player.transform.position = keeper.transform.position + new Vector3(10.5f, -2f, 0f);
        (string idle, after) = NextEmote(keeper);
        // The idle emote is some emote other than the wave, first played 2.9 to 5.1 seconds after
        // the player leaves and then repeated every 9.9 to 15.1 seconds.
        Assert.NotEqual("A_Scout_Emote_Wave", idle);
        Assert.StartsWith("A_Scout_Emote_", idle);
        Assert.InRange(after, 2.9f, 5.1f);
        (emote, after) = NextEmote(keeper);
        Assert.Equal(idle, emote);
        Assert.InRange(after, 9.9f, 15.1f);

        // Too few coins: a shake of the head; after a sale, a purchase earns a thumbs-up.
        var product = Acts.Display(d => (bool)d["product"] && (int)d["price"] <= 30);
        // Before any sale the balance cannot cover the product, so the keeper answers with Nono;
        // after selling the idol the same purchase earns ThumbsUp.
        Acts.PingTwice(world.Player, product);
        Assert.Equal("A_Scout_Emote_Nono", Acts.Emotes(keeper).Last());
        Acts.Sell(world.Player, "Ancient Idol");
        Acts.PingTwice(world.Player, product);
        Assert.Equal("A_Scout_Emote_ThumbsUp", Acts.Emotes(keeper).Last());
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AClientBuildsTheSameKeeperPoseFromTheSameViewAndOnlyTheMasterGestures()
    {
        var world = new World();
        world.Light(world.First);
        Character keeper = Acts.Keeper;
        // Standing 30 m away keeps the keeper on its idle emote.
        world.Player.transform.position = keeper.transform.position + new Vector3(30f, -2f, 0f);
        string idle = NextEmote(keeper).Emote;
        float idlePose = keeper.refs.animator.GetFloat("Idle");
        bool[] badges = keeper.data.badgeStatus;
        int view = keeper.photonView.ViewID;
        object[] data = keeper.photonView.InstantiationData;
        bool zombie = keeper.GetComponent<MushroomZombie>() != null;
        Vector3 at = keeper.transform.position;
        // Destroying the original frees its view id for the copy below.
        PhotonNetwork.Destroy(keeper.gameObject);
        Host.Step();

        // Another client builds the keeper from the same view id and data.
        Network.LocalIsMasterClient = false;
        // The prefab is deactivated before copying so the copy's setup waits until its ViewID and
        // InstantiationData are set. The finally block reactivates the shared prefab even if
        // Instantiate throws.
        GameObject prefab = Resources.Load<GameObject>(zombie ? "MushroomZombie" : "Character");
        prefab.SetActive(false);
        GameObject copy;
        try { copy = Object.Instantiate(prefab, at, Quaternion.identity); }
        finally { prefab.SetActive(true); }
        copy.GetComponent<PhotonView>().ViewID = view;
        copy.GetComponent<PhotonView>().InstantiationData = data;
        copy.SetActive(true);
        Character client = copy.GetComponent<Character>();
        int played = Acts.Emotes(client).Length;
        // 16 seconds is longer than the longest idle interval seen on the master, yet a client
        // must not play a single emote.
        Host.StepSeconds(16f);
        Assert.Equal(idlePose, client.refs.animator.GetFloat("Idle"));
        Assert.Equal(badges, client.data.badgeStatus);
        Assert.Equal(played, Acts.Emotes(client).Length);

        // Once the process is master again, the copy plays the same idle emote the original chose.
        Network.LocalIsMasterClient = true;
        Assert.Equal(idle, NextEmote(client).Emote);
        Assert.Empty(Host.Exceptions);
    }
}
