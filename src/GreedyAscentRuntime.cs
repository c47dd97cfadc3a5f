/*
 * Holds a single process-wide on/off flag that other code can set and read through static members.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BingBongContracts;

internal static class GreedyAscentRuntime
{
    internal static bool Active { get; private set; }
    internal static void SetActive(bool active) => Active = active;
}
