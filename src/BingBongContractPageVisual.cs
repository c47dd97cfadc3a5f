/*
 * Draws a contract, or a helicopter ticket, onto a game guidebook page by building a two-panel
 * paper spread under the page's canvas scaler and rendering the page camera into its render
 * texture. Attach or AttachTicket adds or reuses the component, then either refreshes the text or
 * starts Initialize. Initialize waits for the render target, creates ink-tinted icon sprites and
 * the panels, and calls RefreshPage. Update retries setup, re-renders when the page gets a new
 * texture, and tracks team size for the ticket. ClearPanels and OnDestroy release the spread, the
 * created sprites and textures, and the language hook.
 */
using System.Collections;
using System.Collections.Generic;
using Peak;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BingBongContracts;

internal sealed class BingBongContractPageVisual : MonoBehaviour
{
    /// <summary>
    /// Besides filling each panel, this is the light end of the ink blend in CreateInkTexture, so
    /// icons fade into the paper.
    /// </summary>
    private static readonly Color PaperColor = new(0.82f, 0.72f, 0.53f, 1f);
    private static readonly Color InkColor = new(0.16f, 0.105f, 0.065f, 1f);

    private Guidebook page;
    private ContractOffer offer;
    private bool helicopterTicket;
    /// <summary>
    /// Belongs to the game's loading screen; only the ink copy made from it is added to the owned
    /// lists.
    /// </summary>
    private Sprite ticketPlaneSprite;
    /// <summary>
    /// Holds the left and right panel once built; an empty list is the "not built" flag read by
    /// Attach, EnsureInitialized and Update.
    /// </summary>
    private readonly List<PagePanel> panels = new();
    /// <summary>
    /// Texture and sprite copies created here are destroyed in OnDestroy.
    /// </summary>
    private readonly List<Texture2D> inkTextures = new();
    private readonly List<Sprite> inkSprites = new();
    /// <summary>
    /// Non-null while Initialize runs, so EnsureInitialized never starts a second copy.
    /// </summary>
    private Coroutine initializeRoutine;
    /// <summary>
    /// Team count last drawn on the ticket; -1 until the ticket is first rendered.
    /// </summary>
    private int renderedTicketTeamCount = -1;
    /// <summary>
    /// Texture that RenderPage last drew into, compared with the page's current one to detect a
    /// swap.
    /// </summary>
    private Texture renderedTexture;
    /// <summary>
    /// True only once panels exist and RenderPage has drawn into the page's present render texture.
    /// </summary>
    internal bool ReadyForBurn => panels.Count > 0 && page != null && page.currentRenderTexture != null &&
        renderedTexture == page.currentRenderTexture;

    internal static void Attach(Guidebook guidebook, ContractOffer contract)
    {
        BingBongContractPageVisual visual = guidebook.GetComponent<BingBongContractPageVisual>();
        if (visual != null)
        {
            // Panels built for the ticket or another contract are built again for this one.
            if (visual.helicopterTicket || visual.offer?.Id != contract.Id) visual.ClearPanels();
            visual.page = guidebook;
            visual.offer = contract;
            visual.helicopterTicket = false;
            // With panels already built for this contract only the text changes.
            if (visual.panels.Count > 0) visual.RefreshPage();
            else visual.EnsureInitialized();
            return;
        }

        // First attach to this guidebook; the panels are built by Initialize, or by a later Update
        // if the object is not active yet.
        visual = guidebook.gameObject.AddComponent<BingBongContractPageVisual>();
        visual.page = guidebook;
        visual.offer = contract;
        visual.EnsureInitialized();
    }

    /// <summary>
    /// The contract offer is left as is; ticket panels already built are kept and only their text
    /// is refreshed.
    /// </summary>
    internal static void AttachTicket(Guidebook guidebook)
    {
        BingBongContractPageVisual visual = guidebook.GetComponent<BingBongContractPageVisual>();
        if (visual == null) visual = guidebook.gameObject.AddComponent<BingBongContractPageVisual>();
        else if (!visual.helicopterTicket) visual.ClearPanels();
        visual.page = guidebook;
        visual.helicopterTicket = true;
        if (visual.panels.Count > 0) visual.RefreshPage();
        else visual.EnsureInitialized();
    }

    private void EnsureInitialized()
    {
        // Coroutines cannot start on an inactive component, so an inactive page waits for Update
        // to call this again.
        if (page == null || panels.Count > 0 || initializeRoutine != null || !isActiveAndEnabled) return;
        initializeRoutine = StartCoroutine(Initialize());
    }

