// Stand-in for the game's world (Spawner, Luggage, Campfire, MapHandler, biomes, lava, the summit and weather zones): the state the map keeps and the acts that change it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum Segment { Beach, Tropics, Alpine, Caldera, Kiln, Peak }

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Peak, Mesa, Roots, Krakenreach }
    public BiomeType biomeType;
}

public class BiomeVariant : MonoBehaviour { }

public class CollisionModifier : MonoBehaviour
{
    public bool standable = true;
}

public class RespawnChest : MonoBehaviour { }

// The map: the biome of each segment, the scout statue at each segment's base camp, and the segment reached.
public class MapHandler : MonoBehaviour
{
    public static MapHandler Instance;
    public List<Biome.BiomeType> biomes = new();
    public List<RespawnChest> baseCampScoutStatues = new();
    public Segment currentSegment;

    public static bool Exists => Instance != null;
    public static Segment CurrentSegmentNumber => Exists ? Instance.currentSegment : Segment.Beach;
    public static RespawnChest BaseCampScoutStatue =>
        Exists && (int)Instance.currentSegment < Instance.baseCampScoutStatues.Count ? Instance.baseCampScoutStatues[(int)Instance.currentSegment] : null;

    public static Biome.BiomeType GetBiomeForSegment(int segment) =>
        Exists && segment >= 0 && segment < Instance.biomes.Count ? Instance.biomes[segment] : Biome.BiomeType.Shore;

    private void Awake() => Instance = this;
}

public class Campfire : MonoBehaviour
{
    private static List<Campfire> ALL_CAMPFIRES = new();
    public Segment advanceToSegment;
    private bool lit;

    public bool Lit => lit;

    static Campfire() => StandIn.Host.OnReset += () => ALL_CAMPFIRES.Clear();

    private void Awake() => ALL_CAMPFIRES.Add(this);

    private void OnDestroy() => ALL_CAMPFIRES.Remove(this);

    // Lighting the campfire of a segment's end moves the map on to the segment it leads to; the host
    // quicksaves the run there.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment)
    {
        lit = true;
        if (updateSegment && MapHandler.Exists) MapHandler.Instance.currentSegment = advanceToSegment;
        if (updateSegment && PhotonNetwork.IsMasterClient) Peak.Quicksave.SaveNow();
    }
}

public class GhostFire : MonoBehaviour
{
    public bool isLit;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetLit(bool lit) => isLit = lit;
}

// Flat lava: everything at or below its surface is in it.
public class Lava : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryCookItems()
    {
        foreach (Item item in FindObjectsByType<Item>(FindObjectsSortMode.None))
            if (ValidIdolSacrifice(item) && item.cooking != null) item.cooking.FinishCooking();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool ValidIdolSacrifice(Item item) => item != null && item.Center().y <= transform.position.y;
}

namespace Peak
{
    // Lava in a sphere of the object's scale.
    public class LavaSphere : Lava
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool ValidIdolSacrifice(Item item) =>
            item != null && Vector3.Distance(item.Center(), transform.position) <= transform.lossyScale.x * 0.5f;
    }

    public class ScoutStatue : MonoBehaviour
    {
        public bool scoutsHonorSpawned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnScoutsHonor() => scoutsHonorSpawned = true;

        // The statue's look follows the amulets placed in it, which is drawing only.
        private void OnAmuletsChanged() { }
    }
}

public class PeakHandler : MonoBehaviour
{
    public bool helicopterSummoned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SummonHelicopter() => helicopterSummoned = true;
}

public class MountainProgressHandler : MonoBehaviour
{
    [Serializable]
    public class ProgressPoint
    {
        public Transform transform;
        public Biome.BiomeType biome;
        public bool reached;
    }

    public ProgressPoint[] progressPoints = Array.Empty<ProgressPoint>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerReached(ProgressPoint progressPoint, bool reached) => progressPoint.reached |= reached;
}

public class WindChillZone : MonoBehaviour
{
    public bool windActive;
    public Bounds windZoneBounds;
}

public class StormVisual : MonoBehaviour
{
    public enum StormType { Rain }
    public StormType stormType;
}
