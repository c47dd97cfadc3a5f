// Stand-in for the game's HUD and menus (GUIManager, Interaction, MainCamera, UIPlayerNames, AscentUI, BoardingPass, EndScreen, PauseBadgesMenu, loading screen, LocalizedText): text and image holders that build their own parts when none are given.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace StandIn
{
    internal static class UIParts
    {
        internal static T Child<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }
    }
}

public static class LocalizedText
{
    public static Dictionary<string, List<string>> mainTable = new();
    public static event System.Action OnLangugageChanged;
    private static int language;

    public static string GetText(string id, bool printDebug = false) =>
        mainTable.TryGetValue(id.ToUpperInvariant(), out List<string> lines) && lines.Count > language ? lines[language] : id;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    private void Awake() => instance = this;
}

public class Interaction : MonoBehaviour
{
    private const float DefaultDistance = 4f;
    public static Interaction instance;

    private void Awake() => instance = this;

    // The first thing the camera looks at, past the scout's own body, held items and empty triggers.
    public void DoInteractableRaycasts(out IInteractible interactableResult, float maxDistance = -1f, bool includeHeldItem = false)
    {
        interactableResult = null;
        if (MainCamera.instance == null) return;
        Transform cam = MainCamera.instance.transform;
        Character local = Character.localCharacter;
        RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, maxDistance < 0f ? DefaultDistance : maxDistance, ~0, QueryTriggerInteraction.Collide);
        foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
        {
            if (local != null && hit.collider.transform.IsChildOf(local.transform)) continue;
            IInteractible found = hit.collider.GetComponentInParent<IInteractible>();
            if (!includeHeldItem && found is Item item && local != null && item.holderCharacter == local) continue;
            if (found == null && hit.collider.isTrigger) continue;
            interactableResult = found;
            return;
        }
    }
}

public class BadgeData : ScriptableObject { }

public class BadgeManager : MonoBehaviour
{
    public BadgeData[] badgeData;

    private void Awake() => badgeData ??= Enumerable.Range(0, 24).Select(i => ScriptableObject.CreateInstance<BadgeData>()).ToArray();
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public GameObject interactName;
    public TextMeshProUGUI interactNameText;
    public BadgeManager mainBadgeManager;

    private void Awake()
    {
        instance = this;
        if (interactNameText == null) interactNameText = StandIn.UIParts.Child<TextMeshProUGUI>(transform, "InteractName");
        if (interactName == null) interactName = interactNameText.gameObject;
        interactName.SetActive(false);
        if (mainBadgeManager == null) mainBadgeManager = gameObject.AddComponent<BadgeManager>();
    }

    // Prompts for the game's own interactibles are not rebuilt; the plug-in's prompt is added after this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }

    public void RefreshInteractablePrompt()
    {
        interactNameText.text = "";
        interactName.SetActive(false);
    }
}

public class PlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
    public GameObject hostStar;
    public CharacterInteractible characterInteractable;
}