    // A routine stopped by deactivation is started again by Update once the page is active.
    private void OnDisable() => initializeRoutine = null;

    private IEnumerator Initialize()
    {
        // Polls once per frame; a destroyed page ends the routine with no panels built.
        while (!PageRenderTargetReady())
        {
            if (page == null)
            {
                initializeRoutine = null;
                yield break;
            }
            yield return null;
        }

        TextMeshProUGUI template = page.canvasScaler.GetComponentInChildren<TextMeshProUGUI>(true);
        // Without a text template there is no font to copy; with no panels, Update calls
        // EnsureInitialized next frame and setup is retried.
        if (template == null) { initializeRoutine = null; yield break; }

        // Found before CreateItemSprites, which builds the ticket icon from it.
        if (helicopterTicket) ticketPlaneSprite = FindGamePlaneSprite();
        var itemSprites = CreateItemSprites();

        RectTransform parent = page.canvasScaler.GetComponent<RectTransform>();
        GameObject contractRoot = new("BingBong Contract Spread", typeof(RectTransform));
        contractRoot.transform.SetParent(parent, false);
        RectTransform root = contractRoot.GetComponent<RectTransform>();
        SetAnchors(root, Vector2.zero, Vector2.one);

        // Both halves carry the same content: left spans x 0 to 0.5, right 0.5 to 1.
        panels.Add(CreatePanel("Left Page", root, template, itemSprites, Vector2.zero, new Vector2(0.5f, 1f)));
        panels.Add(CreatePanel("Right Page", root, template, itemSprites, new Vector2(0.5f, 0f), Vector2.one));
        // Last sibling draws over the page's own UI.
        contractRoot.transform.SetAsLastSibling();
        RefreshPage();
        // Removed in OnDestroy, which ClearPanels also calls.
        LocalizedText.OnLangugageChanged += RefreshPage;
        initializeRoutine = null;
    }

