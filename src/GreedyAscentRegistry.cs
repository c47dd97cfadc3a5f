/*
 * Adds a custom Greedy ascent and a matching Greedy Scout sash to the game's data at runtime, and
 * translates indices between the shifted display order and vanilla's own order. Configure must run
 * first to bind the persisted flags. TryInitialize then inserts the ascent entry, appends the sash
 * and records the pre-install progress once. After that, the static mapping methods convert ascent
 * and sash numbers in both directions. A selected Greedy run is carried through vanilla code as an
 * encoded ascent value and decoded back to vanilla's number. Sash equip and ascent completion
 * persist through the config file.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace BingBongContracts;

/// <summary>
/// All state is static and shared by every caller; an index field holding -1 means the catalog has
/// not been resolved yet.
/// </summary>
internal static class GreedyAscentRegistry
{
    private const string GreedySashMaterialName = "BingBongGreedySash";
    private const string GreedySashBaseTextureName = "BingBongGreedySash_Base";
    private const string GreedyRewardIconShaderName = "BingBongContracts/GreedyRewardIcon";
    /// <summary>
    /// The same silver tint is used for the ascent entry's color and for the reward icon shader's
    /// _SilverColor.
    /// </summary>
    internal static readonly Color SilverColor = new Color(0.44f, 0.47f, 0.54f, 1f);
    /// <summary>
    /// Stays null until Configure runs, so IsCompleted reads false before then.
    /// </summary>
    private static ConfigEntry<bool> completed;
    private static ConfigEntry<bool> greedySashEquipped;
    /// <summary>
    /// -1 means "not yet recorded"; TryInitialize replaces it with the vanilla max ascent the first
    /// time it succeeds.
    /// </summary>
    private static ConfigEntry<int> legacyMaxAscentAtInstall;
    private static ManualLogSource log;
    /// <summary>
    /// Kept so a later RegisterAscent call can find this entry by reference instead of inserting a
    /// second copy.
    /// </summary>
    private static AscentData.AscentInstanceData greedyAscent;
    private static CustomizationOption greedySash;
    private static Material greedySashMaterial;
    private static Texture2D greedySashPreviewTexture;
    private static Material greedyRewardIconMaterial;
    private static bool loggedSashRendererState;
    /// <summary>
    /// Backing index in the sash catalog array, which is where the sash was appended; it differs
    /// from greedySashDisplayIndex, the row where the passport shows it.
    /// </summary>
    private static int greedySashIndex = -1;
    private static int goldSashIndex = -1;
    private static int renderReferenceSashIndex = -1;
    private static int greedySashDisplayIndex = -1;
    /// <summary>
    /// Tracks whether the sash the local player picked or restored is the Greedy one; it is
    /// mirrored into greedySashEquipped when a selection changes.
    /// </summary>
    private static bool localGreedyEquipped;
    /// <summary>
    /// Set only after both the ascent and the sash are registered, which makes TryInitialize a
    /// no-op from then on.
    /// </summary>
    private static bool initialized;

    // Greed is inserted after vanilla Ascent 7, so every vanilla ascent above
    // it is shown one display slot later.
    internal const int InsertAfterVanillaAscent = 7;
    /// <summary>
    /// The display slot Greed occupies: vanilla 0–7 keep their numbers, Greed shows as 8, and
    /// vanilla 8 and above show one higher.
    /// </summary>
    internal const int DisplayAscentIndex = 8;
    /// <summary>
    /// Run ascents from 1000 to 1099 mark a Greedy run; the real vanilla ascent is the value minus
    /// 1000, so 1007 means vanilla 7 with Greed active.
    /// </summary>
    private const int EncodedGreedyRunBase = 1000;

    /// <summary>
    /// Reads false while the config entry is unbound, rather than throwing.
    /// </summary>
    internal static bool IsCompleted => completed?.Value ?? false;
    /// <summary>
    /// The ascent opens when Greed was already completed or when vanilla progress has reached
    /// ascent 8 or higher (a max above 7).
    /// </summary>
    internal static bool IsAscentUnlocked => IsCompleted || VanillaAllowsGreedy();
    internal static bool IsSashUnlocked => IsCompleted;
    internal static int GreedySashIndex => greedySashIndex;
    internal static int GreedySashDisplayIndex => greedySashDisplayIndex;
    internal static bool LocalGreedyEquipped => localGreedyEquipped;
    /// <summary>
    /// Created lazily on first access and cached; when the shader is missing, null is returned and
    /// nothing is cached, so the next access tries to load it again.
    /// </summary>
    internal static Material GreedyRewardIconMaterial
    {
        get
        {
            if (greedyRewardIconMaterial != null)
                return greedyRewardIconMaterial;

            Shader iconShader = DisplayHighlightResources.LoadBundledAsset<Shader>(GreedyRewardIconShaderName);
            if (iconShader == null)
            {
                log?.LogError("Greedy reward UI shader is missing from bingbong_highlight.");
                return null;
            }

            // HideAndDontSave keeps the runtime material out of the hierarchy and stops it from
            // being unloaded with scenes.
            greedyRewardIconMaterial = new Material(iconShader)
            {
                name = "BingBong Greedy Reward UI",
                hideFlags = HideFlags.HideAndDontSave
            };
            greedyRewardIconMaterial.SetColor("_SilverColor", SilverColor);
            greedyRewardIconMaterial.SetFloat("_WeaveStrength", 0.24f);
            greedyRewardIconMaterial.SetFloat("_SparkleStrength", 0.72f);
            return greedyRewardIconMaterial;
        }
    }

    /// <summary>
    /// Highest display index the ascent selector may reach, derived from the ascent list length and
    /// never below Greed's slot. Example: 13 entries gives max(8, 10) = 10; an empty or missing
    /// list gives 8.
    /// </summary>
    internal static int MaxDisplayAscentIndex
    {
        get
        {
            int count = SingletonAsset<AscentData>.Instance?.ascents?.Count ?? 0;
            if (count > 0)
                return Mathf.Max(DisplayAscentIndex, count - 3);
            return DisplayAscentIndex;
        }
    }

    /// <summary>
    /// Binds the three persisted entries. It must be called before TryInitialize and the unlock
    /// queries, which read these entries.
    /// </summary>
    internal static void Configure(ConfigFile config, ManualLogSource logger)
    {
        log = logger;
        completed = config.Bind(
            "Greedy Ascent 贪婪天阶",
            "Completed 已完成",
            false,
            "Persistent unlock for the Greedy Scout sash. 贪婪童军绶带的实际解锁状态。");
        greedySashEquipped = config.Bind(
            "Greedy Ascent 贪婪天阶",
            "Greedy sash equipped 当前佩戴贪婪绶带",
            false,
            "Persistent local selection marker for the custom Greedy sash. This avoids vanilla cosmetic loading clamping the appended custom sash to the last vanilla sash. 用于避免原版加载外观时把追加的自定义绶带索引夹成最后一条原版绶带。");
        legacyMaxAscentAtInstall = config.Bind(
            "Greedy Ascent 贪婪天阶",
            "Legacy max ascent at install 安装时原进度",
            -1,
            "Migration marker used to preserve vanilla ascents that were already unlocked before this mod inserted Greed. 仅用于保留安装前已经解锁的原版天阶。");
    }

    /// <summary>
    /// Returns false, with nothing marked as done, while achievement stats or either game singleton
    /// are unavailable, so it can be called again until it succeeds. Once it returns true, later
    /// calls do no further work.
    /// </summary>
    internal static bool TryInitialize()
    {
        if (initialized)
            return true;
        if (!AchievementManager.GotStats ||
            SingletonAsset<AscentData>.Instance == null ||
            Singleton<Customization>.Instance == null)
            return false;

        // The ascent is registered before the sash; if either fails (empty lists or a missing
        // bundled texture), initialization stays incomplete and both are retried on the next call,
        // where the duplicate checks prevent double insertion.
        RegisterAscent();
        RegisterSash();
        if (greedyAscent == null || greedySash == null)
            return false;

        // Record the vanilla progress once so ascents unlocked before
        // installation are preserved.
        if (legacyMaxAscentAtInstall != null && legacyMaxAscentAtInstall.Value < 0)
        {
            // Captured once, so an ascent above 7 that was unlocked before install still counts
            // later in GetRealDisplayMaxUnlocked.
            legacyMaxAscentAtInstall.Value = Singleton<AchievementManager>.Instance.GetMaxAscent();
            Plugin.InstanceConfig?.Save();
        }

        initialized = true;
        log?.LogInfo($"Registered Greedy ascent after vanilla Ascent {InsertAfterVanillaAscent}; display index {DisplayAscentIndex}, sash index {greedySashIndex}, passport display index {greedySashDisplayIndex}");
        return true;
    }

    /// <summary>
    /// Inserts the Greedy entry into the shared AscentData list right after vanilla Ascent 7, then
    /// retitles vanilla 8 so it reads as 9. Because it inserts rather than appends, every later
    /// list entry moves up by one.
    /// </summary>
    private static void RegisterAscent()
    {
        AscentData data = SingletonAsset<AscentData>.Instance;
        if (data.ascents == null || data.ascents.Count == 0)
            return;

        // Register once per AscentData asset instance. Do not add another entry
        // on a later reload.
        for (int i = 0; i < data.ascents.Count; i++)
        {
            // Matches by reference or by the custom title key, so a list that already holds the
            // entry, even one from a previous registration, is reused.
            if (data.ascents[i] == greedyAscent || data.ascents[i]?.title == "BINGBONG_GREEDY_ASCENT")
            {
                greedyAscent = data.ascents[i];
                return;
            }
        }

        // Ascent entries sit two slots after their ascent number; insert
        // directly after vanilla Ascent 7.
        int insertIndex = Mathf.Clamp(InsertAfterVanillaAscent + 3, 0, data.ascents.Count);
        // Both lookups run before the Insert below, so index 9 is still vanilla 7 and index 10 is
        // still vanilla 8. After insertion, vanilla 8 sits at index 11.
        AscentData.AscentInstanceData original7 = FindVanillaAscentReward(data, InsertAfterVanillaAscent);
        // When the list has 10 or fewer entries, the ascent-8 lookup returns null and the last
        // entry (index count - 1) is used instead.
        AscentData.AscentInstanceData vanillaTopReward = FindVanillaAscentReward(data, DisplayAscentIndex)
            ?? data.ascents[Mathf.Min(data.ascents.Count - 1, InsertAfterVanillaAscent + 3)];

        // Greed borrows vanilla 8's parchment line; vanilla 8 is presented as 9.
        RegisterAscent8And9Localization(vanillaTopReward);

        greedyAscent = new AscentData.AscentInstanceData
        {
            title = "BINGBONG_GREEDY_ASCENT",
            titleReward = "BINGBONG_GREEDY_SCOUT",
            description = string.Empty,
            sashSprite = original7?.sashSprite ?? vanillaTopReward?.sashSprite,
            color = SilverColor
        };
        // Example: with 13 entries, Greed goes in at index 10, and the old entries 10–12 become
        // 11–13.
        data.ascents.Insert(insertIndex, greedyAscent);

        // The rename must come after RegisterAscent8And9Localization, which reads the original
        // title to find the vanilla text keys.
        if (vanillaTopReward != null)
            vanillaTopReward.title = "BINGBONG_VANILLA_ASCENT_9";
    }

    /// <summary>
    /// Copies vanilla 8's localized lines to two new keys: Greed reuses them unchanged, and the
    /// renamed vanilla entry gets a version with 8 turned into 9.
    /// </summary>
    private static void RegisterAscent8And9Localization(AscentData.AscentInstanceData vanillaAscent8)
    {
        if (vanillaAscent8 == null)
            return;

        // Ascent parchment lines are keyed by ascent title.
        string vanillaTitleKey = vanillaAscent8.title.ToUpperInvariant();
        // The main table holds one string per language, keyed by the upper-cased title.
        if (LocalizedText.mainTable.TryGetValue(vanillaTitleKey, out List<string> vanillaLines))
        {
            // A new list is made so that later writes to either key do not change the other one.
            LocalizedText.mainTable["BINGBONG_GREEDY_ASCENT"] = new List<string>(vanillaLines);

            // Present the vanilla 8 line as 9.
            List<string> shifted = new List<string>(vanillaLines.Count);
            // Every "8" character in each language string becomes "9"; null entries stay null.
            for (int i = 0; i < vanillaLines.Count; i++)
                shifted.Add(vanillaLines[i]?.Replace("8", "9"));
            LocalizedText.mainTable["BINGBONG_VANILLA_ASCENT_9"] = shifted;
        }

        // Only the renamed vanilla 8 gets a copied description; Greed's own description was set to
        // empty when the entry was created.
        string vanillaDescriptionKey = $"DESC_{vanillaAscent8.title}".ToUpperInvariant();
        if (LocalizedText.mainTable.TryGetValue(vanillaDescriptionKey, out List<string> vanillaDescription))
            LocalizedText.mainTable["DESC_BINGBONG_VANILLA_ASCENT_9"] =
                new List<string>(vanillaDescription);
    }

    /// <summary>
    /// Converts a vanilla ascent number to its list entry using the plus-two offset, e.g. ascent 7
    /// gives index 9. It returns null when that index is out of range.
    /// </summary>
    private static AscentData.AscentInstanceData FindVanillaAscentReward(
        AscentData data, int ascent)
    {
        // Vanilla ascent entries sit two slots after their ascent number.
        int entryIndex = ascent + 2;
        if (entryIndex >= 0 && entryIndex < data.ascents.Count)
            return data.ascents[entryIndex];
        return null;
    }

    /// <summary>
    /// Finds the layout anchors and then either reuses an existing Greedy sash option or creates
    /// one and appends it to the end of the catalog array. Appending leaves every vanilla sash
    /// index unchanged.
    /// </summary>
    private static void RegisterSash()
    {
        Customization customization = Singleton<Customization>.Instance;
        if (customization.sashes == null || customization.sashes.Length == 0)
            return;

        // Anchor on the vanilla sash that requires ascent 8.
        goldSashIndex = Array.FindIndex(customization.sashes,
            option => option != null && option.requiresAscent && option.requiredAscent == 8);
        // If no sash requires ascent 8, the last sash in the catalog becomes the anchor.
        if (goldSashIndex < 0)
            goldSashIndex = customization.sashes.Length - 1;
        // This index selects the vanilla material that EnsureGreedySashMaterial logs next to the
        // custom one.
        renderReferenceSashIndex = Mathf.Clamp(goldSashIndex, 0, customization.sashes.Length - 1);
        // A provisional value; it remains in effect only if the method returns early because the
        // base texture is missing.
        greedySashDisplayIndex = Mathf.Clamp(goldSashIndex + 1, 0, customization.sashes.Length);

        // Matches by the option's name, so a catalog that already carries the sash from an earlier
        // registration is reused instead of getting a second copy.
        int customIndex = Array.FindIndex(customization.sashes,
            option => option != null && option.name == "BingBong Greedy Scout Sash");
        if (customIndex >= 0)
        {
            greedySash = customization.sashes[customIndex];
            greedySashIndex = customIndex;
            greedySashDisplayIndex = GetGreedySashDisplayIndex(customization.sashes);
            EnsureGreedySashPreview(customization);
            return;
        }

        // Without this bundled texture, no option is created and greedySash stays null, so
        // TryInitialize reports failure.
        Texture2D sashTexture = DisplayHighlightResources.LoadBundledAsset<Texture2D>(GreedySashBaseTextureName);
        if (sashTexture == null)
        {
            log?.LogError("Greedy sash base texture was not found in bingbong_highlight.");
            return;
        }

        // Created at runtime as an asset that is not saved, with no vanilla ascent, achievement or
        // custom requirement attached.
        greedySash = ScriptableObject.CreateInstance<CustomizationOption>();
        greedySash.name = "BingBong Greedy Scout Sash";
        greedySash.type = Customization.Type.Sash;

        // Use the baked passport preview when available, else the raw texture.
        greedySash.texture = CreateGreedyPassportPreview(customization, sashTexture) ?? sashTexture;
        greedySash.color = Color.white;
        greedySash.requiresAscent = false;
        greedySash.requiredAchievement = ACHIEVEMENTTYPE.NONE;
        greedySash.customRequirement = CustomizationOption.CUSTOMREQUIREMENT.None;

        // Builds a new array with the Greedy option as its last element; vanilla options keep
        // their positions.
        List<CustomizationOption> sashes = new List<CustomizationOption>(customization.sashes) { greedySash };
        customization.sashes = sashes.ToArray();
        greedySashIndex = customization.sashes.Length - 1;
        greedySashDisplayIndex = GetGreedySashDisplayIndex(customization.sashes);
    }

    /// <summary>
    /// Puts the baked passport preview onto an existing Greedy option, building the preview if
    /// needed. If baking is not possible, the option keeps its current texture.
    /// </summary>
    private static void EnsureGreedySashPreview(Customization catalog)
    {
        if (greedySash == null || catalog?.sashes == null)
            return;

        if (greedySashPreviewTexture == null)
        {
            Texture2D greedyBase = DisplayHighlightResources.LoadBundledAsset<Texture2D>(GreedySashBaseTextureName);
            if (greedyBase != null)
                greedySashPreviewTexture = CreateGreedyPassportPreview(catalog, greedyBase);
        }

        if (greedySashPreviewTexture != null)
            greedySash.texture = greedySashPreviewTexture;
    }

    /// <summary>
    /// Produces the silver-styled passport image once and caches it; it returns null when no
    /// vanilla silver sash texture exists, and callers then fall back to the raw base texture.
    /// </summary>
    private static Texture2D CreateGreedyPassportPreview(Customization catalog, Texture2D greedyBaseTexture)
    {
        if (greedySashPreviewTexture != null)
            return greedySashPreviewTexture;

        Texture vanillaSilverTexture = FindVanillaSilverSashOption(catalog)?.texture;
        if (vanillaSilverTexture == null)
        {
            log?.LogWarning("Could not find vanilla silver sash preview template; using Greedy base texture as fallback.");
            return null;
        }

        greedySashPreviewTexture = BakeGreedyUiTexture(
            vanillaSilverTexture,
            greedyBaseTexture,
            "BingBong Greedy Sash Passport Preview");
        return greedySashPreviewTexture;
    }

    /// <summary>
    /// Picks the vanilla sash used as the silhouette template: the one that requires ascent 7, or
    /// else the catalog slot just before the ascent-8 anchor.
    /// </summary>
    private static CustomizationOption FindVanillaSilverSashOption(Customization catalog)
    {
        if (catalog?.sashes == null)
            return null;

        // The Greedy option itself is excluded so it never serves as its own template.
        CustomizationOption silver = Array.Find(catalog.sashes,
            option => option != null && option != greedySash && option.requiresAscent && option.requiredAscent == 7);
        if (silver != null)
            return silver;

        // Fall back to the slot just before the ascent 8 sash.
        if (goldSashIndex > 0 && goldSashIndex - 1 < catalog.sashes.Length)
            return catalog.sashes[goldSashIndex - 1];
        return null;
    }

    /// <summary>
    /// Recolors a copy of the vanilla silhouette using the Greedy base color, shading taken from
    /// the fabric texture, and hashed foil sparkles. The silhouette's alpha is kept, and both
    /// temporary copies are destroyed before returning.
    /// </summary>
    private static Texture2D BakeGreedyUiTexture(Texture silhouetteSource, Texture2D fabricSource, string textureName)
    {
        // Both sources are copied to CPU-readable textures first because GetPixels and
        // GetPixelBilinear need readable data.
        Texture2D silhouetteTexture = CopyTextureToReadable(silhouetteSource, textureName + " Silhouette");
        Texture2D fabricTexture = CopyTextureToReadable(fabricSource, textureName + " Fabric");
        // If either copy fails, the one that succeeded is destroyed and null is returned, so
        // nothing stays allocated.
        if (silhouetteTexture == null || fabricTexture == null)
        {
            if (silhouetteTexture != null)
                UnityEngine.Object.Destroy(silhouetteTexture);
            if (fabricTexture != null)
                UnityEngine.Object.Destroy(fabricTexture);
            return null;
        }

        Color[] mask = silhouetteTexture.GetPixels();
        int width = silhouetteTexture.width;
        int height = silhouetteTexture.height;

        // Average luminance of the silhouette, used to normalise its vertical
        // gradient before the Greedy fabric is applied.
        float weightedLuma = 0f;
        // Pixels with alpha of 0.02 or less are skipped, and the rest are weighted by alpha, so
        // edges and transparent areas hardly move the average.
        float totalAlpha = 0f;
        for (int i = 0; i < mask.Length; i++)
        {
            float alpha = mask[i].a;
            if (alpha <= 0.02f)
                continue;
            weightedLuma += PreviewLuminance(mask[i]) * alpha;
            totalAlpha += alpha;
        }

        // A fully transparent silhouette falls back to an average of 0.5.
        float maskAverageLuma = totalAlpha > 0.001f ? weightedLuma / totalAlpha : 0.5f;
        // The base color comes from the bundled sash material's _BaseColor when available,
        // otherwise from the fixed gray-blue shown here.
        Material greedyMaterial = DisplayHighlightResources.LoadBundledAsset<Material>(GreedySashMaterialName);
        Color greedyBaseColor = greedyMaterial != null && greedyMaterial.HasProperty("_BaseColor")
            ? greedyMaterial.GetColor("_BaseColor")
            : new Color(0.52f, 0.55f, 0.62f, 1f);

        Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = textureName,
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };

        Color[] pixels = new Color[mask.Length];
        // Sparkle cells are about 1/46 of the shorter side but never smaller than 3 px. Example:
        // 460 px gives 10 px cells and 100 px gives 3 px cells.
        float shorterSide = Mathf.Max(1f, Mathf.Min(width, height));
        float foilCellSize = Mathf.Max(3f, shorterSide / 46f);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Row-major index, matching the layout GetPixels returns and SetPixels expects.
                int index = y * width + x;
                Color source = mask[index];
                // Transparent pixels stay fully clear, so nothing is drawn outside the silhouette.
                if (source.a <= 0.001f)
                {
                    pixels[index] = Color.clear;
                    continue;
                }

                float gradient = PreviewLuminance(source);
                // Pixels brighter than the silhouette's average become lighter. Example: luma 0.1
                // above the average gives 0.9 + 0.165 = 1.065. The result is clamped to 0.56–1.24.
                float gradientToFabricLight = Mathf.Clamp(0.9f + (gradient - maskAverageLuma) * 1.65f, 0.56f, 1.24f);

                // The fabric repeats 4.2 times across each axis; Mathf.Repeat wraps the UV into
                // 0–1 before sampling.
                float fabricU = ((x + 0.5f) / width) * 4.2f;
                float fabricV = ((y + 0.5f) / height) * 4.2f;
                float fabricLuma = PreviewLuminance(fabricTexture.GetPixelBilinear(Mathf.Repeat(fabricU, 1f), Mathf.Repeat(fabricV, 1f)));
                // Fabric luma from 0.38 to 0.74 maps linearly to a brightness of 0.72 to 1.3, and
                // values outside that range clamp. Example: luma 0.56 is halfway, giving 1.01.
                float fabricMovement = Mathf.Lerp(0.72f, 1.3f, Mathf.InverseLerp(0.38f, 0.74f, fabricLuma));

                Color color = new Color(
                    greedyBaseColor.r * fabricMovement * gradientToFabricLight,
                    greedyBaseColor.g * fabricMovement * gradientToFabricLight,
                    greedyBaseColor.b * fabricMovement * gradientToFabricLight,
                    source.a);

                // Deterministic foil sparkles on a hashed cell grid.
                int cellX = Mathf.FloorToInt(x / foilCellSize);
                // Every pixel in the same cell gets the same hash, so each cell has at most one
                // sparkle, and the same input always bakes the same image.
                int cellY = Mathf.FloorToInt(y / foilCellSize);
                float spawn = PreviewHash(cellX, cellY, 17);
                // Only cells whose hash is above 0.74 get a sparkle; different salts give
                // independent values for position, size and strength.
                if (spawn > 0.740f)
                {
                    // The sparkle center is jittered by up to ±29% of a cell from the cell's
                    // center.
                    float offsetX = (PreviewHash(cellX, cellY, 31) - 0.5f) * foilCellSize * 0.58f;
                    float offsetY = (PreviewHash(cellX, cellY, 47) - 0.5f) * foilCellSize * 0.58f;
                    float centerX = (cellX + 0.5f) * foilCellSize + offsetX;
                    float centerY = (cellY + 0.5f) * foilCellSize + offsetY;
                    float dx = x + 0.5f - centerX;
                    float dy = y + 0.5f - centerY;
                    // The radius is about one pixel (0.62–1.18), so each sparkle lights only a few
                    // pixels, with a linear falloff.
                    float radius = Mathf.Lerp(0.62f, 1.18f, PreviewHash(cellX, cellY, 59));
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    float spark = Mathf.Clamp01(1f - distance / radius);
                    if (spark > 0f)
                    {
                        // Cells with a hash above 0.93 get double strength. Blue gets the full
                        // amount and red and green slightly less, which gives the sparkle a cool
                        // tint.
                        float intensity = spawn > 0.930f ? 0.72f : 0.36f;
                        color.r += spark * intensity * 0.94f;
                        color.g += spark * intensity * 0.97f;
                        color.b += spark * intensity;
                    }
                }

                // Clamping here limits the brightening from the fabric multipliers and the added
                // sparkle to the valid 0–1 range.
                color.r = Mathf.Clamp01(color.r);
                color.g = Mathf.Clamp01(color.g);
                color.b = Mathf.Clamp01(color.b);
                color.a = source.a;
                pixels[index] = color;
            }
        }

        result.SetPixels(pixels);
        // The texture stays readable after upload; no mipmaps are generated.
        result.Apply(updateMipmaps: false, makeNoLongerReadable: false);

        // The preview has been baked; remove both helper textures.
        UnityEngine.Object.Destroy(silhouetteTexture);
        // Only the temporary copies are destroyed; the caller owns the returned result.
        UnityEngine.Object.Destroy(fabricTexture);
        return result;
    }

    /// <summary>
    /// Makes a CPU-readable RGBA32 copy by blitting the source into a temporary render texture and
    /// reading it back. It returns null for a null source or one with zero size.
    /// </summary>
    private static Texture2D CopyTextureToReadable(Texture source, string name)
    {
        if (source == null || source.width <= 0 || source.height <= 0)
            return null;

        RenderTexture temp = RenderTexture.GetTemporary(
            source.width,
            source.height,
            0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.Default);
        // The active render texture is saved because ReadPixels reads from whichever render
        // texture is active, and changing it would affect other rendering code.
        RenderTexture previous = RenderTexture.active;
        try
        {
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // Reads the full area of the active render texture into the new texture at (0,0).
            readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
            readable.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return readable;
        }
        finally
        {
            // Runs even if the copy throws, so the previous render target is always restored and
            // the pooled temporary is always released.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
        }
    }

    /// <summary>
    /// Uses the Rec. 709 luminance weights, so green contributes most and blue least.
    /// </summary>
    private static float PreviewLuminance(Color color)
    {
        return color.r * 0.2126f + color.g * 0.7152f + color.b * 0.0722f;
    }

    /// <summary>
    /// Mixes the cell coordinates and a salt with unchecked 32-bit multiplies and xor-shifts, and
    /// keeps the low 24 bits. The result lies between 0 and 1 inclusive and depends only on the
    /// three inputs.
    /// </summary>
    private static float PreviewHash(int x, int y, int salt)
    {
        unchecked
        {
            uint hash = ((uint)x * 374761393u) + ((uint)y * 668265263u) + ((uint)salt * 1442695041u);
            hash = (hash ^ (hash >> 13)) * 1274126177u;
            // Dividing the 24-bit value by 16777215 maps it exactly onto the range 0 to 1.
            return ((hash ^ (hash >> 16)) & 0x00ffffff) / 16777215f;
        }
    }

    /// <summary>
    /// Does nothing while the catalog is empty or missing.
    /// </summary>
    internal static void EnsureSashRegisteredForCosmeticLoad()
    {
        // Make sure the appended sash exists before vanilla loads cosmetics,
        // so its index is not clamped to a vanilla sash.
        Customization catalog = Singleton<Customization>.Instance;
        if (catalog?.sashes == null || catalog.sashes.Length == 0)
            return;
        // When no option exists yet, RegisterSash creates it or reuses one found by name;
        // otherwise the existing option is only checked for presence.
        if (greedySash == null)
        {
            RegisterSash();
            return;
        }
        EnsureSashRegistered();
    }

    /// <summary>
    /// Writes the Greedy backing index back into the local player's saved customization when the
    /// persisted flag says it is equipped. Player data and the stat are written only when the
    /// stored value differs.
    /// </summary>
    internal static void RestorePersistedLocalSashSelection()
    {
        // Vanilla cosmetic loading can overwrite the sash slot; restore the
        // persisted Greedy selection, changing only the sash.
        if (greedySashEquipped?.Value != true || greedySashIndex < 0 || PhotonNetwork.LocalPlayer == null)
            return;

        // Returns quietly when the data service or the player's data is not available yet.
        PersistentPlayerDataService dataService = GameHandler.GetService<PersistentPlayerDataService>();
        if (dataService == null)
            return;

        PersistentPlayerData data = dataService.GetPlayerData(PhotonNetwork.LocalPlayer);
        if (data?.customizationData == null)
            return;

        // Stores the backing index, which is the catalog position, not the passport display row.
        if (data.customizationData.currentSash != greedySashIndex)
        {
            data.customizationData.currentSash = greedySashIndex;
            dataService.SetPlayerData(PhotonNetwork.LocalPlayer, data);
            Singleton<AchievementManager>.Instance?.SetSteamStat(STEAMSTATTYPE.CurrentSash, greedySashIndex);
            log?.LogInfo($"Restored persisted Greedy sash selection at backing index {greedySashIndex} after vanilla cosmetic load.");
        }
        // Set even when the stored index already matched, so the in-memory flag always agrees with
        // the persisted flag after a restore.
        localGreedyEquipped = true;
    }

    /// <summary>
    /// Re-appends the existing Greedy option if the catalog array was replaced without it;
    /// otherwise it only refreshes both cached indices from the current array.
    /// </summary>
    internal static void EnsureSashRegistered()
    {
        Customization customization = Singleton<Customization>.Instance;
        if (customization == null || greedySash == null)
            return;

        // Matches by reference only, so a copy with the same name does not count.
        int current = Array.IndexOf(customization.sashes, greedySash);
        if (current >= 0)
        {
            greedySashIndex = current;
            greedySashDisplayIndex = GetGreedySashDisplayIndex(customization.sashes);
            return;
        }

        // Preserve all vanilla indices by appending rather than inserting.
        List<CustomizationOption> sashes = new List<CustomizationOption>(customization.sashes) { greedySash };
        // Appending keeps every vanilla index the same, so the new backing index is always the
        // last slot.
        customization.sashes = sashes.ToArray();
        greedySashIndex = customization.sashes.Length - 1;
        greedySashDisplayIndex = GetGreedySashDisplayIndex(customization.sashes);
    }

    /// <summary>
    /// Returns the index just after the last sash that requires an ascent, clamped to the last
    /// array index; it returns 0 for an empty array. The Greedy option does not require an ascent,
    /// so it never counts as that last sash.
    /// </summary>
    private static int GetGreedySashDisplayIndex(CustomizationOption[] sashes)
    {
        // Show the custom sash right after the last ascent-gated sash.
        if (sashes == null || sashes.Length == 0)
            return 0;

        // When no sash requires an ascent, FindLastIndex gives -1 and the result is 0.
        int lastAscentSashIndex = Array.FindLastIndex(sashes,
            option => option != null && option.requiresAscent);
        // Example: the last ascent sash at 12 in a 21-entry array gives display row 13.
        return Mathf.Clamp(lastAscentSashIndex + 1, 0, sashes.Length - 1);
    }

    /// <summary>
    /// Converts a passport row to a catalog index by moving the Greedy sash from its backing slot
    /// to its display slot. Example: Greedy at backing 20 and display 13 means row 13 gives 20,
    /// rows 14–20 give 13–19, and rows up to 12 are unchanged.
    /// </summary>
    internal static int GetSashBackingIndexForDisplay(int displayIndex)
    {
        // Returns the input unchanged before registration, or when both positions coincide and no
        // shift is needed.
        if (greedySashIndex < 0 || greedySashDisplayIndex < 0 || greedySashIndex == greedySashDisplayIndex)
            return displayIndex;

        // Shift only display rows that occupy our one-slot gap. Every other
        // vanilla row retains its native identity and relative order.
        if (displayIndex == greedySashDisplayIndex)
            return greedySashIndex;
        // Rows between the gap and the Greedy backing slot each step back by one, which fills the
        // slot Greed took over.
        if (displayIndex > greedySashDisplayIndex && displayIndex <= greedySashIndex)
            return displayIndex - 1;
        return displayIndex;
    }

    /// <summary>
    /// The inverse of GetSashBackingIndexForDisplay. With the same numbers, backing 20 gives row
    /// 13, backing 13–19 give rows 14–20, and the rest are unchanged. Calling one method after the
    /// other returns the original index.
    /// </summary>
    internal static int GetSashDisplayIndexForBacking(int backingIndex)
    {
        if (greedySashIndex < 0 || greedySashDisplayIndex < 0 || greedySashIndex == greedySashDisplayIndex)
            return backingIndex;

        if (backingIndex == greedySashIndex)
            return greedySashDisplayIndex;
        if (backingIndex >= greedySashDisplayIndex && backingIndex < greedySashIndex)
            return backingIndex + 1;
        return backingIndex;
    }

    /// <summary>
    /// Places the dedicated Greedy material at the Greedy sash index of the refs' material array.
    /// It lengthens the array when needed and leaves all vanilla entries where they are. It does
    /// nothing until initialization has finished.
    /// </summary>
    internal static void EnsureGreedySashMaterial(CustomizationRefs refs)
    {
        if (!initialized || refs == null || greedySashIndex < 0 || refs.sashAscentMaterials == null || refs.sashAscentMaterials.Length == 0)
            return;

        // Reference vanilla material, logged for diagnostics.
        Material renderReferenceMaterial = renderReferenceSashIndex >= 0 && renderReferenceSashIndex < refs.sashAscentMaterials.Length
            ? refs.sashAscentMaterials[renderReferenceSashIndex]
            : null;

        // The bundled material is cloned once and then reused on every later call.
        if (greedySashMaterial == null)
        {
            Material template = DisplayHighlightResources.LoadBundledAsset<Material>(GreedySashMaterialName);
            if (template == null || template.shader == null)
            {
                log?.LogError("Greedy sash dedicated projected material is missing from bingbong_highlight.");
                return;
            }

            greedySashMaterial = new Material(template)
            {
                name = GreedySashMaterialName,
                hideFlags = HideFlags.HideAndDontSave
            };
            // This render queue is also set again on every call at the line further down.
            greedySashMaterial.renderQueue = 3010;
            log?.LogInfo($"Greedy sash created from dedicated projected shader '{greedySashMaterial.shader.name}', base={greedySashMaterial.GetTexture("_BaseMap")?.name}, normal={greedySashMaterial.GetTexture("_NormalMap")?.name}, surface={greedySashMaterial.GetTexture("_SurfaceMap")?.name}.");
        }

        // The array must reach greedySashIndex. Example: 4 vanilla materials and Greedy at 20 give
        // 21 slots; slots 4–19 repeat vanilla material 3, and slot 20 holds the Greedy material.
        int materialCount = Mathf.Max(refs.sashAscentMaterials.Length, greedySashIndex + 1);
        Material[] materials = new Material[materialCount];
        // A new array is built, copied and then assigned, so the original array is never written
        // to.
        Array.Copy(refs.sashAscentMaterials, materials, refs.sashAscentMaterials.Length);
        for (int i = refs.sashAscentMaterials.Length; i < materialCount; i++)
            materials[i] = refs.sashAscentMaterials[refs.sashAscentMaterials.Length - 1];

        // Leave all vanilla entries in place and register only our own index.
        materials[greedySashIndex] = greedySashMaterial;
        // Replaces the refs' array reference on every call.
        refs.sashAscentMaterials = materials;

        // Currently rendered material, logged once for diagnostics.
        Material currentRendererMaterial = refs.sashRenderer != null && refs.sashRenderer.sharedMaterials.Length > 0
            ? refs.sashRenderer.sharedMaterials[0]
            : null;
        greedySashMaterial.renderQueue = 3010;
        // The renderer state is logged only once per session, however often the method runs.
        if (!loggedSashRendererState)
        {
            loggedSashRendererState = true;
            // -999 in the log means the material has no _VertexGhost property.
            var vertexGhost = greedySashMaterial.HasProperty("_VertexGhost") ? greedySashMaterial.GetFloat("_VertexGhost") : -999f;
            log?.LogInfo($"Greedy sash renderer state: base={DescribeMaterial(currentRendererMaterial)}, reference={DescribeMaterial(renderReferenceMaterial)}, custom={DescribeMaterial(greedySashMaterial)}, customVertexGhost={vertexGhost}.");
        }
    }

    /// <summary>
    /// Builds a one-line diagnostic string; a null material prints as "&lt;null&gt;", and a missing
    /// shader prints an empty shader name.
    /// </summary>
    private static string DescribeMaterial(Material material)
    {
        if (material == null)
            return "<null>";
        return $"'{material.name}' shader='{material.shader?.name}' queue={material.renderQueue} passes={material.passCount}";
    }

    /// <summary>
    /// Checks every shared material slot. It matches the cached material by reference or any
    /// material with the same name, and returns false until that material has been created.
    /// </summary>
    internal static bool RendererUsesGreedySash(Renderer sashRenderer)
    {
        if (sashRenderer == null || greedySashMaterial == null)
            return false;

        Material[] materials = sashRenderer.sharedMaterials;
        for (int i = 0; i < materials.Length; i++)
            if (materials[i] == greedySashMaterial || materials[i]?.name == GreedySashMaterialName)
                return true;
        return false;
    }

    /// <summary>
    /// Compares by reference, so a null option matches only while greedySash is still null.
    /// </summary>
    internal static bool IsGreedySash(CustomizationOption option)
    {
        return option == greedySash;
    }

    /// <summary>
    /// Checks the bounds first, so any index outside the catalog returns false.
    /// </summary>
    internal static bool IsGreedySashIndex(int sashIndex)
    {
        Customization customization = Singleton<Customization>.Instance;
        return customization?.sashes != null && sashIndex >= 0 && sashIndex < customization.sashes.Length && IsGreedySash(customization.sashes[sashIndex]);
    }

    /// <summary>
    /// Updates the local equipped flag from the chosen option and saves the config only when the
    /// persisted value actually changes.
    /// </summary>
    internal static void NotifyLocalSashSelection(CustomizationOption option)
    {
        // Only sash selections change the Greedy equip state.
        if (option == null || option.type != Customization.Type.Sash)
            return;

        // Picking any other sash clears the flag, so after a restart the vanilla choice is no
        // longer replaced.
        localGreedyEquipped = IsGreedySash(option);
        if (greedySashEquipped != null && greedySashEquipped.Value != localGreedyEquipped)
        {
            greedySashEquipped.Value = localGreedyEquipped;
            Plugin.InstanceConfig?.Save();
        }
        log?.LogInfo($"Local sash selection: greedy={localGreedyEquipped}, " +
                     $"option={option.name}, greedyIndex={greedySashIndex}");
    }

    /// <summary>
    /// Converts a selector slot into the value vanilla code receives. Slots below 8 pass through
    /// unchanged. Slot 8 (Greed) becomes 1000 + 7 = 1007, and slot 9 becomes 1000 + 8 = 1008, so
    /// each later slot keeps its own vanilla ascent while still being marked as a Greedy-bucket
    /// value.
    /// </summary>
    internal static int EncodeSelectedAscent(int displayAscent)
    {
        if (displayAscent < DisplayAscentIndex)
            return displayAscent;

        // Greed runs as vanilla ascent 7; every later display slot maps back
        // to its vanilla ascent.
        int vanillaAscent = displayAscent == DisplayAscentIndex
            ? InsertAfterVanillaAscent
            : displayAscent - 1;
        // DecodeRunAscent recognizes the 1000 offset added here.
        return EncodedGreedyRunBase + vanillaAscent;
    }

    /// <summary>
    /// Vanilla 0–7 keep their numbers and vanilla 8 and above move up by one, e.g. 8 → 9.
    /// </summary>
    internal static int ToDisplayAscentIndex(int vanillaAscent)
    {
        if (vanillaAscent <= InsertAfterVanillaAscent)
            return vanillaAscent;
        return vanillaAscent + 1;
    }

    /// <summary>
    /// The cutoff is one higher than in ToDisplayAscentIndex: 8 stays 8, but 9 becomes 10.
    /// </summary>
    internal static int ToDisplayUnlockProgress(int vanillaRequiredAscent)
    {
        // Requirements up to Ascent 8 stay as vanilla; higher ones are
        // displayed one slot later.
        if (vanillaRequiredAscent <= InsertAfterVanillaAscent + 1)
            return vanillaRequiredAscent;
        return vanillaRequiredAscent + 1;
    }

    /// <summary>
    /// Traced results: vanillaMax 5 gives 6; 8 gives 9 before completion and 10 after it; 9 gives
    /// 11.
    /// </summary>
    internal static int GetPauseRankDataIndex(int vanillaMax)
    {
        // Map the recorded vanilla ascent to the rank data index after the
        // Greed insertion.
        if (vanillaMax == InsertAfterVanillaAscent + 1)
        {
            // Before completion, a vanilla max of 8 resolves like the lower values, as vanillaMax
            // + 1.
            if (!IsCompleted)
                return vanillaMax + 1;
            return InsertAfterVanillaAscent + 3;
        }
        if (vanillaMax <= InsertAfterVanillaAscent + 1)
            return vanillaMax + 1;
        return vanillaMax + 2;
    }

    /// <summary>
    /// Sets GreedyAscentRuntime active and removes the offset for values from 1000 to 1099 (1007
    /// becomes 7). Any other value clears the active flag and is left unchanged.
    /// </summary>
    internal static void DecodeRunAscent(ref int ascent)
    {
        // Strip the encoded Greedy bucket before vanilla code sees the value.
        if (ascent >= EncodedGreedyRunBase && ascent < EncodedGreedyRunBase + 100)
        {
            // The runtime flag is set before the value changes, and it changes on every call, so
            // each decode fixes the Greedy state for the run being started.
            GreedyAscentRuntime.SetActive(true);
            ascent -= EncodedGreedyRunBase;
            return;
        }
        GreedyAscentRuntime.SetActive(false);
    }

    /// <summary>
    /// Currently returns exactly what GetRealDisplayMaxUnlocked returns.
    /// </summary>
    internal static int GetDisplayMaxUnlocked(int vanillaMax)
    {
        return GetRealDisplayMaxUnlocked(vanillaMax);
    }

    /// <summary>
    /// Maps vanilla max progress to the highest unlocked selector slot. Example: with a vanilla max
    /// of 9 and a bound of 11, the result is 10 if Greed is completed or the pre-install max was
    /// above 7, and 8 otherwise.
    /// </summary>
    internal static int GetRealDisplayMaxUnlocked(int vanillaMax)
    {
        int upperBound = MaxDisplayAscentIndex;
        // Progress at or below 7 does not reach the insertion point, so it stays unchanged.
        if (vanillaMax <= InsertAfterVanillaAscent)
            return vanillaMax;

        // Shift by exactly the one inserted slot. Unless Greed is completed or
        // higher ascents were unlocked before install, stop at Greed.
        int displayMax = Mathf.Clamp(vanillaMax + 1, -1, upperBound);
        // A recorded pre-install max of 8 or more keeps the higher vanilla slots open even when
        // Greed has not been completed.
        bool hasLegacyReward = (legacyMaxAscentAtInstall?.Value ?? -1) > InsertAfterVanillaAscent;
        // Returns Greed's slot (8) whenever the vanilla max is 8 or more and neither condition
        // holds.
        if (!IsCompleted && !hasLegacyReward)
            return DisplayAscentIndex;

        return displayMax;
    }

    /// <summary>
    /// True once vanilla progress reports a max above 7; it is false while the achievement manager
    /// is missing.
    /// </summary>
    private static bool VanillaAllowsGreedy()
    {
        return Singleton<AchievementManager>.Instance != null
            && Singleton<AchievementManager>.Instance.GetMaxAscent() > InsertAfterVanillaAscent;
    }

    /// <summary>
    /// Marks completion only while a Greedy run is active, and only once; the saved flag unlocks
    /// the sash and the higher ascent slots for good.
    /// </summary>
    internal static void MarkCompleted()
    {
        // Stops when Configure has not run or the flag is already set, so the config is saved only
        // on the first completion.
        if (!GreedyAscentRuntime.Active || completed == null || completed.Value)
            return;
        completed.Value = true;
        Plugin.InstanceConfig?.Save();
        log?.LogInfo("Greedy ascent completed; Greedy Scout sash permanently unlocked.");
    }

    /// <summary>
    /// When the Greedy sash is the last catalog entry, the bound becomes its index, so an exclusive
    /// range of 0 to that bound cannot pick it. Example: 21 entries with Greed at 20 gives 20.
    /// </summary>
    internal static int GetRandomNpcSashUpperBound(int catalogCount)
    {
        // Exclude the appended Greedy sash from random NPC rolls.
        if (greedySashIndex < 0 || greedySashIndex != catalogCount - 1)
            return catalogCount;
        // In any other layout the full catalog count is returned unchanged.
        return greedySashIndex;
    }
}
