// Stand-in for the game's cosmetics, player data and passport (Customization, CharacterCustomization, PersistentPlayerDataService, PassportManager, GameHandler, settings): data holders that apply what is chosen.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Settings;

public class Customization : MonoBehaviour
{
    public enum Type { Skin, Accessory, Eyes, Mouth, Fit, Hat, Sash }
    public CustomizationOption[] skins, accessories, eyes, mouths, fits, hats, sashes;
    public CustomizationOption goatHat;

    internal CustomizationOption[] GetList(Type type) => type switch
    {
        Type.Skin => skins, Type.Accessory => accessories, Type.Eyes => eyes, Type.Mouth => mouths,
        Type.Fit => fits, Type.Hat => hats, _ => sashes,
    };
}

public class CustomizationOption : ScriptableObject
{
    public enum CUSTOMREQUIREMENT { None }
    public Customization.Type type;
    public Texture texture;
    public Color color = Color.white;
    public bool isSkirt, requiresAscent;
    public int requiredAscent;
    public ACHIEVEMENTTYPE requiredAchievement;
    public CUSTOMREQUIREMENT customRequirement;

    // Achievements are not tracked by the stand-in; only the ascent gate locks.
    public bool IsLocked
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => requiresAscent && Singleton<AchievementManager>.Instance.GetMaxAscent() < requiredAscent;
    }
}

public class CharacterCustomizationData
{
    public int currentSkin, currentAccessory, currentEyes, currentMouth, currentOutfit, currentHat, currentSash, currentMedal;

    internal ref int Index(Customization.Type type)
    {
        switch (type)
        {
            case Customization.Type.Skin: return ref currentSkin;
            case Customization.Type.Accessory: return ref currentAccessory;
            case Customization.Type.Eyes: return ref currentEyes;
            case Customization.Type.Mouth: return ref currentMouth;
            case Customization.Type.Fit: return ref currentOutfit;
            case Customization.Type.Hat: return ref currentHat;
            default: return ref currentSash;
        }
    }
}

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new();
}

public class PersistentPlayerDataService
{
    private readonly Dictionary<object, PersistentPlayerData> data = new();
    private readonly List<(object player, System.Action<PersistentPlayerData> onChange)> subscribers = new();

