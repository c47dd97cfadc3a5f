/*
 * Picks, packs and reapplies the look of spawned non-player characters. Create rolls a variant and
 * random cosmetic indices, and ToInstantiationData flattens them into an eleven-slot Photon
 * instantiation array headed by a marker string and a version number. TryGetData and TryRead
 * rebuild the appearance from a PhotonView on each client. OverridePlayerData, ApplyModelVariant
 * and ApplyShopAppearance use that recovered data to replace player cosmetics, switch skeleton or
 * mushroom models, and dress shop characters. The Scoutmaster variant is drawn with copies of a
 * ghost material, and views whose data does not match the layout are left untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
using Zorro.Core;
using Zorro.Settings;

namespace BingBongContracts;

/// <summary>
/// Immutable pairing of a variant with cosmetic indices. The default value is what TryRead hands
/// back on failure, so callers must check its boolean result before using it.
/// </summary>
internal readonly struct NpcAppearance
{
    /// <summary>
    /// The marker and version occupy slots 0 and 1 of the instantiation data, and TryGetData
    /// rejects any array whose length, marker or version differ. If the layout in
    /// ToInstantiationData changes, DataVersion and DataLength must change with it.
    /// </summary>
    private const string SpawnMarker = "BingBongContracts.Npc";
    private const int DataVersion = 4;
    /// <summary>
    /// Marker, version and variant plus eight cosmetic fields: 3 + 8 = 11.
    /// </summary>
    private const int DataLength = 11;

    /// <summary>
    /// Looked up once by reflection because the method is non-public. ApplyModelVariant invokes it
    /// for MushroomZombie NPCs.
    /// </summary>
    private static readonly MethodInfo SetMushroomManMethod = typeof(MushroomZombie).GetMethod("SetMushroomMan", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Written directly on the character data for skeleton NPCs in ApplyModelVariant.
    /// </summary>
    private static readonly FieldInfo IsSkeletonField = typeof(CharacterData).GetField("_isSkeleton", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");

    private NpcAppearance(NpcVariant variant, CharacterCustomizationData customization)
    {
        Variant = variant;
        Customization = customization;
    }

    public NpcVariant Variant { get; }
    public CharacterCustomizationData Customization { get; }

    /// <summary>
    /// A roll of 0-99 splits into ranges: 0-14 skeleton, 15-29 player zombie, 30-83 random player,
    /// 84-89 clown and 90-99 mushroom zombie. For example, a roll of 20 gives PlayerZombie, which
    /// becomes RandomPlayer when zombie variants are disallowed, or MushroomZombie when the phobia
    /// setting is on.
    /// </summary>
    public static NpcAppearance Create(bool allowZombieVariants, System.Random random)
    {
        int roll = random.Next(100);
        var variant = roll switch
        {
            < 15 => NpcVariant.RandomSkeleton,
            < 30 => NpcVariant.PlayerZombie,
            < 84 => NpcVariant.RandomPlayer,
            < 90 => NpcVariant.Clown,
            _ => NpcVariant.MushroomZombie,
        };
        // Only skeletons and player zombies are downgraded here, so a MushroomZombie roll survives
        // even when zombie variants are disallowed.
        if (!allowZombieVariants && variant is NpcVariant.RandomSkeleton or NpcVariant.PlayerZombie)
            variant = NpcVariant.RandomPlayer;
        // This check runs after the previous one, so it only sees PlayerZombie when zombie
        // variants are allowed.
        if (variant == NpcVariant.PlayerZombie
            && GameHandler.Instance.SettingsHandler.GetSetting<ZombiePhobiaSetting>().Value == OffOnMode.ON)
            variant = NpcVariant.MushroomZombie;

        return CreateForVariant(variant, random);
    }

    /// <summary>
    /// Each index is drawn uniformly from [0, length) of the matching customization array. The sash
    /// bound first passes through GreedyAscentRegistry, and the medal keeps its default value.
    /// </summary>
    internal static NpcAppearance CreateForVariant(NpcVariant variant, System.Random random)
    {
        // Clowns ignore the random source and always get the fixed set from CreateClown.
        if (variant == NpcVariant.Clown)
            return CreateClown();

        var customization = Singleton<Customization>.Instance;
        return new NpcAppearance(variant, new CharacterCustomizationData
        {
            currentSkin = random.Next(customization.skins.Length),
            currentAccessory = random.Next(customization.accessories.Length),
            currentEyes = random.Next(customization.eyes.Length),
            currentMouth = random.Next(customization.mouths.Length),
            currentOutfit = random.Next(customization.fits.Length),
            currentHat = random.Next(customization.hats.Length),
            currentSash = random.Next(GreedyAscentRegistry.GetRandomNpcSashUpperBound(customization.sashes.Length)),
        });
    }

    /// <summary>
    /// Wraps the given customization unchanged, with no random draws.
    /// </summary>
    internal static NpcAppearance CreateForVariant(NpcVariant variant, CharacterCustomizationData customization) =>
        new(variant, customization);

    /// <summary>
    /// Array.FindIndex yields -1 when no option matches, so that index is stored as -1. Fields not
    /// set here keep their default values.
    /// </summary>
    public static NpcAppearance CreateScoutmaster()
    {
        var customization = Singleton<Customization>.Instance;
        return new NpcAppearance(NpcVariant.Scoutmaster, new CharacterCustomizationData
        {
            currentOutfit = Array.FindIndex(customization.fits,
                option => option.requiredAchievement == ACHIEVEMENTTYPE.DELIVERYBOY && !option.isSkirt),
            currentHat = Array.FindIndex(customization.hats,
                option => option.requiredAchievement == ACHIEVEMENTTYPE.CRIMINAL),
            currentSash = Array.FindIndex(customization.sashes,
                option => option.requiresAscent && option.requiredAscent == 8),
        });
    }

    private static NpcAppearance CreateClown() => new(NpcVariant.Clown, new CharacterCustomizationData
    {
        currentSkin = 4,
        currentAccessory = 5,
        currentEyes = 13,
        currentMouth = 1,
        currentOutfit = 29,
        currentHat = 37,
        currentSash = 5,
    });

    /// <summary>
    /// Slot order must match the indices TryRead reads back: variant in slot 2, then skin through
    /// medal in slots 3-10.
    /// </summary>
    public object[] ToInstantiationData() => new object[]
    {
        SpawnMarker,
        DataVersion,
        (int)Variant,
        Customization.currentSkin,
        Customization.currentAccessory,
        Customization.currentEyes,
        Customization.currentMouth,
        Customization.currentOutfit,
        Customization.currentHat,
        Customization.currentSash,
        Customization.currentMedal,
    };

    /// <summary>
    /// For NPC views, clears ignorePlayerCosmetics and replaces the whole player data with one
    /// carrying only the NPC's customization. Views without valid NPC data return without changing
    /// anything.
    /// </summary>
    public static void OverridePlayerData(CharacterCustomization customization, ref PersistentPlayerData playerData)
    {
        if (!TryRead(customization.GetComponent<PhotonView>(), out var appearance))
            return;

        customization.ignorePlayerCosmetics = false;
        playerData = new PersistentPlayerData { customizationData = appearance.Customization };
    }

    /// <summary>
    /// Only the skeleton and the two zombie variants alter the model. RandomPlayer, Clown and
    /// Scoutmaster return without any change.
    /// </summary>
    public static void ApplyModelVariant(Character character)
    {
        if (!TryGetVariant(character.photonView, out var variant))
            return;

        var mushroom = character.GetComponent<MushroomZombie>();
        if (variant == NpcVariant.RandomSkeleton)
        {
            IsSkeletonField.SetValue(character.data, true);
            character.refs.customization.refs.SetSkeleton(true, false);
        }
        else if (variant == NpcVariant.PlayerZombie)
        {
            character.refs.customization.refs.SetMushroomMan(false);
            character.refs.customization.refs.SetSkeleton(false, false);
        }
        else if (variant == NpcVariant.MushroomZombie)
        {
            // Calls the private SetMushroomMan on the character's MushroomZombie component with no
            // arguments.
            SetMushroomManMethod.Invoke(mushroom, null);
        }
    }

    /// <summary>
    /// Scoutmasters get the ghost look while every other variant gets its skin colour restored.
    /// Both paths then receive shop badges.
    /// </summary>
    public static void ApplyShopAppearance(CharacterCustomization customization)
    {
        if (!TryRead(customization.GetComponent<PhotonView>(), out var appearance))
            return;

        if (appearance.Variant == NpcVariant.Scoutmaster)
            ApplyScoutmasterVisual(customization);
        else
            RestoreKeeperSkinColor(customization, appearance);
        ApplyShopBadges(customization, appearance);
    }

    private static void RestoreKeeperSkinColor(CharacterCustomization customization, NpcAppearance appearance)
    {
        var color = Singleton<Customization>.Instance.skins[appearance.Customization.currentSkin].color;
        // Renderer.material gives each renderer its own material instance, so the colour does not
        // spread to shared materials.
        foreach (var renderer in customization.refs.PlayerRenderers)
            renderer.material.SetColor(SkinColor, color);
        foreach (var renderer in customization.refs.EyeRenderers)
            renderer.material.SetColor(SkinColor, color);
    }

    /// <summary>
    /// Renderers are gathered into a HashSet so one that appears both in PlayerRenderers and in a
    /// named slot is converted only once. The face is swapped after the body.
    /// </summary>
    private static void ApplyScoutmasterVisual(CharacterCustomization customization)
    {
        var refs = customization.refs;
        var ghostRoot = GetScoutmasterGhostRoot();
        var ghostMaterial = ghostRoot.Find("Mesh").GetComponent<Renderer>().sharedMaterial;

        var bodyRenderers = new HashSet<Renderer>(refs.PlayerRenderers)
        {
            refs.mainRenderer,
            refs.shorts,
            refs.skirt,
            refs.medalRenderer,
        };
        bodyRenderers.UnionWith(refs.playerHats);
        // Unassigned slots, such as a missing skirt, would otherwise reach ApplyGhostBodyMaterial
        // as null.
        bodyRenderers.Remove(null);
        foreach (var renderer in bodyRenderers)
            ApplyGhostBodyMaterial(renderer, ghostMaterial);

        ApplyGhostFace(refs, ghostRoot.Find("Face"));
    }

    /// <summary>
    /// Seeding with the ViewID makes every client compute the same shuffle and badge count. A
    /// non-Scoutmaster draws its count from the band matching its sash: with 20 badges, 10 sashes
    /// and sash 3, Next(6, 8) gives 6 or 7. With no badges, the count is Next(0, 1), which is 0.
    /// </summary>
    private static void ApplyShopBadges(CharacterCustomization customization, NpcAppearance appearance)
    {
        var character = customization.GetComponent<Character>();
        var badgeData = GUIManager.instance.mainBadgeManager.badgeData;
        var random = new System.Random(character.photonView.ViewID);
        var sourceIndices = Enumerable.Range(0, badgeData.Length)
            .Where(index => badgeData[index] != null)
            .OrderBy(_ => random.Next())
            .ToArray();
        var sashCount = Singleton<Customization>.Instance.sashes.Length;
        int visibleBadgeCount = appearance.Variant == NpcVariant.Scoutmaster
            ? sourceIndices.Length
            : random.Next(
                sourceIndices.Length * appearance.Customization.currentSash / sashCount,
                Math.Max(sourceIndices.Length * (appearance.Customization.currentSash + 1) / sashCount, 1));
        // The array is sized to all badge data, null slots included, so its positions line up with
        // badgeData indices.
        character.data.badgeStatus = new bool[badgeData.Length];
        for (int i = 0; i < visibleBadgeCount; i++)
            character.data.badgeStatus[sourceIndices[i]] = true;
        character.refs.badgeUnlocker.BadgeUnlockVisual();
    }

    /// <summary>
    /// Also converts renderers on inactive children.
    /// </summary>
    public static void ApplyScoutmasterGhostMaterial(GameObject root)
    {
        var ghostMaterial = GetScoutmasterGhostRoot().Find("Mesh").GetComponent<Renderer>().sharedMaterial;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            ApplyGhostBodyMaterial(renderer, ghostMaterial);
    }

    /// <summary>
    /// Loads the prefab on each call and walks a fixed child path to the ghost transform.
    /// </summary>
    private static Transform GetScoutmasterGhostRoot() =>
        Resources.Load<GameObject>("ScoutmasterGhostOrbiter").transform.Find("Pivot/Soul/Scoutmaster Ghost");

    /// <summary>
    /// Each material slot gets a fresh copy of the template. Textures, offsets and scales are
    /// carried over from the old material for any property the template shader also declares.
    /// </summary>
    private static void ApplyGhostBodyMaterial(Renderer renderer, Material template)
    {
        var sourceMaterials = renderer.sharedMaterials;
        var ghostMaterials = new Material[sourceMaterials.Length];
        for (int i = 0; i < sourceMaterials.Length; i++)
        {
            var source = sourceMaterials[i];
            var ghost = new Material(template);
            ghost.SetFloat("_NoiseStr", 0);
            foreach (var textureProperty in source.GetTexturePropertyNames())
            {
                // Texture properties the ghost shader lacks are skipped.
                if (!ghost.HasProperty(textureProperty))
                    continue;
                ghost.SetTexture(textureProperty, source.GetTexture(textureProperty));
                ghost.SetTextureOffset(textureProperty, source.GetTextureOffset(textureProperty));
                ghost.SetTextureScale(textureProperty, source.GetTextureScale(textureProperty));
            }
            ghostMaterials[i] = ghost;
            // A copy made by an earlier call (it bears the template's name) is released once its
            // textures are taken over.
            if (source != template && source.name == template.name)
                UnityEngine.Object.Destroy(source);
        }
        renderer.sharedMaterials = ghostMaterials;
    }

    /// <summary>
    /// Idempotent across calls: if a ghost face already sits beside the accessory root, the method
    /// only hides the accessory. Otherwise it clones the face there, matching the accessory's local
    /// position, rotation and scale.
    /// </summary>
    private static void ApplyGhostFace(CustomizationRefs refs, Transform ghostFace)
    {
        var accessoryRoot = refs.accessoryRenderer.transform.parent;
        if (accessoryRoot.parent.Find("Scoutmaster Ghost Face") != null)
        {
            accessoryRoot.gameObject.SetActive(false);
            return;
        }

        var face = UnityEngine.Object.Instantiate(ghostFace, accessoryRoot.parent, false);
        face.name = "Scoutmaster Ghost Face";
        face.localPosition = accessoryRoot.localPosition;
        face.localRotation = accessoryRoot.localRotation;
        face.localScale = accessoryRoot.localScale;
        accessoryRoot.gameObject.SetActive(false);
    }
    /// <summary>
    /// On failure the variant is reported as RandomPlayer, the plain look.
    /// </summary>
    public static bool TryGetVariant(PhotonView view, out NpcVariant variant)
    {
        if (TryGetData(view, out var data))
        {
            variant = (NpcVariant)(int)data[2];
            return true;
        }
        variant = NpcVariant.RandomPlayer;
        return false;
    }

    internal static bool TryGetAppearance(PhotonView view, out NpcAppearance appearance) => TryRead(view, out appearance);

    /// <summary>
    /// Maps slots 3-10 back into customization fields in the same order ToInstantiationData wrote
    /// them.
    /// </summary>
    private static bool TryRead(PhotonView view, out NpcAppearance appearance)
    {
        if (!TryGetData(view, out var data))
        {
            appearance = default;
            return false;
        }

        appearance = new NpcAppearance((NpcVariant)(int)data[2], new CharacterCustomizationData
        {
            currentSkin = (int)data[3],
            currentAccessory = (int)data[4],
            currentEyes = (int)data[5],
            currentMouth = (int)data[6],
            currentOutfit = (int)data[7],
            currentHat = (int)data[8],
            currentSash = (int)data[9],
            currentMedal = (int)data[10],
        });
        return true;
    }

    private static bool TryGetData(PhotonView view, out object[] data)
    {
        data = view.InstantiationData as object[];
        // Short-circuit order means no slot is read until the null and length checks pass.
        return data != null && data.Length == DataLength && data[0] as string == SpawnMarker && (int)data[1] == DataVersion;
    }
}
