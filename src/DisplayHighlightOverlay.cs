/*
 * Supplies highlight materials built from shaders in an AssetBundle embedded in the assembly. It
 * also attaches overlay renderers that draw a display item's mesh a second time with such a
 * material. DisplayHighlightResources loads and caches each material the first time its property
 * is read. DisplayHighlightOverlay.Create clones the source mesh into a hidden child object, while
 * CreatePaperFlame hands a guidebook page to a PaperForfeitFireVfx instead. After creation,
 * SetHighlighted and SetMaterial drive the overlay, and LateUpdate keeps it in step with its
 * source each frame, removing it when the source is gone.
 */
using System.IO;
using UnityEngine;
using Zorro.Core;

namespace BingBongContracts;

internal static class DisplayHighlightResources
{
    private const string BundleResourceName = "BingBongContracts.bingbong_highlight";
    private const string ShaderName = "BingBongContracts/ShopHighlight";
    internal const string ForfeitFlameShaderName = "BingBongContracts/PaperForfeitFlame";

    private static Shader shader;
    private static Material hoverMaterial;
    private static Material forfeitHoverMaterial;
    private static Material ticketHoverMaterial;
    private static Material contractOfferOutlineMaterial;

    /// <summary>
    /// Each property builds its material on first access and caches it. If creation returns null,
    /// the field stays null and the next access tries the bundle again. Color channels above 1,
    /// such as 15 here, act as HDR intensities.
    /// </summary>
    public static Material HoverMaterial =>
        hoverMaterial ??= CreateMaterial("BingBong Shop Highlight", new Color(0f, 0.8f, 15f, 1f), 0.1f, 0.5f, 0.065f, 0.005f);
    /// <summary>
    /// Unlike the others, this material is taken ready-made from the bundle instead of being built
    /// on the highlight shader.
    /// </summary>
    public static Material ForfeitHoverMaterial => forfeitHoverMaterial ??=
        LoadBundledAsset<Material>("BingBongPaperForfeitFlame");
    public static Material TicketHoverMaterial =>
        ticketHoverMaterial ??= CreateMaterial("BingBong Helicopter Ticket Highlight", new Color(8f, 4.2f, 0.18f, 1f), 0.1f, 0.6f, 0.065f, 0.005f);
    public static Material ContractOfferOutlineMaterial =>
        contractOfferOutlineMaterial ??= CreateMaterial("BingBong Contract Offer Outline", new Color(3.2f, 1.35f, 0.08f, 1f), 0f, 0.68f, 0f, 0f);

    /// <summary>
    /// Returns null when the shader cannot be loaded. HideAndDontSave keeps the material out of the
    /// hierarchy and saved scenes and stops Unity from unloading it along with unused assets.
    /// </summary>
    private static Material CreateMaterial(
        string name,
        Color color,
        float flowStrength,
        float edgeStrength,
        float fresnelStrength,
        float surfaceStrength)
    {
        var loadedShader = GetShader();
        if (loadedShader == null) return null;
        var material = new Material(loadedShader)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave
        };
        material.SetColor("_HighlightColor", color);
        material.SetFloat("_FlowStrength", flowStrength);
        material.SetFloat("_EdgeStrength", edgeStrength);
        material.SetFloat("_FresnelStrength", fresnelStrength);
        material.SetFloat("_SurfaceStrength", surfaceStrength);
        return material;
    }

    /// <summary>
    /// Identifies the flame material by its shader's name alone, so any material using that shader
    /// counts.
    /// </summary>
    internal static bool IsForfeitFlame(Material material)
    {
        return material != null && material.shader != null && material.shader.name == ForfeitFlameShaderName;
    }

    private static Shader GetShader()
    {
        // Uses Unity's null check, so a shader that failed to load is looked up again on the next
        // call.
        if (shader == null) shader = LoadBundledAsset<Shader>(ShaderName);
        return shader;
    }

    /// <summary>
    /// Reads the embedded resource into memory, loads it as an AssetBundle, and returns the first
    /// asset of type T whose name matches exactly. A missing resource, an unloadable bundle, no
    /// match or any exception is logged and gives null. Each call loads the bundle afresh.
    /// </summary>
    internal static T LoadBundledAsset<T>(string assetName) where T : Object
    {
        AssetBundle bundle = null;
        try
        {
            using Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(BundleResourceName);
            if (stream == null)
            {
                Plugin.Log?.LogError($"Missing embedded highlight AssetBundle: {BundleResourceName}");
                return null;
            }

            using MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // LoadFromMemory takes a byte array, so the resource stream is first copied into a
            // MemoryStream.
            bundle = AssetBundle.LoadFromMemory(buffer.ToArray());
            if (bundle == null)
            {
                Plugin.Log?.LogError("Unity could not load the embedded highlight AssetBundle.");
                return null;
            }

            T[] loaded = bundle.LoadAllAssets<T>();
            for (int i = 0; i < loaded.Length; i++)
            {
                if (loaded[i].name == assetName) return loaded[i];
            }

            Plugin.Log?.LogError($"The embedded highlight AssetBundle does not contain {typeof(T).Name} '{assetName}'.");
        }
        catch (System.Exception error)
        {
            Plugin.Log?.LogError($"Failed to load the embedded highlight AssetBundle: {error}");
        }
        finally
        {
            // Unload(false) frees the bundle but keeps assets already loaded from it alive, so the
            // returned object stays usable and a later call can load the bundle again.
            if (bundle != null) bundle.Unload(false);
        }

        return null;
    }
}