    private bool PageRenderTargetReady()
    {
        // RenderPage needs all of these; a zero-sized texture or missing renderer array means the
        // page is not set up yet.
        if (page == null || page.canvasScaler == null || page.renderCamera == null || page.currentRenderTexture == null ||
            page.currentRenderTexture.width <= 0 || page.currentRenderTexture.height <= 0 || page.pageRenderers == null ||
            page.pageRenderers.Length == 0)
        {
            return false;
        }

        // On a single page the camera must already target this texture, otherwise a render would
        // land elsewhere.
        if (page.isSinglePage && page.currentRenderTexture is RenderTexture renderTexture &&
            page.renderCamera.targetTexture != renderTexture)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Anchors are fractions of the panel: the heading band sits at 0.79 to 0.94, the quantity at
    /// 0.06 to 0.20, and icons fill the gap from 0.22 to 0.77.
    /// </summary>
    private PagePanel CreatePanel(string name, RectTransform parent, TextMeshProUGUI sourceText,
        IReadOnlyList<Sprite> itemSprites, Vector2 anchorMin, Vector2 anchorMax)
    {
        GameObject panelObject = new(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        panelObject.transform.SetParent(parent, false);
        RectTransform rect = panelObject.GetComponent<RectTransform>();
        SetAnchors(rect, anchorMin, anchorMax);

        Image paper = panelObject.GetComponent<Image>();
        paper.color = PaperColor;
        paper.raycastTarget = false;

        PagePanel panel = new()
        {
            TaskType = CreateText("Task Type", rect, sourceText, FontStyles.Bold),
            Quantity = CreateText("Quantity", rect, sourceText, FontStyles.Normal)
        };
        SetAnchors(panel.TaskType.rectTransform, new Vector2(0.08f, 0.79f), new Vector2(0.92f, 0.94f));
        SetAnchors(panel.Quantity.rectTransform, new Vector2(0.08f, 0.06f), new Vector2(0.92f, 0.20f));
        CreateItemImages(rect, itemSprites);

        // Accepted special contracts get no icons from CreateItemSprites, so their text moves into
        // the middle of the page; outside the ticket this reads offer, which must be set.
        bool compactSpecialTask = !helicopterTicket &&
            offer.Accepted && offer.Kind == ContractKind.Special;
        if (compactSpecialTask)
        {
            // The verb may wrap to two lines, so keep it compact and clear of the next row.
            SetAnchors(panel.TaskType.rectTransform, new Vector2(0.16f, 0.42f), new Vector2(0.78f, 0.86f));
            SetAnchors(panel.Quantity.rectTransform, new Vector2(0.16f, 0.22f), new Vector2(0.78f, 0.33f));
            panel.TaskType.alignment = TextAlignmentOptions.Top;
            panel.TaskType.fontStyle = FontStyles.Normal;
            panel.TaskType.fontWeight = FontWeight.Medium;
            panel.TaskType.textWrappingMode = TextWrappingModes.Normal;
            panel.TaskType.overflowMode = TextOverflowModes.Overflow;
            panel.TaskType.lineSpacing = 4f;
            panel.Quantity.alignment = TextAlignmentOptions.Top;
            panel.Quantity.textWrappingMode = TextWrappingModes.Normal;
            panel.Quantity.overflowMode = TextOverflowModes.Overflow;
        }

        // The rect may not be laid out yet, and the floor of 1 keeps font sizes above zero; with
        // an 800-unit page the normal heading sizes range from 44 to 72.
        float pageHeight = Mathf.Max(1f, rect.rect.height);
        panel.TaskType.enableAutoSizing = true;
        panel.TaskType.fontSizeMin = pageHeight * (compactSpecialTask ? 0.052f : 0.055f);
        panel.TaskType.fontSizeMax = pageHeight * (compactSpecialTask ? 0.082f : 0.09f);
        panel.Quantity.enableAutoSizing = true;
        panel.Quantity.fontSizeMin = pageHeight * (compactSpecialTask ? 0.062f : 0.050f);
        panel.Quantity.fontSizeMax = pageHeight * (compactSpecialTask ? 0.095f : 0.080f);

        panelObject.transform.SetAsLastSibling();

        return panel;
    }

    /// <summary>
    /// Font and shared material come from the page's own text so the overlay matches the guidebook;
    /// the bold flag also chooses the weight.
    /// </summary>
    private static TextMeshProUGUI CreateText(string name, Transform parent, TextMeshProUGUI sourceText, FontStyles style)
    {
        GameObject textObject = new(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        text.font = sourceText.font;
        text.fontSharedMaterial = sourceText.fontSharedMaterial;
        text.color = InkColor;
        text.fontStyle = style;
        text.fontWeight = (style & FontStyles.Bold) != 0 ? FontWeight.Bold : FontWeight.Regular;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    private List<Sprite> CreateItemSprites()
    {
        if (helicopterTicket)
        {
            if (ticketPlaneSprite == null) return new List<Sprite>();
            Texture2D ticketTexture = CreateInkTexture(ticketPlaneSprite.texture);
            Rect sourceRect = ticketPlaneSprite.rect;
            // Sprite.Create takes a pivot as a fraction of the rect while Sprite.pivot is in
            // pixels; pivot (64, 32) in a 128 by 64 rect becomes (0.5, 0.5).
            Vector2 normalizedPivot = new(
                sourceRect.width > 0f ? ticketPlaneSprite.pivot.x / sourceRect.width : 0.5f,
                sourceRect.height > 0f ? ticketPlaneSprite.pivot.y / sourceRect.height : 0.5f);
            // The ink texture matches the source texture in size, so the plane's source rect still
            // points at the same pixels.
            Sprite ticketSprite = Sprite.Create(ticketTexture, sourceRect, normalizedPivot, ticketPlaneSprite.pixelsPerUnit);
            ticketSprite.name = "BingBong Contract Ink Plane";
            ticketSprite.hideFlags = HideFlags.HideAndDontSave;
            inkTextures.Add(ticketTexture);
            inkSprites.Add(ticketSprite);
            return new List<Sprite> { ticketSprite };
        }

        // Special contracts show no icon once accepted or when they have no target item.
        if (offer.Kind == ContractKind.Special &&
            (offer.Accepted || offer.TargetItem == null))
        {
            return new List<Sprite>();
        }
        // Collection contracts with targets show one icon per target; every other kind shows its
        // single target item.
        List<Item> targets = offer.Kind == ContractKind.Collection && offer.CollectionTargets.Count > 0
            ? offer.CollectionTargets
            : new List<Item> { offer.TargetItem };

        var sprites = new List<Sprite>(targets.Count);
        for (int index = 0; index < targets.Count; index++)
        {
            Texture2D texture = CreateInkTexture(targets[index].UIData.GetIcon());
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "BingBong Contract Ink " + targets[index].name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            inkTextures.Add(texture);
            inkSprites.Add(sprite);
            sprites.Add(sprite);
        }
        return sprites;
    }

    private static Texture2D CreateInkTexture(Texture2D source)
    {
        // Blitting into a temporary render texture and reading it back gives CPU-readable pixels
        // from the icon; the previous active render texture is restored afterwards.
        RenderTexture temporary = RenderTexture.GetTemporary(
            source.width, source.height, 0, RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        Graphics.Blit(source, temporary);
        RenderTexture.active = temporary;

        Texture2D converted = new(source.width, source.height, TextureFormat.RGBA32, false)
        {
            name = "BingBong Contract Ink " + source.name,
            hideFlags = HideFlags.HideAndDontSave
        };
        converted.filterMode = source.filterMode;
        converted.wrapMode = TextureWrapMode.Clamp;
        converted.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        converted.Apply();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temporary);

        Color[] pixels = converted.GetPixels();
        for (int index = 0; index < pixels.Length; index++)
        {
            Color pixel = pixels[index];
            // Rec. 709 luma weights; black (0) gives full ink, white (1) gives ink amount 0.28, so
            // pale areas stay mostly paper colour while alpha is kept.
            float luminance = pixel.r * 0.2126f + pixel.g * 0.7152f + pixel.b * 0.0722f;
            float inkAmount = Mathf.Lerp(1f, 0.28f, luminance);
            Color ink = Color.Lerp(PaperColor, InkColor, inkAmount);
            ink.a = pixel.a;
            pixels[index] = ink;
        }
        converted.SetPixels(pixels);
        converted.Apply();
        return converted;
    }

    private static Sprite FindGamePlaneSprite()
    {
        // Search order: an Image on or under the plane rotation object, then a SpriteRenderer
        // there, then any loading-screen Image whose name contains "plane" in any case; null if
        // none match.
        LoadingScreenHandler loadingScreenHandler = Zorro.Core.RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
        LoadingScreen planeLoadingScreen = loadingScreenHandler != null
            ? loadingScreenHandler.loadingScreenPrefabPlane
            : null;
        if (planeLoadingScreen == null) return null;

        LoadingScreenAnimation animation = planeLoadingScreen
            .GetComponentInChildren<LoadingScreenAnimation>(true);
        if (animation != null && animation.planeRotation != null)
        {
            Image planeImage = animation.planeRotation.GetComponent<Image>()
                ?? animation.planeRotation.GetComponentInChildren<Image>(true);
            if (planeImage != null && planeImage.sprite != null) return planeImage.sprite;

            SpriteRenderer spriteRenderer = animation.planeRotation.GetComponent<SpriteRenderer>()
                ?? animation.planeRotation.GetComponentInChildren<SpriteRenderer>(true);
            if (spriteRenderer != null && spriteRenderer.sprite != null) return spriteRenderer.sprite;
        }

        Image[] images = planeLoadingScreen.GetComponentsInChildren<Image>(true);
        for (int index = 0; index < images.Length; index++)
        {
            if (images[index].sprite != null &&
                images[index].name.IndexOf("plane", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return images[index].sprite;
            }
        }
        return null;
    }

    private static void CreateItemImages(RectTransform parent, IReadOnlyList<Sprite> sprites)
    {
        if (sprites.Count == 0) return;

        // Four icons form a 2 by 2 grid; otherwise up to three per row.
        int columns = sprites.Count == 4 ? 2 : Mathf.Min(3, sprites.Count);
        int rows = Mathf.CeilToInt(sprites.Count / (float)columns);
        // The icon area is 0.84 wide from x 0.08 and 0.55 tall down from y 0.77.
        float cellWidth = 0.84f / columns;
        float cellHeight = 0.55f / rows;
        for (int index = 0; index < sprites.Count; index++)
        {
            GameObject imageObject = new(
                $"Item Ink {index + 1}",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            imageObject.transform.SetParent(parent, false);
            Image image = imageObject.GetComponent<Image>();
            image.sprite = sprites[index];
            image.color = Color.white;
            image.preserveAspect = true;
            image.raycastTarget = false;

            int row = index / columns;
            int column = index % columns;
            // A short last row is centred: with five icons, columns is 3 and cellWidth 0.28, so
            // the second row holds 2 and shifts right by (3 - 2) * 0.28 * 0.5 = 0.14.
            int rowCount = Mathf.Min(columns, sprites.Count - row * columns);
            float rowOffset = (columns - rowCount) * cellWidth * 0.5f;
            float xPadding = cellWidth * 0.08f;
            float yPadding = cellHeight * 0.06f;
            Vector2 min = new(0.08f + rowOffset + column * cellWidth + xPadding,
                0.77f - (row + 1) * cellHeight + yPadding);
            Vector2 max = new(0.08f + rowOffset + (column + 1) * cellWidth - xPadding,
                0.77f - row * cellHeight - yPadding);
            SetAnchors(image.rectTransform, min, max);
        }
    }

    private void RefreshPage()
    {
        if (helicopterTicket)
        {
            renderedTicketTeamCount = GetTeamCount();
            for (int i = 0; i < panels.Count; i++)
            {
                // The ticket shows the team size, stored so Update can spot a change.
                panels[i].TaskType.text = LocalizedText.GetText("BINGBONG_HELICOPTER_TICKET", true);
                panels[i].Quantity.text = string.Format("× {0}", renderedTicketTeamCount);
            }
            RenderPage();
            return;
        }

        // Transport and collect headings drop any '#' and trim spaces, ASCII and full-width colons
        // from both ends; special contracts take their action text from the shop manager.
        string verb = offer.Kind == ContractKind.Special
            ? ContractShopManager.GetSpecialTaskActionText(offer)
            : LocalizedText.GetText(offer.Kind == ContractKind.Transport ? "BINGBONG_CONTRACT_TRANSPORT" : "BINGBONG_CONTRACT_COLLECT", true)
                .Replace("#", string.Empty).Trim(' ', ':', '：');

        for (int index = 0; index < panels.Count; index++)
        {
            panels[index].TaskType.text = verb;
            // Accepted special contracts show their requirement text instead of a count.
            panels[index].Quantity.text = offer.Accepted && offer.Kind == ContractKind.Special
                ? ContractShopManager.GetSpecialTaskRequirementText(offer)
                : string.Format("× {0}", offer.RequiredCount);
        }

        RenderPage();
    }

    private void Update()
    {
        if (panels.Count == 0)
        {
            EnsureInitialized();
            return;
        }

        // The page may be given a new render texture; redrawing into it keeps the contract visible
        // and ReadyForBurn true.
        if (page != null && page.currentRenderTexture != null && renderedTexture != page.currentRenderTexture &&
            PageRenderTargetReady())
        {
            RefreshPage();
        }

        if (!helicopterTicket)
        {
            return;
        }

        // Ticket only: a player joining or leaving changes the count, so the page is redrawn.
        if (GetTeamCount() != renderedTicketTeamCount)
        {
            RefreshPage();
        }
    }

    private static int GetTeamCount()
    {
        int count = 0;
        for (int i = 0; i < Character.AllCharacters.Count; i++)
        {
            // Null entries are skipped; the minimum of 1 keeps the ticket from ever showing "× 0".
            if (Character.AllCharacters[i] != null) count++;
        }

        return Mathf.Max(1, count);
    }

    private void RenderPage()
    {
        if (!PageRenderTargetReady()) return;

        // Forces layout of the new text before the camera renders, so this frame's render already
        // shows it.
        Canvas.ForceUpdateCanvases();
        page.renderCamera.Render();
        for (int index = 0; index < page.pageRenderers.Length; index++)
        {
            // Every page renderer is pointed at the freshly drawn texture.
            page.pageRenderers[index].material.SetTexture(Guidebook.BASETEX, page.currentRenderTexture);
        }

        // Recording the texture makes ReadyForBurn true and stops Update from redrawing it.
        renderedTexture = page.currentRenderTexture;
    }

    private void ClearPanels()
    {
        if (panels.Count == 0) return;
        // The spread holds both panels and their icons; it is hidden at once so that a page
        // rendered before the end of the frame does not show it.
        GameObject spread = panels[0].TaskType.transform.parent.parent.gameObject;
        spread.SetActive(false);
        Object.Destroy(spread);
        // Unhooks the language event and destroys owned sprites and textures before the lists are
        // emptied; the next Initialize hooks the event again.
        OnDestroy();
        panels.Clear();
        inkSprites.Clear();
        inkTextures.Clear();
        // With panels built no routine runs, but a routine that ended inside StartCoroutine
        // leaves its handle here.
        initializeRoutine = null;
    }

    private void OnDestroy()
    {
        // Removing a handler that is not subscribed is harmless, so this also works when called
        // from ClearPanels.
        LocalizedText.OnLangugageChanged -= RefreshPage;
        for (int index = 0; index < inkSprites.Count; index++)
        {
            Object.Destroy(inkSprites[index]);
        }

        for (int index = 0; index < inkTextures.Count; index++)
        {
            Object.Destroy(inkTextures[index]);
        }
    }

    private static void SetAnchors(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        // Zero offsets make the rect span exactly the anchor fractions of its parent.
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Only the two text fields are kept; the icon images are reached through the spread root when
    /// cleared.
    /// </summary>
    private sealed class PagePanel
    {
        public TextMeshProUGUI TaskType;
        public TextMeshProUGUI Quantity;
    }
}
