// Stand-in for the game's item spawners (Spawner, Luggage): spawn spots, loot drawn from the spawn pool, and luggage that opens.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Spawner : MonoBehaviour
{
    [Serializable]
    public class SpawnSpotSet
    {
        public List<Transform> spawnSpots = new();
        public float weight = 1f;
    }

    public SpawnPool spawnPool;
    public GameObject fallbackSpawn;
    public List<Transform> spawnSpots = new();
    public List<SpawnSpotSet> weightedSpawnSpots = new();
    public Transform spawnUpTowardsTarget;
    public bool centerItemsVisually = true;
    public bool isKinematic;

    // The master client spawns one item from the pool on each spot.
    public List<PhotonView> SpawnItems(List<Transform> spots)
    {
        var spawned = new List<PhotonView>();
        if (!PhotonNetwork.IsMasterClient) return spawned;
        List<GameObject> loot = LootData.GetRandomItems(spawnPool, spots.Count, true, fallbackSpawn);
        for (int i = 0; i < loot.Count; i++)
        {
            Item item = PhotonNetwork.InstantiateItemRoom(loot[i].name, spots[i].position, spots[i].rotation, true).GetComponent<Item>();
            if (centerItemsVisually) item.transform.position += spots[i].position - item.Center();
            InitializePhysics(item);
            spawned.Add(item.photonView);
        }
        return spawned;
    }

    // One of the weighted spot sets, drawn by weight; the plain spots when there are none.
    protected List<Transform> GetSpawnSpots()
    {
        float total = 0f;
        foreach (SpawnSpotSet set in weightedSpawnSpots) total += set.weight;
        float draw = UnityEngine.Random.Range(0f, total);
        foreach (SpawnSpotSet set in weightedSpawnSpots)
            if ((draw -= set.weight) <= 0f) return set.spawnSpots;
        return spawnSpots;
    }

    private void InitializePhysics(Item item)
    {
        if (item.TryGetComponent(out Rigidbody body)) body.isKinematic = isKinematic;
    }
}

public class Luggage : Spawner, IInteractible
{
    public float timeToOpen = 0.5f;
    private Animator animator;
    private bool open;

    public bool IsOpen => open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => animator = GetComponent<Animator>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => !open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsConstantlyInteractable(Character interactor) => !open;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenLuggageRPC(bool spawnItems)
    {
        if (open) return;
        open = true;
        if (animator != null) animator.Play("Luggage_Open");
        if (spawnItems) SpawnItems(GetSpawnSpots());
    }

    // The stand-in's luggage places items exactly on their spots, with no extra offset.
    private void OffsetSpawn(Item item) { }
}
