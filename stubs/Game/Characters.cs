// Stand-in for the game's characters (Character, CharacterData, CharacterItems, CharacterAnimations, the ragdoll, Player, MushroomZombie, ...): plain holders with the lifecycle the plug-in hooks.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Character : MonoBehaviourPun
{
    public class CharacterRefs
    {
        public CharacterItems items;
        public CharacterData data;
        public CharacterAnimations animations;
        public CharacterBackpackHandler backpackHandler;
        public CharacterCustomization customization;
        public CharacterAfflictions afflictions;
        public CharacterRagdoll ragdoll;
        public BadgeUnlocker badgeUnlocker;
        public Animator animator;
        public ParticleSystem poof;
        public Bodypart hip, head;
        public Transform rigCreator;
    }

    public class CharacterInput
    {
        public bool pingWasPressed;
    }

    public static List<Character> AllCharacters = new();
    public static Character localCharacter;
    public bool isBot;
    public bool inAirport;
    public bool warping;
    public SFX_Instance[] poofSFX = new SFX_Instance[0];
    public CharacterInput input;
    private CharacterRefs _refs;
    private float fallTime;

    static Character() => StandIn.Host.OnReset += () => { AllCharacters.Clear(); localCharacter = null; };

    // Built from the character's own tree, so every copy of the prefab points at its own parts.
    public CharacterRefs refs => _refs ??= new CharacterRefs
    {
        items = GetComponent<CharacterItems>(), data = GetComponent<CharacterData>(),
        animations = GetComponent<CharacterAnimations>(), backpackHandler = GetComponent<CharacterBackpackHandler>(),
        customization = GetComponent<CharacterCustomization>(), afflictions = GetComponent<CharacterAfflictions>(),
        ragdoll = GetComponent<CharacterRagdoll>(), badgeUnlocker = GetComponentInChildren<BadgeUnlocker>(true),
        animator = GetComponent<Animator>(), poof = GetComponentInChildren<ParticleSystem>(true),
        hip = GetComponent<CharacterRagdoll>().partList.Find(p => p.partType == BodypartType.Hip),
        head = GetComponent<CharacterRagdoll>().partList.Find(p => p.partType == BodypartType.Head),
        rigCreator = transform.Find("Rig"),
    };
    public CharacterData data => refs.data;
    public Player player => isBot ? null : GetComponent<Player>();
    public bool IsLocal => this == localCharacter;
    public Vector3 Center => refs.hip.transform.position;
    public Vector3 Head => refs.head.transform.position;

    public string characterName
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => photonView.Owner?.NickName ?? gameObject.name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        _refs = null;
        input = new CharacterInput();
        AllCharacters.Add(this);
        if (!isBot && photonView.IsMine && localCharacter == null) localCharacter = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => data.fullyConscious = true;

    private void Update()
    {
        RecalculateLookDirections();
        if (fallTime > 0f && (fallTime -= Time.deltaTime) <= 0f) data.fullyConscious = true;
    }

    private void FixedUpdate() => SetRotation();

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RecalculateLookDirections() =>
        data.lookDirection = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f) * Vector3.forward;

    // The body faces the flat look direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetRotation()
    {
        Vector3 flat = Vector3.ProjectOnPlane(data.lookDirection, Vector3.up);
        if (flat.sqrMagnitude > 0.0001f) refs.rigCreator.rotation = Quaternion.LookRotation(flat, Vector3.up);
    }

    // No physics is simulated: a push moves the ragdoll by one fixed step of the force.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForce(Vector3 force, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f) =>
        refs.ragdoll.MoveAllRigsInDirection(force * Random.Range(minRandomMultiplier, maxRandomMultiplier) * Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fall(float seconds, float screenShake = 0f)
    {
        fallTime = Mathf.Max(fallTime, seconds);
        data.fullyConscious = false;
    }

    public void PlayPoofVFX(Vector3 position)
    {
        if (refs.poof != null)
        {
            refs.poof.transform.position = position;
            refs.poof.Play();
        }
        foreach (SFX_Instance sfx in poofSFX) sfx?.Play(position);
    }

    [PunRPC]
    public void OnPickupAccepted(byte slotID) => refs.items.EquipSlot(Optionable<byte>.Some(slotID));

    [PunRPC]
    public void DestroyHeldItemRpc()
    {
        if (data.currentItem != null) Destroy(data.currentItem.gameObject);
        data.currentItem = null;
    }
}

public class CharacterData : MonoBehaviour
{
    public bool dead, isClimbing, isGrounded = true, isReaching, isSprinting, isVineClimbing;
    public bool fullyConscious = true;
    public Vector3 lookDirection = Vector3.forward;
    public Vector2 lookValues;
    public Item currentItem;
    public int climbingSpikeCount;
    public float currentRagdollControll = 1f;
    public int petrifyAmount;
    public bool[] badgeStatus = new bool[0];
    private bool _isSkeleton;
    private bool isInvincible;

