/*
 * Starts a BepInEx plugin in two phases. Awake stores the config file, binds the task tracker
 * toggle key, attaches ContractShopManager to the plugin's GameObject and applies the Harmony
 * patches in GamePatches and KeeperActionPatches. The Start coroutine then waits for the game's
 * item database before running anything that reads it. Once the database holds at least one item,
 * Start fills the game's localization table, calls ContractCatalog.InitializeTable and then
 * GiftItemRegistry.Register, and launches a second coroutine that retries
 * GreedyAscentRegistry.TryInitialize once per frame until it succeeds. Log, TaskHudToggleKey and
 * InstanceConfig are static state set in Awake for the rest of the plugin to read.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace BingBongContracts;

/// <summary>
/// BepInEx reads the plugin's identity from this attribute, so the three constants below are the
/// single source for the GUID, display name and version shown in its log.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID is also passed as the Harmony id for both patch sets in Awake. BepInEx names the
    /// plugin's config file after it, so changing it starts a fresh config and loses saved key
    /// bindings.
    /// </summary>
    public const string PluginGuid = "BingBongContracts";
    public const string PluginName = "BingBong Trading Co.";
    public const string PluginVersion = "1.0.0";
    /// <summary>
    /// Keys into LocalizedText.mainTable, internal so other classes can look up the same text. A
    /// key only resolves once RegisterLocalization has added an entry under that exact string, so
    /// renaming a constant here renames the table entry too.
    /// </summary>
    internal const string ContractTransportLocalizationKey = "BINGBONG_CONTRACT_TRANSPORT";
    internal const string ContractCollectLocalizationKey = "BINGBONG_CONTRACT_COLLECT";
    internal const string ContractForfeitLocalizationKey = "BINGBONG_CONTRACT_FORFEIT";
    internal const string RecycleLocalizationKey = "BINGBONG_RECYCLE";
    internal const string HelicopterTicketLocalizationKey = "BINGBONG_HELICOPTER_TICKET";
    internal const string GreedyAscentDescriptionLocalizationKey = "DESC_BINGBONG_GREEDY_ASCENT";
    internal const string GreedyAscentTitleLocalizationKey = "BINGBONG_GREEDY_ASCENT";
    internal const string ShiftedVanillaAscent9TitleLocalizationKey = "BINGBONG_VANILLA_ASCENT_9";
    internal const string GreedyScoutRewardLocalizationKey = "BINGBONG_GREEDY_SCOUT";
    internal const string ContractsHudLocalizationKey = "BINGBONG_CONTRACTS_HUD";
    internal const string SpecialLightBellsLocalizationKey = "BINGBONG_SPECIAL_LIGHT_BELLS";
    internal const string SpecialBreakCalderaEggsLocalizationKey = "BINGBONG_SPECIAL_BREAK_CALDERA_EGGS";
    internal const string SpecialOpenLuggageLocalizationKey = "BINGBONG_SPECIAL_OPEN_LUGGAGE";
    internal const string SpecialFeedTeammateLocalizationKey = "BINGBONG_SPECIAL_FEED_TEAMMATE";
    internal const string SpecialPullTeammateLocalizationKey = "BINGBONG_SPECIAL_PULL_TEAMMATE";
    internal const string SpecialEatFoodLocalizationKey = "BINGBONG_SPECIAL_EAT_FOOD";
    internal const string SpecialUseItemLocalizationKey = "BINGBONG_SPECIAL_USE_ITEM";
    internal const string SpecialWarmTogetherLocalizationKey = "BINGBONG_SPECIAL_WARM_TOGETHER";
    internal const string SpecialBreakGloomEggsLocalizationKey = "BINGBONG_SPECIAL_BREAK_GLOOM_EGGS";
    internal const string SpecialOpenChestsLocalizationKey = "BINGBONG_SPECIAL_OPEN_CHESTS";
    internal const string SpecialRainClimbLocalizationKey = "BINGBONG_SPECIAL_RAIN_CLIMB";
    internal const string SpecialVineTravelLocalizationKey = "BINGBONG_SPECIAL_VINE_TRAVEL";
    internal const string SpecialEatMushroomsLocalizationKey = "BINGBONG_SPECIAL_EAT_MUSHROOMS";
    internal const string SpecialPlaceMushroomsLocalizationKey = "BINGBONG_SPECIAL_PLACE_MUSHROOMS";
    internal const string SpecialMushroomBounceLocalizationKey = "BINGBONG_SPECIAL_MUSHROOM_BOUNCE";
    internal const string SpecialKnockCoconutsLocalizationKey = "BINGBONG_SPECIAL_KNOCK_COCONUTS";
    internal const string SpecialHotSpringLocalizationKey = "BINGBONG_SPECIAL_HOT_SPRING";
    internal const string SpecialGeyserWarmLocalizationKey = "BINGBONG_SPECIAL_GEYSER_WARM";
    internal const string SpecialGeothermalCookLocalizationKey = "BINGBONG_SPECIAL_GEOTHERMAL_COOK";
    internal const string SpecialThrowIntoLavaLocalizationKey = "BINGBONG_SPECIAL_THROW_INTO_LAVA";
    internal const string SpecialNoFoodLocalizationKey = "BINGBONG_SPECIAL_NO_FOOD";
    internal const string SpecialNoItemUseLocalizationKey = "BINGBONG_SPECIAL_NO_ITEM_USE";
    internal const string SpecialSprintLocalizationKey = "BINGBONG_SPECIAL_SPRINT";
    internal const string SpecialPickItemsLocalizationKey = "BINGBONG_SPECIAL_PICK_ITEMS";
    internal const string SpecialUseAmuletLocalizationKey = "BINGBONG_SPECIAL_USE_AMULET";
    internal const string SpecialDescendLocalizationKey = "BINGBONG_SPECIAL_DESCEND";
    internal const string SpecialCookItemsLocalizationKey = "BINGBONG_SPECIAL_COOK_ITEMS";
    internal const string SpecialCookDonenessLocalizationKey = "BINGBONG_SPECIAL_COOK_DONENESS";
    internal const string SpecialThrowBananaPeelsLocalizationKey = "BINGBONG_SPECIAL_THROW_BANANA_PEELS";
    internal const string SpecialThrowDynamiteLocalizationKey = "BINGBONG_SPECIAL_THROW_DYNAMITE";
    internal const string CollectionColorUnitLocalizationKey = "BINGBONG_COLLECTION_COLOR_UNIT";
    internal const string CollectionFamilyMushroomLocalizationKey = "BINGBONG_COLLECTION_FAMILY_MUSHROOM";
    internal const string CollectionFamilyAppleLocalizationKey = "BINGBONG_COLLECTION_FAMILY_APPLE";
    internal const string CollectionFamilyBerrynanaLocalizationKey = "BINGBONG_COLLECTION_FAMILY_BERRYNANA";
    internal const string CollectionFamilyClusterberryLocalizationKey = "BINGBONG_COLLECTION_FAMILY_CLUSTERBERRY";
    internal const string CollectionFamilyKingberryLocalizationKey = "BINGBONG_COLLECTION_FAMILY_KINGBERRY";
    internal const string CollectionFamilyPrickleberryLocalizationKey = "BINGBONG_COLLECTION_FAMILY_PRICKLEBERRY";
    internal const string CollectionFamilyShroomberryLocalizationKey = "BINGBONG_COLLECTION_FAMILY_SHROOMBERRY";
    internal const string CollectionFamilyWinterberryLocalizationKey = "BINGBONG_COLLECTION_FAMILY_WINTERBERRY";
    internal const string SpecialUnitEachLocalizationKey = "BINGBONG_SPECIAL_UNIT_EACH";
    internal const string SpecialUnitTimesLocalizationKey = "BINGBONG_SPECIAL_UNIT_TIMES";
    internal const string SpecialUnitMetersLocalizationKey = "BINGBONG_SPECIAL_UNIT_METERS";
    internal const string SpecialUnitSecondsLocalizationKey = "BINGBONG_SPECIAL_UNIT_SECONDS";
    internal const string SpecialUnitKindsLocalizationKey = "BINGBONG_SPECIAL_UNIT_KINDS";
    internal const string SpecialAccepterOnlyLocalizationKey = "BINGBONG_SPECIAL_ACCEPTER_ONLY";

    /// <summary>
    /// Assigned as the last step of Awake, so code that runs earlier in Awake cannot use it and
    /// must take the logger passed to it instead.
    /// </summary>
    public static ManualLogSource Log = null!;
    /// <summary>
    /// Bound in Awake with J as the default key; other classes read the current value through this
    /// entry rather than caching the key.
    /// </summary>
    internal static ConfigEntry<KeyCode> TaskHudToggleKey { get; private set; } = null!;
    /// <summary>
    /// Exposes the plugin's BepInEx config file to other classes, set before anything else in
    /// Awake.
    /// </summary>
    internal static ConfigFile InstanceConfig { get; private set; } = null!;

    /// <summary>
    /// The steps that need neither the item database nor localization run here, because Awake runs
    /// before Start and before the database is guaranteed to be filled.
    /// </summary>
    private void Awake()
    {
        InstanceConfig = Config;
        // Receives Config and Logger directly, because the static Log field is still unset at this
        // point.
        GreedyAscentRegistry.Configure(Config, Logger);
        // Section and key names include both English and Chinese text and together form the
        // entry's identity in the config file, so editing either string orphans a player's saved
        // binding and brings back the default.
        TaskHudToggleKey = Config.Bind(
            "Task HUD 任务侧栏",
            "Toggle key 显示隐藏快捷键",
            KeyCode.J,
            "Toggle the side task tracker. 显示或隐藏侧面任务栏。");
        // Attached to the plugin's own GameObject, so its lifetime follows this plugin object.
        ContractShopManager.Attach(gameObject, Logger);
        // Each call applies the Harmony-annotated patches in one class. Both use the same Harmony
        // id, so they can be found and removed together under the plugin GUID.
        Harmony.CreateAndPatchAll(typeof(GamePatches), PluginGuid);
        Harmony.CreateAndPatchAll(typeof(KeeperActionPatches), PluginGuid);
        Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        // Set only after the patches are applied and the load message is logged.
        Log = Logger;
    }

    /// <summary>
    /// Unity runs this as a coroutine after Awake. The yield loop spreads the wait over frames
    /// instead of blocking the main thread.
    /// </summary>
    private IEnumerator Start()
    {
        // Runs on the first frame, before the database wait, so it depends on nothing that the
        // loop below waits for.
        QuickResumeCompat.TryInstall();
        // The three checks short-circuit from left to right. The final Count == 0 test keeps
        // waiting when the list exists but has not been populated yet.
        while (SingletonAsset<ItemDatabase>.Instance == null ||
               SingletonAsset<ItemDatabase>.Instance.Objects == null ||
               SingletonAsset<ItemDatabase>.Instance.Objects.Count == 0)
        {
            yield return null;
        }

        // Localization is filled in before the catalog and gift registry are initialized, so any
        // text those steps look up by key is already in the table.
        RegisterLocalization();
        ContractCatalog.InitializeTable();
        GiftItemRegistry.Register();
        // Started as its own coroutine, so this method can finish while Greedy Ascent setup keeps
        // retrying on later frames.
        StartCoroutine(InitializeGreedyAscentWhenReady());
    }

    /// <summary>
    /// Retries once per frame with no limit. If TryInitialize never returns true, the coroutine
    /// keeps running for as long as the plugin object exists.
    /// </summary>
    private IEnumerator InitializeGreedyAscentWhenReady()
    {
        while (!GreedyAscentRegistry.TryInitialize())
        {
            yield return null;
        }
    }

    /// <summary>
    /// Every lookup list below holds 15 strings in one fixed language order. Every key is added
    /// only when absent, so an entry already in the table under the same key is kept as it is.
    /// </summary>
    private static void RegisterLocalization()
    {
        foreach (Item item in SingletonAsset<ItemDatabase>.Instance.Objects)
        {
            // The name comparison is exact and case-sensitive, and null entries in the database
            // list are skipped.
            if (item != null && item.gameObject.name == "Warpsketball")
            {
                // The upper-case name set here is the suffix of the NAME_WARPSKETBALL key that is
                // added just below.
                item.UIData.itemName = "WARPSKETBALL";
                // Stops at the first match, so if several database items share this GameObject
                // name, only the first one is renamed.
                break;
            }
        }

        // Checked with ContainsKey before Add because Add throws on a duplicate key. This has the
        // same effect as the TryAdd calls that follow.
        if (!LocalizedText.mainTable.ContainsKey("NAME_WARPSKETBALL"))
        {
            LocalizedText.mainTable.Add("NAME_WARPSKETBALL", new List<string>
            {
                "WARP BASKETBALL",
                "BALLON DE BASKET DE TÉLÉPORTATION",
                "PALLONE DA BASKET TELETRASPORTANTE",
                "WARP-BASKETBALL",
                "BALONCESTO TELETRANSPORTADOR",
                "BÁSQUETBOL TELETRANSPORTADOR",
                "BOLA DE BASQUETE DE DOBRA",
                "ТЕЛЕПОРТ-МЯЧ",
                "ТЕЛЕПОРТ-М'ЯЧ",
                "传送篮球",
                "傳送籃球",
                "ワープバスケットボール",
                "순간 이동 농구공",
                "PRZENOSZĄCA PIŁKA KOSZYKOWA",
                "IŞINLANMA BASKETBOL TOPU"
            });
        }

        // The position in each list selects the language. Reading the strings, slot 0 is English,
        // 1 French, 2 Italian, 3 German, 4 and 5 two Spanish variants, 6 Portuguese, 7 Russian, 8
        // Ukrainian, 9 Simplified Chinese, 10 Traditional Chinese, 11 Japanese, 12 Korean, 13
        // Polish and 14 Turkish. A new list must keep this order and length.
        LocalizedText.mainTable.TryAdd(ContractTransportLocalizationKey, new List<string> { "TRANSPORT: #", "TRANSPORTER : #", "TRASPORTA: #", "TRANSPORTIERE: #", "TRANSPORTA: #", "TRANSPORTA: #", "TRANSPORTE: #", "ДОСТАВИТЬ: #", "ДОСТАВИТИ: #", "运输：#", "運輸：#", "運搬：#", "운송: #", "PRZETRANSPORTUJ: #", "TAŞI: #" });
        LocalizedText.mainTable.TryAdd(ContractCollectLocalizationKey, new List<string> { "COLLECT: #", "RAMASSER : #", "RACCOGLI: #", "SAMMLE: #", "RECOGE: #", "RECOLECTA: #", "COLETE: #", "СОБРАТЬ: #", "ЗІБРАТИ: #", "收集：#", "收集：#", "収集：#", "수집: #", "ZBIERZ: #", "TOPLA: #" });
        LocalizedText.mainTable.TryAdd(ContractForfeitLocalizationKey, new List<string> { "FORFEIT", "ABANDONNER", "RINUNCIA", "AUFGEBEN", "ABANDONAR", "ABANDONAR", "DESISTIR", "ОТКАЗАТЬСЯ", "ВІДМОВИТИСЯ", "毁约", "毀約", "契約破棄", "계약 파기", "PORZUĆ", "VAZGEÇ" });
        LocalizedText.mainTable.TryAdd(HelicopterTicketLocalizationKey, new List<string> { "HELICOPTER TICKET", "BILLET D'HÉLICOPTÈRE", "BIGLIETTO ELICOTTERO", "HUBSCHRAUBERTICKET", "BILLETE DE HELICÓPTERO", "BOLETO DE HELICÓPTERO", "BILHETE DE HELICÓPTERO", "БИЛЕТ НА ВЕРТОЛЁТ", "КВИТОК НА ГЕЛІКОПТЕР", "直升机票", "直升機票", "ヘリコプターチケット", "헬리콥터 티켓", "BILET NA HELIKOPTER", "HELİKOPTER BİLETİ" });
        LocalizedText.mainTable.TryAdd(GreedyScoutRewardLocalizationKey, new List<string> { "GREEDY SCOUT", "SCOUT AVIDE", "SCOUT AVIDO", "GIERIGER PFADFINDER", "EXPLORADOR CODICIOSO", "EXPLORADOR CODICIOSO", "ESCOTEIRO GANANCIOSO", "ЖАДНЫЙ СКАУТ", "ЖАДІБНИЙ СКАУТ", "贪婪童军", "貪婪童軍", "強欲スカウト", "탐욕 스카우트", "CHCIWY SKAUT", "AÇGÖZLÜ İZCİ" });
        // The ticket price of 100 coins is written as literal text in all 15 translations. It is
        // not formatted in from any value, so each string must be edited by hand if the price
        // changes.
        LocalizedText.mainTable.TryAdd(GreedyAscentDescriptionLocalizationKey, new List<string> { "BUY A HELICOPTER TICKET FOR 100 COINS TO EVACUATE.", "ACHETEZ UN BILLET D'HÉLICOPTÈRE POUR 100 PIÈCES AFIN D'ÉVACUER.", "ACQUISTA UN BIGLIETTO PER L'ELICOTTERO PER 100 MONETE PER EVACUARE.", "KAUFE FÜR 100 MÜNZEN EIN HUBSCHRAUBERTICKET ZUR EVAKUIERUNG.", "COMPRA UN BILLETE DE HELICÓPTERO POR 100 MONEDAS PARA EVACUAR.", "COMPRA UN BOLETO DE HELICÓPTERO POR 100 MONEDAS PARA EVACUAR.", "COMPRE UM BILHETE DE HELICÓPTERO POR 100 MOEDAS PARA EVACUAR.", "КУПИТЕ БИЛЕТ НА ВЕРТОЛЁТ ЗА 100 МОНЕТ, ЧТОБЫ ЭВАКУИРОВАТЬСЯ.", "КУПІТЬ КВИТОК НА ГЕЛІКОПТЕР ЗА 100 МОНЕТ, ЩОБ ЕВАКУЮВАТИСЯ.", "购买100币的直升机票撤离。", "購買100枚硬幣的直升機票撤離。", "100コインでヘリコプターチケットを購入して脱出する。", "100코인으로 헬리콥터 티켓을 구매해 탈출하세요.", "KUP BILET NA HELIKOPTER ZA 100 MONET, ABY SIĘ EWAKUOWAĆ.", "TAHLİYE İÇİN 100 JETONA HELİKOPTER BİLETİ SATIN AL." });
        LocalizedText.mainTable.TryAdd(RecycleLocalizationKey, new List<string> { "RECYCLE", "RECYCLER", "RICICLA", "RECYCLEN", "RECICLAR", "RECICLAR", "RECICLAR", "ПЕРЕРАБОТАТЬ", "ПЕРЕРОБИТИ", "回收", "回收", "リサイクル", "재활용", "PRZETWÓRZ", "GERİ DÖNÜŞTÜR" });
        LocalizedText.mainTable.TryAdd(ContractsHudLocalizationKey, new List<string> { "CONTRACTS", "CONTRATS", "CONTRATTI", "AUFTRÄGE", "CONTRATOS", "CONTRATOS", "CONTRATOS", "КОНТРАКТЫ", "КОНТРАКТИ", "任务", "任務", "任務", "임무", "KONTRAKTY", "SÖZLEŞMELER" });
        // From here on, keys get only five real translations. RegisterSimpleTask fills the
        // remaining slots with the English text.
        RegisterSimpleTask(SpecialLightBellsLocalizationKey, "LIGHT BELLTOWERS", "点亮钟楼", "點亮鐘樓", "鐘楼を灯す", "종탑 밝히기");
        RegisterSimpleTask(SpecialBreakCalderaEggsLocalizationKey, "BREAK CONDOR EGGS", "打碎巨鸟蛋", "打碎巨鳥蛋", "コンドルの卵を割る", "콘도르 알 깨기");
        RegisterSimpleTask(SpecialOpenLuggageLocalizationKey, "OPEN LUGGAGE", "打开行李箱", "打開行李箱", "荷物箱を開ける", "짐가방 열기");
        RegisterSimpleTask(SpecialFeedTeammateLocalizationKey, "FEED A TEAMMATE", "喂食队友", "餵食隊友", "仲間に食べさせる", "팀원 먹여주기");
        RegisterSimpleTask(SpecialPullTeammateLocalizationKey, "PULL A TEAMMATE", "拉队友", "拉隊友", "仲間を引っ張る", "팀원 끌어주기");
        RegisterSimpleTask(SpecialEatFoodLocalizationKey, "EAT FOOD", "吃下食物", "吃下食物", "食べ物を食べる", "음식 먹기");
        RegisterSimpleTask(SpecialUseItemLocalizationKey, "USE CONSUMABLE ITEMS", "使用消耗型道具", "使用消耗型道具", "消耗アイテムを使う", "소모성 아이템 사용");
        RegisterSimpleTask(SpecialWarmTogetherLocalizationKey, "WARM UP WITH A TEAMMATE", "靠近队友取暖", "靠近隊友取暖", "仲間のそばで暖まる", "팀원 곁에서 몸 녹이기");
        RegisterSimpleTask(SpecialBreakGloomEggsLocalizationKey, "BREAK RAVEN EGGS", "打碎渡鸦蛋", "打碎渡鴉蛋", "カラスの卵を割る", "까마귀 알 깨기");
        RegisterSimpleTask(SpecialOpenChestsLocalizationKey, "OPEN CHESTS", "打开箱子", "打開箱子", "箱を開ける", "상자 열기");
        RegisterSimpleTask(SpecialRainClimbLocalizationKey, "CLIMB UP WHILE RAINING", "下雨时向上攀爬", "下雨時向上攀爬", "雨の中で登る", "비가 올 때 오르기");
        RegisterSimpleTask(SpecialVineTravelLocalizationKey, "TRAVEL ON VINES", "在藤蔓上行进", "在藤蔓上行進", "ツタ上を移動する", "덩굴 위 이동");
        RegisterSimpleTask(SpecialEatMushroomsLocalizationKey, "EAT DIFFERENT MUSHROOMS", "食用不同种蘑菇", "食用不同種蘑菇", "異なるキノコを食べる", "서로 다른 버섯 먹기");
        RegisterSimpleTask(SpecialPlaceMushroomsLocalizationKey, "DEPLOY MUSHROOM ITEMS", "投掷并展开蘑菇道具", "投擲並展開蘑菇道具", "キノコ系アイテムを投げて展開する", "버섯 아이템을 던져 펼치기");
        RegisterSimpleTask(SpecialMushroomBounceLocalizationKey, "BOUNCE ON MUSHROOMS", "在蘑菇上弹跳", "在蘑菇上彈跳", "キノコで跳ねる", "버섯에서 튕기기");
        RegisterSimpleTask(SpecialKnockCoconutsLocalizationKey, "KNOCK DOWN COCONUTS", "用投掷物砸落椰子", "用投擲物砸落椰子", "投げた物でヤシの実を落とす", "던진 물건으로 코코넛 떨어뜨리기");
        RegisterSimpleTask(SpecialHotSpringLocalizationKey, "SOAK IN A HOT SPRING", "泡温泉", "泡溫泉", "温泉に浸かる", "온천에 몸 담그기");
        RegisterSimpleTask(SpecialGeyserWarmLocalizationKey, "WARM UP BY A GEYSER", "在间歇泉旁取暖", "在間歇泉旁取暖", "間欠泉のそばで暖まる", "간헐천 곁에서 몸 녹이기");
        RegisterSimpleTask(SpecialGeothermalCookLocalizationKey, "COOK WITH GEOTHERMAL HEAT", "使用地热烹饪食物", "使用地熱烹飪食物", "地熱で食べ物を調理する", "지열로 음식 조리");
        RegisterSimpleTask(SpecialThrowIntoLavaLocalizationKey, "THROW ITEMS INTO LAVA", "将物品扔进岩浆", "將物品扔進岩漿", "アイテムを溶岩へ投げ込む", "아이템을 용암에 던지기");
        RegisterSimpleTask(SpecialNoFoodLocalizationKey, "EAT NO FOOD UNTIL THE NEXT SHOP", "到下个商店前不食用食物", "到下個商店前不食用食物", "次の店まで食べない", "다음 상점까지 음식 먹지 않기");
        RegisterSimpleTask(SpecialNoItemUseLocalizationKey, "USE NO ITEMS UNTIL THE NEXT SHOP", "到下个商店前不使用道具", "到下個商店前不使用道具", "次の店までアイテムを使わない", "다음 상점까지 아이템 사용하지 않기");
        RegisterSimpleTask(SpecialSprintLocalizationKey, "SPRINT", "奔跑", "奔跑", "ダッシュする", "달리기");
        RegisterSimpleTask(SpecialPickItemsLocalizationKey, "PICK UP DIFFERENT ITEMS", "拾取不同物品", "拾取不同物品", "異なるアイテムを拾う", "서로 다른 아이템 줍기");
        RegisterSimpleTask(SpecialUseAmuletLocalizationKey, "USE THE STAGE AMULET", "取得并使用本关护符", "取得並使用本關護符", "この区間のアミュレットを使う", "이 구간의 아뮬렛 사용");
        RegisterSimpleTask(SpecialDescendLocalizationKey, "DESCEND WITHOUT TOUCHING GROUND", "不接触地面下降", "不接觸地面下降", "地面に触れず下降する", "땅에 닿지 않고 하강");
        RegisterSimpleTask(SpecialCookItemsLocalizationKey, "COOK DIFFERENT ITEMS", "烹饪不同物品", "烹飪不同物品", "異なるアイテムを調理する", "서로 다른 아이템 조리");
        RegisterSimpleTask(SpecialCookDonenessLocalizationKey, "COOK ITEMS TO DIFFERENT DONENESS", "将物品烹饪至不同熟度", "將物品烹飪至不同熟度", "異なる焼き加減に調理する", "서로 다른 익힘 정도로 조리");
        RegisterSimpleTask(SpecialThrowBananaPeelsLocalizationKey, "THROW DIFFERENT COLORED BANANA PEELS", "扔出不同颜色的香蕉皮", "扔出不同顏色的香蕉皮", "異なる色のバナナの皮を投げる", "서로 다른 색의 바나나 껍질 던지기");
        RegisterSimpleTask(SpecialThrowDynamiteLocalizationKey, "THROW DYNAMITE", "扔出炸弹", "扔出炸彈", "ダイナマイトを投げる", "다이너마이트 던지기");
        // The collection family and unit keys below use the same five-language helper, even though
        // they are nouns and units rather than task names.
        RegisterSimpleTask(CollectionColorUnitLocalizationKey, "COLORS", "颜色", "顏色", "色", "색");
        RegisterSimpleTask(CollectionFamilyMushroomLocalizationKey, "MUSHROOMS", "蘑菇", "蘑菇", "キノコ", "버섯");
        RegisterSimpleTask(CollectionFamilyAppleLocalizationKey, "APPLE BERRIES", "脆莓", "脆莓", "アップルベリー", "애플베리");
        RegisterSimpleTask(CollectionFamilyBerrynanaLocalizationKey, "BERRYNANAS", "莓蕉", "莓蕉", "ベリーナナ", "베리나나");
        RegisterSimpleTask(CollectionFamilyClusterberryLocalizationKey, "CLUSTERBERRIES", "葚莓", "葚莓", "クラスター ベリー", "클러스터베리");
        RegisterSimpleTask(CollectionFamilyKingberryLocalizationKey, "KINGBERRIES", "荔莓", "荔莓", "キングベリー", "킹베리");
        RegisterSimpleTask(CollectionFamilyPrickleberryLocalizationKey, "PRICKLEBERRIES", "刺莓", "刺莓", "プリックルベリー", "프리클베리");
        RegisterSimpleTask(CollectionFamilyShroomberryLocalizationKey, "SHROOMBERRIES", "菇莓", "菇莓", "シュルームベリー", "슈룸베리");
        RegisterSimpleTask(CollectionFamilyWinterberryLocalizationKey, "WINTERBERRIES", "雪莓", "雪莓", "ウィンターベリー", "윈터베리");
        RegisterSimpleTask(SpecialUnitEachLocalizationKey, "", "个", "個", "個", "개");
        RegisterSimpleTask(SpecialUnitTimesLocalizationKey, "TIMES", "次", "次", "回", "회");
        RegisterSimpleTask(SpecialUnitMetersLocalizationKey, "M", "米", "米", "m", "m");
        RegisterSimpleTask(SpecialUnitSecondsLocalizationKey, "S", "秒", "秒", "秒", "초");
        RegisterSimpleTask(SpecialUnitKindsLocalizationKey, "TYPES", "种", "種", "種", "종");
        RegisterSimpleTask(SpecialAccepterOnlyLocalizationKey, "ACCEPTER:", "接取者：", "接取者：", "受注者：", "수락자:");
    }

    /// <summary>
    /// Builds the 15-slot list in the table's language order. English fills slots 0 to 8 and 13 to
    /// 14, while slots 9 to 12 take the Chinese, traditional, Japanese and Korean arguments. For
    /// example, the sprint key yields "SPRINT" for French or Polish and "奔跑" for slot 9.
    /// </summary>
    private static void RegisterSimpleTask(string key, string english, string chinese, string traditional, string japanese, string korean)
    {
        LocalizedText.mainTable.TryAdd(key, new List<string>
        {
            english, english, english, english, english, english, english, english, english,
            chinese, traditional, japanese, korean, english, english
        });
    }
}
