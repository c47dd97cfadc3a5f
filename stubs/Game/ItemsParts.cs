// Stand-in for the game's item parts and actions (Action_*, Breakable, mushrooms, Lantern, ropes, Snowball, Constructable, FakeItem, ...): the state each act sets.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Action_RestoreHunger : MonoBehaviour { }

public class Action_AskBingBong : MonoBehaviour
{
    public SFX_Instance squeak;
}

public class Action_ReduceUses : MonoBehaviourPun
{
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReduceUsesRPC()
    {
        OptionableIntItemData uses = GetComponent<Item>().GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (uses.HasData && uses.Value > 0) uses.Value--;
    }
}

// A one-shot item that is gone once used.
public class Action_WarpToBiome : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeleteMe() => PhotonNetwork.Destroy(gameObject);
}

// Using an amulet turns its holder a little more to stone.
public class AmuletBase : MonoBehaviour
{
    public int amuletIndex;

    private void Awake()
    {
        Item item = GetComponent<Item>();
        item.OnPrimaryFinishedCast += () => item.holderCharacter.data.petrifyAmount++;
    }
}

public class BananaPeel : MonoBehaviour { }

public class Dynamite : MonoBehaviour { }

public class Mandrake : MonoBehaviour { }

public class RopeSpool : MonoBehaviour { }

public class ItemParticles : MonoBehaviour { }

public class ItemImpactSFX : MonoBehaviour { }

public class Breakable : MonoBehaviour
{
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_BroadcastBreak() => Destroy(gameObject);
}

// Collision messages come from the acting caller through Host.Collide: the stand-in simulates no contacts.
public class EventOnItemCollision : MonoBehaviour
{
    private bool triggered;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter() => triggered = true;
}

public class CloudFungus : MonoBehaviour
{
    private bool alreadyBroke;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break() => alreadyBroke = true;
}

// A shelf grows where the thrown mushroom lands.
public class ShelfShroom : MonoBehaviour
{
    private bool alreadyBroke;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter()
    {
        if (GetComponent<Item>().itemState == ItemState.Ground) alreadyBroke = true;
    }
}

public class Lantern : MonoBehaviour
{
    private bool lit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleLantern() => lit = !lit;
}

// Ropes hang without physics in the stand-in: placing one leaves nothing to simulate.
public class RopeTier : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRope() { }
}

// Bounces are character movement, which the stand-in does not simulate.
public class MushroomBounceBadgeTracker : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBouncedCharacter(Character character) { }
}

// A thrown snowball bursts on what it hits.
public class Snowball : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter()
    {
        if (GetComponent<Item>().itemState == ItemState.Ground) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay() { }
}

public class ConstructablePreview : MonoBehaviour
{
    public GameObject enableIfValid;
}

// Placing a built item: using the held item shows its preview where it is and constructs it there;
// the preview goes when the construction is finished.
public class Constructable : MonoBehaviour
{
    public ConstructablePreview previewPrefab;
    public ConstructablePreview currentPreview;
    private bool constructing;

    private void Awake() => GetComponent<Item>().OnPrimaryFinishedCast += () =>
    {
        currentPreview = Instantiate(previewPrefab, transform.position, Quaternion.identity);
        constructing = true;
        FinishConstruction();
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishConstruction()
    {
        if (!constructing) return;
        constructing = false;
        if (currentPreview != null) Destroy(currentPreview.gameObject);
        currentPreview = null;
    }
}

// Placeholders in the map for items that are picked up where they lie.
public class FakeItem : MonoBehaviour
{
    public Item realItemPrefab;
    public bool pickedUp;
}

public class SingleItemSpawner : MonoBehaviour
{
    public GameObject prefab;
}

public class PropSpawner_AmuletStatues : MonoBehaviour { }

public class SFX_Instance : ScriptableObject
{
    public SFX_Settings settings = new();

    // Sounds play nothing in the stand-in.
    public void Play(Vector3 position = default) { }
}

[System.Serializable]
public class SFX_Settings
{
    public float volume = 1f, volume_Variation, pitch = 1f, pitch_Variation, spatialBlend = 1f, dopplerLevel = 1f, range = 40f, cooldown;
    public int maxInstances_NOT_IMPLEMENTED;
}

namespace Peak
{
    public class WarpOnThrow : ItemComponent
    {
        private bool warped;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCollisionEnter()
        {
            if (item.itemState == ItemState.Ground) warped = true;
        }

        public override void OnInstanceDataSet() { }
    }
}
