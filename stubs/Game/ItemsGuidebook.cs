// Stand-in for the game's guidebook pages (Guidebook, GuidebookData, GuidebookPageCollection): a page item whose canvas a camera renders into the page texture.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

public class GuidebookData
{
    public enum GUIDEBOOKPAGEFLAGS { Open }
}

public class GuidebookPageCollection : SingletonAsset<GuidebookPageCollection>
{
    public Guidebook[] pages = System.Array.Empty<Guidebook>();
}

public class Guidebook : Item
{
    public static readonly int BASETEX = Shader.PropertyToID("_BaseTexture");
    public GuidebookData.GUIDEBOOKPAGEFLAGS pageFlag;
    public bool isSinglePage;
    public Transform bookTransform;
    public Renderer[] pageRenderers = System.Array.Empty<Renderer>();
    public CanvasScaler canvasScaler;
    public Camera renderCamera;
    public RenderTexture guidebookRenderTexture, currentRenderTexture, lastRenderTexture;

    // A shown page gets its render target, and its renderers show that target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        guidebookRenderTexture ??= new RenderTexture(512, 256, 0) { name = name + " Page" };
        lastRenderTexture = currentRenderTexture;
        currentRenderTexture = guidebookRenderTexture;
        if (renderCamera != null) renderCamera.targetTexture = currentRenderTexture;
        foreach (Renderer page in pageRenderers)
            if (page != null) page.material.SetTexture(BASETEX, currentRenderTexture);
    }
}
