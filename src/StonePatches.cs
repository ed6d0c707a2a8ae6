using System;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;

// Блокировка негативных прямых аффликшенов (радиация и т.д.) для Stone
/// <summary>
/// Блокирует любые Affliction_RadiateInfiniteStam для персонажей в состоянии Stone.
/// </summary>
[HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction", new Type[] { typeof(Affliction), typeof(bool) })]
public static class StoneRadiateInfiniteStamPatch
{
    // Blocks the affliction whether it is added locally or via RPC, and even for a dead stone
    // character, unlike the healing filter below.
    [HarmonyPrefix]
    private static bool Prefix(CharacterAfflictions __instance, Affliction affliction, bool fromRPC)
    {
        if (__instance == null || __instance.character == null || affliction == null)
            return true;

        // Only this one affliction type is filtered here; every other type continues to the
        // original method.
        if (!(affliction is Affliction_RadiateInfiniteStam))
            return true;

        Character stoneCharacter = __instance.character;

        if (!StoneTransformation.IsTransformed(stoneCharacter))
            return true;

        Debug.Log("[Book Of Stones] RadiateInfiniteStam BLOCKED for stone character: " + stoneCharacter.name);

        return false;
    }
}

// Запрет HealAll и Invincibility для Stone
/// <summary>
/// Блокирует восстанавливающие HealAll и Invincibility для персонажей в состоянии Stone.
/// Не блокирует мгновенный DeathAffliction.
/// </summary>
[HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction", new Type[] { typeof(Affliction), typeof(bool) })]
public static class StoneHealingAfflictionPatch
{
    [HarmonyPrefix]
    private static bool Prefix(CharacterAfflictions __instance, Affliction affliction, bool fromRPC)
    {
        if (__instance == null || __instance.character == null || affliction == null)
            return true;

        Character stoneCharacter = __instance.character;

        if (!StoneTransformation.IsTransformed(stoneCharacter))
            return true;

        // Dead stone characters are let through, so HealAll and Invincibility still apply once the
        // character is dead.
        if (stoneCharacter.data != null && stoneCharacter.data.dead)
            return true;

        if (affliction is Affliction_HealAll ||
            affliction is Affliction_Invincibility)
        {
            Debug.Log("[Book Of Stones] Healing affliction blocked: " + affliction.GetType().Name);
            return false;
        }

        return true;
    }
}
