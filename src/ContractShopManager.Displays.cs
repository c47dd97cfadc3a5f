/*
 * Places shop goods on open luggage displays, tracks them by Photon view ID, and keeps every
 * client's copy of the departure shop in step through one JSON room property. The host spawns
 * room-owned luggage tagged with a marker and opens it with a buffered RPC. When a client reports
 * the luggage opened, a coroutine fades the lid and moves its colliders out of raycasts. The host
 * publishes coins, contracts, containers and each display's pose. Other clients apply that state
 * only once every referenced object exists, rebuilding or pruning their display registry to match.
 * RemoveDisplay and SafeDestroy are the shared teardown path for displays, containers and the
 * keeper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.UI;

namespace BingBongContracts;

internal sealed partial class ContractShopManager : MonoBehaviour
{
    /// <summary>
    /// Adjusts the pose of prefabs that would otherwise sit awkwardly once already placed; unlisted
    /// names are left untouched. Successive rotations compound, so their order matters: an amulet
    /// is first turned so its mesh child's forward points along the container's up, then yawed by a
    /// per-name angle, then lifted.
    /// </summary>
    private static void ApplySpecialDisplayPose(Item item, string prefabName, Luggage container)
    {
        // These four share one pose and return early so the switch below never also applies to
        // them.
        if (prefabName == "Bugle" || prefabName == "Bugle_Magic" || prefabName == "Bugle_Scoutmaster Variant" || prefabName == "Megaphone")
        {
            RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(-90f, container.transform.right));
            RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(90f, container.transform.forward));
            item.transform.position += container.transform.up * 0.16f;
            return;
        }

        switch (prefabName)
        {
            case "Egg":
            case "EggRaven":
                // Transform.Rotate turns about the item's own pivot, unlike
                // RotateDisplayItemAroundCenter, so the egg's bounds centre can shift.
                item.transform.Rotate(container.transform.right, -90f, Space.World);
                break;
            case "Amulet_Clone":
            case "Amulet_InfiniteStamina":
            case "Amulet_SuperJump":
            case "Amulet_Healing":
                Transform amuletCord = item.GetComponentInChildren<MeshRenderer>().transform;
                RotateDisplayItemAroundCenter(item, Quaternion.FromToRotation(amuletCord.forward, container.transform.up));
                if (prefabName == "Amulet_InfiniteStamina") RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(175f, container.transform.up));
                else if (prefabName == "Amulet_Healing") RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(-35f, container.transform.up));
                else if (prefabName == "Amulet_SuperJump") RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(-15f, container.transform.up));
                else if (prefabName == "Amulet_Clone") RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(-15f, container.transform.up));
                item.transform.position += container.transform.up * PlacementSurfaceClearance;
                break;
            case "ScoutEffigy":
                RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(180f, item.transform.up));
                item.transform.position += container.transform.up * PlacementSurfaceClearance;
                break;
            case "BingBong":
                RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(180f, item.transform.up));
                break;
            case "Mandrake":
                item.transform.Rotate(container.transform.forward, 180f, Space.World);
                // After the 180 degree flip about forward, the mandrake is nudged along that same
                // axis.
                item.transform.position += container.transform.forward * PlacementSupportTolerance;
                break;
            case "BounceShroom":
            case "CloudFungus":
            case "ShelfShroom":
                // FromToRotation stands the mushroom upright relative to the luggage, whatever its
                // prefab orientation.
                RotateDisplayItemAroundCenter(item, Quaternion.FromToRotation(item.transform.up, container.transform.up));
                break;
            case "Item_Honeycomb":
                RotateDisplayItemAroundCenter(item, Quaternion.FromToRotation(item.transform.up, container.transform.up));
                RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(180f, container.transform.up));
                break;
            case "Item_Coconut_half":
                RotateDisplayItemAroundCenter(item, Quaternion.AngleAxis(180f, container.transform.right));
                break;
        }
    }

    /// <summary>
    /// Rotates about the current bounds centre rather than the transform origin, so the visible
    /// centre stays fixed. Example: pivot at (0,0,0), item origin at (1,0,0), 90 degrees about
    /// world up gives a new origin of (0,0,-1), with the centre unchanged.
    /// </summary>
    private static void RotateDisplayItemAroundCenter(Item item, Quaternion deltaRotation)
    {
        // Bounds are recomputed on each call, so chained calls each pivot on the centre left by
        // the previous rotation.
        Vector3 pivot = HelperFunctions.GetTotalBounds(item.gameObject).center;
        Vector3 offset = item.transform.position - pivot;
        item.transform.rotation = deltaRotation * item.transform.rotation;
        item.transform.position = pivot + deltaRotation * offset;
    }

    /// <summary>
    /// Any luggage name outside the five listed throws, so callers must only pass these exact
    /// prefab names.
    /// </summary>
    private static Vector2 GetDisplayLuggageFootprint(Luggage luggage) =>
        luggage.gameObject.name switch
        {
            "LuggageSmall" => new Vector2(0.985f, 0.625f),
            "LuggageBig" => new Vector2(1.23f, 0.7566f),
            "LuggageAncient" => new Vector2(1.147f, 0.8441f),
            "LuggageEpic" => new Vector2(1.23f, 0.7566f),
            "LuggageClown" => new Vector2(1.23f, 0.7567f),
            _ => throw new ArgumentException($"Unsupported display luggage: {luggage.gameObject.name}")
        };

    /// <summary>
    /// Prefix match, ignoring case, so any name that begins with LuggageClown counts.
    /// </summary>
    private static bool IsClownLuggage(Luggage luggage) =>
        luggage.gameObject.name.StartsWith("LuggageClown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rotates the point (x, z) by yaw (radians) and negates both axes. Example: yaw 0 maps (1,0)
    /// to (-1,0); yaw pi/2 (sin 1, cos 0) maps (1,0) to (0,1).
    /// </summary>
    private static Vector2 GetFootprintPoint(float x, float z, float yaw)
    {
        float sin = Mathf.Sin(yaw);
        float cos = Mathf.Cos(yaw);
        return new Vector2(-x * cos - z * sin, x * sin - z * cos);
    }

    /// <summary>
    /// Instantiation data is the marker plus the ghost flag; IsDisplayLuggage recognises display
    /// luggage by exactly this two-element shape.
    /// </summary>
    private Luggage SpawnDisplayLuggage(DisplayLuggagePlan plan, bool ghost) =>
        PhotonNetwork.InstantiateRoomObject(
            $"0_Items/{plan.Prefab.name}",
            plan.Position,
            plan.Rotation,
            0,
            new object[] { DisplayLuggageMarker, ghost }).GetComponent<Luggage>();

    private void OpenDisplayLuggage(Luggage luggage, bool spawnItems)
    {
        // AllBuffered keeps the open call in the room buffer, so players who join later also see
        // the luggage opened.
        luggage.GetComponent<PhotonView>().RPC(nameof(Luggage.OpenLuggageRPC), RpcTarget.AllBuffered, spawnItems);
    }

    internal void DisplayLuggageOpened(Luggage luggage)
    {
        StartCoroutine(FadeLuggageLid(luggage, luggage.timeToOpen));
    }

    /// <summary>
    /// Waits for the luggage's open time, fades the lid from opaque to DisplayLidOpacity over the
    /// open clip's length, then sets every collider to the Ignore Raycast layer. Default-mask
    /// raycasts then skip the luggage shell.
    /// </summary>
    private IEnumerator FadeLuggageLid(Luggage luggage, float delay)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        // The luggage can also be destroyed during the open delay.
        if (luggage == null) yield break;
        float duration = GetAnimationDuration(luggage.GetComponent<Animator>(), "Luggage_Open", 0.5f);
        // The null check in the loop condition stops the fade if the luggage is destroyed
        // mid-fade.
        for (float time = 0f; luggage != null && time < duration; time += Time.deltaTime)
        {
            SetLuggageLidOpacity(luggage, Mathf.Lerp(1f, DisplayLidOpacity, time / duration));
            yield return null;
        }
        if (luggage == null) yield break;
        // The loop exits before time reaches duration, so the final opacity is set explicitly.
        SetLuggageLidOpacity(luggage, DisplayLidOpacity);
        int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
        foreach (Collider collider in luggage.GetComponentsInChildren<Collider>(true))
            collider.gameObject.layer = ignoreRaycastLayer;
    }

    /// <summary>
    /// Returns the named clip's length, clamped to at least 0.01 so the caller's time / duration
    /// never divides by zero. Falls back when there is no controller or no clip of that name.
    /// </summary>
    private static float GetAnimationDuration(Animator animator, string clipName, float fallback)
    {
        AnimationClip[] clips = animator.runtimeAnimatorController?.animationClips;
        if (clips != null)
            for (int i = 0; i < clips.Length; i++)
                if (clips[i].name == clipName) return Mathf.Max(0.01f, clips[i].length);
        return fallback;
    }

    /// <summary>
    /// Clown luggage is handled by splitting its skinned mesh; other luggage fades every material
    /// under the luggage/Lid child, and luggage with neither is left unchanged.
    /// </summary>
    private static void SetLuggageLidOpacity(Luggage luggage, float opacity)
    {
        if (TrySetClownLidOpacity(luggage, opacity)) return;
        Transform lid = luggage.transform.Find("luggage/Lid");
        if (lid == null) return;
        foreach (Renderer renderer in lid.GetComponentsInChildren<Renderer>(true))
            foreach (Material material in renderer.materials)
                SetMaterialOpacity(material, opacity);
    }

    /// <summary>
    /// On the first call, bakes the skinned mesh in its fully open pose, splits each submesh's
    /// triangles into body and lid, and swaps the skinned renderer for a static MeshFilter and
    /// MeshRenderer. Later calls see the disabled skinned renderer and only adjust the lid
    /// materials.
    /// </summary>
    private static bool TrySetClownLidOpacity(Luggage luggage, float opacity)
    {
        SkinnedMeshRenderer source = luggage.transform.Find("ClownLuggage/ClownBase")?.GetComponent<SkinnedMeshRenderer>();
        if (source == null) return false;
        MeshRenderer sourceMeshRenderer = source.GetComponent<MeshRenderer>();
        if (!source.enabled && sourceMeshRenderer != null)
        {
            Material[] materials = sourceMeshRenderer.materials;
            // The lid submeshes were appended after the body ones, so the lid materials are the
            // second half. Example: 2 original submeshes give 4 materials, and indices 2 and 3 are
            // the lid.
            for (int i = materials.Length / 2; i < materials.Length; i++) SetMaterialOpacity(materials[i], opacity);
            return true;
        }

        Animator animator = luggage.GetComponent<Animator>();
        // Bake the fully opened geometry before splitting the lid from the lower body.
        animator.Play("Luggage_Open", 0, 1f);
        // Update(0) applies the open pose immediately, so BakeMesh captures the opened geometry
        // rather than the current frame.
        animator.Update(0f);
        Mesh sourceMesh = new();
        source.BakeMesh(sourceMesh);
        int subMeshCount = sourceMesh.subMeshCount;
        // Doubling the count reserves slot subMesh + subMeshCount for each submesh's lid
        // triangles.
        sourceMesh.subMeshCount = subMeshCount * 2;
        Material[] sourceMaterials = source.materials;
        Material[] combinedMaterials = new Material[subMeshCount * 2];
        for (int subMesh = 0; subMesh < subMeshCount; subMesh++)
        {
            int[] triangles = sourceMesh.GetTriangles(subMesh);
            List<int> body = new(triangles.Length);
            List<int> lid = new();
            for (int i = 0; i < triangles.Length; i += 3)
                (IsClownLidTriangle(subMesh, i / 3) ? lid : body).AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 2] });
            sourceMesh.SetTriangles(body, subMesh);
            sourceMesh.SetTriangles(lid, subMesh + subMeshCount);
            combinedMaterials[subMesh] = sourceMaterials[subMesh];
            // The lid gets its own material copy so changing its opacity leaves the body's
            // material opaque.
            combinedMaterials[subMesh + subMeshCount] = new Material(sourceMaterials[subMesh]);
            SetMaterialOpacity(combinedMaterials[subMesh + subMeshCount], opacity);
        }
        source.enabled = false;
        source.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceMesh;
        source.gameObject.AddComponent<MeshRenderer>().sharedMaterials = combinedMaterials;
        return true;
    }

    /// <summary>
    /// Classifies a triangle of the baked clown mesh as lid by fixed index ranges per submesh;
    /// submesh 1 uses one set of ranges and every other submesh uses another.
    /// </summary>
    private static bool IsClownLidTriangle(int subMesh, int triangle)
    {
        return subMesh == 1
            ? (triangle >= 108 && triangle <= 281) || (triangle >= 382 && triangle <= 555)
            : (triangle >= 2 && triangle <= 3) ||
              (triangle >= 6 && triangle <= 7) || (triangle >= 400 && triangle <= 987) ||
              (triangle >= 1072 && triangle <= 1153) || (triangle >= 1538 && triangle <= 1969) ||
              (triangle >= 2054 && triangle <= 2187) || (triangle >= 2240 && triangle <= 2251) ||
              (triangle >= 2304 && triangle <= 2367);
    }

    /// <summary>
    /// Uses an _Opacity property when the shader has one. Otherwise it sets the alpha of
    /// _BaseColor, or _Color if there is no _BaseColor, and switches the material to alpha blending
    /// with depth writes off in the transparent render queue, since changing the alpha alone would
    /// not blend.
    /// </summary>
    private static void SetMaterialOpacity(Material material, float opacity)
    {
        if (material.HasProperty("_Opacity"))
        {
            material.SetFloat("_Opacity", opacity);
            return;
        }

        string colorProperty = material.HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        Color color = material.GetColor(colorProperty);
        color.a = opacity;
        material.SetColor(colorProperty, color);
        material.SetFloat("_Surface", 1f);
        material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_ZWrite", 0f);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }

    private static Luggage LoadLuggagePrefab(string path)
    {
        // Caches each loaded prefab by path, so Resources.Load runs once per path.
        if (luggagePrefabs.TryGetValue(path, out Luggage luggage)) return luggage;
        luggage = Resources.Load<GameObject>(path).GetComponent<Luggage>();
        luggagePrefabs.Add(path, luggage);
        return luggage;
    }

    private string ChooseRandomLuggagePath()
    {
        // Ancient luggage is chosen 30% of the time; the other four are equally likely in the
        // remaining 70%, at 17.5% each.
        if (random.NextDouble() < 0.3) return "0_Items/LuggageAncient";
        return random.Next(4) switch
        {
            0 => "0_Items/LuggageSmall",
            1 => "0_Items/LuggageBig",
            2 => "0_Items/LuggageEpic",
            _ => "0_Items/LuggageClown",
        };
    }

    private void RegisterDisplay(CampShop shop, Item item, ShopProduct product, ContractOffer contractOffer, 
        int spotIndex = 0, int saleCount = 1, Luggage container = null, BlindBoxOffer? blindBox = null, int blindBoxIndex = -1,
        SpecialDisplayType specialType = SpecialDisplayType.None)
    {
        // The registry is keyed by view ID, so registering an item whose ID is already present
        // replaces the earlier entry.
        var display = new DisplayItem(item, product, contractOffer, shop, spotIndex, saleCount, container, blindBox, blindBoxIndex, specialType);
        displays[item.photonView.ViewID] = display;
        // The item is put into its protected display state as part of registration.
        PrepareProtectedDisplay(item);
        shop.Displays.Add(display);
        if (contractOffer is { State: ContractState.Offered })
            SetDisplayHighlight(display, false);
    }

    /// <summary>
    /// Unregisters a display from both the view-ID map and the shop list. When destroy is true it
    /// also removes the item, possibly after a paper-burn effect; when false the item stays in the
    /// world.
    /// </summary>
    private void RemoveDisplay(DisplayItem display, bool destroy, PaperBurnStyle burnStyle = PaperBurnStyle.None)
    {
        if (ReferenceEquals(hoveredDisplay, display)) hoveredDisplay = null;
        // Only a guidebook destroyed with the forfeit burn hands its highlight overlays off
        // instead of destroying them at once.
        bool forfeitGuidebook = destroy && burnStyle == PaperBurnStyle.Forfeit && display.Item is Guidebook;
        if (display.HighlightOverlays != null)
        {
            for (int i = 0; i < display.HighlightOverlays.Count; i++)
            {
                if (display.HighlightOverlays[i] == null) continue;
                // When the item is kept and already burning, its overlays are left in place for
                // the burn to finish.
                if (!destroy && display.Item != null && display.Item.GetComponent<PaperBurnDissolveEffect>() is { IsBurning: true }) continue;
                // If the handoff is refused, the overlay is destroyed immediately instead.
                if (!forfeitGuidebook || !display.HighlightOverlays[i].BeginForfeitBurnHandoff(1.378f))
                    SafeDestroy(display.HighlightOverlays[i].gameObject);
            }
        }
        displays.Remove(display.ViewId);
        display.Shop.Displays.Remove(display);
        if (destroy && display.Item != null)
        {
            Item item = display.Item;
            if (burnStyle != PaperBurnStyle.None && item is Guidebook guidebook)
            {
                // Colliders are disabled first so the guidebook cannot be interacted with while it
                // burns.
                foreach (Collider itemCollider in item.GetComponentsInChildren<Collider>(true)) itemCollider.enabled = false;
                Color burnColor = burnStyle == PaperBurnStyle.Gold ? TicketBurnColor : ForfeitBurnColor;
                // When the effect starts, destruction moves into its completion callback, so the
                // method returns here; otherwise the item is destroyed directly below.
                if (PaperBurnDissolveEffect.TryPlay(guidebook, burnColor, () => SafeDestroy(item.gameObject), burnStyle == PaperBurnStyle.Forfeit))
                    return;
            }
            SafeDestroy(item.gameObject);
        }
    }

    private void ClearDepartureDisplays(CampShop shop)
    {
        // RemoveDisplay mutates shop.Displays, so iterate over a snapshot.
        foreach (DisplayItem display in shop.Displays.ToArray())
            RemoveDisplay(display, true);
        // Each container is also dropped from luggageSpawnLayouts before it is destroyed, so no
        // layout entry refers to a destroyed container.
        foreach (Luggage luggage in shop.Containers)
            if (luggage != null)
            {
                luggageSpawnLayouts.Remove(luggage);
                SafeDestroy(luggage.gameObject);
            }
        shop.Containers.Clear();
        // The shop is left with no containers and its stock locked.
        shop.StockState = ShopStockState.Locked;
    }

    private void DestroyShop(CampShop shop)
    {
        // Displays are cleared first, and the keeper's orbit items are cleared before the keeper
        // itself is destroyed.
        ClearDepartureDisplays(shop);
        if (shop.Npc != null) shop.Npc.GetComponent<KeeperRecycleOrbitDisplay>()?.ClearHostItems();
        SafeDestroy(shop.Npc);
        // Reference comparison clears departureShop only when this exact shop is the departure
        // shop.
        if (ReferenceEquals(departureShop, shop)) departureShop = null;
    }

    private static void EnsureItemData(Item item)
    {
        // Existing data is kept; only items without data get a fresh GUID, which is then sent to
        // every client.
        if (item.data != null) return;
        item.data = new ItemInstanceData(Guid.NewGuid());
        item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, item.data);
    }

    private void SafeDestroy(GameObject gameObject)
    {
        if (gameObject == null) return;
        var view = gameObject.GetComponent<PhotonView>();
        // Networked objects with an assigned view (non-zero ID) go through PhotonNetwork.Destroy
        // while in a room so all clients remove them; anything else is destroyed locally.
        if (view != null && view.ViewID != 0 && PhotonNetwork.InRoom) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }

    internal bool IsShopItem(Item item) => displays.ContainsKey(item.photonView.ViewID);

    internal bool IsDisplayLuggage(Luggage luggage)
    {
        object[] data = luggage.GetComponent<PhotonView>().InstantiationData;
        // Matches the two-element instantiation data written by SpawnDisplayLuggage.
        return data != null && data.Length == 2 && data[0] is string marker && marker == DisplayLuggageMarker;
    }

    /// <summary>
    /// The host serialises its state into the room property and writes it only when the JSON
    /// differs from what is already there. Other clients apply a new JSON string and record it only
    /// after ApplyNetworkState succeeds, so a state that fails to apply is retried on a later call.
    /// </summary>
    private void SyncNetworkState()
    {
        Room room = PhotonNetwork.CurrentRoom;
        string json = room.CustomProperties[NetworkStateKey] as string;
        if (IsHost)
        {
            // Shop details below are added only while a run is active and the departure shop has a
            // keeper.
            var state = new NetworkShopState { active = runActive, balance = coins, serial = coinChangeSerial, amount = lastCoinChangeAmount, penalty = lastCoinChangeWasPenalty, ticket = helicopterTicketPurchased, greedy = GreedyAscentRuntime.Active };
            if (runActive)
            {
                // Contracts are published with their user field set to null.
                foreach (ContractOffer offer in contracts) { var saved = CaptureContract(offer); saved.user = null; state.contracts.Add(saved); }
                CampShop shop = departureShop;
                if (shop?.Npc != null)
                {
                    state.keeper = shop.Inventory.photonView.ViewID; state.shopId = shop.ShopId;
                    state.variant = (int)shop.Variant; state.region = (int)shop.Region; state.progress = shop.Progress; state.stock = (int)shop.StockState;
                    // Destroyed containers are left out, and display indices count the published ones.
                    List<Luggage> containers = shop.Containers.FindAll(luggage => luggage != null);
                    // state.containers follows the filtered list, so each display's container
                    // index points into it. Example: Containers [A, null, B] publish as [A, B],
                    // and a display in B gets index 1.
                    foreach (Luggage luggage in containers) state.containers.Add(luggage.GetComponent<PhotonView>().ViewID);
                    bool teamHasGreedySash = TeamHasGreedySash();
                    foreach (DisplayItem display in shop.Displays)
                    {
                        Item item = display.Item; Vector3 pos = item.transform.position; Quaternion rot = item.transform.rotation; Vector3 sc = item.transform.localScale;
                        // The price is computed per display with the team's greedy-sash status,
                        // and the product is marked discounted if it already was or if the sash
                        // applies.
                        state.displays.Add(new NetworkDisplay { view = display.ViewId, contract = display.Contract?.Id ?? -1,
                            price = display.Product == null ? 0 : GetPurchasePrice(display.Product, teamHasGreedySash), product = display.Product != null, discounted = display.Product != null && (display.Product.Discounted || teamHasGreedySash),
                            special = (int)display.SpecialType,
                            container = display.Container == null ? -1 : containers.IndexOf(display.Container),
                            pose = new[] { pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w, sc.x, sc.y, sc.z } });
                    }
                }
            }
            string serialized = JsonConvert.SerializeObject(state);
            if (serialized != json) room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [NetworkStateKey] = serialized });
            return;
        }
        // Clients skip states they already applied, and skip while loading, without a local
        // character, in the airport or without a map.
        if (json == null || json == lastAppliedNetworkState || LoadingScreenHandler.loading ||
            Character.localCharacter == null || Character.localCharacter.inAirport || !MapHandler.Exists) return;
        var sync = JsonConvert.DeserializeObject<NetworkShopState>(json);
        if (sync != null && ApplyNetworkState(sync)) lastAppliedNetworkState = json;
    }

    /// <summary>
    /// Returns false without changing anything if any keeper, container or display view is missing
    /// or malformed, so a partly replicated state waits until all its objects exist. Otherwise it
    /// copies the run values, rebuilds contracts and reconciles the shop and its displays.
    /// </summary>
    private bool ApplyNetworkState(NetworkShopState state)
    {
        GameObject keeper = null;
        if (state.keeper != 0)
        {
            keeper = PhotonView.Find(state.keeper)?.gameObject;
            if (keeper == null || keeper.GetComponent<ShopBackpackInventory>()?.Visual == null) return false;
            foreach (int viewId in state.containers) { var containerView = PhotonView.Find(viewId); if (containerView == null || containerView.GetComponent<Luggage>() == null) return false; }
            foreach (NetworkDisplay saved in state.displays)
            {
                var view = PhotonView.Find(saved.view);
                if (view == null || view.GetComponent<Item>()?.data == null) return false;
                if (saved.pose == null || saved.pose.Length < 10) return false;
                // -1 means no container; any other index must fall inside the published container
                // list.
                if (saved.container < -1 || saved.container >= state.containers.Count) return false;
            }
        }
        // Feedback plays only when a run was already active, an earlier state was applied and this
        // state stays active, so the first sync after joining makes no sounds.
        if (runActive && lastAppliedNetworkState != null && state.active)
        {
            // A changed serial means a new coin change: a positive amount plays the gain feedback,
            // otherwise a penalty flag plays the penalty feedback.
            if (state.serial != coinChangeSerial)
            {
                if (state.amount > 0) PlayMoneyGainFeedback();
                else if (state.penalty) PlayDefaultPenaltyFeedback();
            }
            foreach (ContractSave saved in state.contracts)
            {
                // Compares against the contracts held before this update, so this must run before
                // contracts.Clear below.
                ContractOffer before = contracts.Find(offer => offer.Id == saved.id);
                if (before != null && !before.Completed && saved.state == (int)ContractState.Completed) PlayTaskCompletedFeedback();
                if (before != null && !before.SpecialFailed && saved.failed) PlayTaskFailedFeedback();
            }
        }
        runActive = state.active;
        coins = state.balance;
        coinChangeSerial = state.serial;
        lastCoinChangeAmount = state.amount;
        lastCoinChangeWasPenalty = state.penalty;
        helicopterTicketPurchased = state.ticket;
        GreedyAscentRuntime.SetActive(state.greedy);
        contracts.Clear();
        foreach (ContractSave saved in state.contracts) contracts.Add(RestoreContract(saved));
        // The shop is rebuilt when a keeper appears, disappears or changes. All displays are
        // unregistered first without destroying their items, iterating a copy because
        // RemoveDisplay edits the map.
        if (departureShop == null ? keeper != null : (keeper == null || departureShop.Npc != keeper))
        {
            foreach (DisplayItem display in new List<DisplayItem>(displays.Values)) RemoveDisplay(display, false);
            // A client-side shop is created with no layout plans; its containers and displays come
            // from the state below.
            departureShop = keeper == null ? null : new CampShop(state.shopId, keeper, keeper.GetComponent<ShopBackpackInventory>(), (NpcVariant)state.variant, Array.Empty<DisplayLuggagePlan>());
        }
        if (keeper == null) return true;
        CampShop shop = departureShop;
        shop.Region = (RouteRegion)state.region;
        shop.Progress = state.progress;
        shop.StockState = (ShopStockState)state.stock;
        shop.Containers.Clear();
        foreach (int viewId in state.containers) shop.Containers.Add(PhotonView.Find(viewId).GetComponent<Luggage>());
        var seen = new HashSet<int>();
        foreach (NetworkDisplay saved in state.displays)
        {
            seen.Add(saved.view);
            // The views were already checked above, so these Find calls are expected to succeed.
            var item = PhotonView.Find(saved.view).GetComponent<Item>();
            ContractOffer contract = saved.contract == -1 ? null : contracts.Find(offer => offer.Id == saved.contract);
            // Products are rebuilt from the host's price and discount flag rather than recomputed
            // locally.
            ShopProduct product = saved.product ? new ShopProduct(item, saved.price, saved.discounted) : null;
            float[] pose = saved.pose;
            item.transform.SetPositionAndRotation(new Vector3(pose[0], pose[1], pose[2]), new Quaternion(pose[3], pose[4], pose[5], pose[6]));
            item.transform.localScale = new Vector3(pose[7], pose[8], pose[9]);
            // Known displays only get their product and contract refreshed; new ones are
            // registered, and ticket or gift items get their poof effect once, on first
            // registration.
            if (displays.TryGetValue(saved.view, out DisplayItem existing)) { existing.Product = product; existing.Contract = contract; }
            else
            {
                var specialType = (SpecialDisplayType)saved.special;
                RegisterDisplay(shop, item, product, contract, container: saved.container == -1 ? null : shop.Containers[saved.container], specialType: specialType);
                if (saved.special == (int)SpecialDisplayType.HelicopterTicket)
                {
                    BingBongContractPageVisual.AttachTicket((Guidebook)item);
                    PlayGoldenPoof(keeper.GetComponent<Character>(), item.Center());
                }
                else if (GiftItemRegistry.IsGift(item))
                {
                    keeper.GetComponent<Character>().PlayPoofVFX(item.Center());
                }
            }
            if (item is Guidebook guidebook && contract is { Accepted: true })
                BingBongContractPageVisual.Attach(guidebook, contract);
        }
        // Displays the host no longer publishes are unregistered without destroying their items; a
        // snapshot is iterated because RemoveDisplay edits shop.Displays.
        foreach (DisplayItem display in shop.Displays.ToArray()) if (!seen.Contains(display.ViewId)) RemoveDisplay(display, false);
        return true;
    }

    /// <summary>
    /// Marks the item as held and disables any Mandrake, RopeSpool or RopeTier component, which
    /// stops their Unity update callbacks while the item is on display.
    /// </summary>
    internal static void PrepareProtectedDisplay(Item item)
    {
        item.itemState = ItemState.Held;
        Mandrake mandrake = item.GetComponent<Mandrake>();
        if (mandrake != null) mandrake.enabled = false;
        RopeSpool ropeSpool = item.GetComponent<RopeSpool>();
        if (ropeSpool != null) ropeSpool.enabled = false;
        RopeTier ropeTier = item.GetComponent<RopeTier>();
        if (ropeTier != null) ropeTier.enabled = false;
    }

    /// <summary>
    /// An item counts as protected when it is a registered display, an orbit hover target, or is
    /// currently burning.
    /// </summary>
    internal bool IsProtectedDisplay(Item item) => IsShopItem(item) || item.GetComponent<RecycleOrbitHoverTarget>() != null || item.GetComponent<PaperBurnDissolveEffect>() is { IsBurning: true };

    internal bool HasPendingRestore => pendingRestore != null;

    /// <summary>
    /// Only the host saves, only during an active run, and never while the departure shop is in the
    /// Peak region. With deferral set, the path is stored for a later write instead of writing now.
    /// Failures are logged rather than thrown.
    /// </summary>
    internal void SaveQuicksaveState()
    {
        if (!runActive || !IsHost || RunManager.Instance == null) return;
        CampShop shop = departureShop;
        if (shop?.Region == RouteRegion.Peak) return;
        try
        {
            string path = NativeSnapshotPath();
            if (deferQuicksaveState) { pendingSnapshotPath = path; return; }
            WriteSnapshot(path);
        }
        catch (Exception ex) { log.LogError($"Failed to save BingBong quicksave state: {ex}"); }
    }

    internal void DeferCampfireQuicksave() => deferQuicksaveState = true;
}
