/*
 * Adds a coin icon, a coin balance and a short-lived change label as children of the ascent UI
 * text, with every size scaled from that text's font size. Each LateUpdate polls
 * ContractShopManager: it shows or hides the whole group, rewrites the balance only when it
 * differs from the last value drawn, and shows LastCoinChangeAmount whenever CoinChangeSerial
 * moves. The change label fades in, holds and fades out on unscaled time, so pausing or slowing
 * game time does not freeze it. RefreshLayout runs after every text change because the balance
 * width depends on its digits.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BingBongContracts;

internal sealed class BingBongCurrencyHud : MonoBehaviour
{
    private const float NumberScale = 2.35f;
    private const float IconScale = 2.1f;
    private const float GapScale = 0.32f;
    private const float VerticalOffsetScale = 0.75f;

    private const float DeltaRaiseScale = 1.15f;
    private const float DeltaFadeIn = 0.12f;
    private const float DeltaHold = 2.45f;
    private const float DeltaFadeOut = 0.8f;
    private static readonly Color PenaltyDeltaColor = new(0.65f, 0.12f, 0.1f, 1f);

    private TextMeshProUGUI? sourceText;
    private RectTransform? root;
    private Image? coinImage;
    private TextMeshProUGUI? balanceText;
    private TextMeshProUGUI? deltaText;
    /// <summary>
    /// Starts at int.MinValue so the first visible LateUpdate writes the balance text and runs the
    /// layout.
    /// </summary>
    private int lastBalance = int.MinValue;
    private int lastChangeSerial;
    /// <summary>
    /// Only read while the change label is active, and ShowDelta always sets it before activating
    /// the label.
    /// </summary>
    private float deltaStartedAt = float.NegativeInfinity;
    /// <summary>
    /// The change color without its alpha; UpdateDeltaFade keeps these RGB values and only varies
    /// the alpha.
    /// </summary>
    private Color deltaBaseColor = Color.white;

    /// <summary>
    /// Attach is the only route to Initialize; adding the component directly would leave root null
    /// and LateUpdate would fail.
    /// </summary>
    public static void Attach(AscentUI ascentUi)
    {
        BingBongCurrencyHud hud = ascentUi.gameObject.AddComponent<BingBongCurrencyHud>();
        hud.Initialize(ascentUi.text);
    }

    private void Initialize(TextMeshProUGUI source)
    {
        sourceText = source;
        GameObject wrapper = new("BingBong Currency", typeof(RectTransform));
        wrapper.transform.SetParent(sourceText.rectTransform, false);
        root = wrapper.GetComponent<RectTransform>();
        root.anchorMin = new Vector2(1f, 0f);
        root.anchorMax = new Vector2(1f, 0f);
        // Anchored at the source text's bottom-right corner with a top-right pivot, so the group
        // grows left and down from that corner.
        root.pivot = new Vector2(1f, 1f);

        GameObject icon = new("Coin", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        icon.transform.SetParent(root, false);
        coinImage = icon.GetComponent<Image>();
        coinImage.sprite = BingBongUiResources.CoinSprite;
        coinImage.preserveAspect = true;
        coinImage.raycastTarget = false;
        coinImage.color = Color.white;

        GameObject number = new("Balance", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        number.transform.SetParent(root, false);
        balanceText = number.GetComponent<TextMeshProUGUI>();
        balanceText.font = sourceText.font;
        balanceText.fontSharedMaterial = sourceText.fontSharedMaterial;
        balanceText.color = Color.white;
        balanceText.fontStyle = FontStyles.Normal;
        balanceText.fontWeight = FontWeight.Regular;
        balanceText.alignment = TextAlignmentOptions.MidlineLeft;
        balanceText.enableAutoSizing = false;
        balanceText.textWrappingMode = TextWrappingModes.NoWrap;
        balanceText.raycastTarget = false;

        GameObject change = new("Balance Change", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        change.transform.SetParent(root, false);
        deltaText = change.GetComponent<TextMeshProUGUI>();
        deltaText.font = sourceText.font;
        deltaText.fontSharedMaterial = sourceText.fontSharedMaterial;
        deltaText.fontStyle = FontStyles.Normal;
        deltaText.fontWeight = FontWeight.Regular;
        deltaText.alignment = TextAlignmentOptions.TopRight;
        deltaText.enableAutoSizing = false;
        deltaText.textWrappingMode = TextWrappingModes.NoWrap;
        deltaText.raycastTarget = false;
        // Hidden until the first coin change; UpdateDeltaFade does nothing while it is inactive.
        deltaText.gameObject.SetActive(false);

        // Starts from the current serial so a change made before this HUD existed is not replayed
        // as a new label.
        lastChangeSerial = ContractShopManager.Instance?.CoinChangeSerial ?? 0;
        root.SetAsLastSibling();
        RefreshLayout();
    }

    private void LateUpdate()
    {
        ContractShopManager manager = ContractShopManager.Instance;
        bool show = manager.ShouldShowCurrencyHud;
        // Only calls SetActive on a real change, so the GameObject is not toggled every frame.
        if (root!.gameObject.activeSelf != show)
        {
            root.gameObject.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        int balance = manager.CoinBalance;
        if (balance != lastBalance)
        {
            lastBalance = balance;
            // D3 pads to at least three digits: 7 becomes "007" and 1234 stays "1234".
            balanceText!.text = balance.ToString("D3");
            RefreshLayout();
        }

        if (manager.CoinChangeSerial != lastChangeSerial)
        {
            lastChangeSerial = manager.CoinChangeSerial;
            // Serial-based detection still shows two equal changes in a row, which comparing
            // balances alone would miss.
            ShowDelta(manager.LastCoinChangeAmount, manager.LastCoinChangeWasPenalty);
        }

        UpdateDeltaFade();
    }

    private void ShowDelta(int amount, bool penalty)
    {
        // A zero change leaves the current label as it is.
        if (amount == 0)
        {
            return;
        }

        // Positive amounts get an explicit plus sign, so 5 becomes "+5" while -3 keeps its own
        // minus.
        deltaText!.text = amount > 0 ? $"+{amount}" : amount.ToString();
        deltaBaseColor = penalty ? PenaltyDeltaColor : Color.white;
        deltaStartedAt = Time.unscaledTime;
        // Starts fully transparent; the next UpdateDeltaFade raises the alpha from zero.
        deltaText.color = new Color(deltaBaseColor.r, deltaBaseColor.g, deltaBaseColor.b, 0f);
        deltaText.gameObject.SetActive(true);
        RefreshLayout();
    }

    private void UpdateDeltaFade()
    {
        if (!deltaText!.gameObject.activeSelf)
        {
            return;
        }

        float elapsed = Time.unscaledTime - deltaStartedAt;
        // Fade in over 0.12 s, hold to 2.57 s, then fade out by 3.37 s; at 0.06 s the alpha is
        // 0.5, and at 2.97 s it is 1 - 0.4 / 0.8 = 0.5.
        float alpha = elapsed < DeltaFadeIn
            ? Mathf.Clamp01(elapsed / DeltaFadeIn)
            : elapsed < DeltaFadeIn + DeltaHold
                ? 1f
                : 1f - Mathf.Clamp01((elapsed - DeltaFadeIn - DeltaHold) / DeltaFadeOut);
        deltaText.color = new Color(deltaBaseColor.r, deltaBaseColor.g, deltaBaseColor.b, alpha);
        // Deactivating at the end of the fade-out stops further work until ShowDelta runs again.
        if (elapsed >= DeltaFadeIn + DeltaHold + DeltaFadeOut)
        {
            deltaText.gameObject.SetActive(false);
        }
    }

    private void RefreshLayout()
    {
        // Clamped to at least 1 so a zero or negative source size cannot collapse the layout.
        float sourceSize = Mathf.Max(1f, sourceText!.fontSize);
        float combinedTextSize = sourceSize * NumberScale;
        float iconSize = sourceSize * IconScale;
        float gap = sourceSize * GapScale;
        balanceText!.fontSize = combinedTextSize;
        deltaText!.fontSize = combinedTextSize;

        // The minimum width keeps the group from shrinking to nothing; with source size 20 the
        // text size is 47, so the width is at least 30.55.
        float textWidth = Mathf.Max(combinedTextSize * 0.65f, balanceText.preferredWidth);
        float contentWidth = iconSize + gap + textWidth;
        root!.sizeDelta = new Vector2(contentWidth, iconSize);
        // Raises the group's top edge 0.75 source sizes above the source text's bottom, for
        // example 15 units at size 20.
        root.anchoredPosition = new Vector2(0f, sourceSize * VerticalOffsetScale);

        RectTransform icon = coinImage!.rectTransform;
        icon.anchorMin = new Vector2(0f, 0.5f);
        icon.anchorMax = new Vector2(0f, 0.5f);
        icon.pivot = new Vector2(0f, 0.5f);
        icon.anchoredPosition = Vector2.zero;
        icon.sizeDelta = new Vector2(iconSize, iconSize);

        RectTransform number = balanceText.rectTransform;
        number.anchorMin = new Vector2(0f, 0f);
        number.anchorMax = new Vector2(0f, 1f);
        number.pivot = new Vector2(0f, 0.5f);
        number.anchoredPosition = new Vector2(iconSize + gap, 0f);
        // Zero height with anchors from 0 to 1 makes the number fill the group's full height,
        // which equals the icon size.
        number.sizeDelta = new Vector2(textWidth, 0f);

        RectTransform delta = deltaText.rectTransform;
        delta.anchorMin = new Vector2(1f, 0f);
        delta.anchorMax = new Vector2(1f, 0f);
        delta.pivot = new Vector2(1f, 1f);
        delta.sizeDelta = new Vector2(contentWidth, combinedTextSize);
        // The label's top edge sits 1.15 source sizes above the group's bottom edge, and it is
        // right-aligned to the group's width.
        delta.anchoredPosition = new Vector2(0f, sourceSize * DeltaRaiseScale);
    }
}
