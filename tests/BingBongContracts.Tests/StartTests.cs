using System.IO;
using System.Linq;
using HarmonyLib;
using StandIn;
using Xunit;

namespace BingBongContracts.Tests;

[Collection("host")]
public class StartTests
{
    [Fact]
    public void LoadingThePluginRunsAwakeAndStartToTheEnd()
    {
        Game.Load();

        Assert.Contains(Game.LoadLog, line => line.Contains("BingBong Trading Co. 1.0.0 loaded"));
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Campfire), "Light_Rpc")).Owners);
        // A key that resolves to itself has no registered text, so a different result shows the
        // HUD string was added.
        Assert.NotEqual(Plugin.ContractsHudLocalizationKey, LocalizedText.GetText(Plugin.ContractsHudLocalizationKey));
        Assert.True(File.Exists(Path.Combine(Game.Root, "BepInEx", "config", "BingBongContracts", "CatalogItems.csv")));
        Assert.NotEmpty(ContractCatalog.items);
        Assert.True(ItemDatabase.TryGetItem(GiftItemRegistry.ItemId, out Item gift));
        Assert.Equal(GiftItemRegistry.PrefabName, gift.gameObject.name);
    }
}
