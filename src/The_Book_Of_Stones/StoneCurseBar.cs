/*
 * Adds a stone curse gauge to the stamina UI and keeps it sized to the observed character's curse.
 * On StaminaBar Start, Initialize clones the Hunger affliction bar, renames it StoneCurse, moves
 * it first among its siblings and appends it to the stamina bar's afflictions array. It then
 * colours it and starts it hidden. UpdateBar runs after Start, Update and ChangeBar. It finds the
 * clone again by name, sets its width from the curse value and shows it only while the character
 * is stone. The ChangeAffliction patch skips the game's logic for the clone, leaving its size to
 * UpdateBar.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace The_Book_Of_Stones;

public static class StoneCurseBar
{
    /// <summary>
    /// Name that identifies the cloned bar. FindBar and the ChangeAffliction patch both match on
    /// it, so all three uses must agree.
    /// </summary>
    private const string BarName = "StoneCurse";

    /// <summary>
    /// Last values written to the size log. They start at -1 and at a character id no real object
    /// has, so the first UpdateBar always logs.
    /// </summary>
    private static float lastLoggedValue = -1f;
    private static float lastLoggedWidth = -1f;
    private static bool lastLoggedTransformed = false;
    private static int lastLoggedCharacterId = -1;

    /// <summary>
    /// Searches every BarAffliction under the stamina bar's parent, including inactive ones, since
    /// the clone is hidden most of the time. This runs on each UpdateBar call.
    /// </summary>
    private static BarAffliction FindBar(StaminaBar staminaBar)
    {
        if (staminaBar == null || staminaBar.transform.parent == null)
            return null;

        BarAffliction[] children =
            staminaBar.transform.parent.GetComponentsInChildren<BarAffliction>(true);

        foreach (BarAffliction child in children)
        {
            if (child != null && child.gameObject.name == BarName)
                return child;
        }

        return null;
    }

    private static void ConfigureVisual(BarAffliction stoneBar)
    {
        if (stoneBar == null)
            return;

        // The icon comes from the bundle callback. If it has not loaded yet, the clone keeps the
        // Hunger icon it was copied from.
        if (Plugin.StoneCurseIcon != null && stoneBar.icon != null)
        {
            stoneBar.icon.sprite = Plugin.StoneCurseIcon;
            Debug.Log("[StoneCurse UI] Custom icon assigned!");
        }
        else
        {
            Debug.LogWarning("[StoneCurse UI] Icon or StoneCurseIcon is NULL!");
        }

        // Light grey for icon, outline and fill, plus a half-transparent darker grey (alpha 125)
        // for the shadow. Child graphics with other names keep the Hunger colours.
        Color32 lightColor = new Color32(128, 133, 135, 255);
        Color32 darkColor = new Color32(81, 83, 84, 125);

        Graphic[] elements =
            stoneBar.GetComponentsInChildren<Graphic>(true);

        foreach (Graphic graphic in elements)
        {
            switch (graphic.gameObject.name)
            {
                case "Icon":
                case "Outline":
                case "Fill":
                    graphic.color = lightColor;
                    break;

                case "Shadow":
                    graphic.color = darkColor;
                    break;
            }
        }

        Debug.Log(
            "[StoneCurse UI] Visual configured. Graphics: " +
            elements.Length
        );
    }

    public static void Initialize(StaminaBar staminaBar)
    {
        if (staminaBar == null || staminaBar.transform.parent == null)
            return;

        Debug.Log(
            "[StoneCurse UI] Initialize called: " +
            staminaBar.gameObject.name
        );

        BarAffliction stoneBar = FindBar(staminaBar);

        // Only created when no StoneCurse bar exists yet, so a second Start on the same UI reuses
        // the existing clone instead of adding another.
        if (stoneBar == null)
        {
            // Hunger как шаблон
            BarAffliction hungerBar = null;
            BarAffliction[] children =
                staminaBar.transform.parent.GetComponentsInChildren<BarAffliction>(true);

            foreach (BarAffliction child in children)
            {
                if (child != null && child.gameObject.name == "Hunger")
                {
                    hungerBar = child;
                    break;
                }
            }

            if (hungerBar == null)
            {
                Debug.LogError("[StoneCurse UI] Cannot find Hunger to clone!");
                return;
            }

            // Parented beside the Hunger bar with its local layout kept (worldPositionStays
            // false), so it sits in the same group.
            GameObject cloned = UnityEngine.Object.Instantiate(
                hungerBar.gameObject,
                hungerBar.transform.parent,
                false
            );

            cloned.name = BarName;

            stoneBar = cloned.GetComponent<BarAffliction>();

            if (stoneBar == null)
            {
                Debug.LogError("[StoneCurse UI] Cloned object has no BarAffliction!");
                UnityEngine.Object.Destroy(cloned);
                return;
            }

            Debug.Log("[StoneCurse UI] StoneCurse created!");
        }
        // Ставим самым первым, чтобы был СВЕРХУ иконки стамины
        stoneBar.transform.SetSiblingIndex(0);

        if (staminaBar.afflictions == null)
        {
            Debug.LogError("[StoneCurse UI] Afflictions array is NULL!");
            return;
        }

        // The array check stops a repeated Initialize from appending the same bar twice.
        bool exists = Array.IndexOf(
            staminaBar.afflictions,
            stoneBar
        ) >= 0;

        if (!exists)
        {
            int oldLength = staminaBar.afflictions.Length;

            // Grows the stamina bar's own array by one through the ref parameter and puts the
            // clone in the new last slot.
            Array.Resize(
                ref staminaBar.afflictions,
                oldLength + 1
            );

            staminaBar.afflictions[oldLength] = stoneBar;
        }

        ConfigureVisual(stoneBar);

        // Starts empty and hidden; UpdateBar decides visibility from the curse value.
        stoneBar.size = 0f;
        stoneBar.gameObject.SetActive(false);

        Debug.Log(
            "[StoneCurse UI] Added to StaminaBar. Count: " +
            staminaBar.afflictions.Length
        );
    }

    public static void UpdateBar(StaminaBar staminaBar)
    {
        if (staminaBar == null)
            return;

        BarAffliction stoneBar = FindBar(staminaBar);

        if (stoneBar == null)
            return;

        // Uses the observed character, so while spectating the bar follows the watched player's
        // curse, not the local one.
        Character character = Character.observedCharacter;

        if (character == null)
        {
            stoneBar.size = 0f;
            stoneBar.gameObject.SetActive(false);
            return;
        }

        // Read before the sync check because the show decision below needs it.
        bool transformed =
            StoneTransformation.IsTransformed(character);

        var sync = character.GetComponent<StoneTransformationSync>();

        if (sync == null)
        {
            stoneBar.size = 0f;
            stoneBar.gameObject.SetActive(false);
            return;
        }

        float value =
            Mathf.Clamp01(sync.StoneCurse);

        // With no full bar the method returns without touching visibility, so the bar keeps its
        // previous state.
        if (staminaBar.fullBar == null)
            return;

        float fullWidth =
            staminaBar.fullBar.sizeDelta.x;

        // Width is the full stamina width times the curse. For example, a 300-unit bar with curse
        // 0.4 gives 120.
        float targetWidth =
            fullWidth * value;

        // A transformed character with curse at or below 0.001 still hides the bar, although its
        // size is written anyway.
        bool shouldShow =
            transformed && value > 0.001f;

        stoneBar.size = targetWidth;

        stoneBar.gameObject.SetActive(shouldShow);
        int instanceId = character.GetInstanceID();

        // Logs only on a meaningful change: value moved over 0.001, width over 0.5, transformation
        // flipped, or a different character observed. This keeps the per-frame Update from logging
        // every frame.
        if (Mathf.Abs(lastLoggedValue - value) > 0.001f ||
            Mathf.Abs(lastLoggedWidth - targetWidth) > 0.5f ||
            lastLoggedTransformed != transformed ||
            lastLoggedCharacterId != instanceId)
        {
            // -1 in the log means the bar has no RectTransform reference.
            float currentWidth = stoneBar.rtf != null ? stoneBar.rtf.rect.width : -1f;

            Debug.Log(
                "[StoneCurse SIZE TEST] Character: " + character.name
                + " | InstanceID: " + instanceId
                + " | Value: " + value
                + " | FullBarWidth: " + fullWidth
                + " | TargetWidth: " + targetWidth
                + " | CurrentWidth: " + currentWidth
                + " | Transformed: " + transformed
                + " | Visible: " + shouldShow
            );

            lastLoggedValue = value;
            lastLoggedWidth = targetWidth;
            lastLoggedTransformed = transformed;
            lastLoggedCharacterId = instanceId;
        }
    }
}


// Вот тут мы и вставляем StoneCurse
[HarmonyPatch(typeof(StaminaBar), "Start")]
public static class StoneCurseBarStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(StaminaBar __instance)
    {
        // Initialize must come first so the bar exists before UpdateBar looks it up.
        StoneCurseBar.Initialize(__instance);
        StoneCurseBar.UpdateBar(__instance);
    }
}

[HarmonyPatch(typeof(StaminaBar), "Update")]
public static class StoneCurseBarUpdatePatch
{
    [HarmonyPostfix]
    private static void Postfix(StaminaBar __instance)
    {
        // Runs every frame after the game's own update, so the curse width is reapplied after any
        // change the game makes.
        StoneCurseBar.UpdateBar(__instance);
    }
}

[HarmonyPatch(typeof(StaminaBar), "ChangeBar")]
public static class StoneCurseBarChangePatch
{
    [HarmonyPostfix]
    private static void Postfix(StaminaBar __instance)
    {
        StoneCurseBar.UpdateBar(__instance);
    }
}

[HarmonyPatch(typeof(BarAffliction), "ChangeAffliction")]
public static class StoneCurseIgnoreHungerPatch
{
    [HarmonyPrefix]
    private static bool Prefix(BarAffliction __instance)
    {
        // Any other bar, or a destroyed one, keeps normal behaviour.
        if (__instance == null)
            return true;

        // Только StoneCurse не будет менять вес иконок
        return __instance.gameObject.name != "StoneCurse";
    }
}
