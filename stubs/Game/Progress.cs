// Stand-in for the game's progression and saves (AscentData, Ascents, AchievementManager, the kiosk, RunManager, GlobalEvents, Peak.Quicksave): keeps the ascent, the run and the save file.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class AscentData : ScriptableObject
{
    public class AscentInstanceData
    {
        public string title, titleReward, description;
        public Sprite sashSprite;
        public Color color = Color.white;
        public string localizedReward => LocalizedText.GetText(titleReward);
    }

    public List<AscentInstanceData> ascents = new();
}

public static class Ascents
{
    public static int currentAscent;
    public static bool shouldRequireNadir;

    static Ascents() => StandIn.Host.OnReset += () => { currentAscent = 0; shouldRequireNadir = false; };
}

public static class RunSettings
{
    public static bool IsCustomRun;
}

public enum ACHIEVEMENTTYPE { NONE, DELIVERYBOY, CRIMINAL }

public enum STEAMSTATTYPE { CurrentSash }

public class AchievementManager : MonoBehaviour
{
    public static bool GotStats;
    // The highest ascent the player has unlocked.
    public int maxAscent;
    private readonly Dictionary<STEAMSTATTYPE, int> stats = new();

    static AchievementManager() => StandIn.Host.OnReset += () => GotStats = false;

    // The stand-in's stats are there as soon as the manager is.
    private void Awake() => GotStats = true;

    public int GetMaxAscent() => maxAscent;
    public void SetSteamStat(STEAMSTATTYPE stat, int value) => stats[stat] = value;
    public int GetSteamStat(STEAMSTATTYPE stat) => stats.TryGetValue(stat, out int value) ? value : 0;
}

public static class GlobalEvents
{
    // The game's listeners of a win (end screen, stats) are not rebuilt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerLocalCharacterWonRun() { }
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance { get; private set; }
    public System.Guid RunId { get; private set; }

    private void Awake()
    {
        Instance = this;
        RunId = System.Guid.NewGuid();
    }

    // A new island: the run starts at the given ascent and the scouts leave the airport.
    internal static void BeginRun(int ascent)
    {
        Ascents.currentAscent = ascent;
        if (Instance == null) new GameObject("RunManager").AddComponent<RunManager>();
        else Instance.RunId = System.Guid.NewGuid();
        foreach (Character character in Character.AllCharacters) character.inAirport = false;
    }
}

public class AirportCheckInKiosk : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame(int ascent) => photonView.RPC(nameof(BeginIslandLoadRPC), RpcTarget.All, ascent);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BeginIslandLoadRPC(int ascent) => StartCoroutine(LoadIsland(ascent));

    private static IEnumerator LoadIsland(int ascent)
    {
        LoadingScreenHandler.loading = true;
        yield return null;
        RunManager.BeginRun(ascent);
        LoadingScreenHandler.loading = false;
    }
}

namespace Peak
{
    // The game's own save holds the run's ascent; loading it starts that run again.
    public static class Quicksave
    {
        public static bool ShouldUseSaveData { get; private set; }
        public static FileInfo SaveFile => new(Path.Combine(Application.persistentDataPath, "Quicksave", "quicksave.json"));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveNow()
        {
            Directory.CreateDirectory(SaveFile.DirectoryName);
            File.WriteAllText(SaveFile.FullName, "{\"ascent\":" + Ascents.currentAscent + ",\"run\":\"" + RunManager.Instance?.RunId + "\"}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadSavedGameScene()
        {
            if (!SaveFile.Exists) return;
            string text = File.ReadAllText(SaveFile.FullName);
            int start = text.IndexOf(':') + 1;
            ShouldUseSaveData = true;
            try { RunManager.BeginRun(int.Parse(text.Substring(start, text.IndexOf(',') - start))); }
            finally { ShouldUseSaveData = false; }
        }
    }
}

// Namespaces the plug-in imports; nothing in them is used.
namespace Peak.Afflictions { internal static class Namespace { } }
namespace NPC { internal static class Namespace { } }
namespace Zorro.UI { internal static class Namespace { } }
namespace Zorro.Core.CLI { internal static class Namespace { } }
