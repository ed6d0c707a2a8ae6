/*
 * Redirects sun exposure from another mod into the stone curse. When that mod's weather source
 * reads petrify, an Infection status added to a transformed character with a sync component goes
 * to HandleSunPetrify and the original AddStatus is skipped. The other mod is reached only by
 * reflection. If it is absent, or its getter fails, the prefix lets the status through unchanged.
 */
using System;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;

namespace The_Book_Of_Stones;

// Солнечное облучение в состоянии Stone
[HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
public static class StonePetrifySunPatch
{
    // Кэшируем рефлексию один раз
    private static System.Reflection.MethodInfo sourceGetter;
    /// <summary>
    /// Set before the search begins, so a failed lookup is not retried on later calls.
    /// </summary>
    private static bool sourceSearched;
    private static bool IsTFAPetrifySun()
    {
        // 1) Ищем тип и метод ОДИН РАЗ
        if (!sourceSearched)
        {
            sourceSearched = true;
            // Null when that mod is not loaded; the warning below is then logged once.
            Type weatherApi = AccessTools.TypeByName("TrueFinalAscent.FinalAscentWeatherApi");
            if (weatherApi != null)
            {
                // Public and non-public static properties are both searched, and the getter is
                // taken even if non-public.
                System.Reflection.PropertyInfo sourceProperty =
                    weatherApi.GetProperty("Source",
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Static);
                if (sourceProperty != null)
                    sourceGetter = sourceProperty.GetGetMethod(nonPublic: true);
            }
            if (sourceGetter == null)
            {
                Debug.LogWarning("[Book Of Stones] TFA WeatherApi.Source not found!");
            }
        }
    
        // Without a getter, no sun exposure is ever treated as petrify.
        if (sourceGetter == null)
            return false;
    
        // 2) Вызываем геттер
        try
        {
            string source = sourceGetter.Invoke(null, null) as string;
            // A null or non-string result compares as not equal, so only the exact word petrify in
            // any casing qualifies.
            return string.Equals(source, "petrify", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // A throwing getter is logged and treated as not petrify, on every call where it
            // throws.
            Debug.LogWarning("[Book Of Stones] Failed to read TFA source: " + ex.Message);
            return false;
        }
    }
    
    // Runs before the other AddStatus prefixes: Lib.Harmony skips the later bool prefixes once one
    // returns false, and the status filter refuses Infection for stone characters.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(
        CharacterAfflictions __instance,
        CharacterAfflictions.STATUSTYPE statusType,
        float amount)
    {
        if (__instance == null || __instance.character == null)
            return true;

        // Only Infection is intercepted; every other status type passes straight through.
        if (statusType != CharacterAfflictions.STATUSTYPE.Infection)
            return true;

        if (!IsTFAPetrifySun())
            return true;

        Character character = __instance.character;

        // Non-stone characters take the normal Infection even under a petrify sun.
        if (!StoneTransformation.IsTransformed(character))
            return true;

        var sync = character.GetComponent<StoneTransformationSync>();

        // Without a sync component there is nowhere to send the amount, so normal Infection
        // applies.
        if (sync == null)
            return true;

        Debug.Log(
            "[Book Of Stones] TFA Petrify Sun intercepted for: " +
            character.name
        );

        // The full amount goes to the sync component; this file does not scale it.
        sync.HandleSunPetrify(amount);

        // Skipping the original means no Infection is added for this call.
        return false;
    }
}
