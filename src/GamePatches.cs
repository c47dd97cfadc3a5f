/*
 * Hooks game methods with Harmony prefixes and postfixes so the contract shop, the extra greedy
 * ascent and the shop keeper NPCs fit into the game's own flow. Most patches either pass a game
 * event on to ContractShopManager or SpecialTaskEventRelay, or detect that a character, item or
 * luggage belongs to the shop and replace or skip the game's behavior for it. Many pairs use a
 * prefix to capture a before value in Harmony's __state and a postfix to compare it with the after
 * value, so an event is reported only on a real change. Shared static state holds the captured
 * vanilla reward materials, the geothermal cooking flag and the mushroom thrower map, which links
 * RPC_SetThrownData to the later mushroom deploy patches. Keeper characters are recognized by the
 * ShopBackpackInventory component that PrepareShopCharacter adds during Character.Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Zorro.Core;
using HarmonyLib;

namespace BingBongContracts
{
    internal static class GamePatches
    {
        /// <summary>
        /// Set once the boarding pass reward image's first material has been stored. Because it is
        /// never cleared, later refreshes cannot overwrite the stored vanilla material with the
        /// greedy material that this class applies itself.
        /// </summary>
        private static bool boardingPassRewardMaterialCaptured;
        private static Material vanillaBoardingPassRewardMaterial;
        /// <summary>
        /// Same capture-once pattern as the boarding pass, applied to the end screen's promotion
        /// unlock icon.
        /// </summary>
        private static bool promotionRewardMaterialCaptured;
        private static Material vanillaPromotionRewardMaterial;
        /// <summary>
        /// True only between the prefix and postfix of Lava.TryCookItems. ItemCooked reads it to
        /// tell cooking done inside that call apart from cooking that finishes at any other time.
        /// </summary>
        private static bool geothermalCooking;
        /// <summary>
        /// Keeper coin layout values. The icon is scaled 1.4 times in x and y, the slot is pushed
        /// 13 units further from the name, and it is moved 2 units down, all relative to the
        /// captured baseline.
        /// </summary>
        private const float KeeperCoinScale = 1.4f;
        private const float KeeperCoinExtraGap = 13f;
        private const float KeeperCoinVerticalOffset = 2f;

        /// <summary>
        /// Prefix on the kiosk's StartGame. It does nothing while a loading screen is already up.
        /// Otherwise it settles the shop's pending restore and replaces the chosen ascent with an
        /// encoded value before the game uses it.
        /// </summary>
        [HarmonyPatch(typeof(AirportCheckInKiosk), "StartGame"), HarmonyPrefix]
        private static void BeforeIslandStart(ref int ascent)
        {
            if (!LoadingScreenHandler.loading)
            {
                // If the quick resume compatibility layer has nothing to restore, any pending shop
                // restore is dropped, so a fresh run does not pick up state left over from an
                // earlier load.
                if (!QuickResumeCompat.PreparePendingRestore())
                {
                    ContractShopManager.Instance.DiscardPendingRestore();
                }
                // The ref parameter lets the encoded value replace the argument the original
                // StartGame receives. DecodeGreedyIslandStart must undo exactly this encoding.
                ascent = GreedyAscentRegistry.EncodeSelectedAscent(ascent);
            }
        }

        /// <summary>
        /// Prefix on BeginIslandLoadRPC, wherever that RPC runs. It marks the shop as entering a
        /// run transition and then decodes the ascent in place. This gives the game the real ascent
        /// after BeforeIslandStart encoded it.
        /// </summary>
        [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC"), HarmonyPrefix]
        private static void DecodeGreedyIslandStart(ref int ascent)
        {
            ContractShopManager.Instance.BeginRunTransition();
            GreedyAscentRegistry.DecodeRunAscent(ref ascent);
        }

        /// <summary>
        /// Prefix that runs before the pass redraws. It pulls the selected index down to the
        /// highest ascent the display allows for the player's best unlock. For example, with a
        /// display max of 3 and a stored index of 5, the game redraws with index 3.
        /// </summary>
        [HarmonyPatch(typeof(BoardingPass), "UpdateAscent"), HarmonyPrefix]
        private static void ClampGreedyBoardingPass(BoardingPass __instance)
        {
            int maxVisible = GreedyAscentRegistry.GetDisplayMaxUnlocked(
                Singleton<AchievementManager>.Instance.GetMaxAscent());
            if (__instance.ascentIndex > maxVisible)
            {
                __instance.ascentIndex = maxVisible;
            }
        }

        /// <summary>
        /// Postfix that runs after the game's own redraw. It re-applies button states, the greedy
        /// ascent text and the reward icon. Custom runs keep the game's output unchanged.
        /// </summary>
        [HarmonyPatch(typeof(BoardingPass), "UpdateAscent"), HarmonyPostfix]
        private static void RefreshGreedyBoardingPass(BoardingPass __instance)
        {
            if (RunSettings.IsCustomRun)
            {
                return;
            }

            // The first material seen on the reward image is stored as the vanilla one. Later
            // branches restore it when a non-greedy ascent is shown.
            if (__instance != null && __instance.rewardImage != null && !boardingPassRewardMaterialCaptured)
            {
                vanillaBoardingPassRewardMaterial = __instance.rewardImage.material;
                boardingPassRewardMaterialCaptured = true;
            }

            int maxVisible = GreedyAscentRegistry.GetDisplayMaxUnlocked(
                Singleton<AchievementManager>.Instance.GetMaxAscent());
            // The increment button is usable only below the display max. The decrement button
            // stops at -1, which is the lowest index this pass handles.
            __instance.incrementAscentButton.interactable = __instance.ascentIndex < maxVisible;
            __instance.decrementAscentButton.interactable = __instance.ascentIndex > -1;

            // When the greedy ascent is selected, the game's title and description are overwritten
            // with the mod's localized strings.
            if (__instance.ascentIndex == GreedyAscentRegistry.DisplayAscentIndex)
            {
                __instance.ascentTitle.text = LocalizedText.GetText("BINGBONG_GREEDY_ASCENT");
                __instance.ascentDesc.text = LocalizedText.GetText("DESC_BINGBONG_GREEDY_ASCENT");
                // From display index 2 upward, the localized ANDALLOTHER line is appended in a
                // smaller, faded style under the greedy description.
                if (__instance.ascentIndex >= 2)
                {
                    __instance.ascentDesc.text += "\n\n<alpha=#CC><size=70%>" + LocalizedText.GetText("ANDALLOTHER");
                }
            }

            // The reward panel shows only on the highest visible ascent, and never at index -1.
            bool showReward = __instance.ascentIndex == maxVisible && __instance.ascentIndex > -1;
            __instance.reward.gameObject.SetActive(showReward);
            if (showReward)
            {
                // Ascent data entries sit two places after the display index. Index -1 would read
                // entry 1, index 0 reads entry 2, and index 5 reads entry 7.
                AscentData.AscentInstanceData data = __instance.ascentData.ascents[__instance.ascentIndex + 2];
                __instance.rewardText.text = data.localizedReward;
                if (__instance.ascentIndex == GreedyAscentRegistry.DisplayAscentIndex)
                {
                    // The greedy ascent uses the greedy icon material when one exists, and
                    // otherwise falls back to the stored vanilla material. The white color keeps
                    // the icon untinted.
                    __instance.rewardImage.material = GreedyAscentRegistry.GreedyRewardIconMaterial
                        ?? vanillaBoardingPassRewardMaterial;
                    __instance.rewardImage.color = Color.white;
                }
                else
                {
                    // Other ascents get the vanilla material and their own color back. Without
                    // this, a previous greedy render would leave the greedy material on every
                    // later ascent.
                    __instance.rewardImage.material = vanillaBoardingPassRewardMaterial;
                    __instance.rewardImage.color = data.color;
                }
            }
        }

        /// <summary>
        /// Prefix on quicksave loading. The shop builds its own restore from quicksave state only
        /// when the quick resume layer did not prepare one and no restore is already pending. The
        /// shop is then told that a run transition is starting in every case.
        /// </summary>
        [HarmonyPatch(typeof(Peak.Quicksave), "LoadSavedGameScene"), HarmonyPrefix]
        private static void BeforeSavedGameLoad()
        {
            if (!QuickResumeCompat.PreparePendingRestore()
                && !ContractShopManager.Instance.HasPendingRestore)
            {
                ContractShopManager.Instance.PrepareQuicksaveRestore();
            }
            ContractShopManager.Instance.BeginRunTransition();
        }

        /// <summary>
        /// Postfix, so the shop writes its state only after the game's quicksave has been written.
        /// </summary>
        [HarmonyPatch(typeof(Peak.Quicksave), "SaveNow"), HarmonyPostfix]
        private static void AfterSavedGameWritten()
        {
            ContractShopManager.Instance.SaveQuicksaveState();
        }

        /// <summary>
        /// BeforeCampfireAdvance decides whether this lighting counts as a shop advance. Its answer
        /// reaches the postfix through Harmony's __state.
        /// </summary>
        [HarmonyPatch(typeof(Campfire), "Light_Rpc"), HarmonyPrefix]
        private static void BeforeCampfireLit(Campfire __instance, bool updateSegment, out bool __state)
        {
            __state = ContractShopManager.Instance.BeforeCampfireAdvance(__instance, updateSegment);
        }

        [HarmonyPatch(typeof(Campfire), "Light_Rpc"), HarmonyPostfix]
        private static void AfterCampfireLit(Campfire __instance, bool __state)
        {
            // The campfire was not counted as an advance, so there is nothing to process or flush.
            if (!__state)
            {
                return;
            }

            // The finally block makes the campfire quicksave flush even if AfterCampfireAdvance
            // throws.
            try
            {
                ContractShopManager.Instance.AfterCampfireAdvance(__instance, 0);
            }
            finally
            {
                ContractShopManager.Instance.FlushCampfireQuicksave();
            }
        }

        /// <summary>
        /// Records whether the bell was already lit before the RPC changes it.
        /// </summary>
        [HarmonyPatch(typeof(GhostFire), "RPC_SetLit"), HarmonyPrefix]
        private static void BeforeGloomBellLit(GhostFire __instance, out bool __state)
        {
            __state = __instance.isLit;
        }

        [HarmonyPatch(typeof(GhostFire), "RPC_SetLit"), HarmonyPostfix]
        private static void AfterGloomBellLit(GhostFire __instance, bool __0, bool __state)
        {
            // Only a real unlit-to-lit change counts. The first argument must request lit, the
            // bell must have been unlit before, and it must be lit after. Repeated or redundant
            // RPCs therefore do not fire HandleGloomBellLit again.
            if (__0 && !__state && __instance.isLit)
            {
                ContractShopManager.Instance.HandleGloomBellLit();
            }
        }

        /// <summary>
        /// Stores the luggage's open state for the postfix. For shop display luggage, a call with a
        /// true first argument is blocked by returning false, so the game's open routine does not
        /// run for it. Calls with false, and all other luggage, go through.
        /// </summary>
        [HarmonyPatch(typeof(Luggage), "OpenLuggageRPC"), HarmonyPrefix]
        private static bool BeforeLuggageOpened(Luggage __instance, bool __0, out bool __state)
        {
            __state = __instance.IsOpen;
            return !__0 || !ContractShopManager.Instance.IsDisplayLuggage(__instance);
        }

        [HarmonyPatch(typeof(Luggage), "OpenLuggageRPC"), HarmonyPostfix]
        private static void AfterLuggageOpened(Luggage __instance, bool __0, bool __state)
        {
            // Display luggage that changed from closed to open during this call is reported as a
            // display opening, whatever the argument was. Other luggage is reported only when the
            // first argument was true and it opened during this call.
            if (!__state && __instance.IsOpen && ContractShopManager.Instance.IsDisplayLuggage(__instance))
            {
                ContractShopManager.Instance.DisplayLuggageOpened(__instance);
            }
            else if (__0 && !__state && __instance.IsOpen)
            {
                ContractShopManager.Instance.HandleLuggageOpened(__instance);
            }
        }

        /// <summary>
        /// Display luggage is set up after Awake. The component and its Animator are enabled, and
        /// it is made kinematic so it stays in place.
        /// </summary>
        [HarmonyPatch(typeof(Luggage), "Awake"), HarmonyPostfix]
        private static void InitializeNetworkDisplayLuggage(Luggage __instance)
        {
            if (!ContractShopManager.Instance.IsDisplayLuggage(__instance))
            {
                return;
            }

            __instance.enabled = true;
            __instance.GetComponent<Animator>().enabled = true;
            __instance.isKinematic = true;
            // The second entry of the Photon instantiation data is cast to bool. When it is true,
            // the scoutmaster ghost material is applied to this luggage.
            object[] instantiationData = __instance.GetComponent<PhotonView>().InstantiationData;
            if ((bool)instantiationData[1])
            {
                NpcAppearance.ApplyScoutmasterGhostMaterial(__instance.gameObject);
            }
        }

        /// <summary>
        /// Display luggage always answers not interactible, whatever the game decided, so players
        /// cannot open it through normal interaction.
        /// </summary>
        [HarmonyPatch(typeof(Luggage), "IsInteractible"), HarmonyPostfix]
        private static void BlockDisplayLuggageInteraction(Luggage __instance, ref bool __result)
        {
            if (__result && ContractShopManager.Instance.IsDisplayLuggage(__instance))
            {
                __result = false;
            }
        }

        /// <summary>
        /// The same override for the constant interaction check, so the hover and hold path is
        /// closed as well.
        /// </summary>
        [HarmonyPatch(typeof(Luggage), "IsConstantlyInteractable"), HarmonyPostfix]
        private static void BlockDisplayLuggageConstantInteraction(Luggage __instance, ref bool __result)
        {
            if (__result && ContractShopManager.Instance.IsDisplayLuggage(__instance))
            {
                __result = false;
            }
        }

        /// <summary>
        /// Runs after every break broadcast with no filtering here. HandleEggBroken receives every
        /// Breakable.
        /// </summary>
        [HarmonyPatch(typeof(Breakable), "RPC_BroadcastBreak"), HarmonyPostfix]
        private static void AfterBreakableBroadcast(Breakable __instance)
        {
            ContractShopManager.Instance.HandleEggBroken(__instance);
        }

        /// <summary>
        /// Forwards the first, second and fourth arguments of SendFeedDataRPC to the shop. The
        /// third argument is not injected.
        /// </summary>
        [HarmonyPatch(typeof(Item), "SendFeedDataRPC"), HarmonyPostfix]
        private static void FeedStarted(int __0, int __1, float __3)
        {
            ContractShopManager.Instance.HandleFeedStarted(__0, __1, __3);
        }

        /// <summary>
        /// Forwards the first argument of RemoveFeedDataRPC so the shop can close the feed entry it
        /// opened in FeedStarted.
        /// </summary>
        [HarmonyPatch(typeof(Item), "RemoveFeedDataRPC"), HarmonyPostfix]
        private static void FeedEnded(int __0)
        {
            ContractShopManager.Instance.HandleFeedEnded(__0);
        }

        /// <summary>
        /// Forwards every consumption after the game's Consume finishes, together with its first
        /// argument.
        /// </summary>
        [HarmonyPatch(typeof(Item), "Consume"), HarmonyPostfix]
        private static void ItemConsumed(Item __instance, int __0)
        {
            ContractShopManager.Instance.HandleItemConsumed(__instance, __0);
        }

        /// <summary>
        /// Captures the component's private triggered flag before the collision is handled.
        /// </summary>
        [HarmonyPatch(typeof(EventOnItemCollision), "OnCollisionEnter"), HarmonyPrefix]
        private static void BeforeCoconutHit(bool ___triggered, out bool __state)
        {
            __state = ___triggered;
        }

        [HarmonyPatch(typeof(EventOnItemCollision), "OnCollisionEnter"), HarmonyPostfix]
        private static void AfterCoconutHit(EventOnItemCollision __instance, bool __state, bool ___triggered)
        {
            // Reports a coconut hit only for the collision that first sets triggered. Later
            // collisions see it already true and are ignored.
            if (!__state && ___triggered)
            {
                ContractShopManager.Instance.HandleCoconutHit(__instance.GetComponent<Item>());
            }
        }

        [HarmonyPatch(typeof(Player), "AddItem"), HarmonyPostfix]
        private static void ItemAddedToInventory(Player __instance, ushort __0, bool __result)
        {
            // Only a successful add on the local player's own character is reported, with the
            // ushort first argument as the event value. The null-conditional call skips reporting
            // when Ensure returns null.
            if (__result && __instance.character != null && __instance.character.IsLocal)
            {
                SpecialTaskEventRelay.Ensure(__instance.character)?.Report(
                    SpecialTaskNetworkEvent.PickedItem,
                    __0);
            }
        }

        /// <summary>
        /// Postfix on the thrown-data RPC. The thrower counts only if the Photon view id resolves
        /// to a Character that is local, so each client credits only its own throws.
        /// </summary>
        [HarmonyPatch(typeof(Item), "RPC_SetThrownData"), HarmonyPostfix]
        private static void TrackMushroomThrower(Item __instance, int characterID)
        {
            PhotonView view = PhotonNetwork.GetPhotonView(characterID);
            Character localThrower = view != null && view.TryGetComponent(out Character thrower) && thrower.IsLocal
                ? thrower
                : null;
            // A banana peel thrown by the local character is reported immediately as
            // ThrownBananaPeel.
            if (__instance.GetComponent<BananaPeel>() != null && localThrower != null)
            {
                SpecialTaskEventRelay.Ensure(localThrower)?.Report(
                    SpecialTaskNetworkEvent.ThrownBananaPeel,
                    __instance.itemID);
            }

            if (!ContractCatalog.IsDeployableMushroom(__instance))
            {
                return;
            }

            // For deployable mushrooms, the local thrower is stored under the item's Unity
            // instance id so a later deploy patch can credit it. A throw by anyone else removes
            // the entry, so an older local throw of the same item is not credited for someone
            // else's deploy.
            int itemInstanceId = __instance.GetInstanceID();
            if (localThrower != null)
            {
                mushroomThrowers[itemInstanceId] = localThrower;
            }
            else
            {
                mushroomThrowers.Remove(itemInstanceId);
            }
        }

        /// <summary>
        /// Prefix, so the slot is read before the game's drop logic runs. Only the master client
        /// acts, and only when the slot's prefab has a Dynamite component. The shop then receives
        /// the dropped instance's guid.
        /// </summary>
        [HarmonyPatch(typeof(CharacterItems), "DropItemRpc"), HarmonyPrefix]
        private static void BeforeDropItem(
            CharacterItems __instance,
            byte slotID,
            ItemInstanceData itemInstanceData)
        {
            if (!PhotonNetwork.IsMasterClient || itemInstanceData == null)
            {
                return;
            }

            ItemSlot itemSlot = __instance.GetComponent<Character>()?.player?.GetItemSlot(slotID);
            if (itemSlot?.prefab == null || itemSlot.prefab.GetComponent<Dynamite>() == null)
            {
                return;
            }

            ContractShopManager.Instance?.HandleDynamiteThrown(itemInstanceData.guid);
        }

        /// <summary>
        /// Records the local holder and item id only while construction is in progress and a
        /// preview exists. Every other case leaves a default state with a null User, which makes
        /// the postfix do nothing.
        /// </summary>
        [HarmonyPatch(typeof(Constructable), "FinishConstruction"), HarmonyPrefix]
        private static void BeforeConstructableUsed(
            Constructable __instance,
            bool ___constructing,
            out ConstructableUseState __state)
        {
            Item constructableItem = __instance.GetComponent<Item>();
            if (!___constructing || __instance.currentPreview == null
                || constructableItem?.holderCharacter == null
                || !constructableItem.holderCharacter.IsLocal)
            {
                __state = default;
                return;
            }

            __state = new ConstructableUseState(
                constructableItem.holderCharacter,
                constructableItem.itemID);
        }

        /// <summary>
        /// Reports ConsumedItem for the item captured before construction finished.
        /// </summary>
        [HarmonyPatch(typeof(Constructable), "FinishConstruction"), HarmonyPostfix]
        private static void ConstructableUsed(ConstructableUseState __state)
        {
            if (!__state.Valid)
            {
                return;
            }

            SpecialTaskEventRelay.Ensure(__state.User)?.Report(
                SpecialTaskNetworkEvent.ConsumedItem,
                __state.ItemId);
        }

        /// <summary>
        /// The three mushroom types share one pattern. The prefix reads the private already-broke
        /// or warped flag before the call, and the postfix reads it again. A report needs false
        /// before and true after.
        /// </summary>
        [HarmonyPatch(typeof(CloudFungus), "Break"), HarmonyPrefix]
        private static void BeforeCloudFungusDeployed(
            CloudFungus __instance,
            bool ___alreadyBroke,
            out MushroomDeployState __state)
        {
            __state = CaptureMushroomDeploy(__instance.GetComponent<Item>(), ___alreadyBroke);
        }

        [HarmonyPatch(typeof(CloudFungus), "Break"), HarmonyPostfix]
        private static void AfterCloudFungusDeployed(MushroomDeployState __state, bool ___alreadyBroke)
        {
            ReportMushroomDeployIfSucceeded(__state, ___alreadyBroke);
        }

        [HarmonyPatch(typeof(ShelfShroom), "OnCollisionEnter"), HarmonyPrefix]
        private static void BeforeShelfShroomDeployed(
            ShelfShroom __instance,
            bool ___alreadyBroke,
            out MushroomDeployState __state)
        {
            __state = CaptureMushroomDeploy(__instance.GetComponent<Item>(), ___alreadyBroke);
        }

        [HarmonyPatch(typeof(ShelfShroom), "OnCollisionEnter"), HarmonyPostfix]
        private static void AfterShelfShroomDeployed(MushroomDeployState __state, bool ___alreadyBroke)
        {
            ReportMushroomDeployIfSucceeded(__state, ___alreadyBroke);
        }

        [HarmonyPatch(typeof(Peak.WarpOnThrow), "OnCollisionEnter"), HarmonyPrefix]
        private static void BeforeWarpFungusDeployed(
            Peak.WarpOnThrow __instance,
            bool ___warped,
            out MushroomDeployState __state)
        {
            __state = CaptureMushroomDeploy(__instance.item, ___warped);
        }

        [HarmonyPatch(typeof(Peak.WarpOnThrow), "OnCollisionEnter"), HarmonyPostfix]
        private static void AfterWarpFungusDeployed(MushroomDeployState __state, bool ___warped)
        {
            ReportMushroomDeployIfSucceeded(__state, ___warped);
        }

        /// <summary>
        /// Builds the deploy state only for a deployable mushroom that has not already triggered
        /// and has a local thrower stored in mushroomThrowers. Every other case returns default,
        /// whose Valid is false.
        /// </summary>
        private static MushroomDeployState CaptureMushroomDeploy(Item item, bool alreadyTriggered)
        {
            if (alreadyTriggered || item == null || !ContractCatalog.IsDeployableMushroom(item))
            {
                return default;
            }

            int itemInstanceId = item.GetInstanceID();
            // A missing entry, a destroyed thrower or a non-local thrower all mean this client has
            // nothing to credit.
            if (!mushroomThrowers.TryGetValue(itemInstanceId, out Character thrower)
                || thrower == null
                || !thrower.IsLocal)
            {
                return default;
            }

            return new MushroomDeployState(thrower, item.itemID, itemInstanceId);
        }

        /// <summary>
        /// Reports PlacedMushroom only when the capture was valid and the flag is now set. The map
        /// entry is removed first, so the same item instance cannot be credited twice.
        /// </summary>
        private static void ReportMushroomDeployIfSucceeded(
            MushroomDeployState state,
            bool triggeredNow)
        {
            if (!state.Valid || !triggeredNow)
            {
                return;
            }

            mushroomThrowers.Remove(state.ItemInstanceId);
            SpecialTaskEventRelay.Ensure(state.User)?.Report(
                SpecialTaskNetworkEvent.PlacedMushroom,
                state.ItemId);
        }

        /// <summary>
        /// Prefix that stores the local character's climbing spike count before hammering, along
        /// with the spike prefab's item id.
        /// </summary>
        [HarmonyPatch(typeof(CharacterItems), "HammerClimbingSpike"), HarmonyPrefix]
        private static void BeforeClimbingSpikeUsed(
            Character ___character,
            ItemSlot ___currentClimbingSpikeItemSlot,
            out PitonUseState __state)
        {
            if (___character == null || !___character.IsLocal
                || ___currentClimbingSpikeItemSlot?.prefab == null)
            {
                __state = default;
                return;
            }

            __state = new PitonUseState(
                ___character,
                ___currentClimbingSpikeItemSlot.prefab.itemID,
                ___character.data.climbingSpikeCount);
        }

        [HarmonyPatch(typeof(CharacterItems), "HammerClimbingSpike"), HarmonyPostfix]
        private static void ClimbingSpikeUsed(PitonUseState __state)
        {
            // Reports only if the count dropped during the call. For example, 3 before and 2 after
            // is reported, while 3 and 3 means no spike was used.
            if (!__state.Valid || __state.User.data.climbingSpikeCount >= __state.BeforeCount)
            {
                return;
            }

            SpecialTaskEventRelay.Ensure(__state.User)?.Report(
                SpecialTaskNetworkEvent.ConsumedItem,
                __state.ItemId);
        }

        /// <summary>
        /// For card-tagged items held by the local character, records petrifyAmount before the
        /// primary use finishes. Other items leave a default state.
        /// </summary>
        [HarmonyPatch(typeof(Item), "FinishCastPrimary"), HarmonyPrefix]
        private static void BeforePrimaryItemUsed(Item __instance, out StageAmuletUseState __state)
        {
            Character user = __instance.holderCharacter;
            if (user == null || !user.IsLocal || !__instance.itemTags.HasFlag(Item.ItemTags.card))
            {
                __state = default;
                return;
            }

            __state = new StageAmuletUseState(
                user,
                __instance.itemID,
                user.data.petrifyAmount);
        }

        [HarmonyPatch(typeof(Item), "FinishCastPrimary"), HarmonyPostfix]
        private static void AnyItemUsed(Item __instance, StageAmuletUseState __state)
        {
            // Every primary use by the local holder is reported as UsedItem, card or not.
            if (__instance.holderCharacter != null && __instance.holderCharacter.IsLocal)
            {
                SpecialTaskEventRelay.Ensure(__instance.holderCharacter)?.Report(
                    SpecialTaskNetworkEvent.UsedItem,
                    __instance.itemID);
            }
            // UsedStageAmulet additionally requires petrifyAmount to have risen during the call.
            // For example, 0 before and 1 after counts, and an unchanged value does not.
            if (__state.Valid && __state.User.data.petrifyAmount > __state.PetrifyBefore)
            {
                SpecialTaskEventRelay.Ensure(__state.User)?.Report(
                    SpecialTaskNetworkEvent.UsedStageAmulet,
                    __state.ItemId);
            }
        }

        /// <summary>
        /// Secondary uses by the local holder are reported as UsedItem as well.
        /// </summary>
        [HarmonyPatch(typeof(Item), "FinishCastSecondary"), HarmonyPostfix]
        private static void AnySecondaryItemUsed(Item __instance)
        {
            if (__instance.holderCharacter != null && __instance.holderCharacter.IsLocal)
            {
                SpecialTaskEventRelay.Ensure(__instance.holderCharacter)?.Report(
                    SpecialTaskNetworkEvent.UsedItem,
                    __instance.itemID);
            }
        }

        /// <summary>
        /// Lantern toggles by the local holder are reported as UsedItem.
        /// </summary>
        [HarmonyPatch(typeof(Lantern), "ToggleLantern"), HarmonyPostfix]
        private static void LanternUsed(Lantern __instance)
        {
            Item item = __instance.GetComponent<Item>();
            if (item?.holderCharacter != null && item.holderCharacter.IsLocal)
            {
                SpecialTaskEventRelay.Ensure(item.holderCharacter)?.Report(
                    SpecialTaskNetworkEvent.UsedItem,
                    item.itemID);
            }
        }

        /// <summary>
        /// Placing a rope tier with the local holder is reported as UsedItem.
        /// </summary>
        [HarmonyPatch(typeof(RopeTier), "SpawnRope"), HarmonyPostfix]
        private static void RopePlaced(RopeTier __instance)
        {
            Item item = __instance.GetComponent<Item>();
            if (item?.holderCharacter != null && item.holderCharacter.IsLocal)
            {
                SpecialTaskEventRelay.Ensure(item.holderCharacter)?.Report(
                    SpecialTaskNetworkEvent.UsedItem,
                    item.itemID);
            }
        }

        /// <summary>
        /// A prefix, so the item and its holder are read before DeleteMe runs. The use is reported
        /// as UsedOneShotItem.
        /// </summary>
        [HarmonyPatch(typeof(Action_WarpToBiome), "DeleteMe"), HarmonyPrefix]
        private static void OneShotWarpItemUsed(Action_WarpToBiome __instance)
        {
            Item item = __instance.GetComponent<Item>();
            if (item?.holderCharacter != null && item.holderCharacter.IsLocal)
            {
                SpecialTaskEventRelay.Ensure(item.holderCharacter)?.Report(
                    SpecialTaskNetworkEvent.UsedOneShotItem,
                    item.itemID);
            }
        }

        /// <summary>
        /// Reports a bounce for the local character, with 0 as the event value.
        /// </summary>
        [HarmonyPatch(typeof(MushroomBounceBadgeTracker), "OnBouncedCharacter"), HarmonyPostfix]
        private static void MushroomBounced(Character __0)
        {
            if (__0 != null && __0.IsLocal)
            {
                SpecialTaskEventRelay.Ensure(__0)?.Report(
                    SpecialTaskNetworkEvent.BouncedOnMushroom,
                    0);
            }
        }

        /// <summary>
        /// Sets the flag for the length of TryCookItems, so any FinishCooking call that happens
        /// inside it counts as geothermal.
        /// </summary>
        [HarmonyPatch(typeof(Lava), "TryCookItems"), HarmonyPrefix]
        private static void BeforeGeothermalCooking()
        {
            geothermalCooking = true;
        }

        [HarmonyPatch(typeof(Lava), "TryCookItems"), HarmonyPostfix]
        private static void AfterGeothermalCooking()
        {
            geothermalCooking = false;
        }

        /// <summary>
        /// Only cooking that finishes while the geothermal flag is set goes to
        /// HandleGeothermalCook.
        /// </summary>
        [HarmonyPatch(typeof(ItemCooking), "FinishCooking"), HarmonyPostfix]
        private static void ItemCooked(ItemCooking __instance)
        {
            if (geothermalCooking)
            {
                ContractShopManager.Instance.HandleGeothermalCook(__instance.GetComponent<Item>());
            }
        }

        /// <summary>
        /// Every completed cooking is forwarded, whatever the heat source.
        /// </summary>
        [HarmonyPatch(typeof(ItemCooking), "FinishCookingImpl"), HarmonyPostfix]
        private static void ItemCookingCompleted(ItemCooking __instance)
        {
            ContractShopManager.Instance.HandleCookingCompleted(__instance.GetComponent<Item>());
        }

        /// <summary>
        /// An item counts as entering lava only if its center is at or below the lava's y. For
        /// example, with lava at y 10, a center at 9.5 is reported and a center at 10.2 is not.
        /// </summary>
        [HarmonyPatch(typeof(Lava), "ValidIdolSacrifice"), HarmonyPostfix]
        private static void TrackLavaItem(Lava __instance, Item __0)
        {
            if (__0 != null && __0.Center().y <= __instance.transform.position.y)
            {
                ContractShopManager.Instance.HandleItemEnteredLava(__instance, __0);
            }
        }

        /// <summary>
        /// The lava sphere variant forwards every checked item, with no height test.
        /// </summary>
        [HarmonyPatch(typeof(Peak.LavaSphere), "ValidIdolSacrifice"), HarmonyPostfix]
        private static void TrackLavaSphereItem(Peak.LavaSphere __instance, Item __0)
        {
            ContractShopManager.Instance.HandleItemEnteredLava(__instance, __0);
        }

        /// <summary>
        /// Stores the item's uses before the reduction, or -1 when the item has no uses data.
        /// </summary>
        [HarmonyPatch(typeof(Action_ReduceUses), "ReduceUsesRPC"), HarmonyPrefix]
        private static void BeforeItemUseReduced(Action_ReduceUses __instance, out int __state)
        {
            OptionableIntItemData data = __instance.GetComponent<Item>()
                .GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            __state = data.HasData ? data.Value : -1;
        }

        [HarmonyPatch(typeof(Action_ReduceUses), "ReduceUsesRPC"), HarmonyPostfix]
        private static void AfterItemUseReduced(Action_ReduceUses __instance, int __state)
        {
            // Items without uses data (-1) are skipped. Otherwise the shop receives the count from
            // before the reduction.
            if (__state >= 0)
            {
                ContractShopManager.Instance.HandleItemUseReduced(__instance.GetComponent<Item>(), __state);
            }
        }

        /// <summary>
        /// Postfix on progress triggers. It ignores the first 2 seconds after a level loads and
        /// calls whose second argument is false. It also requires the point to be in the Peak biome
        /// and to be the last entry in progressPoints.
        /// </summary>
        [HarmonyPatch(typeof(MountainProgressHandler), "TriggerReached"), HarmonyPostfix]
        private static void PeakReached(MountainProgressHandler __instance, MountainProgressHandler.ProgressPoint __0, bool __1)
        {
            MountainProgressHandler.ProgressPoint[] markers = __instance.progressPoints;
            if (Time.timeSinceLevelLoad <= 2f || !__1 || __0.biome != Biome.BiomeType.Peak || markers[markers.Length - 1] != __0)
            {
                return;
            }

            ContractShopManager.Instance.HandlePeakReached(__0.transform);
        }

        /// <summary>
        /// Returning false skips SummonHelicopter. With no shop manager the game proceeds normally,
        /// and otherwise the manager's flag decides.
        /// </summary>
        [HarmonyPatch(typeof(PeakHandler), "SummonHelicopter"), HarmonyPrefix]
        private static bool GateGreedyHelicopter()
        {
            return ContractShopManager.Instance == null || ContractShopManager.Instance.CanSummonGreedyHelicopter;
        }

        /// <summary>
        /// Same gate for the scout statue's honor spawn.
        /// </summary>
        [HarmonyPatch(typeof(Peak.ScoutStatue), "SpawnScoutsHonor"), HarmonyPrefix]
        private static bool GateGreedyScoutsHonor()
        {
            return ContractShopManager.Instance == null
                || ContractShopManager.Instance.CanActivateGreedyScoutsHonor;
        }

        /// <summary>
        /// Overrides the lock state of the greedy sash only. Every other option keeps the game's
        /// answer.
        /// </summary>
        [HarmonyPatch(typeof(CustomizationOption), "get_IsLocked"), HarmonyPostfix]
        private static void OverrideGreedySashLock(CustomizationOption __instance, ref bool __result)
        {
            if (GreedyAscentRegistry.IsGreedySash(__instance))
            {
                __result = !GreedyAscentRegistry.IsSashUnlocked;
            }
        }

        /// <summary>
        /// The greedy sash is registered before the sash page builds its buttons, so the sash list
        /// already contains it when the postfix reorders it.
        /// </summary>
        [HarmonyPatch(typeof(PassportManager), "SetButtons"), HarmonyPrefix]
        private static void EnsureGreedySashInPassport(PassportManager __instance)
        {
            if (__instance.activeType == Customization.Type.Sash)
            {
                GreedyAscentRegistry.EnsureSashRegistered();
            }
        }

        /// <summary>
        /// After the game fills the sash page, the buttons are rewritten in display order instead
        /// of storage order. The selected border is also moved to match.
        /// </summary>
        [HarmonyPatch(typeof(PassportManager), "SetButtons"), HarmonyPostfix]
        private static void ReorderGreedySashInPassport(PassportManager __instance)
        {
            if (__instance.activeType != Customization.Type.Sash)
            {
                return;
            }

            Customization customization = Singleton<Customization>.Instance;
            if (customization?.sashes == null || GreedyAscentRegistry.GreedySashIndex < 0)
            {
                return;
            }

            // page and buttonsPerPage are private, so they are read through reflection on every
            // call.
            int page = (int)AccessTools.Field(typeof(PassportManager), "page").GetValue(__instance);
            int buttonsPerPage = (int)AccessTools.Field(typeof(PassportManager), "buttonsPerPage").GetValue(__instance);
            // The stored sash selection is a storage index. It is -1 when the player data service
            // or the local player's data is missing.
            int backingSelection = GameHandler.GetService<PersistentPlayerDataService>()
                ?.GetPlayerData(PhotonNetwork.LocalPlayer)?.customizationData.currentSash ?? -1;
            int selectedDisplayIndex = GreedyAscentRegistry.GetSashDisplayIndexForBacking(backingSelection);

            // Each button shows display slot i plus page times buttonsPerPage. For example, on
            // page 1 with 8 buttons per page, button 0 shows display index 8.
            for (int i = 0; i < buttonsPerPage && i < __instance.buttons.Length; i++)
            {
                int displayIndex = i + page * buttonsPerPage;
                if (displayIndex >= customization.sashes.Length)
                {
                    // Slots past the sash count are cleared with a null option and index -1.
                    __instance.buttons[i].SetButton(null, -1);
                    continue;
                }

                // The button receives the storage index, so selecting it stores the real sash.
                // Only its position follows display order.
                int backingIndex = GreedyAscentRegistry.GetSashBackingIndexForDisplay(displayIndex);
                __instance.buttons[i].SetButton(customization.sashes[backingIndex], backingIndex);
                __instance.buttons[i].border.color = displayIndex == selectedDisplayIndex
                    ? __instance.activeBorderColor
                    : __instance.inactiveBorderColor;
            }
        }

        /// <summary>
        /// Runs each time a guidebook is enabled, so the paper burn effect is in place before it is
        /// needed.
        /// </summary>
        [HarmonyPatch(typeof(Guidebook), "OnEnable"), HarmonyPostfix]
        private static void EnsurePaperBurnRpc(Guidebook __instance)
        {
            PaperBurnDissolveEffect.Ensure(__instance);
        }

        /// <summary>
        /// Runs before the game applies new player data, so the greedy sash material is available
        /// when the sash is drawn.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCustomization), "OnPlayerDataChange"), HarmonyPrefix]
        private static void EnsureGreedyPlayerSash(CharacterCustomization __instance)
        {
            GreedyAscentRegistry.EnsureGreedySashMaterial(__instance.refs);
        }

        /// <summary>
        /// The sash is registered before Steam cosmetics are checked, so a saved selection that
        /// points at it stays valid.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCustomization), "TryGetCosmeticsFromSteam"), HarmonyPrefix]
        private static void RegisterGreedySashBeforeSteamCosmetics()
        {
            GreedyAscentRegistry.EnsureSashRegisteredForCosmeticLoad();
        }

        /// <summary>
        /// After the cosmetic check, the sash is registered again and the persisted local selection
        /// is re-applied, in case the check changed it.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCustomization), "TryGetCosmeticsFromSteam"), HarmonyPostfix]
        private static void RestoreGreedySashAfterSteamCosmetics()
        {
            GreedyAscentRegistry.EnsureSashRegisteredForCosmeticLoad();
            GreedyAscentRegistry.RestorePersistedLocalSashSelection();
        }

        /// <summary>
        /// The customization dummy gets the same material setup before it redraws.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCustomizationDummy), "UpdateDummy"), HarmonyPrefix]
        private static void EnsureGreedyDummySash(PlayerCustomizationDummy __instance)
        {
            GreedyAscentRegistry.EnsureGreedySashMaterial(__instance.refs);
        }

        /// <summary>
        /// The greedy sash icon is forced to white after the button is set.
        /// </summary>
        [HarmonyPatch(typeof(PassportButton), "SetButton"), HarmonyPostfix]
        private static void TintGreedySashIcon(PassportButton __instance, CustomizationOption option)
        {
            if (GreedyAscentRegistry.IsGreedySash(option) && __instance.icon != null)
            {
                __instance.icon.color = Color.white;
            }
        }

        /// <summary>
        /// Every option the passport sets is passed on, and the registry picks out the greedy sash.
        /// </summary>
        [HarmonyPatch(typeof(PassportManager), "SetOption"), HarmonyPostfix]
        private static void TrackGreedySashSelection(CustomizationOption option)
        {
            GreedyAscentRegistry.NotifyLocalSashSelection(option);
        }

        /// <summary>
        /// Runs after the local character wins a run.
        /// </summary>
        [HarmonyPatch(typeof(GlobalEvents), "TriggerLocalCharacterWonRun"), HarmonyPostfix]
        private static void CompleteGreedyAscent()
        {
            GreedyAscentRegistry.MarkCompleted();
        }

        /// <summary>
        /// Turns the game's ascent number into the display index before the promotion routine uses
        /// it. The icon material is then chosen the same way as on the boarding pass.
        /// </summary>
        [HarmonyPatch(typeof(EndScreen), "PromotionUnlockRoutine"), HarmonyPrefix]
        private static void MapPromotionAscentIndex(EndScreen __instance, ref int ascent)
        {
            ascent = GreedyAscentRegistry.ToDisplayAscentIndex(ascent);
            if (__instance?.promotionUnlockIcon == null)
            {
                return;
            }

            // The first material on the promotion icon is stored as vanilla before this method
            // changes it.
            if (!promotionRewardMaterialCaptured)
            {
                vanillaPromotionRewardMaterial = __instance.promotionUnlockIcon.material;
                promotionRewardMaterialCaptured = true;
            }

            if (ascent == GreedyAscentRegistry.DisplayAscentIndex)
            {
                __instance.promotionUnlockIcon.material = GreedyAscentRegistry.GreedyRewardIconMaterial
                    ?? vanillaPromotionRewardMaterial;
                __instance.promotionUnlockIcon.color = Color.white;
            }
            else
            {
                __instance.promotionUnlockIcon.material = vanillaPromotionRewardMaterial;
                __instance.promotionUnlockIcon.color = Color.white;
            }
        }

        /// <summary>
        /// While the current ascent is not 7, a goat hat popup is replaced with an empty routine.
        /// Setting __result and returning false skips the original.
        /// </summary>
        [HarmonyPatch(typeof(EndScreen), "CosmeticUnlockRoutine"), HarmonyPrefix]
        private static bool PreventShiftedEarlyGoatPopup(CustomizationOption cosmetic, ref System.Collections.IEnumerator __result)
        {
            if (cosmetic == Singleton<Customization>.Instance.goatHat && Ascents.currentAscent != 7)
            {
                __result = EmptyRoutine();
                return false;
            }
            return true;
        }

        /// <summary>
        /// When the display mapping moves ascent 7 and this run completed 7, the original ascent
        /// routine is wrapped so the goat popup plays after it.
        /// </summary>
        [HarmonyPatch(typeof(EndScreen), "AscentRoutine"), HarmonyPostfix]
        private static void RestoreGoatPopupAfterShift(EndScreen __instance, List<int> completedAscentsThisRun, ref System.Collections.IEnumerator __result)
        {
            if (GreedyAscentRegistry.ToDisplayAscentIndex(7) == 7
                || completedAscentsThisRun == null
                || !completedAscentsThisRun.Contains(7))
            {
                return;
            }

            __result = AppendGoatPopup(__instance, __result);
        }

        /// <summary>
        /// Yields every step of the original routine first. It then gets CosmeticUnlockRoutine
        /// through reflection and yields its steps too. If that method or its result is missing,
        /// the routine simply ends.
        /// </summary>
        private static System.Collections.IEnumerator AppendGoatPopup(EndScreen endScreen, System.Collections.IEnumerator original)
        {
            while (original.MoveNext())
            {
                yield return original.Current;
            }

            MethodInfo method = AccessTools.Method(typeof(EndScreen), "CosmeticUnlockRoutine");
            System.Collections.IEnumerator popup = method?.Invoke(endScreen,
                new object[] { Singleton<Customization>.Instance.goatHat }) as System.Collections.IEnumerator;
            if (popup == null)
            {
                yield break;
            }

            while (popup.MoveNext())
            {
                yield return popup.Current;
            }
        }

        /// <summary>
        /// A routine that ends on its first MoveNext, used in place of a skipped popup.
        /// </summary>
        private static System.Collections.IEnumerator EmptyRoutine()
        {
            yield break;
        }

        /// <summary>
        /// After the pause badge menu opens, its rank title and sash color are replaced with the
        /// entry the registry maps from the max ascent. Out-of-range indexes leave the game's
        /// values as they are.
        /// </summary>
        [HarmonyPatch(typeof(PauseBadgesMenu), "OnEnable"), HarmonyPostfix]
        private static void FixGreedyPauseRank(PauseBadgesMenu __instance)
        {
            int dataIndex = GreedyAscentRegistry.GetPauseRankDataIndex(
                Singleton<AchievementManager>.Instance.GetMaxAscent());
            if (__instance.ascentData?.ascents == null || dataIndex < 0 || dataIndex >= __instance.ascentData.ascents.Count)
            {
                return;
            }

            AscentData.AscentInstanceData data = __instance.ascentData.ascents[dataIndex];
            __instance.scoutTitleText.text = data.localizedReward;
            __instance.badgeSashImage.color = data.color;
        }

        /// <summary>
        /// Every received ping goes to the shop together with the pinging character.
        /// </summary>
        [HarmonyPatch(typeof(PointPinger), "ReceivePoint_Rpc"), HarmonyPrefix]
        private static void PointReceived(Vector3 __0, Character ___character)
        {
            ContractShopManager.Instance.HandlePing(___character, __0);
        }

        /// <summary>
        /// Runs the shop ping only on the owning client, on the frame ping is pressed, while fully
        /// conscious and when Interaction exists. All other frames run the game's Update.
        /// </summary>
        [HarmonyPatch(typeof(PointPinger), "Update"), HarmonyPrefix]
        private static bool PingShopDisplay(PointPinger __instance, ref float ____timeLastPinged)
        {
            Character character = __instance.character;
            if (!character.photonView.IsMine || !character.input.pingWasPressed
                || !character.data.fullyConscious || Interaction.instance == null)
            {
                return true;
            }

            // The raycast is limited to ShopUseDistance. Anything that is not a shop item falls
            // back to the game's own ping.
            Interaction.instance.DoInteractableRaycasts(out IInteractible interactible, ContractShopManager.ShopUseDistance);
            Item item = interactible as Item;
            if (item is null || !ContractShopManager.Instance.IsShopItem(item))
            {
                return true;
            }

            // Stamps the game's last-ping time and sends the ping RPC to all clients at the item's
            // position, facing back toward the camera. Returning false skips Update, so the game's
            // own ping is not sent as well.
            ____timeLastPinged = Time.time;
            character.photonView.RPC(
                "ReceivePoint_Rpc",
                RpcTarget.All,
                item.transform.position,
                (-MainCamera.instance.transform.forward));
            return false;
        }

        /// <summary>
        /// Pickup requests for protected displays never reach the game. The master client also
        /// sends a deny RPC back to the requester's owner.
        /// </summary>
        [HarmonyPatch(typeof(Item), "RequestPickup"), HarmonyPrefix]
        private static bool RejectDisplayPickup(Item __instance, PhotonView characterView)
        {
            if (!ContractShopManager.Instance.IsProtectedDisplay(__instance))
            {
                return true;
            }

            if (PhotonNetwork.IsMasterClient && characterView != null)
            {
                __instance.photonView.RPC("DenyPickupRPC", characterView.Owner);
            }
            return false;
        }

        /// <summary>
        /// On a denied pickup of a protected display, the object is only reactivated, and the
        /// game's deny handling is skipped.
        /// </summary>
        [HarmonyPatch(typeof(Item), "DenyPickupRPC"), HarmonyPrefix]
        private static bool RestoreRejectedDisplay(Item __instance)
        {
            if (!ContractShopManager.Instance.IsProtectedDisplay(__instance))
            {
                return true;
            }
            __instance.gameObject.SetActive(true);
            return false;
        }

        /// <summary>
        /// Items stored in a keeper's jungle backpack are removed through ShopBackpackInventory
        /// rather than the game's backpack data. Items in any other backpack go through the normal
        /// path.
        /// </summary>
        [HarmonyPatch(typeof(Item), "ClearDataFromBackpack"), HarmonyPrefix]
        private static bool ClearShopBackpackSlot(Item __instance)
        {
            if (__instance.backpackReference.IsNone)
            {
                return true;
            }

            (byte slotId, BackpackReference backpack) = __instance.backpackReference.Value;
            ShopBackpackInventory storage = backpack.type == BackpackReference.BackpackType.JungleBackpack
                ? backpack.view.GetComponent<ShopBackpackInventory>()
                : null;
            if (storage == null)
            {
                return true;
            }
            storage.RemoveStoredItem(slotId);
            return false;
        }

        /// <summary>
        /// A request to make a protected display non-kinematic is dropped. The master client also
        /// broadcasts kinematic true with the current position and rotation, so every client keeps
        /// it frozen in place.
        /// </summary>
        [HarmonyPatch(typeof(Item), "SetKinematicRPC"), HarmonyPrefix]
        private static bool RejectDisplayUnfreeze(Item __instance, bool __0)
        {
            if (__0 || !ContractShopManager.Instance.IsProtectedDisplay(__instance))
            {
                return true;
            }

            if (PhotonNetwork.IsMasterClient)
            {
                __instance.photonView.RPC(
                    "SetKinematicRPC",
                    RpcTarget.All,
                    true,
                    __instance.transform.position,
                    __instance.transform.rotation);
            }
            return false;
        }

        /// <summary>
        /// Protected displays skip the game's hover highlight. The shop's own prompt is drawn by
        /// ShowDisplayItemPrompt.
        /// </summary>
        [HarmonyPatch(typeof(Item), "HoverEnter"), HarmonyPrefix]
        private static bool UseDisplayHighlight(Item __instance)
        {
            return !ContractShopManager.Instance.IsProtectedDisplay(__instance);
        }

        /// <summary>
        /// Runs after the GUI's LateUpdate so the shop's hover prompt reflects this frame's state.
        /// </summary>
        [HarmonyPatch(typeof(GUIManager), "LateUpdate"), HarmonyPostfix]
        private static void ShowDisplayItemPrompt(GUIManager __instance)
        {
            ContractShopManager.Instance.UpdateDisplayHoverPrompt(__instance);
        }

        /// <summary>
        /// Attaches the currency and task HUDs once the ascent UI starts.
        /// </summary>
        [HarmonyPatch(typeof(AscentUI), "Start"), HarmonyPostfix]
        private static void AddShopHud(AscentUI __instance)
        {
            BingBongCurrencyHud.Attach(__instance);
            BingBongTaskHud.Attach(__instance);
        }

        /// <summary>
        /// For keeper characters, the host star next to a name is turned into a coin. Other names
        /// are left as the game set them.
        /// </summary>
        [HarmonyPatch(typeof(UIPlayerNames), "UpdateName"), HarmonyPostfix]
        private static void ReplaceKeeperHostStar(UIPlayerNames __instance, int index)
        {
            // Skipped when there is no local character or the index is past the name array.
            if (!Character.localCharacter || index >= __instance.playerNameText.Length)
            {
                return;
            }

            PlayerName playerName = __instance.playerNameText[index];
            if (playerName.characterInteractable.character.GetComponent<ShopBackpackInventory>() == null)
            {
                return;
            }

            Image icon = playerName.hostStar.GetComponentInChildren<Image>(true);
            RectTransform slot = playerName.hostStar.GetComponent<RectTransform>();
            RectTransform iconRect = icon.rectTransform;
            // The slot position and icon scale are captured once in a component on the star.
            // Layout is always computed from that baseline, so repeated UpdateName calls do not
            // keep growing or moving the icon.
            KeeperCoinLayoutState baseline = playerName.hostStar.GetComponent<KeeperCoinLayoutState>();
            if (baseline == null)
            {
                baseline = playerName.hostStar.AddComponent<KeeperCoinLayoutState>();
                baseline.BaseSlotPosition = slot.anchoredPosition;
                baseline.BaseImageScale = iconRect.localScale;
            }

            icon.sprite = BingBongUiResources.CoinSprite;
            // For example, a baseline scale of 1,1,1 becomes 1.4,1.4,1.
            iconRect.localScale = new Vector3(
                baseline.BaseImageScale.x * KeeperCoinScale,
                baseline.BaseImageScale.y * KeeperCoinScale,
                baseline.BaseImageScale.z);
            RectTransform nameRect = playerName.text.rectTransform;
            // Decides which side of the name the coin sits on. When it shares the name's parent,
            // the sign of its x offset from the name is used, unless the offset is within 0.01.
            // Otherwise a negative baseline x means the left side.
            float side = 1f;
            if (slot.parent == nameRect.parent)
            {
                float relativeSide = baseline.BaseSlotPosition.x - nameRect.anchoredPosition.x;
                if (Mathf.Abs(relativeSide) > 0.01f)
                {
                    side = Mathf.Sign(relativeSide);
                }
            }
            else if (baseline.BaseSlotPosition.x < 0f)
            {
                side = -1f;
            }

            // For example, a baseline of 40,0 on the right side becomes 53,-2.
            slot.anchoredPosition = baseline.BaseSlotPosition
                + Vector2.right * side * KeeperCoinExtraGap
                + Vector2.down * KeeperCoinVerticalOffset;
            icon.preserveAspect = true;
            icon.color = Color.white;
            playerName.hostStar.SetActive(true);
        }

        /// <summary>
        /// Prefix with a ref argument, so the NPC appearance changes reach the game's own handler.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCustomization), "OnPlayerDataChange"), HarmonyPrefix]
        private static void OverrideShopNpcAppearance(
            CharacterCustomization __instance,
            ref PersistentPlayerData __0)
        {
            NpcAppearance.OverridePlayerData(__instance, ref __0);
        }

        /// <summary>
        /// Returning false skips the subscription. Keeper customizations are never registered for
        /// player data changes, so real player data cannot overwrite their look.
        /// </summary>
        [HarmonyPatch(typeof(PersistentPlayerDataService), "SubscribeToPlayerDataChange"), HarmonyPrefix]
        private static bool SkipShopNpcCustomizationSubscription(Action<PersistentPlayerData> __1)
        {
            return !(__1.Target is CharacterCustomization customization)
                || customization.GetComponent<ShopBackpackInventory>() == null;
        }

        /// <summary>
        /// Priority.Last runs this postfix after the others, so the shop appearance is what
        /// remains.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCustomization), "OnPlayerDataChange"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void RestoreShopAppearance(CharacterCustomization __instance)
        {
            NpcAppearance.ApplyShopAppearance(__instance);
        }

        /// <summary>
        /// Keepers always report the name Keeper, and the game's getter is skipped.
        /// </summary>
        [HarmonyPatch(typeof(Character), "get_characterName"), HarmonyPrefix]
        private static bool GetKeeperName(Character __instance, ref string __result)
        {
            if (__instance.GetComponent<ShopBackpackInventory>() == null)
            {
                return true;
            }
            __result = "Keeper";
            return false;
        }

        /// <summary>
        /// Prefix on Awake. Characters whose Photon view maps to an NPC variant become bots and
        /// receive the shop components before the game's Awake runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake"), HarmonyPrefix]
        private static void PrepareShopCharacter(Character __instance)
        {
            if (!NpcAppearance.TryGetVariant(__instance.GetComponent<PhotonView>(), out NpcVariant variant))
            {
                return;
            }

            __instance.isBot = true;
            __instance.gameObject.AddComponent<ShopBackpackInventory>();
            __instance.gameObject.AddComponent<KeeperActionController>();
            __instance.gameObject.AddComponent<KeeperRecycleOrbitDisplay>();
            // Photon's RPC cache is refreshed so RPC methods on the newly added components can be
            // found.
            __instance.GetComponent<PhotonView>()?.RefreshRpcMonoBehaviourCache();
        }

        /// <summary>
        /// For shop NPC zombies, the zombie is taken out of the zombie manager and put in the
        /// Cooking state. The interactible and look-at mouth are pointed at its character and
        /// activated.
        /// </summary>
        [HarmonyPatch(typeof(MushroomZombie), "Awake"), HarmonyPostfix]
        private static void InitializeShopZombieNameDisplay(MushroomZombie __instance)
        {
            if (!NpcAppearance.TryGetVariant(__instance.GetComponent<PhotonView>(), out NpcVariant variant))
            {
                return;
            }

            Character character = __instance.GetComponent<Character>();
            ZombieManager.Instance.DeRegisterZombie(__instance);
            __instance.currentState = MushroomZombie.State.Cooking;
            character.GetComponent<CharacterInteractible>().character = character;
            IsLookedAt look = character.GetComponentInChildren<IsLookedAt>(true);
            look.mouth.character = character;
            look.gameObject.SetActive(true);
        }

        /// <summary>
        /// Once customization starts, the model variant is applied and the keeper controller is
        /// initialized with the variant.
        /// </summary>
        [HarmonyPatch(typeof(CharacterCustomization), "Start"), HarmonyPostfix]
        private static void InitializeShopCharacterAppearance(CharacterCustomization __instance)
        {
            Character character = __instance.GetComponent<Character>();
            if (NpcAppearance.TryGetVariant(character.photonView, out NpcVariant variant))
            {
                NpcAppearance.ApplyModelVariant(character);
                character.GetComponent<KeeperActionController>().Initialize(variant);
            }
        }

        /// <summary>
        /// Every character gets a task event relay. Keepers additionally get full ragdoll control,
        /// the private invincibility flag set, their backpack visual, shop collision rules and a
        /// poof effect.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Start"), HarmonyPostfix]
        private static void InitializeShopCharacterVisuals(Character __instance)
        {
            SpecialTaskEventRelay.Ensure(__instance);
            ShopBackpackInventory inventory = __instance.GetComponent<ShopBackpackInventory>();
            if (inventory == null)
            {
                return;
            }

            __instance.data.currentRagdollControll = 1f;
            IsInvincibleField.SetValue(__instance.data, true);
            inventory.InitializeVisual(__instance);
            ContractShopManager.ConfigureShopNpcCollision(__instance);
            __instance.PlayPoofVFX(__instance.Center);
        }

        /// <summary>
        /// Keepers return their own backpack visual in place of the handler's.
        /// </summary>
        [HarmonyPatch(typeof(CharacterBackpackHandler), "get_activeBackpackVisuals"), HarmonyPrefix]
        private static bool GetShopBackpackVisual(CharacterBackpackHandler __instance, ref BackpackOnBackVisuals __result)
        {
            ShopBackpackInventory inventory = __instance.GetComponent<ShopBackpackInventory>();
            if (inventory?.Visual == null)
            {
                return true;
            }

            __result = inventory.Visual;
            return false;
        }

        /// <summary>
        /// Backpack references that point at a keeper's view resolve to the keeper's inventory
        /// data.
        /// </summary>
        [HarmonyPatch(typeof(BackpackReference), "GetData"), HarmonyPrefix]
        private static bool GetShopBackpackData(ref BackpackReference __instance, ref BackpackData __result)
        {
            ShopBackpackInventory inventory = __instance.view.GetComponent<ShopBackpackInventory>();
            if (inventory == null)
            {
                return true;
            }

            __result = inventory.Data;
            return false;
        }

        /// <summary>
        /// Same redirect for the backpack's item instance data.
        /// </summary>
        [HarmonyPatch(typeof(BackpackReference), "GetItemInstanceData"), HarmonyPrefix]
        private static bool GetShopBackpackItemData(ref BackpackReference __instance, ref ItemInstanceData __result)
        {
            ShopBackpackInventory inventory = __instance.view.GetComponent<ShopBackpackInventory>();
            if (inventory == null)
            {
                return true;
            }

            __result = inventory.ItemData;
            return false;
        }

        /// <summary>
        /// A keeper's backpack is never reported as being on the local player's back.
        /// </summary>
        [HarmonyPatch(typeof(BackpackReference), "IsOnMyBack"), HarmonyPrefix]
        private static bool ShopBackpackIsNotPlayerBackpack(ref BackpackReference __instance, ref bool __result)
        {
            if (__instance.view.GetComponent<ShopBackpackInventory>() == null)
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// The on-back visual finds keeper data through its parents.
        /// </summary>
        [HarmonyPatch(typeof(BackpackOnBackVisuals), "GetBackpackData"), HarmonyPrefix]
        private static bool GetShopVisualBackpackData(BackpackOnBackVisuals __instance, ref BackpackData __result)
        {
            ShopBackpackInventory inventory = __instance.GetComponentInParent<ShopBackpackInventory>();
            if (inventory == null)
            {
                return true;
            }

            __result = inventory.Data;
            return false;
        }

        /// <summary>
        /// Keeper backpack visuals skip the game's cooking refresh.
        /// </summary>
        [HarmonyPatch(typeof(BackpackOnBackVisuals), "RefreshCooking"), HarmonyPrefix]
        private static bool SkipKeeperPlayerBackpackCooking(BackpackOnBackVisuals __instance)
        {
            return __instance.GetComponentInParent<ShopBackpackInventory>() == null;
        }

        /// <summary>
        /// Stashing into a keeper goes to ShopBackpackInventory.Stash with the interactor and slot.
        /// The game's stash is skipped.
        /// </summary>
        [HarmonyPatch(typeof(CharacterBackpackHandler), "StashInBackpack"), HarmonyPrefix]
        private static bool StashInShopBackpack(
            CharacterBackpackHandler __instance,
            Character interactor,
            byte backpackSlotID)
        {
            ShopBackpackInventory inventory = __instance.GetComponent<ShopBackpackInventory>();
            if (inventory == null)
            {
                return true;
            }

            inventory.Stash(interactor, backpackSlotID);
            return false;
        }

        /// <summary>
        /// The game's backpack handler update is skipped entirely for keepers.
        /// </summary>
        [HarmonyPatch(typeof(CharacterBackpackHandler), "LateUpdate"), HarmonyPrefix]
        private static bool SkipShopNpcBackpackHandler(CharacterBackpackHandler __instance)
        {
            return __instance.GetComponent<ShopBackpackInventory>() == null;
        }

        /// <summary>
        /// Keepers copy the body rotation onto the rig and skip the game's rotation logic.
        /// </summary>
        [HarmonyPatch(typeof(Character), "SetRotation"), HarmonyPrefix]
        private static bool KeepShopNpcBodyRotation(Character __instance)
        {
            if (__instance.GetComponent<ShopBackpackInventory>() == null)
            {
                return true;
            }

            __instance.refs.rigCreator.transform.rotation = __instance.transform.rotation;
            return false;
        }

        /// <summary>
        /// Keepers skip the zombie outfit RPC so their outfit stays in place.
        /// </summary>
        [HarmonyPatch(typeof(MushroomZombie), "RPC_SetOutfit"), HarmonyPrefix]
        private static bool KeepShopNpcPlayerOutfit(MushroomZombie __instance)
        {
            return __instance.GetComponent<ShopBackpackInventory>() == null;
        }

        /// <summary>
        /// For NPC variants, isMushroomMan is true only for the MushroomZombie variant, whatever
        /// the game computed.
        /// </summary>
        [HarmonyPatch(typeof(MushroomZombie), "get_isMushroomMan"), HarmonyPostfix]
        private static void GetShopNpcMushroomMode(MushroomZombie __instance, ref bool __result)
        {
            if (NpcAppearance.TryGetVariant(__instance.photonView, out NpcVariant variant))
            {
                __result = variant == NpcVariant.MushroomZombie;
            }
        }

        /// <summary>
        /// The zombie Update does not run on keepers.
        /// </summary>
        [HarmonyPatch(typeof(MushroomZombie), "Update"), HarmonyPrefix]
        private static bool SkipShopNpcZombieUpdate(MushroomZombie __instance)
        {
            return __instance.GetComponent<ShopBackpackInventory>() == null;
        }

        /// <summary>
        /// The game recalculates invincibility, so keepers have the private flag set again after
        /// every recalculation.
        /// </summary>
        [HarmonyPatch(typeof(CharacterData), "RecalculateInvincibility"), HarmonyPostfix]
        private static void KeepShopNpcInvincible(CharacterData __instance)
        {
            if (__instance.GetComponent<ShopBackpackInventory>() != null)
            {
                IsInvincibleField.SetValue(__instance, true);
            }
        }

        /// <summary>
        /// Keepers ignore this AddForce overload and Fall, so they cannot be knocked over or
        /// dropped.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.AddForce), new[] { typeof(Vector3), typeof(float), typeof(float) }), HarmonyPrefix]
        private static bool PreventShopNpcForce(Character __instance)
        {
            return __instance.GetComponent<ShopBackpackInventory>() == null;
        }

        [HarmonyPatch(typeof(Character), "Fall"), HarmonyPrefix]
        private static bool PreventShopNpcFall(Character __instance)
        {
            return __instance.GetComponent<ShopBackpackInventory>() == null;
        }

        /// <summary>
        /// Snowballs that are shop items skip their collision handling on both enter and stay.
        /// </summary>
        [HarmonyPatch(typeof(Snowball), "OnCollisionEnter"), HarmonyPrefix]
        private static bool IgnoreShopSnowballCollisionEnter(Snowball __instance)
        {
            if (ContractShopManager.Instance.IsShopItem(__instance.GetComponent<Item>()))
            {
                return false;
            }
            return true;
        }
        [HarmonyPatch(typeof(Snowball), "OnCollisionStay"), HarmonyPrefix]
        private static bool IgnoreShopSnowballCollisionStay(Snowball __instance)
        {
            if (ContractShopManager.Instance.IsShopItem(__instance.GetComponent<Item>()))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Recomputes wheel slice interactivity for keeper backpacks only, reading the private
        /// backpack field through reflection.
        /// </summary>
        [HarmonyPatch(typeof(BackpackWheelSlice), "get_canInteract"), HarmonyPostfix]
        private static void SetShopBackpackSlotInteractable(BackpackWheelSlice __instance, ref bool __result)
        {
            BackpackReference backpack = (BackpackReference)AccessTools.Field(
                typeof(BackpackWheelSlice),
                "backpack").GetValue(__instance);
            ShopBackpackInventory inventory = backpack.view != null
                ? backpack.view.GetComponent<ShopBackpackInventory>()
                : null;
            if (inventory == null)
            {
                return;
            }

            Character localCharacter = Character.localCharacter;
            // True when the local character has a selected slot and that slot holds an item.
            bool hasSelectedItem = localCharacter != null
                && localCharacter.refs.items.currentSelectedSlot.IsSome
                && !localCharacter.player.GetItemSlot(localCharacter.refs.items.currentSelectedSlot.Value).IsEmpty();

            // Wear and jetpack fuel slices are never usable. The stash slice needs a held item. An
            // item slot must be in range and either hold an item or have one to place. For
            // example, slot 2 of 4 that is empty, with nothing held, is not interactable.
            __result = !__instance.isBackpackWear
                && !__instance.jetpackFuelSlice
                && (__instance.stashSlice
                    ? hasSelectedItem
                    : __instance.backpackSlot < inventory.Data.itemSlots.Length
                    && (hasSelectedItem || !inventory.Data.itemSlots[__instance.backpackSlot].IsEmpty()));
        }

        /// <summary>
        /// Local throwers of deployable mushrooms, keyed by the item's Unity instance id. Entries
        /// are added on a local throw and removed on a non-local throw or a reported deploy.
        /// </summary>
        private static readonly Dictionary<int, Character> mushroomThrowers = new();

        /// <summary>
        /// Private invincibility flag on CharacterData, set through reflection for keepers.
        /// </summary>
        private static readonly FieldInfo IsInvincibleField = typeof(CharacterData).GetField(
            "isInvincible",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The deploy and use states below carry data from a prefix to its postfix. A default value
        /// has a null User, so Valid is false, and that is how prefixes signal that there is
        /// nothing to report.
        /// </summary>
        private readonly struct ConstructableUseState
        {
            internal readonly Character User;
            internal readonly ushort ItemId;

            internal ConstructableUseState(Character user, ushort itemId)
            {
                User = user;
                ItemId = itemId;
            }

            internal bool Valid => User != null;
        }

        private readonly struct MushroomDeployState
        {
            internal readonly Character User;
            internal readonly ushort ItemId;
            internal readonly int ItemInstanceId;

            internal MushroomDeployState(Character user, ushort itemId, int itemInstanceId)
            {
                User = user;
                ItemId = itemId;
                ItemInstanceId = itemInstanceId;
            }

            internal bool Valid => User != null;
        }

        private readonly struct PitonUseState
        {
            internal readonly Character User;
            internal readonly ushort ItemId;
            internal readonly int BeforeCount;

            internal PitonUseState(Character user, ushort itemId, int beforeCount)
            {
                User = user;
                ItemId = itemId;
                BeforeCount = beforeCount;
            }

            internal bool Valid => User != null;
        }

        private readonly struct StageAmuletUseState
        {
            internal readonly Character User;
            internal readonly ushort ItemId;
            internal readonly int PetrifyBefore;

            internal StageAmuletUseState(Character user, ushort itemId, int petrifyBefore)
            {
                User = user;
                ItemId = itemId;
                PetrifyBefore = petrifyBefore;
            }

            internal bool Valid => User != null;
        }
    }
}