public class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText = new PlayerName[0];

    // One name tag for each other character, built as they appear.
    private void LateUpdate()
    {
        Character[] others = Character.AllCharacters.Where(c => c != null && !c.IsLocal).ToArray();
        for (int i = playerNameText.Length; i < others.Length; i++)
        {
            PlayerName tag = StandIn.UIParts.Child<PlayerName>(transform, "PlayerName " + i);
            tag.text = StandIn.UIParts.Child<TextMeshProUGUI>(tag.transform, "Text");
            tag.hostStar = StandIn.UIParts.Child<RectTransform>(tag.transform, "HostStar").gameObject;
            tag.hostStar.GetComponent<RectTransform>().anchoredPosition = new Vector2(-20f, 0f);
            StandIn.UIParts.Child<Image>(tag.hostStar.transform, "Star");
            playerNameText = playerNameText.Append(tag).ToArray();
        }
        for (int i = 0; i < others.Length; i++) UpdateName(i, others[i].GetComponent<CharacterInteractible>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(int index, CharacterInteractible interactable)
    {
        PlayerName tag = playerNameText[index];
        tag.characterInteractable = interactable;
        tag.text.text = interactable.character.characterName;
        tag.hostStar.SetActive(interactable.character.photonView.Owner == Photon.Pun.PhotonNetwork.MasterClient);
    }
}

public class AscentUI : MonoBehaviour
{
    public TextMeshProUGUI text;

    private void Awake()
    {
        if (text != null) return;
        gameObject.AddComponent<RectTransform>();
        text = GetComponent<TextMeshProUGUI>() ?? gameObject.AddComponent<TextMeshProUGUI>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        List<AscentData.AscentInstanceData> ascents = SingletonAsset<AscentData>.Instance?.ascents;
        int index = Ascents.currentAscent + 2;
        text.text = Ascents.currentAscent > 0 && ascents != null && index < ascents.Count ? LocalizedText.GetText(ascents[index].title) : "";
    }
}

public class BoardingPass : MonoBehaviour
{
    public int ascentIndex;
    public AscentData ascentData;
    public TextMeshProUGUI ascentTitle, ascentDesc, rewardText;
    public Image rewardImage;
    public RectTransform reward;
    public Button incrementAscentButton, decrementAscentButton;

    private void Awake()
    {
        if (ascentData == null) ascentData = SingletonAsset<AscentData>.Instance;
        if (ascentTitle != null) return;
        ascentTitle = StandIn.UIParts.Child<TextMeshProUGUI>(transform, "Title");
        ascentDesc = StandIn.UIParts.Child<TextMeshProUGUI>(transform, "Description");
        reward = StandIn.UIParts.Child<RectTransform>(transform, "Reward");
        rewardText = StandIn.UIParts.Child<TextMeshProUGUI>(reward, "RewardText");
        rewardImage = StandIn.UIParts.Child<Image>(reward, "RewardImage");
        incrementAscentButton = StandIn.UIParts.Child<Button>(transform, "Increment");
        decrementAscentButton = StandIn.UIParts.Child<Button>(transform, "Decrement");
    }

    private void Start() => UpdateAscent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAscent()
    {
        int max = Singleton<AchievementManager>.Instance.GetMaxAscent();
        AscentData.AscentInstanceData data = ascentData.ascents[ascentIndex + 2];
        ascentTitle.text = LocalizedText.GetText(data.title);
        ascentDesc.text = LocalizedText.GetText("DESC_" + data.title);
        incrementAscentButton.interactable = ascentIndex < max;
        decrementAscentButton.interactable = ascentIndex > -1;
        reward.gameObject.SetActive(ascentIndex == max && ascentIndex > -1);
        rewardText.text = data.localizedReward;
        rewardImage.color = data.color;
    }
}

public class EndScreen : MonoBehaviour
{
    public Image promotionUnlockIcon;

    private void Awake()
    {
        if (promotionUnlockIcon == null) promotionUnlockIcon = StandIn.UIParts.Child<Image>(transform, "PromotionUnlockIcon");
        promotionUnlockIcon.gameObject.SetActive(false);
    }

    private void Start() => StartCoroutine(AscentRoutine(new List<int> { Ascents.currentAscent }));

    // Each completed ascent promotes the scout and unlocks the cosmetics of the next one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator AscentRoutine(List<int> completedAscentsThisRun)
    {
        Customization c = Singleton<Customization>.Instance;
        foreach (int ascent in completedAscentsThisRun)
        {
            yield return PromotionUnlockRoutine(ascent);
            foreach (CustomizationOption cosmetic in c.hats.Concat(c.sashes).Concat(c.fits).Where(o => o.requiresAscent && o.requiredAscent == ascent + 1))
                yield return CosmeticUnlockRoutine(cosmetic);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator PromotionUnlockRoutine(int ascent)
    {
        promotionUnlockIcon.gameObject.SetActive(true);
        Debug.Log("Promoted: ascent " + ascent);
        yield return new WaitForSeconds(1f);
        promotionUnlockIcon.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator CosmeticUnlockRoutine(CustomizationOption cosmetic)
    {
        Debug.Log("Unlocked cosmetic: " + cosmetic.name);
        yield return new WaitForSeconds(1f);
    }
}

public class PauseBadgesMenu : MonoBehaviour
{
    public AscentData ascentData;
    public TextMeshProUGUI scoutTitleText;
    public Image badgeSashImage;

    private void Awake()
    {
        if (ascentData == null) ascentData = SingletonAsset<AscentData>.Instance;
        if (scoutTitleText == null) scoutTitleText = StandIn.UIParts.Child<TextMeshProUGUI>(transform, "ScoutTitle");
        if (badgeSashImage == null) badgeSashImage = StandIn.UIParts.Child<Image>(transform, "BadgeSash");
    }

    // The scout's rank is the entry after its highest ascent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        int max = Singleton<AchievementManager>.Instance.GetMaxAscent();
        AscentData.AscentInstanceData data = ascentData.ascents[Mathf.Clamp(max + 1, 0, ascentData.ascents.Count - 1)];
        scoutTitleText.text = data.localizedReward;
        badgeSashImage.color = data.color;
    }
}

public class LoadingScreen : MonoBehaviour { }

public class LoadingScreenAnimation : MonoBehaviour
{
    public Transform planeRotation;
}

public class LoadingScreenHandler : MonoBehaviour
{
    public static bool loading;
    public LoadingScreen loadingScreenPrefabPlane;

    static LoadingScreenHandler() => StandIn.Host.OnReset += () => loading = false;
}