    private object Key(Photon.Realtime.Player player) => (object)player ?? this;

    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player) =>
        data.TryGetValue(Key(player), out PersistentPlayerData d) ? d : data[Key(player)] = new PersistentPlayerData();

    public void SetPlayerData(Photon.Realtime.Player player, PersistentPlayerData playerData)
    {
        data[Key(player)] = playerData;
        subscribers.RemoveAll(s => s.onChange.Target is Object o && !o);
        foreach (var s in subscribers.ToArray())
            if (Equals(s.player, Key(player))) s.onChange(playerData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubscribeToPlayerDataChange(Photon.Realtime.Player player, System.Action<PersistentPlayerData> onChange) =>
        subscribers.Add((Key(player), onChange));
}

public class CustomizationRefs : MonoBehaviour
{
    public Renderer[] PlayerRenderers = new Renderer[0], EyeRenderers = new Renderer[0], playerHats = new Renderer[0];
    public Renderer mainRenderer, shorts, skirt, medalRenderer, accessoryRenderer, sashRenderer;
    public Material[] sashAscentMaterials = new Material[0];
    internal Renderer skeletonRenderer, mushroomRenderer;

    public void SetSkeleton(bool skeleton, bool keepClothes)
    {
        skeletonRenderer.enabled = skeleton;
        foreach (Renderer r in PlayerRenderers) r.enabled = !skeleton;
        foreach (Renderer r in playerHats) r.enabled = !skeleton || keepClothes;
    }

    public void SetMushroomMan(bool mushroom) => mushroomRenderer.enabled = mushroom;

    // Shows the chosen options: skin colour, textures of eyes, accessory, outfit and hat, the sash material.
    internal void Apply(CharacterCustomizationData d)
    {
        Customization c = Singleton<Customization>.Instance;
        static CustomizationOption Pick(CustomizationOption[] list, int i) => list[Mathf.Clamp(i, 0, list.Length - 1)];
        foreach (Renderer r in PlayerRenderers) r.material.SetColor("_SkinColor", Pick(c.skins, d.currentSkin).color);
        foreach (Renderer r in EyeRenderers) r.material.SetTexture("_MainTex", Pick(c.eyes, d.currentEyes).texture);
        accessoryRenderer.material.SetTexture("_MainTex", Pick(c.accessories, d.currentAccessory).texture);
        CustomizationOption fit = Pick(c.fits, d.currentOutfit);
        mainRenderer.material.SetTexture("_MainTex", fit.texture);
        skirt.enabled = fit.isSkirt;
        shorts.enabled = !fit.isSkirt;
        foreach (Renderer r in playerHats) r.material.SetTexture("_MainTex", Pick(c.hats, d.currentHat).texture);
        if (sashAscentMaterials.Length > 0) sashRenderer.sharedMaterial = sashAscentMaterials[Mathf.Clamp(d.currentSash, 0, sashAscentMaterials.Length - 1)];
        medalRenderer.enabled = d.currentMedal > 0;
    }
}

public class CharacterCustomization : MonoBehaviourPun
{
    public CustomizationRefs refs;
    public bool ignorePlayerCosmetics;
    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
        if (refs == null) refs = GetComponentInChildren<CustomizationRefs>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var service = GameHandler.GetService<PersistentPlayerDataService>();
        if (character.IsLocal) TryGetCosmeticsFromSteam();
        service.SubscribeToPlayerDataChange(photonView.Owner, OnPlayerDataChange);
        OnPlayerDataChange(service.GetPlayerData(photonView.Owner));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDataChange(PersistentPlayerData playerData)
    {
        if (!ignorePlayerCosmetics && playerData != null) refs.Apply(playerData.customizationData);
    }

    // Loads the local scout's saved sash from the stats, kept inside the sash list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryGetCosmeticsFromSteam()
    {
        var service = GameHandler.GetService<PersistentPlayerDataService>();
        PersistentPlayerData data = service.GetPlayerData(PhotonNetwork.LocalPlayer);
        int sash = Singleton<AchievementManager>.Instance.GetSteamStat(STEAMSTATTYPE.CurrentSash);
        data.customizationData.currentSash = Mathf.Clamp(sash, 0, Singleton<Customization>.Instance.sashes.Length - 1);
        service.SetPlayerData(PhotonNetwork.LocalPlayer, data);
    }

    public static int GetSashIndex(PersistentPlayerData data) => data.customizationData.currentSash;
}

public class PlayerCustomizationDummy : MonoBehaviour
{
    public CustomizationRefs refs;

    private void Awake() { if (refs == null) refs = GetComponentInChildren<CustomizationRefs>(true); }
    private void OnEnable() => UpdateDummy();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDummy()
    {
        if (refs != null) refs.Apply(GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData);
    }
}

public class PassportManager : MonoBehaviour
{
    public Customization.Type activeType;
    public PassportButton[] buttons;
    public Color activeBorderColor = Color.white, inactiveBorderColor = new(0.4f, 0.4f, 0.4f, 1f);
    private int page;
    private int buttonsPerPage = 8;

    private void Awake()
    {
        if (buttons == null || buttons.Length == 0)
            buttons = Enumerable.Range(0, buttonsPerPage).Select(i => StandIn.UIParts.Child<PassportButton>(transform, "Button " + i)).ToArray();
    }

    private void OnEnable() => SetButtons();

    private static CharacterCustomizationData LocalData =>
        GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetButtons()
    {
        CustomizationOption[] list = Singleton<Customization>.Instance.GetList(activeType);
        int selected = LocalData.Index(activeType);
        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i + page * buttonsPerPage;
            bool exists = index < list.Length;
            buttons[i].SetButton(exists ? list[index] : null, exists ? index : -1);
            buttons[i].border.color = index == selected ? activeBorderColor : inactiveBorderColor;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOption(CustomizationOption option, int index)
    {
        var service = GameHandler.GetService<PersistentPlayerDataService>();
        PersistentPlayerData data = service.GetPlayerData(PhotonNetwork.LocalPlayer);
        data.customizationData.Index(option.type) = index;
        service.SetPlayerData(PhotonNetwork.LocalPlayer, data);
        if (option.type == Customization.Type.Sash) Singleton<AchievementManager>.Instance.SetSteamStat(STEAMSTATTYPE.CurrentSash, index);
        SetButtons();
        FindFirstObjectByType<PlayerCustomizationDummy>()?.UpdateDummy();
    }
}

public class PassportButton : MonoBehaviour
{
    public RawImage icon;
    public Image border;

    private void Awake()
    {
        if (icon == null) icon = StandIn.UIParts.Child<RawImage>(transform, "Icon");
        if (border == null) border = StandIn.UIParts.Child<Image>(transform, "Border");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetButton(CustomizationOption option, int index)
    {
        icon.texture = option != null ? option.texture : null;
        icon.color = option != null ? option.color : Color.clear;
    }
}

public class GameHandler
{
    private static GameHandler instance;
    private readonly Dictionary<System.Type, object> services = new();
    public SettingsHandler SettingsHandler { get; } = new();

    static GameHandler() => StandIn.Host.OnReset += () => instance = null;

    public static GameHandler Instance => instance ??= new GameHandler();

    public static T GetService<T>() where T : class, new() =>
        (T)(Instance.services.TryGetValue(typeof(T), out object s) ? s : Instance.services[typeof(T)] = new T());
}

public enum OffOnMode { OFF, ON }

public class ZombiePhobiaSetting : Setting
{
    public OffOnMode Value;
}

namespace Zorro.Settings
{
    public abstract class Setting { }

    public class SettingsHandler
    {
        private readonly Dictionary<System.Type, Setting> settings = new();

        public T GetSetting<T>() where T : Setting, new() =>
            (T)(settings.TryGetValue(typeof(T), out Setting s) ? s : settings[typeof(T)] = new T());
    }
}