    private void Update() => RecalculateInvincibility();

    // The stand-in world has no source of invincibility.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RecalculateInvincibility() => isInvincible = false;
}

public class CharacterItems : MonoBehaviourPun
{
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public SFX_Instance cookSfx;
    private Character character;
    private ItemSlot currentClimbingSpikeItemSlot;

    private void Awake() => character = GetComponent<Character>();

    // Holding a slot spawns its item in the hand; the hammer takes spikes from that slot.
    public void EquipSlot(Optionable<byte> slot)
    {
        character.DestroyHeldItemRpc();
        currentSelectedSlot = slot;
        ItemSlot itemSlot = slot.IsSome ? character.player?.GetItemSlot(slot.Value) : null;
        currentClimbingSpikeItemSlot = itemSlot;
        if (itemSlot == null || itemSlot.IsEmpty()) return;
        Item held = PhotonNetwork.InstantiateItemRoom(itemSlot.prefab.gameObject.name, character.Center, Quaternion.identity, true).GetComponent<Item>();
        held.data = itemSlot.data;
        held.itemState = ItemState.Held;
        held.holderCharacter = character;
        character.data.currentItem = held;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemRpc(byte slotID, Vector3 spawnPosition, ItemInstanceData itemInstanceData)
    {
        ItemSlot slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        if (PhotonNetwork.IsMasterClient)
        {
            Item dropped = PhotonNetwork.InstantiateItemRoom(slot.prefab.gameObject.name, spawnPosition, Quaternion.identity, true).GetComponent<Item>();
            dropped.data = itemInstanceData ?? slot.data;
            dropped.itemState = ItemState.Ground;
        }
        slot.EmptyOut();
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) EquipSlot(Optionable<byte>.None);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HammerClimbingSpike()
    {
        if (currentClimbingSpikeItemSlot == null || currentClimbingSpikeItemSlot.IsEmpty() || character.data.climbingSpikeCount <= 0) return;
        character.data.climbingSpikeCount--;
    }
}

public class CharacterAnimations : MonoBehaviourPun
{
    private const float EmoteLength = 2.5f;
    private bool emoting;
    private float sinceEmoteStart;
    private Character character;

    private void Awake() => character = GetComponent<Character>();

    public void SetAnimatorController(RuntimeAnimatorController controller) => character.refs.animator.runtimeAnimatorController = controller;
    public void SetIdle(int idle) => character.refs.animator.SetFloat("Idle", idle);

    private void PlayEmote(string emoteName) => photonView.RPC(nameof(RPCA_PlayRemove), RpcTarget.All, emoteName, true);

    [PunRPC]
    private void RPCA_PlayRemove(string emoteName, bool isRemote)
    {
        emoting = true;
        sinceEmoteStart = 0f;
        character.refs.animator.Play(emoteName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        sinceEmoteStart += Time.deltaTime;
        if (emoting && sinceEmoteStart >= EmoteLength) emoting = false;
        ConfigureIK();
    }

    // Inverse kinematics is drawing work the stand-in does not do.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfigureIK() { }
}

public class CharacterBackpackHandler : MonoBehaviour
{
    public BackpackOnBackVisuals backpackVisuals;
    private Character character;

    private void Awake() => character = GetComponent<Character>();

    private bool HasBackpack => character.player != null && !character.player.backpackSlot.IsEmpty();

    public BackpackOnBackVisuals activeBackpackVisuals
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => HasBackpack ? backpackVisuals : null;
    }

    // Moves the interactor's held item into this character's backpack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StashInBackpack(Character interactor, byte backpackSlotID)
    {
        CharacterItems items = interactor.refs.items;
        if (!HasBackpack || items.currentSelectedSlot.IsNone) return;
        ItemSlot source = interactor.player.GetItemSlot(items.currentSelectedSlot.Value);
        if (source == null || source.IsEmpty() || !character.player.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData backpack)
            || backpackSlotID >= backpack.itemSlots.Length || !backpack.itemSlots[backpackSlotID].IsEmpty()) return;
        backpack.AddItem(source.prefab, source.data, backpackSlotID);
        source.EmptyOut();
        items.EquipSlot(Optionable<byte>.None);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() => backpackVisuals?.SetViewActive(HasBackpack);
}

public class CharacterAfflictions : MonoBehaviour
{
    public SFX_Instance injuryFire, injurySmall;
}

public enum BodypartType { Hip, Head, Leg_L, Leg_R }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig => GetComponent<Rigidbody>();
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList => GetComponentsInChildren<Bodypart>(true).ToList();

