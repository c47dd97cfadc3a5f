/*
 * Shows a task panel next to the ascent UI text, listing active contracts first and then completed
 * ones, each with a scroll icon, a description and a progress count. Each LateUpdate reads the
 * toggle key, rebuilds the visible list from ContractShopManager, and shows the panel only when
 * the currency HUD would show, the user has not hidden it, and at least one contract is listed.
 * Rows are pooled: they are created on demand and hidden when not needed, never destroyed. Order
 * matters: rows are bound before RefreshLayout because layout measures the description text, and
 * strike lines are drawn after layout because they read TextMeshPro mesh geometry.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BingBongContracts;

internal sealed class BingBongTaskHud : MonoBehaviour
{
    private const float PanelWidthScale = 20.5f;
    private const float PanelOffsetXScale = 0.15f;
    private const float PanelOffsetYScale = -3.35f;
    private const float HeaderHeightScale = 1.55f;
    private const float HeaderGapScale = 0.68f;
    private const float RowHeightScale = 3.75f;
    private const float RowGapScale = 0.62f;
    private const float IconSizeScale = 2.65f;
    private const float TextIconGapScale = 0.62f;
    /// <summary>
    /// Completed rows stay listed but dimmed to this group alpha, which also dims their strike
    /// lines.
    /// </summary>
    private const float CompletedAlpha = 0.42f;

    private static readonly Color PrimaryTextColor = new(0.97f, 0.95f, 0.89f, 1f);
    private static readonly Color HeaderTextColor = new(0.91f, 0.87f, 0.78f, 1f);
    private static readonly Color SecondaryTextColor = new(0.83f, 0.75f, 0.62f, 1f);
    private static readonly Color FailedTextColor = new(0.46f, 0.12f, 0.1f, 1f);

    private TextMeshProUGUI? sourceText;
    private RectTransform? root;
    private TextMeshProUGUI? headerText;
    /// <summary>
    /// Rebuilt every frame; index i here matches rows[i].
    /// </summary>
    private readonly List<ContractOffer> visibleOffers = new(3);
    private readonly List<TaskRow> rows = new(3);
    private Texture? closedScrollIcon;
    private Texture? openScrollIcon;
    /// <summary>
    /// Toggled by the configured key; it persists across frames whether or not the panel is shown.
    /// </summary>
    private bool userVisible = true;

    internal static void Attach(AscentUI ascentUi)
    {
        BingBongTaskHud hud = ascentUi.gameObject.AddComponent<BingBongTaskHud>();
        hud.Initialize(ascentUi.text);
    }

    private void Initialize(TextMeshProUGUI source)
    {
        sourceText = source;
        GameObject wrapper = new("BingBong Tasks", typeof(RectTransform));
        wrapper.transform.SetParent(sourceText.rectTransform, false);
        root = wrapper.GetComponent<RectTransform>();
        root.anchorMin = new Vector2(1f, 0f);
        root.anchorMax = new Vector2(1f, 0f);
        root.pivot = new Vector2(1f, 1f);

        headerText = CreateText("Header", root, TextAlignmentOptions.MidlineRight,
            HeaderTextColor, FontStyles.Bold, TextWrappingModes.NoWrap);
        root.SetAsLastSibling();
        root.gameObject.SetActive(false);
    }

    private void LateUpdate()
    {
        // KeyCode.None disables the toggle key.
        if (Plugin.TaskHudToggleKey.Value is not KeyCode.None &&
            UnityEngine.Input.GetKeyDown(Plugin.TaskHudToggleKey.Value))
        {
            userVisible = !userVisible;
        }

        CollectVisibleOffers();
        bool show = ContractShopManager.Instance.ShouldShowCurrencyHud && userVisible && visibleOffers.Count > 0;
        if (root!.gameObject.activeSelf != show)
        {
            root.gameObject.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        ResolveIcons();
        EnsureRows(visibleOffers.Count);
        float sourceSize = Mathf.Max(1f, sourceText!.fontSize);
        headerText!.text = LocalizedText.GetText("BINGBONG_CONTRACTS_HUD", true);
        for (int i = 0; i < visibleOffers.Count; i++)
        {
            BindRow(rows[i], visibleOffers[i]);
        }

        RefreshLayout(sourceSize);
        for (int i = 0; i < visibleOffers.Count; i++)
        {
            ContractOffer offer = visibleOffers[i];
            // Strikes through completed contracts and failed ones; failed and not completed also
            // selects the failed color.
            UpdateStrikeThrough(rows[i],
                offer.Completed || (offer.SpecialFailed && !offer.Completed),
                offer.SpecialFailed && !offer.Completed);
        }
    }

    private void CollectVisibleOffers()
    {
        // Two passes put all active offers before all completed ones, each group in the manager's
        // order; every other state is left out.
        visibleOffers.Clear();
        IReadOnlyList<ContractOffer> offers = ContractShopManager.Instance.ContractOffers;
        for (int i = 0; i < offers.Count; i++)
        {
            if (offers[i].State == ContractState.Active)
            {
                visibleOffers.Add(offers[i]);
            }
        }

        for (int i = 0; i < offers.Count; i++)
        {
            if (offers[i].State == ContractState.Completed)
            {
                visibleOffers.Add(offers[i]);
            }
        }
    }

    /// <summary>
    /// Retries on each shown frame while an icon is still null, so icons that become available
    /// later are picked up.
    /// </summary>
    private void ResolveIcons()
    {
        if (closedScrollIcon == null)
        {
            closedScrollIcon = BingBongContractVisuals.ClosedIcon;
        }

        if (openScrollIcon == null)
        {
            openScrollIcon = BingBongContractVisuals.OpenIcon;
        }
    }

    private void EnsureRows(int count)
    {
        // Pool only grows; with 3 rows and a count of 2, the third row is deactivated, not
        // removed.
        while (rows.Count < count)
        {
            rows.Add(CreateRow(rows.Count));
        }

        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].Root.gameObject.SetActive(i < count);
        }
    }

    private TaskRow CreateRow(int index)
    {
        // Rows are named from 1, so index 0 gives "Task 1"; the CanvasGroup lets BindRow dim the
        // whole row at once.
        GameObject rowObject = new($"Task {index + 1}", typeof(RectTransform), typeof(CanvasGroup));
        rowObject.transform.SetParent(root, false);
        TaskRow row = new()
        {
            Root = rowObject.GetComponent<RectTransform>(),
            Group = rowObject.GetComponent<CanvasGroup>(),
        };

        GameObject scroll = new("Scroll", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
        scroll.transform.SetParent(row.Root, false);
        row.Icon = scroll.GetComponent<RawImage>();
        row.Icon.raycastTarget = false;

        row.Description = CreateText("Description", row.Root, TextAlignmentOptions.TopRight,
            PrimaryTextColor, FontStyles.Normal, TextWrappingModes.NoWrap);
        // Overrides the Regular weight that CreateText picks for non-bold styles.
        row.Description.fontWeight = FontWeight.Medium;
        row.Description.overflowMode = TextOverflowModes.Overflow;
        row.Progress = CreateText("Progress", row.Root, TextAlignmentOptions.MidlineRight,
            SecondaryTextColor, FontStyles.Normal, TextWrappingModes.NoWrap);
        return row;
    }

    private TextMeshProUGUI CreateText(
        string name, Transform parent, TextAlignmentOptions alignment, Color color,
        FontStyles style, TextWrappingModes wrapping)
    {
        GameObject textObject = new(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        text.font = sourceText!.font;
        text.fontSharedMaterial = sourceText.fontSharedMaterial;
        text.color = color;
        text.fontStyle = style;
        // Weight follows the Bold flag so bold headers render bold and everything else is Regular.
        text.fontWeight = (style & FontStyles.Bold) != 0 ? FontWeight.Bold : FontWeight.Regular;
        text.alignment = alignment;
        text.enableAutoSizing = false;
        text.textWrappingMode = wrapping;
        text.raycastTarget = false;
        return text;
    }

    private void RefreshLayout(float sourceSize)
    {
        float headerHeight = sourceSize * HeaderHeightScale;
        float headerGap = sourceSize * HeaderGapScale;
        float rowGap = sourceSize * RowGapScale;
        float iconSize = sourceSize * IconSizeScale;
        float textOffset = iconSize + sourceSize * TextIconGapScale;
        // The panel is at least 20.5 source sizes wide, for example 410 at size 20, and widens to
        // fit the longest description.
        float panelWidth = sourceSize * PanelWidthScale;

        for (int i = 0; i < visibleOffers.Count; i++)
        {
            TaskRow row = rows[i];
            // Font settings are applied before measuring, because GetPreferredValues depends on
            // the current font size and wrapping.
            row.Description.enableAutoSizing = false;
            row.Description.fontSize = sourceSize * 1.05f;
            row.Description.textWrappingMode = TextWrappingModes.NoWrap;
            panelWidth = Mathf.Max(panelWidth,
                textOffset + row.Description.GetPreferredValues(row.Description.text).x);
        }

        float descriptionWidth = panelWidth - textOffset;
        // Gaps come only between rows, so n rows add n - 1 gaps; Max keeps this at zero when the
        // list is empty.
        float panelHeight = headerHeight + headerGap + Mathf.Max(0, visibleOffers.Count - 1) * rowGap;
        for (int i = 0; i < visibleOffers.Count; i++)
        {
            TaskRow row = rows[i];
            row.Progress.fontSize = sourceSize * 0.86f;
            float descriptionHeight = sourceSize * 1.2f;
            float top = sourceSize * 0.14f;
            float gap = sourceSize * 0.18f;
            float bottom = sourceSize * 0.18f;
            float progressHeight = sourceSize * 0.86f;
            row.LayoutDescriptionHeight = descriptionHeight;
            // The content needs 2.56 source sizes while the minimum is 3.75, so every row ends up
            // 3.75 source sizes tall, for example 75 at size 20.
            row.LayoutHeight = Mathf.Max(sourceSize * RowHeightScale,
                top + descriptionHeight + gap + progressHeight + bottom);
            panelHeight += row.LayoutHeight;
        }

        root!.sizeDelta = new Vector2(panelWidth, panelHeight);
        root.anchoredPosition = new Vector2(
            -sourceSize * PanelOffsetXScale,
            sourceSize * PanelOffsetYScale);

        SetTopRight(headerText!.rectTransform, 0f, 0f, panelWidth, headerHeight);
        headerText.fontSize = sourceSize * 1.16f;

        // Rows stack downward from below the header; at size 20 the first row starts 31 + 13.6 =
        // 44.6 units from the top.
        float rowY = headerHeight + headerGap;
        for (int i = 0; i < visibleOffers.Count; i++)
        {
            TaskRow row = rows[i];
            SetTopRight(row.Root, 0f, rowY, panelWidth, row.LayoutHeight);

            RectTransform icon = row.Icon.rectTransform;
            icon.anchorMin = Vector2.one;
            icon.anchorMax = Vector2.one;
            icon.pivot = Vector2.one;
            // The icon is anchored at the row's top-right corner; the description and progress sit
            // textOffset to its left.
            icon.anchoredPosition = new Vector2(0f, -sourceSize * 0.14f);
            icon.sizeDelta = new Vector2(iconSize, iconSize);

            float top = sourceSize * 0.14f;
            SetTopRight(row.Description.rectTransform, textOffset, top, descriptionWidth, row.LayoutDescriptionHeight);
            SetTopRight(row.Progress.rectTransform, textOffset,
                top + row.LayoutDescriptionHeight + sourceSize * 0.18f, descriptionWidth, sourceSize * 0.86f);
            rowY += row.LayoutHeight + rowGap;
        }
    }

    private void BindRow(TaskRow row, ContractOffer offer)
    {
        string description = ContractShopManager.GetContractDisplayText(offer);
        // Shows progress as a count, for example "3 / 5".
        string progress = $"{offer.Progress} / {offer.RequiredCount}";
        // A contract that is both completed and SpecialFailed is shown as completed, not failed.
        bool failed = offer.SpecialFailed && !offer.Completed;
        row.Description.text = description;
        row.Progress.text = progress;
        row.Description.color = failed ? FailedTextColor : PrimaryTextColor;
        row.Progress.color = failed ? FailedTextColor : SecondaryTextColor;
        row.Icon.texture = offer.Completed ? openScrollIcon : closedScrollIcon;
        row.Group.alpha = offer.Completed ? CompletedAlpha : 1f;
    }

    private static void UpdateStrikeThrough(TaskRow row, bool visible, bool failed)
    {
        // Counts strike lines used across both texts, so one pool per row serves the description
        // and the progress.
        int usedCount = 0;
        if (visible)
        {
            AddStrikeLines(row, row.Description, failed ? FailedTextColor : PrimaryTextColor, ref usedCount);
            AddStrikeLines(row, row.Progress, failed ? FailedTextColor : SecondaryTextColor, ref usedCount);
        }

        // Pooled lines beyond those used this frame are hidden, including all lines when the row
        // is not struck through.
        for (int i = usedCount; i < row.StrikeLines.Count; i++)
        {
            row.StrikeLines[i].gameObject.SetActive(false);
        }
    }

    private static void AddStrikeLines(TaskRow row, TextMeshProUGUI text, Color color, ref int usedCount)
    {
        // Forces TextMeshPro to rebuild now, so textInfo reflects text that BindRow set earlier in
        // this frame.
        text.ForceMeshUpdate();
        for (int lineIndex = 0; lineIndex < text.textInfo.lineCount; lineIndex++)
        {
            TMP_LineInfo line = text.textInfo.lineInfo[lineIndex];
            // Lines with no visible characters get no strike and do not consume a pooled line.
            if (line.visibleCharacterCount == 0)
            {
                continue;
            }

            float left = float.PositiveInfinity;
            float right = float.NegativeInfinity;
            float bottom = float.PositiveInfinity;
            float top = float.NegativeInfinity;
            // Builds a bounding box around the line's visible glyphs in the text's local space,
            // skipping invisible characters such as spaces.
            for (int charIndex = line.firstVisibleCharacterIndex; charIndex <= line.lastVisibleCharacterIndex; charIndex++)
            {
                TMP_CharacterInfo character = text.textInfo.characterInfo[charIndex];
                if (!character.isVisible)
                {
                    continue;
                }
                left = Mathf.Min(left, character.bottomLeft.x);
                right = Mathf.Max(right, character.topRight.x);
                bottom = Mathf.Min(bottom, character.bottomLeft.y);
                top = Mathf.Max(top, character.topRight.y);
            }

            Image strike;
            if (usedCount < row.StrikeLines.Count)
            {
                strike = row.StrikeLines[usedCount];
                // A pooled line can be reparented, so a stroke used under the description last
                // frame may move under the progress text.
                strike.transform.SetParent(text.rectTransform, false);
            }
            else
            {
                GameObject stroke = new("Strike", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                stroke.transform.SetParent(text.rectTransform, false);
                strike = stroke.GetComponent<Image>();
                strike.raycastTarget = false;
                row.StrikeLines.Add(strike);
            }

            strike.color = color;
            strike.gameObject.SetActive(true);
            // Made the last sibling so the stroke draws on top of the text.
            strike.transform.SetAsLastSibling();
            RectTransform rect = strike.rectTransform;
            // Anchoring at the text's pivot puts the local origin where the character geometry is
            // measured from, so the box center can be used directly as anchoredPosition.
            rect.anchorMin = text.rectTransform.pivot;
            rect.anchorMax = text.rectTransform.pivot;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2((left + right) * 0.5f, (bottom + top) * 0.5f);
            // The stroke is 7% of the font size thick, but at least 1 unit; at font size 21 that
            // is 1.47.
            rect.sizeDelta = new Vector2(right - left, Mathf.Max(1f, text.fontSize * 0.07f));
            usedCount++;
        }
    }

    /// <summary>
    /// right and top are insets from the parent's top-right corner and are negated because x grows
    /// rightward and y grows upward.
    /// </summary>
    private static void SetTopRight(RectTransform rect, float right, float top, float width, float height)
    {
        rect.anchorMin = new Vector2(1f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 1f);
        rect.anchoredPosition = new Vector2(-right, -top);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Pooled widgets for one task row, plus heights that RefreshLayout's sizing pass stores for
    /// its positioning pass.
    /// </summary>
    private sealed class TaskRow
    {
        public RectTransform? Root;
        public CanvasGroup? Group;
        public RawImage? Icon;
        public TextMeshProUGUI? Description;
        public TextMeshProUGUI? Progress;
        /// <summary>
        /// Grows as needed and is never shrunk; unused entries are only deactivated.
        /// </summary>
        public List<Image> StrikeLines { get; } = new();
        public float LayoutDescriptionHeight;
        public float LayoutHeight;
    }
}
