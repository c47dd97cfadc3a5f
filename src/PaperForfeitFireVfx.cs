/*
 * Draws an animated fire overlay on a guidebook's visible page by adding a hidden child renderer
 * that shares the page mesh and uses a clone of the given fire material. Initialize must run
 * first: it picks the page, builds the child and records the render queues of both pages'
 * materials. Each LateUpdate moves a fire amount toward the highlight target, unless the
 * burn-handoff coroutine is driving it. While the fire shows, LateUpdate raises the page queues
 * and passes alpha, bend and time to the fire material. When the page is gone or inactive, the
 * component destroys itself, and OnDestroy restores the queues and frees the child and the
 * material.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static BingBongContracts.Plugin;

namespace BingBongContracts
{
    // Item adornment that keeps the item's own visuals intact and reuses the
    // page mesh instead of copying model graphs.
    internal sealed class PaperForfeitFireVfx : MonoBehaviour
    {
        // The flames and the raised pages render late, after the usual
        // transparent queue.
        private const int FlameRenderQueue = 3998;
        /// <summary>
        /// One above FlameRenderQueue, so while raised the pages draw after the flames.
        /// </summary>
        private const int PageRenderQueue = 3999;
        private Renderer source;
        private MeshRenderer flames;
        private Material material;
        private Material[] pageMaterials;
        /// <summary>
        /// Kept parallel to pageMaterials; -1 marks a null material slot, and null slots are
        /// skipped when queues are restored.
        /// </summary>
        private int[] originalPageQueues;
        private bool pageQueuesRaised;
        private bool highlighted;
        private bool burnHandoff;
        private float amount;
        private static readonly int GlobalAlpha = Shader.PropertyToID("_GlobalAlpha");
        private static readonly int Bend = Shader.PropertyToID("_Bend");

        internal void Initialize(Guidebook guidebook, Material sourceMaterial)
        {
            Renderer left = guidebook.pageRenderers[2];
            Renderer right = guidebook.pageRenderers[3];
            // The right page is used only when it exists and is active in the hierarchy; otherwise
            // the left page becomes the source.
            source = right != null && right.gameObject.activeInHierarchy ? right : left;
            Mesh mesh = source.GetComponent<MeshFilter>().sharedMesh;
            GameObject child = new GameObject("BingBong Cartoon Edge Fire")
            {
                layer = source.gameObject.layer,
                hideFlags = HideFlags.HideAndDontSave
            };
            // Parent to the visible page without keeping the world position.
            // The cloned shader receives the page size so the fire follows
            // the page's local axes.
            child.transform.SetParent(source.transform, false);
            MeshFilter filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            flames = child.AddComponent<MeshRenderer>();
            material = new Material(sourceMaterial)
            {
                name = "BingBong Cartoon Edge Fire",
                hideFlags = HideFlags.HideAndDontSave
            };
            Bounds pageBounds = mesh.bounds;
            // The full mesh extent is passed, so the shader can place fire along the page's local
            // axes.
            material.SetVector("_PageSize", pageBounds.size);
            material.SetFloat("_Seed", UnityEngine.Random.value * 100f);
            material.renderQueue = FlameRenderQueue;
            CapturePageMaterials(left, right);
            flames.sharedMaterial = material;
            flames.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            flames.receiveShadows = false;
            // The scale is read back from the cloned material to widen the culling box, e.g. a 2×3
            // page with scale 1.5 gives 3×4.5. The depth is half the page width.
            float maximumScale = material.GetFloat("_GeometryScale");
            flames.localBounds = new Bounds(
                pageBounds.center,
                new Vector3(
                    pageBounds.size.x * maximumScale,
                    pageBounds.size.y * maximumScale,
                    pageBounds.size.x * 0.5f));
            // Starts hidden; LateUpdate enables it only once amount is above zero.
            flames.enabled = false;
        }

        internal void SetHighlighted(bool value)
        {
            // While a handoff runs, highlight changes are dropped because the coroutine owns
            // amount.
            if (!burnHandoff)
            {
                highlighted = value;
            }
        }

        internal bool BeginBurnHandoff(float duration)
        {
            if (source == null || flames == null)
            {
                return false;
            }
            // burnHandoff is set on the coroutine's first step and never cleared, so repeat calls
            // still return true but start no second coroutine.
            if (!burnHandoff)
            {
                StartCoroutine(FlareAndFade(duration));
            }
            return true;
        }

        private IEnumerator FlareAndFade(float duration)
        {
            burnHandoff = true;
            // The fire flares from at least 0.82 up to 1 over the first 18% of the duration, then
            // fades to 0 over the rest. With 2 s, the flare lasts 0.36 s, and at progress 0.59
            // amount is SmoothStep(1,0,0.5)=0.5. A zero duration skips the loop.
            float initialAmount = Mathf.Max(amount, 0.82f);
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float progress = elapsed / duration;
                amount = progress < 0.18f
                    ? Mathf.SmoothStep(initialAmount, 1f, progress / 0.18f)
                    : Mathf.SmoothStep(1f, 0f, (progress - 0.18f) / 0.82f);
                yield return null;
            }
            // Forces an exact zero, since the last frame's progress stays below 1.
            amount = 0f;
        }

        private void LateUpdate()
        {
            if (source == null || !source.gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }
            if (!burnHandoff)
            {
                // Rises at 7 per second and falls at 4, so from 0 it is full in about 0.14 s, and
                // from 1 it is gone in 0.25 s.
                amount = Mathf.MoveTowards(amount, highlighted ? 1f : 0f, Time.deltaTime * (highlighted ? 7f : 4f));
            }
            bool visible = amount > 0f && source.enabled;
            flames.enabled = visible;
            // Returns at once when the raised state is unchanged, so per-frame calls do not
            // rewrite the queues.
            SetPageQueues(visible);
            if (!visible)
            {
                return;
            }
            // Keep the rolled page and its flames on the exact same mesh
            // deformation.
            float bend = source.sharedMaterial != null && source.sharedMaterial.HasProperty(Bend)
                ? source.sharedMaterial.GetFloat(Bend)
                : 0f;
            material.SetFloat(GlobalAlpha, amount);
            material.SetFloat(Bend, bend);
            material.SetFloat("_FireTime", Time.time);
        }

        private void OnDestroy()
        {
            // Puts the page queues back if they are still raised.
            SetPageQueues(false);
            if (flames != null)
            {
                Destroy(flames.gameObject);
            }
            if (material != null)
            {
                Destroy(material);
            }
        }

        private void CapturePageMaterials(Renderer leftPage, Renderer rightPage)
        {
            // Renderer.materials returns this renderer's own material instances, so queue changes
            // affect only these pages.
            Material[] left = leftPage != null ? leftPage.materials : Array.Empty<Material>();
            Material[] right = rightPage != null ? rightPage.materials : Array.Empty<Material>();
            pageMaterials = new Material[left.Length + right.Length];
            originalPageQueues = new int[pageMaterials.Length];
            int index = 0;
            for (int i = 0; i < left.Length; i++)
            {
                pageMaterials[index] = left[i];
                originalPageQueues[index] = left[i] != null ? left[i].renderQueue : -1;
                index++;
            }
            for (int i = 0; i < right.Length; i++)
            {
                pageMaterials[index] = right[i];
                originalPageQueues[index] = right[i] != null ? right[i].renderQueue : -1;
                index++;
            }
        }

        private void SetPageQueues(bool raised)
        {
            if (pageQueuesRaised == raised || pageMaterials == null || originalPageQueues == null)
            {
                return;
            }
            pageQueuesRaised = raised;
            for (int i = 0; i < pageMaterials.Length && i < originalPageQueues.Length; i++)
            {
                if (pageMaterials[i] != null)
                {
                    // Restoring writes the saved values back, including any -1 entries whose
                    // material is now non-null.
                    pageMaterials[i].renderQueue = raised ? PageRenderQueue : originalPageQueues[i];
                }
            }
        }
    }
}