    public void MoveAllRigsInDirection(Vector3 delta)
    {
        // Parts are nested, so only the outermost ones are moved to move each part once.
        foreach (Bodypart part in partList)
            if (part.transform.parent.GetComponentInParent<Bodypart>(true) == null) part.Rig.position += delta;
    }
}

public class BadgeUnlocker : MonoBehaviour
{
    // Badge meshes are drawing; the character's badgeStatus is the state.
    public void BadgeUnlockVisual() { }
}

public static class CharacterStats
{
    public static float unitsToMeters = 1f;
}

public static class CharacterGrabbing
{
    // Only a living teammate on a wall can be pulled up.
    public static bool TargetCanBeHelped(Character target, Character helper) =>
        target != null && target != helper && !target.data.dead && target.data.isClimbing;
}

public class CharacterInteractible : MonoBehaviour, IInteractible
{
    public Character character;
}

public class AnimatedMouth : MonoBehaviour
{
    public Character character;
}

public class IsLookedAt : MonoBehaviour
{
    public AnimatedMouth mouth;
}

public class PointPinger : MonoBehaviour
{
    private const float Cooldown = 1f;
    public Character character;
    private float _timeLastPinged = float.NegativeInfinity;

    private void Awake() => character = GetComponent<Character>();

    // Pings the surface the camera looks at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!character.photonView.IsMine || !character.input.pingWasPressed || MainCamera.instance == null
            || Time.time < _timeLastPinged + Cooldown) return;
        Transform cam = MainCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 100f)) return;
        _timeLastPinged = Time.time;
        character.photonView.RPC(nameof(ReceivePoint_Rpc), RpcTarget.All, hit.point, hit.normal);
    }

    private void LateUpdate() => character.input.pingWasPressed = false;

    // The ping marker is drawing.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceivePoint_Rpc(Vector3 point, Vector3 hitNormal) { }
}

// The player's inventory; it lives on the player's character, bots have none.
public class Player : MonoBehaviourPun
{
    public ItemSlot[] itemSlots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;
    public Character character => GetComponent<Character>();

    private void Awake()
    {
        itemSlots = new ItemSlot[] { new(0), new(1), new(2) };
        backpackSlot = new BackpackSlot(3);
        tempFullSlot = new ItemSlot(250);
    }

    public ItemSlot GetItemSlot(byte slotID) => slotID switch
    {
        < 3 => itemSlots[slotID],
        3 => backpackSlot,
        250 => tempFullSlot,
        _ => null,
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out byte slotID)
    {
        slotID = 0;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        ItemSlot slot = itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (slot == null) return false;
        slotID = slot.itemSlotID;
        slot.SetItem(prefab, instanceData ?? new ItemInstanceData(System.Guid.NewGuid()));
        return true;
    }

    public void EmptySlot(Optionable<byte> slot, bool syncNetwork)
    {
        if (slot.IsSome) GetItemSlot(slot.Value)?.EmptyOut();
    }

    // Sent to the other clients only; the stand-in's room has no other client to receive it.
    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync) { }
}

public static class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters() => Character.AllCharacters.Where(c => c != null && !c.isBot).ToList();
}

public class MushroomZombie : MonoBehaviourPun
{
    public enum State { Chasing, Cooking }
    public State currentState;
    private bool _isMushroomMan;
    private Character character;

    public bool isMushroomMan
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _isMushroomMan;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        character = GetComponent<Character>();
        ZombieManager.Instance.RegisterZombie(this);
        currentState = State.Chasing;
    }

    // The master dresses the zombie like a random scout.
    private void Start()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        Customization c = Singleton<Customization>.Instance;
        photonView.RPC(nameof(RPC_SetOutfit), RpcTarget.All, Random.Range(0, c.skins.Length), Random.Range(0, c.fits.Length), Random.Range(0, c.hats.Length));
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetOutfit(int skin, int outfit, int hat) =>
        character.refs.customization.refs.Apply(new CharacterCustomizationData { currentSkin = skin, currentOutfit = outfit, currentHat = hat });

    private void SetMushroomMan()
    {
        _isMushroomMan = true;
        character.refs.customization.refs.SetMushroomMan(true);
    }

    // Zombie AI is not rebuilt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class ZombieManager : MonoBehaviour
{
    private static ZombieManager instance;
    private readonly List<MushroomZombie> zombies = new();

    public static ZombieManager Instance => instance != null ? instance : instance = new GameObject("ZombieManager").AddComponent<ZombieManager>();

    public void RegisterZombie(MushroomZombie zombie) { if (!zombies.Contains(zombie)) zombies.Add(zombie); }
    public void DeRegisterZombie(MushroomZombie zombie) => zombies.Remove(zombie);
}
