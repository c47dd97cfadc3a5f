/*
 * Harmony patches on CharacterAnimations that act only on characters carrying a
 * KeeperActionController. Before ConfigureIK, they set fixed leg rotations for one idle pose.
 * Before Update, they hold the emote timer at zero while the base action plays. After Update, they
 * pass the emoting flag to the controller so it can replay or restore actions.
 */
using HarmonyLib;
using UnityEngine;

namespace BingBongContracts;

internal static class KeeperActionPatches
{
    /// <summary>
    /// Linear search of the ragdoll parts; returns null when no part has the requested type.
    /// </summary>
    private static Bodypart FindBodypart(Character character, BodypartType type)
    {
        foreach (var part in character.refs.ragdoll.partList)
            if (part.partType == type)
                return part;
        return null;
    }

    [HarmonyPatch(typeof(CharacterAnimations), "ConfigureIK"), HarmonyPrefix]
    private static void RestoreKeeperIdle5HipBasis(CharacterAnimations __instance)
    {
        var character = __instance.GetComponent<Character>();
        if (character?.GetComponent<KeeperActionController>() == null ||
            character.refs.animator.GetFloat("Idle") != 4f)
            return;
        FindBodypart(character, BodypartType.Leg_L).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        FindBodypart(character, BodypartType.Leg_R).transform.localRotation = Quaternion.Euler(0f, 0f, -90f);
    }

    [HarmonyPatch(typeof(CharacterAnimations), "Update"), HarmonyPrefix]
    private static void KeepKeeperActionPlaying(CharacterAnimations __instance, ref float ___sinceEmoteStart)
    {
        if (__instance.GetComponent<KeeperActionController>()?.IsBaseActionPlaying() == true)
            ___sinceEmoteStart = 0f;
    }

    [HarmonyPatch(typeof(CharacterAnimations), "Update"), HarmonyPostfix]
    private static void ResumeKeeperAction(CharacterAnimations __instance, bool ___emoting)
    {
        __instance.GetComponent<KeeperActionController>()?.ResumeAction(__instance, ___emoting);
    }
}
