/*
 * Tracks per-character charges and cooldowns for four amulet kinds, and greys out each amulet's
 * crystal material while it recharges. Callers go through the static TryUse, which adds this
 * component to the character when needed, registers the item's renderers and spends a charge;
 * spending the last one starts a 300-second cooldown. Charges are counted only for the local
 * character in stone form; otherwise TryUse simply allows the use. Update refills expired
 * cooldowns and keeps the grey material only on items this character holds. Reset and OnDestroy
 * put the original materials back and destroy the grey copies.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class StoneAmuletCooldownManager : MonoBehaviour
{
    private const float CooldownDuration = 300f;

    /// <summary>
    /// Only the second material slot of a renderer is treated as the crystal; renderers with fewer
    /// than two materials are skipped.
    /// </summary>
    private const int CrystalMaterialIndex = 1;

    public enum AmuletType
    {
        Jump,
        InfiniteStamina,
        Healing,
        Clone
    }

    /// <summary>
    /// Charge counts for one amulet type, shared by every item of that type on this character.
    /// CooldownEndTime is a Time.time value, and 0 means no cooldown is running.
    /// </summary>
    private class AmuletState
    {
        public int MaxCharges;
        public int CurrentCharges;
        public float CooldownEndTime;
    }

    /// <summary>
    /// One renderer of one registered item. It keeps the materials it had at registration so they
    /// can be put back, plus a grey copy of the crystal material that is made on first need.
    /// </summary>
    private class CrystalVisual
    {
        public Item Item;
        public Renderer Renderer;

        public Material[] OriginalMaterials;
        public Material GreyMaterial;
    }

    private readonly Dictionary<AmuletType, AmuletState> states =
        new Dictionary<AmuletType, AmuletState>();

    private readonly Dictionary<AmuletType, List<CrystalVisual>> visuals =
        new Dictionary<AmuletType, List<CrystalVisual>>();

    /// <summary>
    /// Number of uses available before a cooldown starts; Jump gets 4, so the fourth use in a row
    /// starts the cooldown. Unknown values fall back to 1.
    /// </summary>
    private static int GetMaxCharges(AmuletType type)
    {
        switch (type)
        {
            case AmuletType.Jump:
                return 4;

            case AmuletType.InfiniteStamina:
                return 1;

            case AmuletType.Healing:
                return 2;

            case AmuletType.Clone:
                return 2;

            default:
                return 1;
        }
    }

    /// <summary>
    /// Adds the component on demand, so every character that reaches TryUse or Reset ends up with
    /// one.
    /// </summary>
    private static StoneAmuletCooldownManager GetManager(Character character)
    {
        if (character == null)
        {
            return null;
        }

        StoneAmuletCooldownManager manager =
            character.GetComponent<StoneAmuletCooldownManager>();

        if (manager == null)
        {
            manager = character.gameObject.AddComponent<StoneAmuletCooldownManager>();
        }

        return manager;
    }

    /// <summary>
    /// Creates the state lazily with full charges, so a type that was never used reads as ready.
    /// </summary>
    private AmuletState GetState(AmuletType type)
    {
        AmuletState state;

        if (!states.TryGetValue(type, out state) || state == null)
        {
            int maxCharges = GetMaxCharges(type);

            state = new AmuletState
            {
                MaxCharges = maxCharges,
                CurrentCharges = maxCharges,
                CooldownEndTime = 0f
            };

            states.Add(type, state);
        }

        return state;
    }

    private void RegisterItem(AmuletType type, Item item)
    {
        if (item == null)
        {
            return;
        }

        List<CrystalVisual> typeVisuals;

        if (!visuals.TryGetValue(type, out typeVisuals) || typeVisuals == null)
        {
            typeVisuals = new List<CrystalVisual>();
            visuals[type] = typeVisuals;
        }

        // Matching is by Item reference against the stored visuals. A registered item returns
        // here, but an item whose renderers were all skipped is scanned again on the next call.
        foreach (CrystalVisual visual in typeVisuals)
        {
            if (visual.Item == item)
            {
                return;
            }
        }

        // Inactive children are included, so renderers that are hidden at registration are still
        // tracked.
        Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true);

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            Material[] originalMaterials =
                renderer.sharedMaterials;

            if (originalMaterials == null ||
                originalMaterials.Length <= CrystalMaterialIndex)
            {
                continue;
            }

            Material crystalMaterial =
                originalMaterials[CrystalMaterialIndex];

            if (crystalMaterial == null)
            {
                continue;
            }

            CrystalVisual visual = new CrystalVisual
            {
                Item = item,
                Renderer = renderer,
                OriginalMaterials = originalMaterials
            };

            typeVisuals.Add(visual);

            AmuletState state = GetState(type);

            // An item picked up while its type is already cooling down turns grey at once, but
            // only if this character holds it.
            if (state.CurrentCharges <= 0 &&
                state.CooldownEndTime > Time.time &&
                IsHeldByThisCharacter(item))
            {
                ApplyGrey(visual);
            }
        }
    }

    /// <summary>
    /// Replaces a colour property with its luminance grey (weights 0.299/0.587/0.114), then scales
    /// and clamps it to 0.55–1.2 and keeps alpha. Example: pure red gives 0.299, times 1.2 is
    /// 0.359, which is clamped up to 0.55. Properties the shader lacks are left alone.
    /// </summary>
    private static void SetGreyProperty(
        Material material,
        string propertyName,
        float brightness)
    {
        if (!material.HasProperty(propertyName))
        {
            return;
        }

        Color current = material.GetColor(propertyName);

        float grey =
            current.r * 0.299f +
            current.g * 0.587f +
            current.b * 0.114f;

        grey = Mathf.Clamp(grey * brightness, 0.55f, 1.2f);

        material.SetColor(
            propertyName,
            new Color(grey, grey, grey, current.a)
        );
    }

    private static void ApplyGrey(CrystalVisual visual)
    {
        if (visual == null ||
            visual.Renderer == null ||
            visual.OriginalMaterials == null)
        {
            return;
        }

        Material[] originalMaterials =
            visual.OriginalMaterials;

        if (originalMaterials.Length <= CrystalMaterialIndex)
        {
            return;
        }

        Material sourceMaterial =
            originalMaterials[CrystalMaterialIndex];

        if (sourceMaterial == null)
        {
            return;
        }

        // The grey copy is built once per visual and reused on later cooldowns. It is a new
        // Material, so the source material itself is not recoloured.
        if (visual.GreyMaterial == null)
        {
            Material grey =
                new Material(sourceMaterial);

            grey.name =
                sourceMaterial.name +
                "_CooldownGrey";

            SetGreyProperty(grey, "_Tint", 1.2f);
            SetGreyProperty(grey, "_BaseColor", 1.2f);

            SetGreyProperty(grey, "_Color1", 1.2f);
            SetGreyProperty(grey, "_Color2", 0.8f);
            SetGreyProperty(grey, "_Color3", 1.2f);

            // Универсальные свойства простых shader'ов
            SetGreyProperty(grey, "_Color", 1.2f);

            visual.GreyMaterial = grey;
        }

        Material[] currentMaterials =
            visual.Renderer.sharedMaterials;

        // Skips the assignment when the grey material is already in place, since Update calls this
        // every frame during a cooldown.
        if (currentMaterials != null &&
            currentMaterials.Length > CrystalMaterialIndex &&
            currentMaterials[CrystalMaterialIndex] == visual.GreyMaterial)
        {
            return;
        }

        // Starts from the stored originals, so every other slot keeps its registered material and
        // only the crystal slot changes.
        Material[] modifiedMaterials =
            (Material[])originalMaterials.Clone();

        modifiedMaterials[CrystalMaterialIndex] =
            visual.GreyMaterial;

        visual.Renderer.sharedMaterials =
            modifiedMaterials;
    }

    /// <summary>
    /// Puts back the materials captured at registration; the grey copy is kept for reuse.
    /// </summary>
    private static void RestoreCrystal(CrystalVisual visual)
    {
        if (visual == null)
        {
            return;
        }

        if (visual.Renderer != null &&
            visual.OriginalMaterials != null)
        {
            visual.Renderer.sharedMaterials =
                visual.OriginalMaterials;
        }
    }

    private void SetCrystalCooldown(
        AmuletType type,
        bool grey)
    {
        List<CrystalVisual> typeVisuals;

        if (!visuals.TryGetValue(type, out typeVisuals) || typeVisuals == null)
        {
            return;
        }

        foreach (CrystalVisual visual in typeVisuals)
        {
            if (visual.Item == null)
            {
                continue;
            }

            // Turning grey requires the item to be in this character's hands; every other case
            // restores the original look, including items held by someone else.
            if (grey && IsHeldByThisCharacter(visual.Item))
            {
                ApplyGrey(visual);
            }
            else
            {
                RestoreCrystal(visual);
            }
        }
    }

    /// <summary>
    /// Returns false for a null character, when no manager is available, or when no charges are
    /// left. Every other path returns true, which lets the use go ahead.
    /// </summary>
    public static bool TryUse(
    Character character,
    AmuletType type,
    Item item)
    {
        if (character == null)
        {
            return false;
        }

        // На клиенте выполняем только собственное действие игрока
        if (!character.IsLocal)
        {
            return true;
        }

        // Кулдаун действует только пока игрок остаётся в каменном облике
        if (!StoneTransformation.IsTransformed(character))
        {
            return true;
        }

        StoneAmuletCooldownManager manager =
            GetManager(character);

        if (manager == null)
        {
            return false;
        }

        manager.RegisterItem(type, item);

        AmuletState state =
            manager.GetState(type);

        // Завершение кулдауна
        if (state.CooldownEndTime > 0f &&
            Time.time >= state.CooldownEndTime)
        {
            // Refilling happens here as well as in Update, so a use on the frame the timer expires
            // already sees full charges.
            state.CurrentCharges = state.MaxCharges;
            state.CooldownEndTime = 0f;

            manager.SetCrystalCooldown(type, false);

            Debug.Log("[Book Of Stones] Amulet recharged: " + type);
        }

        if (state.CurrentCharges <= 0)
        {
            // Example: a cooldown ending at 400 with Time.time at 250 logs 150 seconds remaining.
            float remaining =
                Mathf.Max(
                    0f,
                    state.CooldownEndTime - Time.time
                );

            Debug.Log(
                "[Book Of Stones] Amulet is recharging: " +
                type +
                " | Remaining: " +
                remaining.ToString("F0") +
                " sec"
            );

            return false;
        }

        // Списываем одну попытку
        state.CurrentCharges--;

        Debug.Log(
            "[Book Of Stones] Amulet charge used: " +
            type +
            " | Charges: " +
            state.CurrentCharges +
            "/" +
            state.MaxCharges
        );

        // После последней попытки запускаем 5-минутную перезарядку
        if (state.CurrentCharges <= 0)
        {
            // Example: the last Healing charge used at Time.time 120 sets the end to 420, and
            // until then TryUse returns false for Healing.
            state.CooldownEndTime =
                Time.time + CooldownDuration;

            manager.SetCrystalCooldown(type, true);

            Debug.Log(
                "[Book Of Stones] Amulet cooldown started: " +
                type +
                " | 300 seconds"
            );
        }

        return true;
    }

    /// <summary>
    /// Compares the item's holder with the Character on this same GameObject, which is where
    /// GetManager attaches the component.
    /// </summary>
    private bool IsHeldByThisCharacter(Item item)
    {
        if (item == null)
        {
            return false;
        }

        Character characterOnThisObject =
            GetComponent<Character>();

        if (characterOnThisObject == null)
        {
            return false;
        }

        return item.holderCharacter == characterOnThisObject;
    }

    private void Update()
    {
        Character character =
            GetComponent<Character>();

        if (character == null)
        {
            return;
        }

        // Таймер кулдауна продолжает идти независимо от каменного облика
        foreach (var pair in states)
        {
            AmuletState state = pair.Value;

            // Refills any type whose cooldown has passed, so charges come back even when TryUse
            // isn't reached, for example after leaving stone form.
            if (state.CurrentCharges <= 0 &&
                state.CooldownEndTime > 0f &&
                Time.time >= state.CooldownEndTime)
            {
                state.CurrentCharges = state.MaxCharges;
                state.CooldownEndTime = 0f;

                SetCrystalCooldown(pair.Key, false);

                Debug.Log(
                    "[Book Of Stones] Amulet recharged: " +
                    pair.Key
                );
            }
        }

        // Подсветка меняется только для предметов в руках этого игрока
        foreach (var pair in visuals)
        {
            // A type with visuals but no state yet gets a full default state here, which reads as
            // not cooling down.
            AmuletState state = GetState(pair.Key);

            bool isOnCooldown =
                state.CurrentCharges <= 0 &&
                state.CooldownEndTime > Time.time;

            foreach (CrystalVisual visual in pair.Value)
            {
                if (visual.Item == null ||
                    visual.Renderer == null)
                {
                    continue;
                }

                // Items that were dropped or handed over get their original materials back.
                // RestoreCrystal only runs when a grey copy exists, because only then can the item
                // have been greyed.
                if (!IsHeldByThisCharacter(visual.Item))
                {
                    if (visual.GreyMaterial != null)
                    {
                        RestoreCrystal(visual);
                    }

                    continue;
                }

                if (isOnCooldown)
                {
                    ApplyGrey(visual);
                }
                else
                {
                    if (visual.GreyMaterial != null)
                    {
                        RestoreCrystal(visual);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Original materials go back on, grey copies are destroyed and both dictionaries are emptied.
    /// The next TryUse then rebuilds the state with full charges and registers the items again.
    /// </summary>
    public static void Reset(Character character)
    {
        if (character == null)
        {
            return;
        }

        StoneAmuletCooldownManager manager =
            GetManager(character);

        if (manager == null)
        {
            return;
        }

        foreach (var pair in manager.visuals)
        {
            foreach (CrystalVisual visual in pair.Value)
            {
                RestoreCrystal(visual);

                if (visual.GreyMaterial != null)
                {
                    Destroy(visual.GreyMaterial);
                }
            }
        }

        manager.visuals.Clear();
        manager.states.Clear();

        Debug.Log(
            "[Book Of Stones] All amulet charges, cooldowns and visuals reset: " +
            character.name
        );
    }

    /// <summary>
    /// Same cleanup as Reset, run when the component or its GameObject is destroyed so that the
    /// grey copies don't outlive it.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var pair in visuals)
        {
            foreach (CrystalVisual visual in pair.Value)
            {
                RestoreCrystal(visual);

                if (visual.GreyMaterial != null)
                {
                    Destroy(visual.GreyMaterial);
                }
            }
        }

        visuals.Clear();
        states.Clear();
    }
}
