/*
 * Lazily loads the coin image embedded in the assembly and caches it as a sprite for the currency
 * HUD.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

namespace BingBongContracts;

internal static class BingBongUiResources
{
    private const string CoinResourceName = "BingBongContracts.bingbong_coin.png";
    private static Sprite? coinSprite;
    private static readonly Rect CoinContentRect = new(47f, 48f, 161f, 163f);

    /// <summary>
    /// The first access loads the image and later accesses reuse the cached sprite.
    /// </summary>
    public static Sprite CoinSprite => coinSprite ??= LoadCoinSprite();

    private static Sprite LoadCoinSprite()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(CoinResourceName);
        using MemoryStream buffer = new();
        stream!.CopyTo(buffer);
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's dimensions.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false)
        {
            name = "BingBong Coin",
        };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // HideAndDontSave keeps the texture out of the hierarchy and prevents it from being
        // unloaded with unused assets, so the cached sprite stays valid.
        texture.hideFlags = HideFlags.HideAndDontSave;
        // markNonReadable frees the CPU-side pixel copy once the image is uploaded.
        ImageConversion.LoadImage(texture, buffer.ToArray(), markNonReadable: true);

        Sprite sprite = Sprite.Create(
            texture,
            CoinContentRect,
            new Vector2(0.5f, 0.5f),
            100f);
        sprite.name = "BingBong Coin";
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
