/*
 * Harmony patches that change how a character under StoneTransformation behaves, with every check
 * going through StoneTransformation.IsTransformed. The mirror patches wrap each mirror render in
 * Begin and End calls that save and then restore the "_VertexGhost" value of the local character's
 * petrified materials. They keep a depth counter so that nested renders restore only once. The
 * other patches block Bingbong afflictions, give the stamina bar a pulsing tint, halve stamina
 * use, and let only certain status increases through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.UI;
using PEAKLib.Core;

/// <summary>
/// Shared static state used by every mirror patch; Begin and End must be called in matched pairs,
/// because the saved values live here between the two calls.
/// </summary>
public static class StoneMirrorVisibility
{
    private class SavedMaterial
    {
        public Material Material;
        public float OriginalGhost;
    }

    /// <summary>
    /// Counts open Begin calls. savedMaterials holds entries only between the outermost Begin and
    /// its matching End.
    /// </summary>
    private static int renderDepth;
    private static readonly List<SavedMaterial> savedMaterials = new List<SavedMaterial>();

    public static void BeginMirrorRender()
    {
        Character character = Character.localCharacter;

        if (character == null)
        {
            return;
        }

        // This returns before renderDepth changes, so the End that follows finds a depth of 0 and
        // does nothing.
        if (!StoneTransformation.IsTransformed(character))
        {
            return;
        }

        // Mirror rendering nested inside itself — only outermost call restores materials
        if (renderDepth > 0)
        {
            renderDepth++;
            return;
        }

        renderDepth = 1;
        // Only the outermost call clears and refills the list. Nested calls leave it as is, so the
        // values saved are the ones from before any zeroing.
        savedMaterials.Clear();

        // Passing true also collects renderers on inactive child objects.
        Renderer[] renderers = character.GetComponentsInChildren<Renderer>(true);

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            // The stone materials on these renderers are already this renderer's own copies, so
            // sharedMaterials changes only the local character and makes no new instances.
            Material[] mats = renderer.sharedMaterials;

            foreach (Material mat in mats)
            {
                if (mat == null)
                {
                    continue;
                }

                // Only materials that use the petrified shader and expose "_VertexGhost" are
                // changed; every other material is left as it is.
                if (mat.shader == null ||
                    mat.shader.name != "TheBookOfStones/URP Petrified Character")
                {
                    continue;
                }

                if (!mat.HasProperty("_VertexGhost"))
                {
                    continue;
                }

                // The value is saved before it is zeroed so that End can put it back. For example,
                // a material at 1 reads 0 during the mirror render and returns to 1 afterwards.
                float original = mat.GetFloat("_VertexGhost");

                savedMaterials.Add(new SavedMaterial
                {
                    Material = mat,
                    OriginalGhost = original
                });

                mat.SetFloat("_VertexGhost", 0f);
            }
        }

        Debug.Log(
            "[Book Of Stones] MIRROR BEGIN | Materials: " +
            savedMaterials.Count
        );
    }

    public static void EndMirrorRender()
    {
        // An End with no matching Begin, for example after Begin returned early for a character
        // who is not stone, has no effect.
        if (renderDepth <= 0)
        {
            return;
        }

        renderDepth--;

        if (renderDepth > 0)
        {
            return; // still inside an outer mirror render
        }

        foreach (SavedMaterial saved in savedMaterials)
        {
            // Entries whose material has been destroyed, or no longer has the property, are
            // skipped rather than written to.
            if (saved.Material == null)
            {
                continue;
            }

            if (!saved.Material.HasProperty("_VertexGhost"))
            {
                continue;
            }

            saved.Material.SetFloat("_VertexGhost", saved.OriginalGhost);
        }

        Debug.Log(
            "[Book Of Stones] MIRROR END | Restored materials: " +
            savedMaterials.Count
        );

        // Clearing the list means no material references are held between renders.
        savedMaterials.Clear();
    }
}

/// <summary>
/// The prefix on OnPreRender and the postfix on OnPostRender form one Begin and End pair around
/// each Mirror render.
/// </summary>
[HarmonyPatch(typeof(Mirror), "OnPreRender")]
public static class Mirror_OnPreRender_Patch
{
    [HarmonyPrefix]
    public static void Prefix()
    {
        StoneMirrorVisibility.BeginMirrorRender();
    }
}

[HarmonyPatch(typeof(Mirror), "OnPostRender")]
public static class Mirror_OnPostRender_Patch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        StoneMirrorVisibility.EndMirrorRender();
    }
}

[HarmonyPatch(typeof(MirrorCameraScript), "RenderMirror")]
public static class MirrorCameraScript_RenderMirror_Patch
{
    [HarmonyPrefix]
    public static void Prefix()
    {
        StoneMirrorVisibility.BeginMirrorRender();
    }

    /// <summary>
    /// A finalizer runs even when RenderMirror throws, so the depth counter and ghost values are
    /// still restored. Returning __exception unchanged lets the original exception propagate.
    /// </summary>
    [HarmonyFinalizer]
    public static Exception Finalizer(Exception __exception)
    {
        StoneMirrorVisibility.EndMirrorRender();
        return __exception;
    }
}

[HarmonyPatch(typeof(MirrorReflection), "OnWillRenderObject")]
public static class MirrorReflection_OnWillRenderObject_Patch
{
    [HarmonyPrefix]
    public static void Prefix()
    {
        StoneMirrorVisibility.BeginMirrorRender();
    }

    [HarmonyFinalizer]
    public static Exception Finalizer(Exception __exception)
    {
        StoneMirrorVisibility.EndMirrorRender();
        return __exception;
    }
}

[HarmonyPatch(typeof(CharacterAfflictions), "AddAffliction")]
public static class StoneShieldPatch
{
    /// <summary>
    /// Returning false skips the original AddAffliction. Returning true, which covers every null
    /// case and every character who is not stone, lets it run normally.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(
        CharacterAfflictions __instance,
        Affliction affliction)
    {
        if (affliction == null)
            return true;

        Character character = __instance.character;
        if (character == null)
            return true;

        if (!StoneTransformation.IsTransformed(character))
            return true;

        if (affliction.GetAfflictionType() ==
            Affliction.AfflictionType.Bingbong)
        {
            Debug.Log(
                "[Book Of Stones] Bing Bong Shield blocked: " +
                character.name +
                " is stone."
            );

            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(StaminaBar), "Update")]
public static class StoneStaminaBarEffect
{
    private static readonly Color StoneColor = new Color(0.33f, 0.61f, 0.61f, 1f);
    private static readonly Color BrightStoneColor = new Color(0.48f, 0.82f, 0.80f, 1f);
    private static readonly Color StoneBacking = new Color(0.055f, 0.13f, 0.14f, 1f);
    private static readonly Color StoneOutline = new Color(0.22f, 0.42f, 0.43f, 1f);
    private static readonly Color BrightStoneOutline = new Color(0.65f, 0.92f, 0.88f, 1f);

    /// <summary>
    /// These fields are used only to log when the observed character or its stone state changes.
    /// Because the nullable starts as null, the first frame always logs.
    /// </summary>
    private static Character lastCharacter;
    private static bool? lastStoneState;

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(StaminaBar __instance)
    {
        if (__instance == null || __instance.staminaBar == null)
            return;

        // Uses the observed character rather than the local one, so the tint follows whoever the
        // bar is showing.
        Character character =
            Character.observedCharacter;

        bool isStone =
            character != null &&
            StoneTransformation.IsTransformed(character);

        if (
            character != lastCharacter ||
            lastStoneState != isStone)
        {
            Debug.Log(
                "[Book Of Stones] Stamina UI state: " +
                (character != null ? character.name : "NULL") +
                " | Stone: " +
                isStone
            );

            lastCharacter = character;
            lastStoneState = isStone;
        }

        if (!isStone)
            return;

        Image staminaFill =
            __instance.staminaBar.GetComponent<Image>();

        if (staminaFill == null)
        {
            // If the bar object has no Image of its own, this falls back to the first Image among
            // its children, including inactive ones.
            staminaFill =
                __instance.staminaBar.GetComponentInChildren<Image>(true);
        }

        if (staminaFill == null)
            return;

        Image outlineImage =
            __instance.transform
                .Find("OutlineMask/Outline/OutlineImage")
                ?.GetComponent<Image>();

        Image outlineCap =
            __instance.transform
                .Find("OutlineMask/Outline/OutlineCap")
                ?.GetComponent<Image>();

        // Math.Sin gives a value from -1 to 1, so pulse runs from 0 to 1. At Time.time 0, pulse is
        // 0.5, halfway between the two colors. One full cycle takes 2π/2.5, about 2.5 seconds.
        float pulse =
            (Mathf.Sin(Time.time * 2.5f) + 1f) * 0.5f;

        Color fillColor =
            Color.Lerp(
                StoneColor,
                BrightStoneColor,
                pulse
            );

        Color outlineColor =
            Color.Lerp(
                StoneOutline,
                BrightStoneOutline,
                pulse
            );

        // The colors are written again every frame. When the character stops being stone, the
        // method returns early and this code no longer touches the bar.
        staminaFill.color = fillColor;

        if (__instance.backing != null)
        {
            __instance.backing.color = StoneBacking;
        }

        if (outlineImage != null)
        {
            outlineImage.color = outlineColor;
        }

        if (outlineCap != null)
        {
            outlineCap.color = outlineColor;
        }
    }
}

// Halves the amount of stamina used by stone characters.

[HarmonyPatch(
    typeof(Character),
    "UseStamina",
    new Type[]
    {
        typeof(float),
        typeof(bool),
        typeof(bool)
    })]
public static class StoneStaminaMechanics
{
    [HarmonyPrefix]
    private static void Prefix(
        Character __instance,
        ref float usage)
    {
        if (__instance == null)
            return;

        if (!StoneTransformation.IsTransformed(__instance))
            return;

        usage *= 0.5f;
    }
}

[HarmonyPatch]
public static class StoneStatusPatch
{
    // Only a few status gains pass. Stone characters remain pure.
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    [HarmonyPrefix]
    private static bool AddStatusPrefix(
        CharacterAfflictions __instance,
        CharacterAfflictions.STATUSTYPE statusType)
    {
        if (__instance == null)
            return true;

        // The character is read through reflection by the field name "character", not through a
        // direct member access.
        Character character =
            Traverse.Create(__instance)
                .Field("character")
                .GetValue<Character>();

        if (character == null)
            return true;

        if (!StoneTransformation.IsTransformed(character))
            return true;

        // For a stone character, only AddStatus calls for Hunger, Weight or Injury run; calls for
        // every other status are skipped.
        return
            statusType ==
                CharacterAfflictions.STATUSTYPE.Hunger ||
            statusType ==
                CharacterAfflictions.STATUSTYPE.Weight ||
            statusType ==
                CharacterAfflictions.STATUSTYPE.Injury;
    }

    // Prevent direct raises of any status but hunger.
    [HarmonyPatch(typeof(CharacterAfflictions), "SetStatus")]
    [HarmonyPrefix]
    private static bool SetStatusPrefix(
        CharacterAfflictions __instance,
        CharacterAfflictions.STATUSTYPE statusType,
        float amount)
    {
        if (__instance == null)
            return true;

        // Zero or negative amounts, and amounts no higher than the current value, always pass, so a
        // status can still be cleared or lowered while stone.
        if (amount <= 0f || amount <= __instance.GetCurrentStatus(statusType))
            return true;

        // This reflection lookup happens only after the amount check, so lowering calls never pay
        // for it.
        Character character =
            Traverse.Create(__instance)
                .Field("character")
                .GetValue<Character>();

        if (character == null)
            return true;

        if (!StoneTransformation.IsTransformed(character))
            return true;

        // For a stone character, only Hunger can be raised. For example, if a different status is
        // at 0.2, SetStatus to 0.5 is skipped, while SetStatus to 0.1 passes the earlier check.
        return statusType ==
            CharacterAfflictions.STATUSTYPE.Hunger;
    }
}
