/*
 * Harmony prefixes on Item.CanUsePrimary and Item.StartUsePrimary stop primary use whenever
 * ShouldBlockPrimary returns true for the item. That check looks at the holder. A skeleton can't
 * use the item with BookOfStonesID. A character in stone form can't use the item with
 * BookOfBonesID, or one that the plugin under UnnamedPluginGUID reports as its book. That plugin's
 * IsUnnamed method is found by reflection once and cached in static fields.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Item), "CanUsePrimary")]
public static class BookUsageCanUsePrimaryPatch
{
    [HarmonyPrefix]
    public static bool Prefix(Item __instance, ref bool __result)
    {
        if (!BookUsageRestrictions.ShouldBlockPrimary(__instance))
        {
            return true;
        }

        // Setting __result and returning false skips the original method, so the caller sees the
        // item as not usable.
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Item), "StartUsePrimary")]
public static class BookUsageStartPrimaryPatch
{
    [HarmonyPrefix]
    public static bool Prefix(Item __instance)
    {
        // При попытке открыть/использовать — просто не даём начать
        return !BookUsageRestrictions.ShouldBlockPrimary(__instance);
    }
}

public static class BookUsageRestrictions
{
    private const ushort BookOfBonesID = 115;
    private const ushort BookOfStonesID = 15027;

    private const string UnnamedPluginGUID = "com.github.MiiMii1205.UnnamedProducts";
    private const string UnnamedBookName = "UnnamedBookOfBones";

    /// <summary>
    /// Looked up at most once: unnamedMethodSearched stays true even when the lookup found nothing,
    /// so a missing type or method is not retried.
    /// </summary>
    private static MethodInfo isUnnamedMethod;
    private static bool unnamedMethodSearched;

    public static bool ShouldBlockPrimary(Item item)
    {
        if (item == null)
        {
            return false;
        }

        // Items that no character is holding are never blocked.
        Character character = item.holderCharacter;

        if (character == null)
        {
            return false;
        }

        // 1) Скелет не может читать Book of Stones
        if (item.itemID == BookOfStonesID && character.data.isSkeleton)
        {
            return true;
        }

        // 2) Обычный Book of Bones нельзя открыть в каменном облике
        if (item.itemID == BookOfBonesID && StoneTransformation.IsTransformed(character))
        {
            return true;
        }

        // 3) Unnamed Book of Bones нельзя открыть в каменном облике
        if (IsUnnamedItem(item, UnnamedBookName) && StoneTransformation.IsTransformed(character))
        {
            return true;
        }

        return false;
    }

    internal static bool IsUnnamedItem(Item item, string unnamedName)
    {
        if (item == null)
        {
            return false;
        }

        // The cheap checks run before any reflection call: plugin presence, then a
        // case-insensitive name match. For example, an object named "UnnamedBookOfBones(Clone)"
        // passes the name test.
        if (!Chainloader.PluginInfos.ContainsKey(UnnamedPluginGUID))
        {
            return false;
        }

        string objectName = item.gameObject.name;

        if (string.IsNullOrEmpty(objectName) ||
            objectName.IndexOf(unnamedName, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        if (!unnamedMethodSearched)
        {
            unnamedMethodSearched = true;

            Type pluginType = AccessTools.TypeByName(
                "UnnamedProducts.UnnamedPlugin"
            );

            if (pluginType != null)
            {
                isUnnamedMethod = AccessTools.Method(
                    pluginType,
                    "IsUnnamed",
                    new Type[] { typeof(GameObject) }
                );
            }
        }

        if (isUnnamedMethod == null)
        {
            return false;
        }

        try
        {
            object result = isUnnamedMethod.Invoke(
                null,
                new object[] { item.gameObject }
            );

            // Anything other than a boxed true, including null, counts as not the book; an
            // exception is logged and also counts as no.
            return result is bool isUnnamed && isUnnamed;
        }
        catch (Exception ex)
        {
            Debug.LogWarning(
                "[Book Of Stones] Failed to check Unnamed Book of Bones: " +
                ex
            );

            return false;
        }
    }
}
