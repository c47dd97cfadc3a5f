/*
 * Drives two parts of a campfire shop: the hover prompt for shop displays and recycle targets, and
 * the search for a spot to build the shop beside a lit campfire. UpdateDisplayHoverPrompt finds
 * what the player is pointing at and moves the highlight to it. It then builds a label and value
 * string, and UpdateDisplayValuePrompt writes that string into the game's TextMeshPro prompt,
 * shifts the value glyphs and places a coin image beside them. TryEnsureLitCampfireShop picks the
 * campfire and hands off to AfterCampfireAdvance, while EnsureShop works out where the shop goes.
 * TryFindShopPlacement tries candidate ground points for the NPC and then places three luggage
 * displays, backtracking through TryPlaceLuggage. All raycasts share the static
 * PlacementRaycastBuffer, so each caller reads its hits before the next cast overwrites them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BingBongContracts
{
    internal sealed partial class ContractShopManager : MonoBehaviour
    {
        // Update display indicator when shopping
        public void UpdateDisplayHoverPrompt(GUIManager gui)
        {
            // Both start null, so when the run is inactive or a singleton is missing, the old
            // highlight is cleared below and the coin icon is hidden.
            DisplayItem hoveredDisplay = null;
            RecycleOrbitHoverTarget hoveredRecycleTarget = null;
            if (runActive && Character.localCharacter != null && Interaction.instance != null &&
                MainCamera.instance != null)
            {
                Interaction.instance.DoInteractableRaycasts(out IInteractible hit, -1f, true);
                // Anything hit that is not an Item becomes null and counts as hovering nothing.
                Item item = hit as Item;
                // Displays are keyed by photon view ID. The recycle component is looked up only
                // when the item is not a display, so a display always wins over a recycle target.
                if (item != null && !displays.TryGetValue(item.photonView.ViewID, out hoveredDisplay))
                    hoveredRecycleTarget = item.GetComponent<RecycleOrbitHoverTarget>();
            }
            // Reference comparison, so the highlight is only toggled when the hovered display
            // changes; the old one is unhighlighted before the new one is highlighted.
            if (!ReferenceEquals(hoveredDisplay, this.hoveredDisplay))
            {
                if (this.hoveredDisplay != null) SetDisplayHighlight(this.hoveredDisplay, false);
                this.hoveredDisplay = hoveredDisplay;
                if (hoveredDisplay != null) SetDisplayHighlight(hoveredDisplay, true);
            }
            if (this.hoveredDisplay != null)
            {
                // A hovered display whose contract is Active but whose overlays are null has its
                // highlight rebuilt on the next frame it is still hovered.
                if (this.hoveredDisplay.Contract?.State == ContractState.Active &&
                    this.hoveredDisplay.HighlightOverlays == null) SetDisplayHighlight(this.hoveredDisplay, true);
                // With ticket, product and contract prompts intentionally share the same presentation.
                bool helicopterTicket = this.hoveredDisplay.SpecialType == SpecialDisplayType.HelicopterTicket;
                bool product = this.hoveredDisplay.Product != null;
                // Forfeit applies only to contract displays that are already accepted. Contract is
                // dereferenced without a null check, so a display that is neither ticket nor
                // product must carry one.
                bool forfeit = !helicopterTicket && !product && this.hoveredDisplay.Contract.Accepted;
                string name = helicopterTicket ? LocalizedText.GetText("BINGBONG_HELICOPTER_TICKET", true) :
                    product ? this.hoveredDisplay.Item.GetItemName(this.hoveredDisplay.Item.data) :
                    GetContractDisplayText(this.hoveredDisplay.Contract);
                if (forfeit)
                    name = LocalizedText.GetText("BINGBONG_CONTRACT_FORFEIT", true) + "<line-height=215%>\n</line-height>" + name;
                // Only the host computes a live price including the sash modifier; other clients
                // show the stored Product.Price, and non-products use 0. Example: list price 10
                // and host price 8 gives currentPrice 8.
                int currentPrice = product
                    ? (IsHost ? GetPurchasePrice(this.hoveredDisplay.Product, TeamHasGreedySash())
                        : this.hoveredDisplay.Product.Price)
                    : 0;
                // With the 10 and 8 example this is true, so the host sees a discounted colour
                // even when Product.Discounted is false.
                bool hostDiscountedProduct = product && currentPrice < this.hoveredDisplay.Product.Price;
                // The value shown is the ticket price, the current product price, the penalty when
                // forfeiting, or otherwise the contract reward.
                string value = helicopterTicket ? HelicopterTicketPrice.ToString() :
                    product ? currentPrice.ToString() :
                    forfeit ? this.hoveredDisplay.Contract.Penalty.ToString() : this.hoveredDisplay.Contract.Reward.ToString();
                gui.interactName.SetActive(true);
                // The discounted flag is set either by the product's own Discounted flag or by the
                // host's lower computed price.
                UpdateDisplayValuePrompt(gui.interactNameText, name, value,
                    (product && this.hoveredDisplay.Product.Discounted) || hostDiscountedProduct,
                    forfeit, helicopterTicket);
            }
            else if (hoveredRecycleTarget != null)
            {
                // The recycled item's name comes from the Item on the same object as the hover
                // target.
                Item recycled = hoveredRecycleTarget.GetComponent<Item>();
                string name = LocalizedText.GetText("BINGBONG_RECYCLE", true) + "<line-height=215%>\n</line-height>" +
                    recycled.GetItemName(recycled.data);
                gui.interactName.SetActive(true);
                UpdateDisplayValuePrompt(gui.interactNameText, name, hoveredRecycleTarget.Price.ToString(),
                    false, false, false);
            }
            else if (displayValueCoinIcon != null && displayValueCoinIcon.gameObject.activeSelf)
            {
                // The activeSelf check means the prompt is refreshed only once after leaving a
                // display, not on every idle frame.
                displayValueCoinIcon.gameObject.SetActive(false);
                gui.RefreshInteractablePrompt();
            }
        }

        /// <summary>
        /// Writes a centred two-line prompt with the label over a value at 140% size. It then puts
        /// a coin image to the right of the value line, shifting the value glyphs so that value,
        /// gap and coin are centred as one group.
        /// </summary>
        private void UpdateDisplayValuePrompt(TextMeshProUGUI sourceText, string label, string valueText,
            bool discounted, bool forfeit, bool ticket)
        {
            // The coin image is created once and parented to the text, so its localPosition shares
            // the text's local space used by TMP character positions. Turning raycastTarget off
            // keeps it out of UI raycasts.
            if (displayValueCoinIcon == null)
            {
                GameObject coin = new GameObject("BingBong Value Coin",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                coin.transform.SetParent(sourceText.transform, false);
                displayValueCoinIcon = coin.GetComponent<Image>();
                displayValueCoinIcon.raycastTarget = false;
                displayValueCoinIcon.preserveAspect = true;
            }
            // Ticket colouring takes precedence over the discount and forfeit colours.
            if (ticket)
            {
                Color ticketGold = TicketGold;
                // Alpha is copied from the prompt text so the value fades together with it.
                ticketGold.a = sourceText.color.a;
                valueText = "<color=#" + ColorUtility.ToHtmlStringRGBA(ticketGold) + ">" + valueText + "</color>";
            }
            else if (discounted || forfeit)
            {
                // A discount blends the text colour 55% of the way toward green; a forfeit blends
                // it 85% toward red.
                Color valueColor = discounted
                    ? Color.Lerp(sourceText.color, DiscountValueGreen, 0.55f)
                    : Color.Lerp(sourceText.color, ForfeitValueRed, 0.85f);
                valueColor.a = sourceText.color.a;
                valueText = "<color=#" + ColorUtility.ToHtmlStringRGBA(valueColor) + ">" + valueText + "</color>";
            }
            // Keep the whole label-plus-value group optically centered in the existing prompt.
            float valueFontSize = sourceText.fontSize * PriceTextScale;
            // Coin size and gap scale with the value font size, so the layout keeps its
            // proportions at any prompt size.
            float coinSize = valueFontSize * PriceCoinScale;
            float gap = valueFontSize * PriceCoinGapScale;
            // The line-height tag adds spacing between the label and value lines; the size tag
            // enlarges only the value.
            sourceText.text = FormattableString.Invariant(
                $"<align=center>{label}<line-height=215%>\n</line-height><size=140%>{valueText}</size></align>");
            // Forces TMP to lay the text out now, so textInfo holds this frame's character
            // positions before they are read.
            sourceText.ForceMeshUpdate(forceTextReparsing: false);

            // The TMP vertices were just regenerated, so place the component before the normal text flush.
            displayValueCoinIcon.sprite = BingBongUiResources.CoinSprite;
            displayValueCoinIcon.color = Color.white;
            displayValueCoinIcon.gameObject.SetActive(true);
            // The value is taken as the last line, which stays true when a long label wraps onto
            // several lines.
            TMP_LineInfo priceLine = sourceText.textInfo.lineInfo[sourceText.textInfo.lineCount - 1];
            TMP_CharacterInfo firstCharacter = sourceText.textInfo.characterInfo[priceLine.firstVisibleCharacterIndex];
            TMP_CharacterInfo lastCharacter = sourceText.textInfo.characterInfo[priceLine.lastVisibleCharacterIndex];
            // Width of the visible value glyphs plus the gap plus the coin. Example: glyphs
            // spanning 40 units, gap 4 and coin 20 give 64.
            float groupWidth = (lastCharacter.topRight.x - firstCharacter.bottomLeft.x) + gap + coinSize;
            RectTransform textTransform = sourceText.rectTransform;
            // (0.5 - pivot.x) * width is the rect centre in local space. Subtracting half the
            // group width gives the target left edge, and subtracting the glyphs' current left x
            // turns that into a shift. Example: pivot 0.5, group 64, first glyph at -20 gives -32
            // + 20 = -12, minus the balance nudge.
            float horizontalShift = ((0.5f - textTransform.pivot.x) * textTransform.rect.width)
                - (valueFontSize * PriceVisualBalanceScale) - (groupWidth * 0.5f) - firstCharacter.bottomLeft.x;
            // Each visible glyph is a four-vertex quad, and every vertex moves by the same shift;
            // invisible characters such as spaces have no quad and are skipped.
            for (int i = priceLine.firstVisibleCharacterIndex; i <= priceLine.lastVisibleCharacterIndex; i++)
            {
                TMP_CharacterInfo character = sourceText.textInfo.characterInfo[i];
                if (!character.isVisible) continue;
                Vector3[] vertices = sourceText.textInfo.meshInfo[character.materialReferenceIndex].vertices;
                for (int vertexOffset = 0; vertexOffset < 4; vertexOffset++)
                    vertices[character.vertexIndex + vertexOffset].x += horizontalShift;
            }
            // Only the vertex positions are uploaded. Any later re-layout of this text regenerates
            // the vertices and drops the shift until this method runs again.
            sourceText.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
            RectTransform coinTransform = displayValueCoinIcon.rectTransform;
            coinTransform.anchorMin = new Vector2(0.5f, 0.5f);
            coinTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // A centred pivot makes localPosition the coin's centre, which the half-coin offset
            // below relies on.
            coinTransform.pivot = new Vector2(0.5f, 0.5f);
            coinTransform.sizeDelta = new Vector2(coinSize, coinSize);
            // The coin sits after the shifted last glyph plus the gap, with x at its centre. Its y
            // is the midpoint of that glyph's right edge, so it lines up vertically with the
            // value.
            coinTransform.localPosition = new Vector3(
                lastCharacter.topRight.x + horizontalShift + gap + coinSize * 0.5f,
                (lastCharacter.topRight.y + lastCharacter.bottomRight.y) * 0.5f,
                0f);
        }
    }

    internal sealed partial class ContractShopManager
    {
        /// <summary>
        /// Chooses the campfire that should host a shop and rebuilds the shop there when needed,
        /// passing the replaced inventory's view ID to AfterCampfireAdvance.
        /// </summary>
        private void TryEnsureLitCampfireShop()
        {
            // The campfire list is read through a reflected static field, so the null target is
            // correct.
            var campfires = (List<Campfire>)AllCampfiresField.GetValue(null);
            Campfire anchor = null;
            // With an existing shop, only its own campfire qualifies. If that campfire is unlit or
            // inactive, the method returns and the shop is left untouched.
            if (departureShop != null)
            {
                // The restored shop remains authoritative while its exact lit campfire is present.
                anchor = campfires.Find(candidate => candidate.GetInstanceID() == departureShop.ShopId &&
                                                     candidate.Lit && candidate.gameObject.activeInHierarchy);
                if (anchor == null) return;
            }
            else foreach (Campfire candidate in campfires)
            {
                // With no shop, the lit, active campfire with the highest advanceToSegment is
                // chosen. The strict comparison keeps the earliest listed one on ties.
                if (candidate.Lit && candidate.gameObject.activeInHierarchy &&
                    (anchor == null || candidate.advanceToSegment > anchor.advanceToSegment)) anchor = candidate;
            }
            if (anchor == null) return;
            int campfireId = anchor.GetInstanceID();
            // A campfire whose shop placement already failed is not retried while no shop exists.
            if (departureShop == null && failedShopCampfireId == campfireId) return;
            int replacedInventoryId = 0;
            // Reached with a shop only for that shop's own campfire, since anchor was matched by
            // ShopId above.
            if (departureShop != null && departureShop.ShopId == campfireId)
            {
                // A shop whose NPC is still active is kept. Otherwise the inventory view ID is
                // read before DestroyShop runs, and unaccepted contracts for that shop are dropped
                // first.
                if (departureShop.Npc != null && departureShop.Npc.activeInHierarchy) return;
                replacedInventoryId = departureShop.Inventory.photonView.ViewID;
                RemoveUnacceptedContracts(departureShop.ShopId);
                DestroyShop(departureShop);
            }
            // The light ordinal is taken from the segment only when there is neither a shop nor a
            // pending restore at this point.
            if (departureShop == null && pendingRestore == null)
                campfireLightOrdinal = (int)anchor.advanceToSegment;
            AfterCampfireAdvance(anchor, replacedInventoryId);
        }

        /// <summary>
        /// Returns the shop already built for this campfire, or builds a new one with restored or
        /// freshly chosen looks and wares. An authored anchor is tried first, then a spot next to
        /// the campfire; returns null when neither search finds ground.
        /// </summary>
        private CampShop EnsureShop(Campfire campfire)
        {
            int id = campfire.GetInstanceID();
            if (departureShop != null && departureShop.ShopId == id) return departureShop;

            // The campfire's forward direction is flattened onto the ground plane; side is the
            // horizontal perpendicular used to offset the fallback spot.
            Vector3 outward = Vector3.ProjectOnPlane(campfire.transform.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, outward).normalized;
            // Restored appearance and display prefabs take priority over new random choices; the
            // Alpine flag is passed to NpcAppearance.Create only for a new appearance.
            NpcAppearance appearance = GetRestoredAppearance() ??
                NpcAppearance.Create(campfire.advanceToSegment == Segment.Alpine, random);
            Luggage[] displayPrefabs = GetRestoredDisplayPrefabs() ?? ChooseDisplayPrefabs(appearance.Variant);
            // Beach campfires skip the authored anchor and always use the campfire-relative
            // placement.
            if (campfire.advanceToSegment != Segment.Beach &&
                TryGetAuthoredShopAnchor(campfire, out Vector3 preferredPosition, out Vector3 lookTarget) &&
                TryFindShopPlacement(preferredPosition, lookTarget, displayPrefabs, out ShopPlacement anchorPlacement, true))
                return CreateShop(id, anchorPlacement, appearance);
            // Keep the former checkpoint placement when there is no authored landmark for the source camp.
            if (!TryFindShopPlacement(campfire.transform.position + outward * CampfireNpcDistance - side * 1.5f,
                campfire.transform.position, displayPrefabs, out ShopPlacement placement, true)) return null;
            // Reached only when the fallback search succeeded; a failed search returns null on the
            // line above.
            return CreateShop(id, placement, appearance);
        }

        /// <summary>
        /// Works out a preferred shop position and look target from the base camp scout statue and
        /// the route region. Returns false only when there is no statue.
        /// </summary>
        private static bool TryGetAuthoredShopAnchor(Campfire campfire, out Vector3 position, out Vector3 lookTarget)
        {
            position = Vector3.zero;
            lookTarget = Vector3.zero;
            RespawnChest scoutStatue = MapHandler.BaseCampScoutStatue;
            if (scoutStatue == null) return false;
            RouteRegion region = ContractCatalog.ResolveRegion((int)campfire.advanceToSegment,
                MapHandler.GetBiomeForSegment((int)campfire.advanceToSegment));
            if (region == RouteRegion.Citadel)
            {
                // In the Citadel the shop stands to the statue's left by
                // CitadelStatueRightDistance and faces the statue.
                position = scoutStatue.transform.position - scoutStatue.transform.right * CitadelStatueRightDistance;
                lookTarget = scoutStatue.transform.position;
                return true;
            }
            if (region == RouteRegion.Kiln)
            {
                // In the Kiln the offset is along world +Z, 22 units from the campfire, regardless
                // of how the campfire is oriented.
                position = campfire.transform.position + Vector3.forward * 22f;
                lookTarget = campfire.transform.position;
                return true;
            }
            Vector3 outwardFromStatue = Vector3.ProjectOnPlane(
                scoutStatue.transform.position - campfire.transform.position, Vector3.up).normalized;
            // Other regions place the shop on the campfire side of the statue. Example: statue at
            // (10,0,0) and campfire at the origin give a direction of (1,0,0), so the position is
            // at x = 10 - ScoutShopStatueGap, facing the campfire.
            position = scoutStatue.transform.position - outwardFromStatue * ScoutShopStatueGap;
            lookTarget = campfire.transform.position;
            return true;
        }

        /// <summary>
        /// Loads one luggage prefab per appearance slot of the variant's shop; an empty path string
        /// means a random luggage path for that slot.
        /// </summary>
        private Luggage[] ChooseDisplayPrefabs(NpcVariant variant)
        {
            ShopVariant shop = ShopVariants.For(variant);
            Luggage[] prefabs = new Luggage[shop.Appearances.Length];
            for (int i = 0; i < prefabs.Length; i++)
                prefabs[i] = LoadLuggagePrefab(shop.Appearances[i].Length == 0
                    ? ChooseRandomLuggagePath() : shop.Appearances[i]);
            return prefabs;
        }

        /// <summary>
        /// Looks for an NPC spot plus three luggage spots. The first candidate position whose NPC
        /// ground, NPC clearance, whole-group obstacle check and per-piece placement all pass wins,
        /// so the order of the search positions sets the priority.
        /// </summary>
        private static bool TryFindShopPlacement(Vector3 preferredPosition, Vector3 lookTarget, Luggage[] displayPrefabs,
            out ShopPlacement placement, bool searchTowardLookTarget)
        {
            placement = default;
            // Indices 0 to 2 are read directly and the per-slot arrays below have three entries,
            // so exactly three display prefabs are expected.
            var footprints = new[]
            {
                GetDisplayLuggageFootprint(displayPrefabs[0]),
                GetDisplayLuggageFootprint(displayPrefabs[1]),
                GetDisplayLuggageFootprint(displayPrefabs[2])
            };
            // Close outside edges by convexly joining each corner to the middle silhouette.
            float leftSpan = footprints[0].x + footprints[1].x + DisplayGap;
            // Each span is the sum of two neighbouring footprint half-widths plus the gap, used as
            // the run in the outer pieces' tilt angles.
            float rightSpan = footprints[1].x + footprints[2].x + DisplayGap;
            // Outer pieces are turned by an angle whose tangent is 0.24 over the span, with
            // opposite signs on each side; the middle stays at 0. Example: a span of 2.4 gives
            // atan2(0.24, 2.4), about 0.0997 rad or 5.7 degrees.
            var yaws = new[]
            {
                Mathf.Atan2(0.24f, leftSpan),
                0f,
                -Mathf.Atan2(0.24f, rightSpan)
            };
            // The middle piece sits DisplayArcDepth ahead of the group centre. Each outer piece is
            // offset so one of its rotated corners meets a corner of the middle footprint, shifted
            // by DisplayGap along x.
            var luggageOffsets = new Vector2[]
            {
                new Vector2(0f, DisplayArcDepth) + GetFootprintPoint(-footprints[1].x, footprints[1].y, 0f) + new Vector2(DisplayGap, 0f) - GetFootprintPoint(footprints[0].x, footprints[0].y, yaws[0]),
                new Vector2(0f, DisplayArcDepth),
                new Vector2(0f, DisplayArcDepth) + GetFootprintPoint(footprints[1].x, footprints[1].y, 0f) - new Vector2(DisplayGap, 0f) - GetFootprintPoint(-footprints[2].x, footprints[2].y, yaws[2])
            };
            // Recenter the horizontally occupied span while preserving its outer corners' arc depths.
            Vector2 leftCorner = luggageOffsets[0] + GetFootprintPoint(-footprints[0].x, footprints[0].y, yaws[0]);
            // These are the outermost corners of the left and right pieces after their yaw.
            Vector2 rightCorner = luggageOffsets[2] + GetFootprintPoint(footprints[2].x, footprints[2].y, yaws[2]);
            // Example: corners at x = -3.1 and 2.9 give centerX = -0.1, so every piece moves +0.1
            // along x. The y values are untouched.
            float centerX = (leftCorner.x + rightCorner.x) * 0.5f;
            for (int i = 0; i < luggageOffsets.Length; i++) luggageOffsets[i].x -= centerX;

            // The flag chooses between positions stepped toward the look target and a local grid
            // around the preferred point.
            foreach (Vector3 candidateSource in searchTowardLookTarget
                ? CreateTowardTargetSearchPositions(preferredPosition, lookTarget)
                : CreateLocalSearchPositions(preferredPosition, lookTarget))
            {
                // Facing is recomputed for each candidate, so the NPC always looks horizontally at
                // lookTarget from where it actually stands.
                Vector3 facing = Vector3.ProjectOnPlane(lookTarget - candidateSource, Vector3.up).normalized;
                Vector3 right = Vector3.Cross(Vector3.up, facing).normalized;
                // The NPC stands at the ground hit; the luggage group centre is 2.5 units in front
                // of it toward the look target.
                if (!TryFindNpcGround(candidateSource, out RaycastHit ground)) continue;
                if (!IsNpcPlacementClear(ground, right, facing)) continue;
                // Fresh arrays for each candidate keep partial plans from a failed candidate from
                // carrying into the next.
                var plans = new DisplayLuggagePlan[displayPrefabs.Length];
                var resolvedCenters = new Vector2[displayPrefabs.Length];
                // Coarse rejection: the group is dropped when any piece at its untuned offset has
                // 5 or more blocked samples. Each piece placed later is held to the stricter
                // threshold of 1.
                if (HasWholeShopBlockingObstacle(ground.point + facing * 2.5f, right, facing,
                        luggageOffsets, footprints, yaws)) continue;
                if (!TryPlaceLuggage(0, ground.point + facing * 2.5f, right, facing, displayPrefabs,
                        luggageOffsets, footprints, yaws, resolvedCenters, plans)) continue;
                // The placement stores the NPC ground point, a rotation facing lookTarget and the
                // three luggage plans.
                placement = new ShopPlacement(ground.point, Quaternion.LookRotation(facing, Vector3.up), plans);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Depth-first search with backtracking over the pieces. For piece index it tries each
        /// adjustment offset in order; when a later piece cannot be placed, it tries this piece's
        /// next offset. Worst case is offsets cubed attempts. resolvedCenters and plans are valid
        /// only for indices below the current one.
        /// </summary>
        private static bool TryPlaceLuggage(int index, Vector3 groupCenter, Vector3 shopRight, Vector3 shopFacing,
            Luggage[] displayPrefabs, Vector2[] luggageOffsets, Vector2[] footprints, float[] yaws,
            Vector2[] resolvedCenters, DisplayLuggagePlan[] plans)
        {
            if (index == plans.Length) return true;
            // The piece's local axes are rotated by its yaw and then mapped onto the shop's world
            // right and facing directions.
            Vector2 localRight = GetFootprintPoint(1f, 0f, yaws[index]);
            Vector2 localForward = GetFootprintPoint(0f, 1f, yaws[index]);
            Vector3 footprintRight = (shopRight * localRight.x + shopFacing * localRight.y).normalized;
            Vector3 footprintForward = (shopRight * localForward.x + shopFacing * localForward.y).normalized;
            // raisedSide is the shop facing rotated by the piece's yaw. Both inputs are
            // horizontal, so it has no vertical part.
            Vector3 raisedSide = (shopFacing * Mathf.Cos(yaws[index])
                + shopRight * Mathf.Sin(yaws[index])).normalized;
            // Preserve the tuned arc, but allow small grid steps to avoid conflicting with another ware.
            for (int offsetIndex = 0; offsetIndex < DisplayAdjustmentOffsets.Length; offsetIndex++)
            {
                // The offsets are small steps around the tuned arc position, tried in order.
                Vector2 center = luggageOffsets[index] + DisplayAdjustmentOffsets[offsetIndex];
                bool overlapsRetainedDisplay = false;
                // A candidate is rejected if its rotated footprint overlaps any piece already
                // accepted at a lower index.
                for (int retainedIndex = 0; retainedIndex < index; retainedIndex++)
                {
                    if (!FootprintsOverlap(center, footprints[index], yaws[index], resolvedCenters[retainedIndex],
                            footprints[retainedIndex], yaws[retainedIndex])) continue;
                    overlapsRetainedDisplay = true;
                    break;
                }
                if (overlapsRetainedDisplay) continue;
                if (!TryFindSupportedGround(groupCenter + shopRight * center.x + shopFacing * center.y,
                        footprints[index], footprintRight, footprintForward, out RaycastHit ground)) continue;
                // Per-piece placement fails on a single blocked sample in the 5x5 grid.
                if (HasHighObstacleCoverage(ground, footprints[index], footprintRight, footprintForward, 1)) continue;
                // The luggage looks opposite the yawed shop facing.
                Vector3 luggageFacing = -raisedSide;
                // Sets y so the direction lies in the ground plane, from n·v = 0 with v.y unknown.
                // ground.normal.y is nonzero because the support check required at least
                // CampfireNpcMinGroundNormalY.
                luggageFacing.y = -Vector3.Dot(luggageFacing, ground.normal) / ground.normal.y;
                // Limits the slope to 30 degrees: the maximum rise is the horizontal length times
                // tan 30°, about 0.577. Example: a horizontal length of 1 and a derived y of 0.8
                // clamp to 0.577.
                float maxRise = new Vector2(luggageFacing.x, luggageFacing.z).magnitude * Mathf.Tan(30f * Mathf.Deg2Rad);
                luggageFacing.y = Mathf.Clamp(luggageFacing.y, -maxRise, maxRise);
                // Ground normal is the up hint, so the luggage stands square to the surface while
                // looking along the clamped direction.
                Quaternion rotation = Quaternion.LookRotation(luggageFacing.normalized, ground.normal);
                if (!IsLuggagePlacementClear(ground, rotation, footprints[index])) continue;
                // The accepted centre is stored before recursing, so later pieces test overlap
                // against it.
                resolvedCenters[index] = center;
                plans[index] = new DisplayLuggagePlan(displayPrefabs[index], ground.point, rotation);
                if (TryPlaceLuggage(index + 1, groupCenter, shopRight, shopFacing,
                        displayPrefabs, luggageOffsets, footprints, yaws, resolvedCenters, plans)) return true;
            }
            return false;
        }

        /// <summary>
        /// Passes only when there is a hit from above, that hit is not too steep, and every support
        /// probe under the footprint finds ground near the hit's plane.
        /// </summary>
        private static bool TryFindSupportedGround(Vector3 candidate, Vector2 halfExtents, Vector3 footprintRight,
            Vector3 footprintForward, out RaycastHit ground)
        {
            return TryFindTopGround(candidate, out ground) && ground.normal.y >= CampfireNpcMinGroundNormalY &&
                   HasFootprintSupport(candidate, ground, halfExtents, footprintRight, footprintForward);
        }

        /// <summary>
        /// NPC ground uses its own slope limit, and rejects colliders whose CollisionModifier is
        /// marked not standable; colliders without one are accepted.
        /// </summary>
        private static bool TryFindNpcGround(Vector3 candidate, out RaycastHit ground)
        {
            if (!TryFindTopGround(candidate, out ground) || ground.normal.y < NpcMinGroundNormalY) return false;
            CollisionModifier modifier = ground.collider.GetComponent<CollisionModifier>();
            return modifier == null || modifier.standable;
        }

        /// <summary>
        /// RaycastNonAlloc returns hits in no set order, so the smallest distance, which is the
        /// highest surface, is picked by scanning. Returns false when nothing is hit; hits beyond
        /// the buffer's capacity are not seen.
        /// </summary>
        private static bool TryFindTopGround(Vector3 candidate, out RaycastHit ground)
        {
            ground = default;
            int hitCount = Physics.RaycastNonAlloc(candidate + Vector3.up * CampfireNpcRayHeight, Vector3.down, PlacementRaycastBuffer,
                CampfireNpcRayDistance, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = PlacementRaycastBuffer[i];
                if (hit.distance >= nearestDistance) continue;
                ground = hit;
                nearestDistance = hit.distance;
            }
            return nearestDistance < float.MaxValue;
        }

        /// <summary>
        /// Each probe is a fraction of the half-extents, set along the footprint axes. Its expected
        /// height comes from the hit plane: y = y0 - (nx*dx + nz*dz)/ny. Example: a flat normal
        /// (0,1,0) gives the hit's own y.
        /// </summary>
        private static bool HasFootprintSupport(Vector3 candidate, RaycastHit surface, Vector2 halfExtents,
            Vector3 footprintRight, Vector3 footprintForward)
        {
            for (int probeIndex = 0; probeIndex < PlacementSupportProbes.Length; probeIndex++)
            {
                Vector2 probe = PlacementSupportProbes[probeIndex];
                Vector3 probePoint = candidate + footprintRight * (probe.x * halfExtents.x)
                    + footprintForward * (probe.y * halfExtents.y);
                float expectedHeight = surface.point.y - (surface.normal.x * (probePoint.x - surface.point.x)
                    + surface.normal.z * (probePoint.z - surface.point.z)) / surface.normal.y;
                int hitCount = Physics.RaycastNonAlloc(probePoint + Vector3.up * CampfireNpcRayHeight, Vector3.down, PlacementRaycastBuffer,
                    CampfireNpcRayDistance, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
                bool supported = false;
                for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
                {
                    RaycastHit hit = PlacementRaycastBuffer[hitIndex];
                    // Hits on the same collider as the main surface get their own tolerance; other
                    // colliders use the general support tolerance.
                    float tolerance = hit.collider == surface.collider ? SameSurfaceSupportTolerance : PlacementSupportTolerance;
                    if (hit.normal.y < CampfireNpcMinGroundNormalY ||
                        Mathf.Abs(hit.point.y - expectedHeight) > tolerance) continue;
                    supported = true;
                    break;
                }
                // One unsupported probe is enough to reject the footprint.
                if (!supported) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks a capsule from 0.53 to 1.43 units above the ground for colliders rising more than
        /// PlacementSurfaceClearance above the ground plane, ignoring the collider being stood on.
        /// </summary>
        private static bool IsNpcPlacementClear(RaycastHit ground, Vector3 right, Vector3 facing)
        {
            Vector3 bottom = ground.point + Vector3.up * 0.53f;
            Vector3 top = ground.point + Vector3.up * 1.43f;
            return !HasRaisedCollider(
                Physics.OverlapCapsule(bottom, top, CampfireNpcCapsuleRadius, ~Physics.IgnoreRaycastLayer,
                    QueryTriggerInteraction.Ignore),
                ground.point, ground.normal, (bottom + top) * 0.5f, right, facing,
                new Vector2(CampfireNpcCapsuleRadius, CampfireNpcCapsuleRadius), PlacementSurfaceClearance,
                ground.collider);
        }

        /// <summary>
        /// Two boxes are checked. The body box is centred 0.98 up with half-height 0.9, so it spans
        /// about 0.08 to 1.88 along the surface normal.
        /// </summary>
        private static bool IsLuggagePlacementClear(RaycastHit ground, Quaternion rotation, Vector2 halfExtents)
        {
            Vector3 up = rotation * Vector3.up;
            Vector3 bodyCenter = ground.point + up * 0.97999996f;
            if (HasRaisedCollider(
                    Physics.OverlapBox(bodyCenter, new Vector3(halfExtents.x, 0.9f, halfExtents.y), rotation,
                        ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore),
                    ground.point, ground.normal, bodyCenter, rotation * Vector3.right, rotation * Vector3.forward,
                    halfExtents, DisplayHighObstacleMinHeight, ground.collider)) return false;
            // The lid box covers the band from 0.63 up to DisplayObstacleHeight, pushed forward by
            // one half-depth so it sits ahead of the body's centre.
            float lidBottom = 0.63f;
            float lidHalfHeight = (DisplayObstacleHeight - lidBottom) * 0.5f;
            Vector3 lidCenter = ground.point + up * (lidBottom + lidHalfHeight)
                + rotation * Vector3.forward * halfExtents.y;
            return !HasRaisedCollider(
                Physics.OverlapBox(lidCenter, new Vector3(halfExtents.x, lidHalfHeight, halfExtents.y), rotation,
                    ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore),
                ground.point, ground.normal, lidCenter, rotation * Vector3.right, rotation * Vector3.forward,
                halfExtents, DisplayHighObstacleMinHeight, ground.collider);
        }

        /// <summary>
        /// Reports true if any overlapping collider other than the support has a closest point
        /// higher above the ground plane than allowed. Terrain-layer colliders are allowed
        /// terrainRaisedHeight; others only PlacementSurfaceClearance.
        /// </summary>
        private static bool HasRaisedCollider(Collider[] colliders, Vector3 groundPoint, Vector3 surfaceNormal,
            Vector3 volumeCenter, Vector3 footprintRight, Vector3 footprintForward, Vector2 halfExtents,
            float terrainRaisedHeight, Collider supportCollider)
        {
            for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
            {
                Collider collider = colliders[colliderIndex];
                if (collider == supportCollider) continue;
                float allowedHeight = (HelperFunctions.terrainMapMask.value & (1 << collider.gameObject.layer)) != 0
                    ? terrainRaisedHeight
                    : PlacementSurfaceClearance;
                // Probe index -1 samples the volume centre; the rest sample the same support probe
                // offsets scaled to the half-extents.
                for (int probeIndex = -1; probeIndex < PlacementSupportProbes.Length; probeIndex++)
                {
                    Vector3 samplePoint = volumeCenter;
                    if (probeIndex >= 0)
                    {
                        Vector2 probe = PlacementSupportProbes[probeIndex];
                        samplePoint += footprintRight * (probe.x * halfExtents.x)
                            + footprintForward * (probe.y * halfExtents.y);
                    }
                    // Height is measured along the surface normal from the ground point, so a
                    // slope itself does not count as raised.
                    if (Vector3.Dot(collider.ClosestPoint(samplePoint) - groundPoint, surfaceNormal) > allowedHeight)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs each piece at its untuned offset. Pieces with no supported ground are skipped here
        /// rather than blocking; they are rejected later in TryPlaceLuggage.
        /// </summary>
        private static bool HasWholeShopBlockingObstacle(Vector3 groupCenter, Vector3 shopRight, Vector3 shopFacing,
            Vector2[] luggageOffsets, Vector2[] footprints, float[] yaws)
        {
            for (int i = 0; i < luggageOffsets.Length; i++)
            {
                Vector2 localRight = GetFootprintPoint(1f, 0f, yaws[i]);
                Vector2 localForward = GetFootprintPoint(0f, 1f, yaws[i]);
                Vector3 footprintRight = (shopRight * localRight.x + shopFacing * localRight.y).normalized;
                Vector3 footprintForward = (shopRight * localForward.x + shopFacing * localForward.y).normalized;
                if (TryFindSupportedGround(groupCenter + shopRight * luggageOffsets[i].x + shopFacing * luggageOffsets[i].y,
                        footprints[i], footprintRight, footprintForward, out RaycastHit ground) &&
                    HasHighObstacleCoverage(ground, footprints[i], footprintRight, footprintForward, 5)) return true;
            }
            return false;
        }

        /// <summary>
        /// A box overlap from DisplayHighObstacleMinHeight up to 1.25 units above it is a quick
        /// cull; with no colliders in it, the grid sampling is skipped. The grid then counts
        /// samples whose highest walkable hit rises above the ground plane by at least
        /// DisplayHighObstacleMinHeight.
        /// </summary>
        private static bool HasHighObstacleCoverage(RaycastHit ground, Vector2 halfExtents, Vector3 footprintRight,
            Vector3 footprintForward, int blockedSampleThreshold)
        {
            Vector3 normal = ground.normal.normalized;
            Quaternion rotation = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(footprintForward, normal).normalized, normal);
            float height = 1.25f;
            if (Physics.OverlapBox(ground.point + normal * (DisplayHighObstacleMinHeight + height * 0.5f),
                    new Vector3(halfExtents.x, height * 0.5f, halfExtents.y), rotation,
                    ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore).Length == 0) return false;
            int blockedSamples = 0;
            for (int column = 0; column < 5; column++)
            {
                // Samples sit at cell centres. Example: column 0 gives t = 0.1, so x = -0.8 times
                // the half-width.
                float x = Mathf.Lerp(-halfExtents.x, halfExtents.x, (column + 0.5f) / 5f);
                for (int row = 0; row < 5; row++)
                {
                    float z = Mathf.Lerp(-halfExtents.y, halfExtents.y, (row + 0.5f) / 5f);
                    Vector3 sample = ground.point + footprintRight * x + footprintForward * z;
                    float surfaceHeight = ground.point.y - (ground.normal.x * (sample.x - ground.point.x)
                        + ground.normal.z * (sample.z - ground.point.z)) / ground.normal.y;
                    // Rays start from the ground hit's height plus the ray height at each sample's
                    // x and z, so all samples cast from the same height.
                    int hitCount = Physics.RaycastNonAlloc(new Vector3(sample.x, ground.point.y + CampfireNpcRayHeight, sample.z),
                        Vector3.down, PlacementRaycastBuffer, CampfireNpcRayDistance, HelperFunctions.terrainMapMask,
                        QueryTriggerInteraction.Ignore);
                    // If no walkable hit is found, the difference stays negative infinity and the
                    // sample is not counted.
                    float highestHeight = float.NegativeInfinity;
                    for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
                    {
                        RaycastHit hit = PlacementRaycastBuffer[hitIndex];
                        if (hit.normal.y >= CampfireNpcMinGroundNormalY && hit.point.y > highestHeight)
                            highestHeight = hit.point.y;
                    }
                    if (highestHeight - surfaceHeight < DisplayHighObstacleMinHeight) continue;
                    blockedSamples++;
                    if (blockedSamples >= blockedSampleThreshold) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Separating-axis test for two rotated rectangles on their four edge axes; they overlap
        /// only if every axis overlaps.
        /// </summary>
        private static bool FootprintsOverlap(Vector2 aCenter, Vector2 aExtents, float aYaw,
            Vector2 bCenter, Vector2 bExtents, float bYaw)
        {
            Vector2 aRight = GetFootprintPoint(1f, 0f, aYaw);
            Vector2 aForward = GetFootprintPoint(0f, 1f, aYaw);
            Vector2 bRight = GetFootprintPoint(1f, 0f, bYaw);
            Vector2 bForward = GetFootprintPoint(0f, 1f, bYaw);
            Vector2 delta = bCenter - aCenter;
            return OverlapsOnAxis(delta, aExtents, aRight, aForward, bExtents, bRight, bForward, aRight) &&
                   OverlapsOnAxis(delta, aExtents, aRight, aForward, bExtents, bRight, bForward, aForward) &&
                   OverlapsOnAxis(delta, aExtents, aRight, aForward, bExtents, bRight, bForward, bRight) &&
                   OverlapsOnAxis(delta, aExtents, aRight, aForward, bExtents, bRight, bForward, bForward);
        }

        private static bool OverlapsOnAxis(Vector2 delta, Vector2 aExtents, Vector2 aRight, Vector2 aForward,
            Vector2 bExtents, Vector2 bRight, Vector2 bForward, Vector2 axis)
        {
            float aProjection = aExtents.x * Mathf.Abs(Vector2.Dot(aRight, axis))
                + aExtents.y * Mathf.Abs(Vector2.Dot(aForward, axis));
            float bProjection = bExtents.x * Mathf.Abs(Vector2.Dot(bRight, axis))
                + bExtents.y * Mathf.Abs(Vector2.Dot(bForward, axis));
            // The 0.05 margin makes near-touching count as overlap. Example: projections of 1 and
            // 1 with a delta of 2.04 gives 2.04 < 2.05, so the test reports overlap.
            return Mathf.Abs(Vector2.Dot(delta, axis)) < aProjection + bProjection + 0.05f;
        }

        /// <summary>
        /// Turns each offset into a world position in a frame facing the look target horizontally
        /// from the preferred point: x along right, y along facing.
        /// </summary>
        private static Vector3[] CreateLocalSearchPositions(Vector3 preferredPosition, Vector3 lookTarget)
        {
            Vector3 facing = Vector3.ProjectOnPlane(lookTarget - preferredPosition, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, facing).normalized;
            Vector3[] positions = new Vector3[LocalShopLayoutSearchOffsets.Length];
            for (int i = 0; i < LocalShopLayoutSearchOffsets.Length; i++)
            {
                Vector2 offset = LocalShopLayoutSearchOffsets[i];
                positions[i] = preferredPosition + right * offset.x + facing * offset.y;
            }
            return positions;
        }
    }
}
