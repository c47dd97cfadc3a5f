/*
 * Finds the game's closed scroll item and open guidebook page on first use, keeps them in static
 * fields, and exposes their icons.
 */
using Peak;
using Zorro.Core;
using UnityEngine;

namespace BingBongContracts;

/// <summary>
/// Uses the game's own open/closed guidebook prefabs as the in-world contract presentation.
/// </summary>
internal static class BingBongContractVisuals
{
    private const string ClosedScrollPrefabName = "GuidebookPageScroll Variant";

    private static Item closedScroll;
    private static Guidebook openPage;

    internal static Item ClosedScroll
    {
        get
        {
            // Looked up by prefab name; while the lookup fails, each access tries again.
            if (closedScroll == null) ItemDatabase.TryGetItem(ClosedScrollPrefabName, out closedScroll);
            return closedScroll;
        }
    }

    internal static Guidebook OpenPage
    {
        get
        {
            // Takes the first page in the collection flagged as open and keeps it; with none, null
            // is returned and the search runs again next time.
            if (openPage == null)
            {
                Guidebook[] pages = SingletonAsset<GuidebookPageCollection>.Instance.pages;
                for (int index = 0; index < pages.Length; index++)
                {
                    if (pages[index].pageFlag == GuidebookData.GUIDEBOOKPAGEFLAGS.Open)
                    {
                        openPage = pages[index];
                        break;
                    }
                }
            }
            return openPage;
        }
    }

    /// <summary>
    /// Both icons are read on each access through the cached properties.
    /// </summary>
    internal static Texture ClosedIcon => ClosedScroll.UIData.GetIcon();
    internal static Texture OpenIcon => OpenPage.UIData.GetIcon();
}
