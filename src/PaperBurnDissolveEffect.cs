/*
 * Burns a guidebook page away on screen by freezing its rendered texture and dissolving it through
 * a bundled shader. TryPlay sends the request by RPC to every client, or calls it directly outside
 * a room. RPC_PlayBurn strips highlight overlays and colliders, then starts BeginBurnWhenReady,
 * which waits up to 1.5 real seconds for the page to be renderable. Prepare copies the page into
 * two render textures and points the page's renderers at the burning one through property blocks,
 * and Burn animates the dissolve before running the completion callback. The starting and burning
 * flags allow only one burn per page at a time, and OnDestroy frees the material and textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace BingBongContracts;

internal static class PaperBurnDissolveResources
{
    private const string ShaderName = "BingBongContracts/PaperBurnDissolve";

    private static Shader shader;

    internal static Shader Shader
    {
        get
        {
            // A failed load leaves the cache null, so the next access tries again.
            if (shader == null)
                shader = DisplayHighlightResources.LoadBundledAsset<Shader>(ShaderName);
            return shader;
        }
    }
}

internal sealed class PaperBurnDissolveEffect : MonoBehaviour
{
    /// <summary>
    /// Dissolve runs from StartDissolve to EndDissolve over Duration seconds, followed by one final
    /// pass at EndDissolve + 0.35.
    /// </summary>
    internal const float Duration = 2.65f;
    private const float StartDissolve = -0.22f;
    private const float EndDissolve = 2.35f;

    private static readonly int Dissolve = Shader.PropertyToID("_Dissolve");
    private static readonly int NoiseOffset = Shader.PropertyToID("_NoiseOffset");
    private static readonly int BurnColor = Shader.PropertyToID("_BurnColor");
    private static readonly int ForfeitStyle = Shader.PropertyToID("_ForfeitStyle");
    private static readonly int RepeatX = Shader.PropertyToID("_RepeatX");
    private static readonly int BurnAge = Shader.PropertyToID("_BurnAge");

    /// <summary>
    /// Renderers currently fed the burn texture. CollectTextureConsumers refills this list and
    /// OnDestroy empties it.
    /// </summary>
    private readonly List<Renderer> targetRenderers = new();

    private Material burnMaterial;
    private RenderTexture frozenTexture;
    private RenderTexture burnTexture;
    /// <summary>
    /// Set only on the client that called TryPlay, so RPC recipients elsewhere burn without a
    /// callback. The callback is invoked once, on success or failure, and then cleared.
    /// </summary>
    private Action completed;
    private Guidebook page;
    private bool burning;
    /// <summary>
    /// starting covers the wait for a renderable page and burning covers the animation. IsBurning
    /// is true during either.
    /// </summary>
    private bool starting;

    internal bool IsBurning => burning || starting;

    /// <summary>
    /// Returns the page's existing effect or adds one, and fills in the page reference if it is
    /// missing. Returns null only for a null guidebook.
    /// </summary>
    internal static PaperBurnDissolveEffect Ensure(Guidebook guidebook)
    {
        if (guidebook == null)
            return null;

        var effect = guidebook.GetComponent<PaperBurnDissolveEffect>();
        if (effect == null)
        {
            effect = guidebook.gameObject.AddComponent<PaperBurnDissolveEffect>();
            effect.page = guidebook;
            // Rebuild the view's RPC target cache so the newly added
            // component receives the burn RPC.
            guidebook.photonView?.RefreshRpcMonoBehaviourCache();
        }
        else if (effect.page == null)
        {
            effect.page = guidebook;
        }
        return effect;
    }

    /// <summary>
    /// True means the burn was requested, not that it ran. If Prepare later fails, onComplete is
    /// still invoked at once.
    /// </summary>
    internal static bool TryPlay(Guidebook page, Color burnColor, Action onComplete, bool handOffForfeitFlame = false)
    {
        if (page == null || PaperBurnDissolveResources.Shader == null)
            return false;
        var effect = Ensure(page);
        // A second request while burning, or while waiting to burn, is refused and its callback
        // never runs.
        if (effect == null || effect.IsBurning)
            return false;

        effect.completed = onComplete;

        // A view ID of 0 or being outside a room falls back to a purely local call.
        if (page.photonView != null && page.photonView.ViewID != 0 && Photon.Pun.PhotonNetwork.InRoom)
        {
            // RpcTarget.All includes the sender, so the local copy also runs through RPC_PlayBurn.
            // The colour travels as three floats, and alpha is rebuilt as 1 on receipt.
            page.photonView.RPC(nameof(RPC_PlayBurn), Photon.Pun.RpcTarget.All,
                burnColor.r, burnColor.g, burnColor.b, handOffForfeitFlame);
        }
        else
        {
            effect.RPC_PlayBurn(burnColor.r, burnColor.g, burnColor.b, handOffForfeitFlame);
        }
        return true;
    }

    [Photon.Pun.PunRPC]
    private void RPC_PlayBurn(float red, float green, float blue, bool handOffForfeitFlame)
    {
        // Repeats the busy check for RPCs arriving from other clients.
        if (burning || starting)
            return;
        if (page == null)
            page = GetComponent<Guidebook>();

        // An overlay is destroyed unless a handoff was requested and BeginForfeitBurnHandoff
        // accepts it.
        foreach (var overlay in GetComponentsInChildren<DisplayHighlightOverlay>(true))
        {
            if (!handOffForfeitFlame || !overlay.BeginForfeitBurnHandoff(1.378f))
                UnityEngine.Object.Destroy(overlay.gameObject);
        }

        // Includes inactive children, so colliders re-enabled later are off as well.
        foreach (var colliderComponent in GetComponentsInChildren<Collider>(true))
            colliderComponent.enabled = false;

        starting = true;
        StartCoroutine(BeginBurnWhenReady(new Color(red, green, blue, 1f), handOffForfeitFlame));
    }

    /// <summary>
    /// Exits the wait as soon as the page has a non-empty render texture and page renderers, and
    /// any page visual reports ReadyForBurn. After the deadline it still attempts Prepare, which
    /// re-checks the texture itself.
    /// </summary>
    private IEnumerator BeginBurnWhenReady(Color burnColor, bool handOffForfeitFlame)
    {
        // Wait a short while for the page to have a usable render texture
        // and page renderers before starting the burn.
        float deadline = Time.realtimeSinceStartup + 1.5f;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (page == null)
                page = GetComponent<Guidebook>();
            var visual = GetComponent<BingBongContractPageVisual>();
            if (page != null && page.currentRenderTexture != null &&
                page.currentRenderTexture.width > 0 && page.currentRenderTexture.height > 0 &&
                page.pageRenderers != null && page.pageRenderers.Length > 0 &&
                (visual == null || visual.ReadyForBurn))
                break;
            yield return null;
        }

        // Cleared whether the page became ready or the wait timed out.
        starting = false;
        if (page == null || !Prepare(page, burnColor, handOffForfeitFlame))
        {
            completed?.Invoke();
            completed = null;
            yield break;
        }

        burning = true;
        yield return Burn();
    }

    private bool Prepare(Guidebook guidebook, Color burnColor, bool forfeitStyle)
    {
        Texture source = guidebook.currentRenderTexture;
        if (source == null || source.width <= 0 || source.height <= 0)
            return false;
        // What an earlier failed prepare or finished burn left is released before it is replaced.
        OnDestroy();

        burnMaterial = new Material(PaperBurnDissolveResources.Shader)
        {
            name = "BingBong Paper Burn Texture Processor",
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Derives the noise offset from the view or instance ID, so all clients share one pattern.
        // For example, ViewID 1001 gives 173.173 % 23 = 12.173 and 319.319 % 19 = 15.319.
        int identity = Mathf.Abs(guidebook.photonView != null ? guidebook.photonView.ViewID : guidebook.GetInstanceID());
        burnMaterial.SetVector(NoiseOffset, new Vector4(identity * 0.173f % 23f, identity * 0.319f % 19f, 0f, 0f));
        burnMaterial.SetColor(BurnColor, burnColor);
        burnMaterial.SetFloat(ForfeitStyle, forfeitStyle ? 1f : 0f);
        burnMaterial.SetFloat(RepeatX, guidebook.isSinglePage ? 2f : 1f);
        burnMaterial.SetFloat(Dissolve, StartDissolve);
        burnMaterial.SetFloat(BurnAge, 0f);

        // Textures created here stay allocated after a failed return until the next Prepare or
        // OnDestroy releases them.
        CreateBurnTextures(source);
        if (frozenTexture == null || burnTexture == null)
            return false;

        // Freeze the rendered page before changing its texture consumer, then
        // prime the embers from that same frozen image.
        Graphics.Blit(source, frozenTexture);
        Graphics.Blit(frozenTexture, burnTexture);
        CollectTextureConsumers(guidebook, source);
        if (targetRenderers.Count == 0)
            return false;

        // Keep every vanilla guidebook material intact: continuous hover
        // highlights, hand-distance darkening, stats/stickers, custom shaders
        // and normal/emission properties remain the page's own machinery. The
        // guard above prevents changing those materials until we know this
        // exact render texture has consumers; MaterialPropertyBlock then
        // overrides only its base texture input for the burn sequence.
        for (int i = 0; i < targetRenderers.Count; i++)
            ApplyBurnTexture(targetRenderers[i]);

        Plugin.Log?.LogInfo("Paper burn keeps vanilla page shaders; texture override targets " +
            $"{targetRenderers.Count} renderer(s): " +
            string.Join(", ", targetRenderers.ConvertAll(renderer => renderer.name)));

        return true;
    }

    /// <summary>
    /// Copies a render texture's descriptor without depth, MSAA or mips, or builds a plain ARGB32
    /// one for other textures. The burn target uses the same size with a half-float format.
    /// </summary>
    private void CreateBurnTextures(Texture source)
    {
        RenderTextureDescriptor descriptor;
        if (source is RenderTexture renderTexture)
        {
            descriptor = renderTexture.descriptor;
            descriptor.depthBufferBits = 0;
            descriptor.msaaSamples = 1;
            descriptor.useMipMap = false;
            descriptor.autoGenerateMips = false;
        }
        else
        {
            descriptor = new RenderTextureDescriptor(source.width, source.height, RenderTextureFormat.ARGB32, 0)
            {
                msaaSamples = 1,
                useMipMap = false,
                autoGenerateMips = false,
            };
        }

        frozenTexture = new RenderTexture(descriptor)
        {
            name = "BingBong Frozen Guidebook Page",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = source.filterMode,
            wrapMode = TextureWrapMode.Clamp,
        };
        var burnDescriptor = descriptor;
        burnDescriptor.colorFormat = RenderTextureFormat.ARGBHalf;
        burnTexture = new RenderTexture(burnDescriptor)
        {
            name = "BingBong Burning Guidebook Page",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = source.filterMode,
            wrapMode = TextureWrapMode.Clamp,
        };
        frozenTexture.Create();
        burnTexture.Create();
    }

    /// <summary>
    /// A renderer counts as a consumer if any material's base texture is one of the guidebook's
    /// page textures, or if it is listed in pageRenderers. Inactive children are included.
    /// </summary>
    private void CollectTextureConsumers(Guidebook guidebook, Texture source)
    {
        targetRenderers.Clear();
        foreach (var renderer in guidebook.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null)
                continue;

            var materials = renderer.sharedMaterials;
            bool consumesThisPage = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || !material.HasProperty(Guidebook.BASETEX))
                    continue;
                var consumed = material.GetTexture(Guidebook.BASETEX);
                if (consumed == source ||
                    consumed == guidebook.currentRenderTexture ||
                    consumed == guidebook.lastRenderTexture ||
                    consumed == guidebook.guidebookRenderTexture)
                {
                    consumesThisPage = true;
                    break;
                }
            }
            if (!consumesThisPage && guidebook.pageRenderers != null)
            {
                foreach (var pageRenderer in guidebook.pageRenderers)
                {
                    if (pageRenderer == renderer)
                    {
                        consumesThisPage = true;
                        break;
                    }
                }
            }
            if (consumesThisPage)
                targetRenderers.Add(renderer);
        }
    }

    /// <summary>
    /// Reading the existing block first keeps any other per-renderer overrides; only the base
    /// texture is replaced.
    /// </summary>
    private void ApplyBurnTexture(Renderer renderer)
    {
        if (renderer == null)
            return;
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        block.SetTexture(Guidebook.BASETEX, burnTexture);
        renderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// Progress is smoothstepped and then raised to 0.92, while BurnAge gets the linear value. At
    /// elapsed 1.325 s, progress is 0.5, age is about 0.528, and Dissolve is about -0.22 + 2.57 ×
    /// 0.528 ≈ 1.14.
    /// </summary>
    private IEnumerator Burn()
    {
        float elapsed = 0f;
        while (elapsed < Duration)
        {
            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / Duration);
            float eased = progress * progress * (3f - 2f * progress);
            float age = Mathf.Pow(eased, 0.92f);
            burnMaterial.SetFloat(BurnAge, progress);
            burnMaterial.SetFloat(Dissolve, Mathf.Lerp(StartDissolve, EndDissolve, age));
            // Each frame re-renders from the frozen copy, so the output depends only on the
            // current parameters.
            Graphics.Blit(frozenTexture, burnTexture, burnMaterial);
            yield return null;
        }

        // One non-animating clear pass handles the final fractional value.
        burnMaterial.SetFloat(Dissolve, EndDissolve + 0.35f);
        Graphics.Blit(frozenTexture, burnTexture, burnMaterial);
        yield return null;
        yield return null;
        completed?.Invoke();
        completed = null;
        // Cleared after the callback, so a TryPlay made from inside the callback is refused.
        burning = false;
    }

    /// <summary>
    /// Serves both as Unity's destroy message and as Prepare's reset before new resources are made.
    /// </summary>
    private void OnDestroy()
    {
        if (burnMaterial != null)
            Destroy(burnMaterial);
        if (frozenTexture != null)
        {
            frozenTexture.Release();
            Destroy(frozenTexture);
        }
        if (burnTexture != null)
        {
            burnTexture.Release();
            Destroy(burnTexture);
        }
        targetRenderers.Clear();
    }
}