internal sealed class DisplayHighlightOverlay : MonoBehaviour
{
    private Renderer source;
    private Renderer overlay;
    private bool highlighted;
    /// <summary>
    /// When true, the overlay and source renderers are unused and the work goes to forfeitFireVfx.
    /// </summary>
    private bool forfeitFlame;
    private PaperForfeitFireVfx forfeitFireVfx;

    public bool IsForfeitFlameOverlay => forfeitFlame;

    /// <summary>
    /// Returns null and destroys the new object for renderers other than MeshRenderer and
    /// SkinnedMeshRenderer, or when no mesh is available. SetParent with false keeps the new
    /// object's zero local pose, so it sits exactly on the source.
    /// </summary>
    public static DisplayHighlightOverlay Create(Renderer sourceRenderer, Material material)
    {
        var root = new GameObject("BingBong Display Highlight")
        {
            layer = sourceRenderer.gameObject.layer,
            hideFlags = HideFlags.HideAndDontSave
        };
        root.transform.SetParent(sourceRenderer.transform, false);

        Renderer createdOverlay;
        if (sourceRenderer is MeshRenderer)
        {
            var sourceMeshFilter = sourceRenderer.GetComponent<MeshFilter>();
            if (sourceMeshFilter?.sharedMesh == null)
            {
                Destroy(root);
                return null;
            }

            var meshFilter = root.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = sourceMeshFilter.sharedMesh;
            var meshRenderer = root.AddComponent<MeshRenderer>();
            // One material slot per submesh so every submesh is drawn; for example, a mesh with 3
            // submeshes gets the same material three times.
            meshRenderer.sharedMaterials = RepeatMaterial(material, sourceMeshFilter.sharedMesh.subMeshCount);
            createdOverlay = meshRenderer;
        }
        else if (sourceRenderer is SkinnedMeshRenderer sourceSkinned)
        {
            if (sourceSkinned.sharedMesh == null)
            {
                Destroy(root);
                return null;
            }

            var skinned = root.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = sourceSkinned.sharedMesh;
            // Sharing the bones and root bone makes the copy deform with the source's skeleton.
            skinned.bones = sourceSkinned.bones;
            skinned.rootBone = sourceSkinned.rootBone;
            skinned.localBounds = sourceSkinned.localBounds;
            skinned.updateWhenOffscreen = sourceSkinned.updateWhenOffscreen;
            skinned.sharedMaterials = RepeatMaterial(material, sourceSkinned.sharedMesh.subMeshCount);
            createdOverlay = skinned;
        }
        else
        {
            Destroy(root);
            return null;
        }

        createdOverlay.receiveShadows = false;
        // Starts hidden; SyncState decides later when it shows.
        createdOverlay.enabled = false;
        var highlight = root.AddComponent<DisplayHighlightOverlay>();
        highlight.source = sourceRenderer;
        highlight.overlay = createdOverlay;
        highlight.ConfigureMaterial(material);
        return highlight;
    }

