/*
 * Turns fall injury into stone curse for transformed local characters. Prefix and finalizer pairs
 * on the movement and climbing CheckFallDamage methods push a FallContext for that component's
 * character onto a per-thread stack, then pop it afterwards even if the method throws. While a
 * context is open, the AddStatus prefix catches the first Injury status, marks the context,
 * converts the amount through ApplyFallDamage and skips the original call. Injury added outside a
 * CheckFallDamage call finds no context and goes through unchanged.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace TheBookOfStones
{
    internal static class StoneFallDamageTracker
    {
        /// <summary>
        /// Top of the context stack. ThreadStatic gives each thread its own copy, and the field is
        /// null on any thread that has not begun a fall check.
        /// </summary>
        [System.ThreadStatic]
        internal static FallContext CurrentContext;

        private static FieldInfo GetCharacterField(System.Type type)
        {
            return AccessTools.Field(type, "character");
        }

        /// <summary>
        /// Links the new context to the current one before replacing it, so a nested check restores
        /// the outer context when it ends. The character comes by reflection from a field named
        /// character on the patched instance. If that field is missing, the context stays open with
        /// a null Character and the AddStatus prefix lets everything through.
        /// </summary>
        internal static FallContext Begin(object instance)
        {
            FallContext context = new FallContext
            {
                Previous = CurrentContext
            };

            FieldInfo characterField = GetCharacterField(instance.GetType());

            if (characterField == null)
            {
                Debug.LogWarning("[StoneFallDamage] Could not find character field!");
            }
            else
            {
                context.Character = characterField.GetValue(instance) as Character;
            }

            CurrentContext = context;
            return context;
        }

        /// <summary>
        /// Pops by restoring the Previous link of the context it is handed, not by reading
        /// CurrentContext, so the finalizer's own state decides what becomes current. A null
        /// context changes nothing.
        /// </summary>
        internal static void End(FallContext context)
        {
            if (context == null)
                return;

            CurrentContext = context.Previous;
        }

        internal static void ApplyFallDamage(Character character, float amount)
        {
            // Only the owning client converts damage, and only while the character is stone; in
            // every other case the injury was already swallowed by the caller and nothing is
            // added.
            if (character == null) return;
            if (!character.IsLocal) return;
            if (!StoneTransformation.IsTransformed(character)) return;

            StoneTransformationSync stoneSync = character.GetComponent<StoneTransformationSync>();

            if (stoneSync == null)
            {
                Debug.LogWarning("[StoneFallDamage] StoneTransformationSync not found!");
                return;
            }

            float currentAscent = Ascents.currentAscent;
            // The cap is 0.45 below ascent 1 and 0.85 from ascent 1 upward.
            float maxApplicable = currentAscent >= 1 ? 0.85f : 0.45f;

            float scaledDamage = amount * Ascents.etcDamageMultiplier;
            // Damage is clamped to 0..1 before scaling by the cap. For example, amount 0.3 with
            // multiplier 1 at ascent 0 gives 0.3 × 0.45 = 0.135. An amount of 2 at ascent 1 clamps
            // to 1 and adds 0.85.
            float curseAmount = Mathf.Clamp01(scaledDamage) * maxApplicable;

            // Zero or negative scaled damage adds no curse.
            if (curseAmount <= 0f)
                return;

            stoneSync.ChangeStoneCurse(curseAmount);

            Debug.Log(
                $"[StoneFallDamage] StoneCurse increased by {curseAmount:F4} " +
                $"(Damage: {scaledDamage:F4}, Max: {maxApplicable:F2}, " +
                $"Ascent: {currentAscent})"
            );
        }

        /// <summary>
        /// Per-call state. CurseApplied limits the replacement to one Injury per open context.
        /// </summary>
        internal sealed class FallContext
        {
            public Character Character;
            public FallContext Previous;
            public bool CurseApplied;
        }
    }

    [HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
    internal static class StoneFallDamageMovementPatch
    {
        private static void Prefix(object __instance, out StoneFallDamageTracker.FallContext __state)
        {
            __state = StoneFallDamageTracker.Begin(__instance);
        }

        /// <summary>
        /// Runs whether or not CheckFallDamage throws, so the context pushed by the prefix is
        /// always popped. Returning the exception unchanged lets it propagate as before.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, StoneFallDamageTracker.FallContext __state)
        {
            StoneFallDamageTracker.End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CharacterClimbing), "CheckFallDamage")]
    internal static class StoneFallDamageClimbingPatch
    {
        private static void Prefix(object __instance, out StoneFallDamageTracker.FallContext __state)
        {
            __state = StoneFallDamageTracker.Begin(__instance);
        }

        private static System.Exception Finalizer(System.Exception __exception, StoneFallDamageTracker.FallContext __state)
        {
            StoneFallDamageTracker.End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class StoneFallDamageAddStatusPatch
    {
        private static bool Prefix(
        CharacterAfflictions __instance,
        CharacterAfflictions.STATUSTYPE statusType,
        float amount,
        ref bool __result)
        {
            // 0 = Injury
            if (statusType != CharacterAfflictions.STATUSTYPE.Injury)
                return true;

            StoneFallDamageTracker.FallContext context = StoneFallDamageTracker.CurrentContext;

            if (context == null || context.Character == null)
                return true;

            if (context.CurseApplied)
                return true;

            Character character = context.Character;

            if (!character.IsLocal)
                return true;

            if (!StoneTransformation.IsTransformed(character))
                return true;

            // Set before ApplyFallDamage, so the injury is still blocked even when that method
            // returns early, for example when there is no sync component. Any later Injury in the
            // same check then passes through.
            context.CurseApplied = true;

            StoneFallDamageTracker.ApplyFallDamage(character, amount);

            // The original AddStatus is skipped, so this value is what its caller receives.
            __result = false;

            Debug.Log("[StoneFallDamage] Fall Injury blocked and replaced with StoneCurse.");

            return false;
        }
    }
}
