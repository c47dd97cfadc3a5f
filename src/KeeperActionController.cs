/*
 * Drives the idle behaviour of a non-player character. Initialize uses the variant to pick an idle
 * emote, an idle pose and, for the Scoutmaster, a base action. On the master client, Update waves
 * when a living player is within ten units and otherwise plays the idle emote on a timer. Play
 * starts a requested emote. ResumeAction runs after each animation update: once emoting stops, it
 * replays queued repeats of long emotes or reapplies the base action. Emotes are started through
 * private CharacterAnimations members reached by reflection.
 */
using System;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BingBongContracts;

internal sealed class KeeperActionController : MonoBehaviour
{
    private const float IdleCooldown = 5f;
    private const float WaveDistance = 10f;
    private const int IdleDelayMin = 10;
    private const int IdleDelayMax = 15;
    /// <summary>
    /// Pool of emote clip names for ordinary variants; Initialize picks one per character with the
    /// seeded generator, an index from 0 to 15.
    /// </summary>
    private static readonly string[] IdleActions = {
        "A_Scout_Emote_Cinema", "A_Scout_Emote_Clap", "A_Scout_Emote_Crashout",
        "A_Scout_Emote_CrossedArms", "A_Scout_Emote_Dance1", "A_Scout_Emote_Dance2",
        "A_Scout_Emote_Defeat", "A_Scout_Emote_Despair", "A_Scout_Emote_Fist",
        "A_Scout_Emote_Flex", "A_Scout_Emote_ImHere", "A_Scout_Emote_Panic",
        "A_Scout_Emote_PunchFist", "A_Scout_Emote_Shrug", "A_Scout_Emote_Sit",
        "A_Scout_Emote_Think"
    };
    /// <summary>
    /// Private CharacterAnimations members looked up once: PlayEmote starts an emote by name,
    /// RPCA_PlayRemove is called with the base action and false, and emoting is read to tell
    /// whether an emote is in progress.
    /// </summary>
    private static readonly System.Reflection.MethodInfo PlayEmoteMethod = typeof(CharacterAnimations).GetMethod("PlayEmote", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.MethodInfo PlayLocalEmoteMethod = typeof(CharacterAnimations).GetMethod("RPCA_PlayRemove", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.FieldInfo EmotingField = typeof(CharacterAnimations).GetField("emoting", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// idleAction is null for the Scoutmaster, which then never idles on its own; baseAction is
    /// only set for the Scoutmaster; repeatAction and repeatCount queue extra plays of a long
    /// emote; nextIdleTime gates Update.
    /// </summary>
    private string idleAction;
    private string baseAction;
    private AnimatorOverrideController idleController;
    private string repeatAction;
    private int repeatCount;
    private float nextIdleTime;

    public void Initialize(NpcVariant variant)
    {
        var character = GetComponent<Character>();
        // Seeding with the view ID ties the random emote and idle index to that ID rather than to
        // timing, so the same character gets the same picks each time Initialize runs.
        var rng = new System.Random(character.photonView.ViewID);
        idleAction = variant == NpcVariant.PlayerZombie
            ? "A_Scout_Emote_Crashout"
            : variant == NpcVariant.Scoutmaster ? null : IdleActions[rng.Next(IdleActions.Length)];
        // The first timed idle waits at least five seconds after setup.
        nextIdleTime = Time.time + IdleCooldown;
        baseAction = variant == NpcVariant.Scoutmaster ? "A_Scout_Emote_Salute" : null;
        if (variant == NpcVariant.PlayerZombie)
        {
            // Zombies get their own override controller, so replacing Idle1 with Idle8 affects
            // only this character; an existing override is cloned rather than edited, and
            // OnDestroy destroys the copy.
            var runtimeController = character.refs.animator.runtimeAnimatorController;
            idleController = runtimeController is AnimatorOverrideController existing
                ? Instantiate(existing)
                : new AnimatorOverrideController(runtimeController);
            idleController["A_Scout_Idle1"] = Array.Find(
                idleController.runtimeAnimatorController.animationClips,
                clip => clip.name == "A_Scout_Idle8");
            character.refs.animations.SetAnimatorController(idleController);
        }
        // The Scoutmaster uses idle 1 and zombies idle 0; other variants get a random index from 0
        // to 7, because Next excludes its upper bound.
        character.refs.animations.SetIdle(variant == NpcVariant.Scoutmaster ? 1 : variant == NpcVariant.PlayerZombie ? 0 : rng.Next(0, 8));
    }

    private void OnDestroy() => Destroy(idleController);

    public void Play(string action)
    {
        // Long emotes are queued to play twice more, three plays in all, with ResumeAction
        // counting the repeats down; any other emote cancels a queued repeat.
        bool longAction = IsLongAction(action);
        repeatAction = longAction ? action : null;
        repeatCount = longAction ? 2 : 0;
        nextIdleTime = Time.time + IdleCooldown;
        PlayEmote(action);
    }

    private void Update()
    {
        // Only the master client schedules waves and idle emotes.
        if (!PhotonNetwork.IsMasterClient || Time.time < nextIdleTime)
            return;
        var animations = GetComponent<CharacterAnimations>();
        // An emote in progress blocks a new one, except the Scoutmaster's base action, which may
        // be interrupted.
        if (EmotingField.GetValue(animations) is true && !IsBaseActionPlaying())
            return;

        bool playerNearby = false;
        // Any living player within WaveDistance triggers a wave; dead players are ignored.
        foreach (var character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (!character.data.dead && Vector3.Distance(character.Center, transform.position) <= WaveDistance)
            {
                playerNearby = true;
                break;
            }
        }
        // With no player near and no idle emote, as for the Scoutmaster, nothing plays and
        // nextIdleTime is left unchanged, so the check repeats next frame.
        if (!playerNearby && idleAction == null)
            return;

        PlayEmote(playerNearby ? "A_Scout_Emote_Wave" : idleAction);
        // The integer Range excludes its maximum: after a wave the next check comes 3 or 4 seconds
        // later, after an idle emote 10 to 14 seconds later.
        nextIdleTime = Time.time + UnityEngine.Random.Range(playerNearby ? 3 : IdleDelayMin, playerNearby ? 5 : IdleDelayMax);
    }

    /// <summary>
    /// True only while the current state of animator layer 0 has the base action's name;
    /// KeeperActionPatches uses this to hold the emote timer at zero.
    /// </summary>
    public bool IsBaseActionPlaying() => baseAction != null && GetComponent<Character>().refs.animator
        .GetCurrentAnimatorStateInfo(0).IsName(baseAction);

    /// <summary>
    /// Called from a postfix on CharacterAnimations.Update and does nothing while an emote runs.
    /// After that, it first spends queued repeats, each pushing nextIdleTime out by five seconds,
    /// and only when none are left reapplies the base action.
    /// </summary>
    public void ResumeAction(CharacterAnimations animations, bool emoting)
    {
        if (emoting)
            return;
        if (repeatCount > 0)
        {
            repeatCount--;
            nextIdleTime = Time.time + IdleCooldown;
            PlayEmote(repeatAction);
        }
        else if (baseAction != null)
        {
            PlayLocalEmoteMethod.Invoke(animations, new object[] { baseAction, false });
        }
    }

    private void PlayEmote(string action) => PlayEmoteMethod.Invoke(GetComponent<CharacterAnimations>(), new object[] { action });

    private static bool IsLongAction(string action) => action == "A_Scout_Emote_CrossedArms" ||
        action == "A_Scout_Emote_Sit" || action == "A_Scout_Emote_Despair" ||
        action == "A_Scout_Emote_Dance1" || action == "A_Scout_Emote_Dance2";
}