    /// <summary>
    /// Needs a non-null forfeit-flame material and at least four page renderers, with index 2 or 3
    /// set. Page 3 is chosen when it is active in the hierarchy, otherwise page 2, and the chosen
    /// page must carry a mesh. The page is not stored; source stays null, and the flame path never
    /// calls SyncState.
    /// </summary>
    public static DisplayHighlightOverlay CreatePaperFlame(Guidebook guidebook, Material material)
    {
        if (guidebook == null || guidebook.bookTransform == null || material == null ||
            !DisplayHighlightResources.IsForfeitFlame(material) || guidebook.pageRenderers == null ||
            guidebook.pageRenderers.Length <= 3 ||
            (guidebook.pageRenderers[2] == null && guidebook.pageRenderers[3] == null)) return null;
        Renderer source = guidebook.pageRenderers[3] != null && guidebook.pageRenderers[3].gameObject.activeInHierarchy
            ? guidebook.pageRenderers[3]
            : guidebook.pageRenderers[2];
        if (source == null || source.GetComponent<MeshFilter>()?.sharedMesh == null) return null;

        var root = new GameObject("BingBong Forfeit Flame")
        {
            layer = guidebook.gameObject.layer,
            hideFlags = HideFlags.HideAndDontSave
        };
        root.transform.SetParent(guidebook.bookTransform, false);
        var highlight = root.AddComponent<DisplayHighlightOverlay>();
        highlight.forfeitFlame = true;
        highlight.forfeitFireVfx = root.AddComponent<PaperForfeitFireVfx>();
        highlight.forfeitFireVfx.Initialize(guidebook, material);
        return highlight;
    }

    /// <summary>
    /// For normal overlays the flag is applied at once instead of waiting for LateUpdate.
    /// </summary>
    public void SetHighlighted(bool value)
    {
        if (forfeitFlame)
        {
            forfeitFireVfx?.SetHighlighted(value);
            return;
        }

        highlighted = value;
        SyncState();
    }

    public void SetMaterial(Material material)
    {
        if (forfeitFlame) return;
        // Skipped when the first slot already holds this material. Otherwise the new material is
        // repeated over the current slot count, and ConfigureMaterial re-reads whether it is a
        // flame material.
        if (overlay == null || overlay.sharedMaterial == material) return;
        overlay.sharedMaterials = RepeatMaterial(material, overlay.sharedMaterials.Length);
        ConfigureMaterial(material);
    }

    /// <summary>
    /// Returns false unless this is a flame overlay whose VFX is still present and accepts the
    /// handoff.
    /// </summary>
    public bool BeginForfeitBurnHandoff(float duration)
    {
        return forfeitFlame && forfeitFireVfx != null && forfeitFireVfx.BeginBurnHandoff(duration);
    }

    private void LateUpdate()
    {
        // A flame overlay only watches its VFX and removes itself once that component is gone.
        if (forfeitFlame)
        {
            if (forfeitFireVfx == null) Destroy(gameObject);
            return;
        }
        SyncState();
    }

    private void ConfigureMaterial(Material material)
    {
        forfeitFlame = DisplayHighlightResources.IsForfeitFlame(material);
    }

    /// <summary>
    /// Destroys the whole overlay object once its source renderer is destroyed. Otherwise the
    /// overlay shows only while highlighted and while the source is enabled, so hiding the source
    /// also hides the highlight.
    /// </summary>
    private void SyncState()
    {
        if (source == null)
        {
            Destroy(gameObject);
            return;
        }

        overlay.enabled = highlighted && source.enabled;
    }

    private static Material[] RepeatMaterial(Material material, int count)
    {
        var materials = new Material[count];
        for (int i = 0; i < materials.Length; i++) materials[i] = material;
        return materials;
    }
}

/// <summary>
/// Component holding two base layout values: a 2D slot position and an image scale.
/// </summary>
internal sealed class KeeperCoinLayoutState : MonoBehaviour
{
    public Vector2 BaseSlotPosition;
    public Vector3 BaseImageScale;
}
