/*
 * Shows the items a character offers for recycling as small translucent copies orbiting above its
 * head. The master client receives the wanted slot and item pairs, spawns one networked room item
 * per pair, and broadcasts a buffered list of their view IDs. Every client then binds those IDs to
 * local items, restyles them with a shared preview material and a hover price, and spaces them
 * evenly on a circle. Orbit angle and spin come from PhotonNetwork.Time, so clients place items
 * alike without sending positions.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BingBongContracts;

/// <summary>
/// Marker added to each orbiting item; Price holds the recycle value computed for the current shop
/// progress.
/// </summary>
internal sealed class RecycleOrbitHoverTarget : MonoBehaviour
{
    internal int Price { get; set; }
}

internal static class PlacementPreviewMaterialSource
{
    private const string RecycleShaderName = "BingBongContracts/RecyclePreview";
    private const float RecycleOpacity = 0.8f;
    private static Material vanillaPreviewMaterial;
    private static Material orbitMaterial;
    private static Material ancientOrbitMaterial;

    /// <summary>
    /// Returns the cached material once it is built. Until both the preview material and the
    /// bundled shader are found, it returns null without caching, so later calls retry.
    /// </summary>
    internal static Material GetOrbitMaterial()
    {
        if (orbitMaterial != null)
            return orbitMaterial;
        var preview = FindVanillaValidPreviewMaterial();
        if (preview == null)
            return null;
        var shader = DisplayHighlightResources.LoadBundledAsset<Shader>(RecycleShaderName);
        if (shader == null)
            return null;
        orbitMaterial = new Material(shader)
        {
            name = "ItemPreviewValid (Recycle Orbit)",
            hideFlags = HideFlags.HideAndDontSave
        };
        // Only the preview colour is carried over, with alpha forced to 1; transparency comes from
        // _Opacity at 0.8 instead.
        if (preview.HasProperty("_Color0"))
        {
            var color = preview.GetColor("_Color0");
            color.a = 1f;
            orbitMaterial.SetColor("_Color0", color);
        }
        orbitMaterial.SetFloat("_Opacity", RecycleOpacity);
        return orbitMaterial;
    }

    /// <summary>
    /// Built from the common material, so it also returns null until that material exists.
    /// </summary>
    internal static Material GetAncientOrbitMaterial()
    {
        var common = GetOrbitMaterial();
        if (common == null)
            return null;
        if (ancientOrbitMaterial != null)
            return ancientOrbitMaterial;
        ancientOrbitMaterial = new Material(common)
        {
            name = "ItemPreviewValid (Recycle Orbit Ancient)",
            hideFlags = HideFlags.HideAndDontSave
        };
        var color = common.GetColor("_Color0");
        // Greyscale at the brightest channel: a colour of (0.2, 0.9, 0.4) becomes (0.9, 0.9, 0.9,
        // 1).
        float brightness = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        ancientOrbitMaterial.SetColor("_Color0",
            new Color(brightness, brightness, brightness, 1f));
        return ancientOrbitMaterial;
    }

    private static Material FindVanillaValidPreviewMaterial()
    {
        if (vanillaPreviewMaterial != null)
            return vanillaPreviewMaterial;
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets; the first non-null
        // shared material under any preview's enableIfValid object is cached and reused.
        foreach (var constructable in Resources.FindObjectsOfTypeAll<Constructable>())
        {
            var preview = constructable?.previewPrefab?.enableIfValid;
            if (preview == null) continue;
            foreach (var renderer in preview.GetComponentsInChildren<Renderer>(true))
                foreach (var sourceMaterial in renderer.sharedMaterials)
                    if (sourceMaterial != null)
                    {
                        vanillaPreviewMaterial = sourceMaterial;
                        Plugin.Log?.LogInfo($"Recycle orbit uses vanilla placement preview material '{vanillaPreviewMaterial.name}' from '{constructable.previewPrefab.name}/{preview.name}'.");
                        return vanillaPreviewMaterial;
                    }
        }
        return null;
    }
}

internal sealed class KeeperRecycleOrbitDisplay : MonoBehaviour
{
    /// <summary>
    /// Orbit geometry: radius 1.15 around a point 0.75 above the head, items at 60% of their
    /// original scale, orbit at 24°/s, spin at 68°/s on an axis tilted 24°, and layout changes
    /// glide at 145°/s.
    /// </summary>
    private const float OrbitRadius = 1.15f;
    private const float HeadClearance = 0.75f;
    private const float DisplayScale = 0.6f;
    private const float SelfSpinTiltDegrees = 24f;
    private const float RevolutionDegreesPerSecond = 24f;
    private const float SelfSpinDegreesPerSecond = 68f;
    private const float LayoutDegreesPerSecond = 145f;

    /// <summary>
    /// One orbiting item. ItemId and ViewId identify it, and OriginalScale lets the scale be set
    /// from it every frame. CurrentOffset eases toward TargetOffset in degrees around the orbit,
    /// and HasLayout marks entries already placed.
    /// </summary>
    private sealed class OrbitEntry
    {
        internal OrbitEntry(int itemId, int viewId, Item item, Vector3 originalScale)
        {
            ItemId = itemId;
            ViewId = viewId;
            Item = item;
            OriginalScale = originalScale;
        }

        internal int ItemId { get; }
        internal int ViewId { get; }
        internal Item Item { get; }
        internal Vector3 OriginalScale { get; }
        internal float CurrentOffset { get; set; }
        internal float TargetOffset { get; set; }
        internal bool HasLayout { get; set; }
    }

    private readonly List<OrbitEntry> entries = new();
    private Character character;
    private PhotonView keeperView;
    /// <summary>
    /// Host-only map, keyed by slot and item, so the same item in two slots gets two spawned
    /// objects.
    /// </summary>
    private readonly Dictionary<(int SlotId, int ItemId), PhotonView> hostSpawnedItems = new();
    private int[] targetSlotIds = Array.Empty<int>();
    private int[] targetItemIds = Array.Empty<int>();
    private int[] targetViewIds = Array.Empty<int>();
    private int shopProgress;
    private bool bindingPending;

    private void Awake()
    {
        character = GetComponent<Character>();
        keeperView = GetComponent<PhotonView>();
    }

    [PunRPC]
    public void SetTargetsV2RPC(int[] slotIds, int[] itemIds, int progress)
    {
        // The incoming arrays are copied and null becomes empty; only the master client spawns
        // from them.
        targetSlotIds = slotIds == null ? Array.Empty<int>() : (int[])slotIds.Clone();
        targetItemIds = itemIds == null ? Array.Empty<int>() : (int[])itemIds.Clone();
        shopProgress = progress;
        if (PhotonNetwork.IsMasterClient)
            SyncSpawnedItemsHost();
    }

    /// <summary>
    /// The host broadcasts only the pairs that actually spawned; every client, the host included,
    /// stores them and binds.
    /// </summary>
    [PunRPC]
    public void SetSpawnedViewsV2RPC(int[] slotIds, int[] itemIds, int[] viewIds, int progress)
    {
        targetSlotIds = slotIds == null ? Array.Empty<int>() : (int[])slotIds.Clone();
        targetItemIds = itemIds == null ? Array.Empty<int>() : (int[])itemIds.Clone();
        targetViewIds = viewIds == null ? Array.Empty<int>() : (int[])viewIds.Clone();
        shopProgress = progress;
        BindSpawnedItems();
    }

    private void LateUpdate()
    {
        if (PhotonNetwork.IsMasterClient)
        {
            // A spawned item destroyed elsewhere leaves a null in the map; one resync removes it,
            // respawns it and rebroadcasts.
            foreach (var spawned in hostSpawnedItems.Values)
                if (spawned == null)
                {
                    SyncSpawnedItemsHost();
                    break;
                }
        }

        // Binding retries while a view was missing or the material was not ready, and again
        // whenever a bound item has been destroyed.
        if (bindingPending || entries.Exists(entry => entry.Item == null))
            BindSpawnedItems();

        var head = character?.refs?.head?.transform;
        if (head == null || entries.Count == 0)
            return;
        var center = head.position + Vector3.up * HeadClearance;
        // Phase comes from shared network time plus a per-character seed: for ViewID 1001 at time
        // 10 it is (240 + 17017) mod 360 = 337 degrees.
        float phase = (float)((PhotonNetwork.Time * RevolutionDegreesPerSecond + PhaseSeed()) % 360.0);
        // Horizontal facing; when the character faces nearly straight up or down, world forward is
        // used so the spin axis stays defined.
        var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (forward.sqrMagnitude < 0.001f)
            forward = Vector3.forward;
        forward.Normalize();
        var spinAxis = Vector3.Cross(Vector3.up, forward).normalized;
        // stableUp is world up tilted 24° about the horizontal axis across the facing, so every
        // item spins on the same tilted axis.
        var stableUp = Quaternion.AngleAxis(SelfSpinTiltDegrees, spinAxis) * Vector3.up;

        for (int index = entries.Count - 1; index >= 0; index--)
        {
            var entry = entries[index];
            if (entry.Item == null) continue;
            entry.CurrentOffset = Mathf.MoveTowardsAngle(entry.CurrentOffset, entry.TargetOffset,
                LayoutDegreesPerSecond * Time.deltaTime);
            float absolute = (phase + entry.CurrentOffset) * Mathf.Deg2Rad;
            var desiredCenter = center + new Vector3(Mathf.Cos(absolute) * OrbitRadius, 0f, Mathf.Sin(absolute) * OrbitRadius);
            // Spin runs against network time and is offset per item type by ItemId times 41
            // degrees.
            float spin = (float)((-PhotonNetwork.Time * SelfSpinDegreesPerSecond + entry.ItemId * 41.0) % 360.0);
            // Setting the scale from OriginalScale each frame keeps it from compounding.
            entry.Item.transform.localScale = entry.OriginalScale * DisplayScale;
            entry.Item.transform.rotation = Quaternion.AngleAxis(spin, stableUp)
                * Quaternion.FromToRotation(Vector3.up, stableUp);
            // Shifting by the gap between the desired point and Item.Center puts the item's
            // centre, not its pivot, on the orbit.
            entry.Item.transform.position += desiredCenter - entry.Item.Center();
        }
    }

    /// <summary>
    /// Different view IDs give keepers different starting angles; the instance ID is the fallback
    /// when there is no PhotonView.
    /// </summary>
    private double PhaseSeed() => keeperView != null
        ? keeperView.ViewID * 17.0
        : GetInstanceID() * 17.0;

    private void SyncSpawnedItemsHost()
    {
        // Pairs are read up to the shorter of the two arrays; extra entries are ignored.
        int targetCount = Math.Min(targetSlotIds.Length, targetItemIds.Length);
        var wanted = new HashSet<(int, int)>();
        for (int index = 0; index < targetCount; index++)
            wanted.Add((targetSlotIds[index], targetItemIds[index]));
        // Stale keys are gathered first and removed after the loop, since a Dictionary cannot be
        // changed while it is being enumerated.
        var staleKeys = new List<(int, int)>();
        foreach (var pair in hostSpawnedItems)
        {
            if (!wanted.Contains(pair.Key) || pair.Value == null)
            {
                if (pair.Value != null)
                    PhotonNetwork.Destroy(pair.Value.gameObject);
                staleKeys.Add(pair.Key);
            }
        }
        for (int index = 0; index < staleKeys.Count; index++)
            hostSpawnedItems.Remove(staleKeys[index]);

        // New items appear above the head, or at the character's position when there is no head.
        var center = character?.refs?.head != null
            ? character.refs.head.transform.position + Vector3.up * HeadClearance
            : transform.position;
        for (int index = 0; index < targetCount; index++)
        {
            int itemId = targetItemIds[index];
            var key = (targetSlotIds[index], itemId);
            if (hostSpawnedItems.TryGetValue(key, out var existing) && existing != null)
                continue;
            // Ids outside 0–65535 cannot go through the ushort lookup and are skipped, as are ids
            // the database does not know.
            if (itemId < 0 || itemId > 0xFFFF ||
                !ItemDatabase.TryGetItem((ushort)itemId, out var prefab) || prefab == null)
                continue;
            // Each item spawns as a room object and is made kinematic at the centre; LateUpdate
            // then moves it onto the orbit.
            var displayItem = PhotonNetwork.InstantiateItemRoom(prefab.gameObject.name, center, Quaternion.identity, true).GetComponent<Item>();
            UpdateHoverTarget(displayItem, shopProgress);
            displayItem.SetKinematicNetworked(true, center, Quaternion.identity);
            hostSpawnedItems[key] = displayItem.photonView;
        }

        var syncedSlots = new List<int>(targetCount);
        var syncedItems = new List<int>(targetCount);
        var syncedViews = new List<int>(targetCount);
        // The broadcast lists only pairs that have a live object, in target order, so slot, item
        // and view arrays stay aligned by index.
        for (int index = 0; index < targetCount; index++)
            if (hostSpawnedItems.TryGetValue((targetSlotIds[index], targetItemIds[index]), out var spawned) && spawned != null)
            {
                syncedSlots.Add(targetSlotIds[index]);
                syncedItems.Add(targetItemIds[index]);
                syncedViews.Add(spawned.ViewID);
            }
        // Removing earlier buffered copies first leaves a single buffered call, so a joining
        // client receives only the latest list.
        PhotonNetwork.RemoveBufferedRPCs(keeperView.ViewID, "SetSpawnedViewsV2RPC");
        keeperView.RPC("SetSpawnedViewsV2RPC", RpcTarget.AllBuffered,
            syncedSlots.ToArray(), syncedItems.ToArray(), syncedViews.ToArray(), shopProgress);
    }

    /// <summary>
    /// Host only; destroys every spawned item and empties the map, leaving the target arrays as
    /// they are.
    /// </summary>
    internal void ClearHostItems()
    {
        if (!PhotonNetwork.IsMasterClient)
            return;
        foreach (var spawned in hostSpawnedItems.Values)
            if (spawned != null)
                PhotonNetwork.Destroy(spawned.gameObject);
        hostSpawnedItems.Clear();
    }

    private void BindSpawnedItems()
    {
        // Cleared up front and set again by any step that must retry.
        bindingPending = false;
        // Waits until the material can be built and the item and view arrays have equal length,
        // since both are read by the same index.
        if (PlacementPreviewMaterialSource.GetOrbitMaterial() == null || targetItemIds.Length != targetViewIds.Length)
        {
            bindingPending = true;
            return;
        }
        // Entries whose item is gone, or whose view is no longer listed, are dropped first.
        var wanted = new HashSet<int>(targetViewIds);
        for (int index = entries.Count - 1; index >= 0; index--)
            if (entries[index].Item == null || !wanted.Contains(entries[index].ViewId))
                entries.RemoveAt(index);

        var active = new List<OrbitEntry>(targetViewIds.Length);
        for (int index = 0; index < targetViewIds.Length; index++)
        {
            var existing = FindByViewId(targetViewIds[index]);
            if (existing != null)
            {
                UpdateHoverTarget(existing.Item, shopProgress);
                active.Add(existing);
                continue;
            }
            // A view not yet instantiated on this client resolves to nothing; that slot is skipped
            // and binding is retried in the next LateUpdate.
            var view = PhotonNetwork.GetPhotonView(targetViewIds[index]);
            var item = view != null ? view.GetComponent<Item>() : null;
            if (item == null)
            {
                bindingPending = true;
                continue;
            }
            PrepareDisplayItem(item, shopProgress);
            var entry = new OrbitEntry(targetItemIds[index], targetViewIds[index], item, item.transform.localScale);
            entries.Add(entry);
            active.Add(entry);
        }
        // active follows the order of targetViewIds and holds only bound entries.
        AssignLayout(active);
    }

    private OrbitEntry FindByViewId(int viewId)
    {
        for (int index = 0; index < entries.Count; index++)
            if (entries[index].ViewId == viewId)
                return entries[index];
        return null;
    }

    private static void PrepareDisplayItem(Item item, int progress)
    {
        ContractShopManager.PrepareProtectedDisplay(item);
        // Colliders are enabled but turned into triggers, which Unity treats as non-solid.
        var colliders = item.GetComponentsInChildren<Collider>(true);
        for (int index = 0; index < colliders.Length; index++)
        {
            colliders[index].enabled = true;
            colliders[index].isTrigger = true;
        }
        var displayMaterial = ContractCatalog.IsAncientRecycleItem(item)
            ? PlacementPreviewMaterialSource.GetAncientOrbitMaterial()
            : PlacementPreviewMaterialSource.GetOrbitMaterial();
        foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            // Every material slot, and at least one even on a renderer with none, gets the display
            // material; clearing the property block removes per-renderer overrides that would
            // change its look.
            var slots = Mathf.Max(1, renderer.sharedMaterials.Length);
            var materials = new Material[slots];
            for (int index = 0; index < slots; index++)
                materials[index] = displayMaterial;
            renderer.sharedMaterials = materials;
            renderer.SetPropertyBlock(null);
        }
        UpdateHoverTarget(item, progress);
    }

    private static void UpdateHoverTarget(Item item, int progress)
    {
        var target = item.GetComponent<RecycleOrbitHoverTarget>();
        if (target == null)
            target = item.gameObject.AddComponent<RecycleOrbitHoverTarget>();
        target.Price = ContractCatalog.GetRecycleValue(item, progress, item.data);
    }

    private static void AssignLayout(List<OrbitEntry> active)
    {
        if (active.Count == 0)
            return;
        OrbitEntry anchor = null;
        for (int index = 0; index < active.Count; index++)
            if (active[index].HasLayout)
            {
                anchor = active[index];
                break;
            }
        // With no placed entry yet, items spread evenly from 0 and snap there at once: three items
        // go to 0, 120 and 240.
        if (anchor == null)
        {
            float step = 360f / active.Count;
            for (int index = 0; index < active.Count; index++)
            {
                active[index].CurrentOffset = step * index;
                active[index].TargetOffset = step * index;
                active[index].HasLayout = true;
            }
            return;
        }

        // Otherwise the first placed entry anchors the layout, and the rest are sorted by how far
        // ahead of it they sit in angle, so existing neighbours keep their order.
        active.Sort((left, right) =>
        {
            if (left == anchor) return -1;
            if (right == anchor) return 1;
            return Mathf.Repeat(left.CurrentOffset - anchor.CurrentOffset, 360f)
                .CompareTo(Mathf.Repeat(right.CurrentOffset - anchor.CurrentOffset, 360f));
        });
        // Example: an anchor at 30, placed items at 150 and 270, and a new item still at 0, which
        // is 330 ahead. Targets become 30, 120, 210 and 300; the placed items glide there and the
        // new one jumps straight to 300.
        float spacing = 360f / active.Count;
        float first = anchor.CurrentOffset;
        for (int index = 0; index < active.Count; index++)
        {
            active[index].TargetOffset = Mathf.Repeat(first + spacing * index, 360f);
            if (!active[index].HasLayout)
            {
                active[index].CurrentOffset = active[index].TargetOffset;
                active[index].HasLayout = true;
            }
        }
    }
}
