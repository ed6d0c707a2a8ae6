/*
 * Tracks a per-character stone curse, a fraction from 0 to 1, while a character is transformed to
 * stone. The curse rises on a timer and is mirrored to other clients over Photon. Nested Harmony
 * patches redirect vanilla petrify gain and several item actions of stone characters into
 * HandleStonePetrify. That method spends curse first and turns only the remainder into game
 * petrify. The owning client drives every change: RequestSetStoneState broadcasts
 * RPC_SetStoneState, and only the owner then starts or stops the curse timer and resets amulet
 * cooldowns. On the owner, the curse changes only through SetStoneCurse, which clamps it, sends it
 * to the others and forces full petrify once it reaches 1.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using The_Book_Of_Stones;

public class StoneTransformationSync : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Shared constant with several uses: it is the curse value set on transformation, the upper
    /// bound of the random unnamed super-jump cost, the fixed healing-gem cost and the volume of
    /// the curse apply sound.
    /// </summary>
    public const float InitialStoneCurse = 0.1f;
    /// <summary>
    /// Created lazily on the first curse sound as a separate root GameObject, reused afterwards and
    /// destroyed in OnDestroy.
    /// </summary>
    private AudioSource stoneCurseAudioSource;
    /// <summary>
    /// Created lazily like the curse source but detached from the character and moved by a
    /// coroutine, so it lives until OnDestroy removes it.
    /// </summary>
    private AudioSource stoneTransformationAudioSource;
    /// <summary>
    /// Handle of the coroutine that moves the transformation sound; it is kept so a replay can stop
    /// the previous follower first.
    /// </summary>
    private Coroutine stoneTransformationSoundFollowRoutine;

    /// <summary>
    /// Reflection lookup of the non-public CharacterAfflictions.StatusSFX; it may be null, which
    /// PlayVanillaPetrifyEffects checks before invoking.
    /// </summary>
    private static readonly MethodInfo StatusSFXMethod =
     AccessTools.Method(
      typeof(CharacterAfflictions),
      "StatusSFX"
);
    /// <summary>
    /// Postfix on Character.Awake that gives each networked character exactly one sync component;
    /// the GetComponent check prevents a second copy if Awake runs again.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class StoneTransformationSyncPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            if (__instance == null)
                return;

            // Characters without a PhotonView are skipped because every state change here goes
            // through RPCs on that view.
            if (__instance.photonView == null)
                return;

            if (__instance.GetComponent<StoneTransformationSync>() == null)
            {
                __instance.gameObject.AddComponent<StoneTransformationSync>();

                Debug.Log("[Book Of Stones] StoneTransformationSync added to: " + __instance.name);
            }
        }
    }

    /// <summary>
    /// Intercepts vanilla petrify gain for stone characters. The int argument is in percentage
    /// points and is converted to a 0–1 fraction (25 becomes 0.25). Returning false skips vanilla
    /// AddPetrify, so for stone characters negative amounts are dropped as well, since
    /// HandleStonePetrify ignores them. Characters that are not stone, or have no sync component,
    /// fall through to vanilla.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAfflictions), "AddPetrify", new Type[] { typeof(int) })]
    public static class StonePetrifyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(CharacterAfflictions __instance, int petrify)
        {
            if (__instance == null || __instance.character == null)
                return true;

            Character character = __instance.character;

            if (!StoneTransformation.IsTransformed(character))
                return true;

            StoneTransformationSync sync = character.GetComponent<StoneTransformationSync>();

            if (sync == null)
                return true;

            // Example: petrify 25 with curse 0.1 removes the 0.1 curse, gives 0.1 stamina and adds
            // round(0.15 × 100) = 15 vanilla petrify.
            sync.HandleStonePetrify(petrify / 100f);

            if (petrify > 0)
            {
                // Effects are requested only for gains; PlayVanillaPetrifyEffects itself does
                // nothing unless the character is local.
                sync.PlayVanillaPetrifyEffects();
            }

            return false;
        }
        
    }
    /// <summary>
    /// Replaces the super-jump amulet for stone characters with a cooldown check and a curse cost.
    /// Vanilla is skipped for stone characters in every branch, including a missing sync component
    /// or a refused cooldown.
    /// </summary>
    [HarmonyPatch(typeof(Action_SuperJumpAmulet), "RunAction")]
    public static class StoneSuperJumpAmuletPatch
    {
        /// <summary>
        /// The item field of ItemActionBase is not public, so it is read through a FieldInfo
        /// resolved once per patch class; if the lookup fails, vanilla runs.
        /// </summary>
        private static readonly FieldInfo ItemField = AccessTools.Field(typeof(ItemActionBase), "item");

        [HarmonyPrefix]
        private static bool Prefix(Action_SuperJumpAmulet __instance)
        {
            if (__instance == null)
                return true;

            if (ItemField == null)
            {
                Debug.LogError("[Book Of Stones] Could not find ItemActionBase.item!");
                return true;
            }

            Item item = ItemField.GetValue(__instance) as Item;

            if (item == null || item.holderCharacter == null)
                return true;

            Character character = item.holderCharacter;

            // Logs whether the holder is stone on every super-jump use, before any branch is
            // taken.
            Debug.Log(
                "[Book Of Stones][DEBUG] SuperJump called! | Item: " +
                item.gameObject.name +
                " | IsStone: " +
                StoneTransformation.IsTransformed(character)
            );

            // -------------------------
            // STONE TRANSFORMATION
            // -------------------------

            if (!StoneTransformation.IsTransformed(character))
                return true;

            // The component is normally added by the Awake patch; if it is absent, the action is
            // still blocked rather than falling back to vanilla.
            StoneTransformationSync sync = character.GetComponent<StoneTransformationSync>();

            if (sync == null)
            {
                Debug.LogError("[Book Of Stones] StoneTransformationSync not found!");
                return false;
            }

            // -------------------------
            // CHECK IF USABLE
            // -------------------------

            if (!StoneAmuletCooldownManager.TryUse(
                character,
                StoneAmuletCooldownManager.AmuletType.Jump,
                item))
            {
                // When TryUse refuses, neither the curse cost nor the vanilla jump happens.
                return false;
            }

            // -------------------------
            // APPLY STONE COST
            // -------------------------

            if (UnnamedAmuletSupport.IsUnnamedAmulet(
                item,
                "UnnamedAmulet_SuperJump"))
            {
                // Float Random.Range includes both ends, so items matching
                // "UnnamedAmulet_SuperJump" cost between 0.02 and 0.1 each use.
                float randomPetrify = UnityEngine.Random.Range(0.02f, InitialStoneCurse);
                sync.HandleStonePetrify(randomPetrify);
            }
            else
            {
                // Example: with curse 0.3, this lowers the curse to 0.225 and adds 0.075 stamina
                // without any vanilla petrify.
                sync.HandleStonePetrify(0.075f);
            }

            // -------------------------
            // PREVENT NORMAL JUMP
            // -------------------------

            return false;
        }
    }


    /// <summary>
    /// Only status actions that raise Petrify are intercepted for stone characters; other status
    /// types, or non-positive changes, run vanilla.
    /// </summary>
    [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
    public static class StoneModifyStatusPatch
    {
        private static readonly FieldInfo ItemField = AccessTools.Field(typeof(ItemActionBase), "item");

        [HarmonyPrefix]
        private static bool Prefix(Action_ModifyStatus __instance)
        {
            if (__instance == null)
                return true;

            if (ItemField == null)
            {
                Debug.LogError("[Book Of Stones] Could not find ItemActionBase.item!");
                return true;
            }

            Item item = ItemField.GetValue(__instance) as Item;

            if (item == null || item.holderCharacter == null)
                return true;

            Character character = item.holderCharacter;

            if (!StoneTransformation.IsTransformed(character))
                return true;

            // -------------------------
            // STONE TRANSFORMATION
            // -------------------------

            if (__instance.statusType == CharacterAfflictions.STATUSTYPE.Petrify
                && __instance.changeAmount > 0f)
            {
                // From here on, vanilla is skipped whether the component is missing, the cooldown
                // refuses or the cost is paid.
                StoneTransformationSync sync = character.GetComponent<StoneTransformationSync>();

                if (sync == null)
                {
                    Debug.LogError("[Book Of Stones] StoneTransformationSync not found!");
                    return false;
                }

                if (!StoneAmuletCooldownManager.TryUse(
                    character,
                    StoneAmuletCooldownManager.AmuletType.InfiniteStamina,
                    item))
                {
                    return false;
                }

                if (UnnamedAmuletSupport.IsUnnamedAmulet(item, "UnnamedAmulet_InfiniteStamina"))
                {
                    // Items matching "UnnamedAmulet_InfiniteStamina" pay a random 0.02–0.5; others
                    // pay a fixed 0.3. Anything above the current curse spills into vanilla
                    // petrify.
                    float randomPetrify = UnityEngine.Random.Range(0.02f, 0.5f);
                    sync.HandleStonePetrify(randomPetrify);
                }
                else
                {
                    sync.HandleStonePetrify(0.3f);
                }

                return false;
            }
            return true;
        }
    }


    /// <summary>
    /// Replaces healing-gem use for stone characters with a cooldown check and a curse cost, using
    /// the same structure as the super-jump patch.
    /// </summary>
    [HarmonyPatch(typeof(Action_HealingGem), "RunAction")]
    public static class StoneHealingGemPatch
    {
        private static readonly FieldInfo ItemField = AccessTools.Field(typeof(ItemActionBase), "item");

        [HarmonyPrefix]
        private static bool Prefix(Action_HealingGem __instance)
        {
            if (__instance == null)
                return true;

            if (ItemField == null)
            {
                Debug.LogError("[Book Of Stones] Could not find ItemActionBase.item!");
                return true;
            }

            Item item = ItemField.GetValue(__instance) as Item;

            if (item == null || item.holderCharacter == null)
                return true;

            Character character = item.holderCharacter;

            Debug.Log(
                "[Book Of Stones][DEBUG] HealingGem called! | Item: " +
                item.gameObject.name +
                " | IsStone: " +
                StoneTransformation.IsTransformed(character)
            );

            // -------------------------
            // STONE TRANSFORMATION
            // -------------------------

            if (!StoneTransformation.IsTransformed(character))
                return true;

            StoneTransformationSync sync = character.GetComponent<StoneTransformationSync>();

            if (sync == null)
            {
                Debug.LogError("[Book Of Stones] StoneTransformationSync not found!");
                return false;
            }

            // -------------------------
            // CHECK IF USABLE
            // -------------------------

            if (!StoneAmuletCooldownManager.TryUse(
                character,
                StoneAmuletCooldownManager.AmuletType.Healing,
                item))
            {
                return false;
            }

            // -------------------------
            // APPLY STONE COST
            // -------------------------

            if (UnnamedAmuletSupport.IsUnnamedAmulet(item, "UnnamedAmulet_Healing"))
            {
                // Random cost for "UnnamedAmulet_Healing" items ranges from 0.02 to 0.6. Example:
                // 0.5 against curse 0.2 removes the 0.2 and adds 30 vanilla petrify.
                float randomPetrify = UnityEngine.Random.Range(0.02f, 0.6f);
                sync.HandleStonePetrify(randomPetrify);
            }
            else
            {
                // The regular healing gem costs a fixed 0.1 of curse.
                sync.HandleStonePetrify(InitialStoneCurse);
            }

            // -------------------------
            // PREVENT NORMAL HEALING
            // -------------------------

            return false;
        }
        
    }

    /// <summary>
    /// For stone characters, blocks affliction actions from items whose GameObject name contains
    /// "Amulet_InfiniteStamina" in any letter case. It is a substring match, so extra text around
    /// that part of the instance name still matches. Every other item runs vanilla.
    /// </summary>
    [HarmonyPatch(typeof(Action_ApplyAffliction), "RunAction")]
    public static class StoneApplyAfflictionPatch
    {
        private static readonly FieldInfo ItemField =
            AccessTools.Field(typeof(ItemActionBase), "item");

        [HarmonyPrefix]
        private static bool Prefix(Action_ApplyAffliction __instance)
        {
            if (__instance == null)
                return true;

            // The null-conditional read leaves item null if the field lookup failed, which falls
            // through to vanilla.
            Item item = ItemField?.GetValue(__instance) as Item;

            if (item == null || item.holderCharacter == null)
                return true;

            Character character = item.holderCharacter;

            if (!StoneTransformation.IsTransformed(character))
                return true;

            string itemName = item.gameObject.name;

            bool isInfiniteStaminaAmulet =
                itemName.IndexOf("Amulet_InfiniteStamina", StringComparison.OrdinalIgnoreCase) >= 0;

            if (isInfiniteStaminaAmulet)
            {
                Debug.Log("[Book Of Stones] Infinite Stamina aura blocked: " + itemName);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Replaces the clone action for stone characters: it charges curse instead of petrify and
    /// fires the shot RPC itself.
    /// </summary>
    [HarmonyPatch(typeof(Action_CloneSelectedItem), "RunAction")]
    public static class StoneCloneSelectedItemPatch
    {
        private static readonly FieldInfo ItemField = AccessTools.Field(typeof(ItemActionBase), "item");
        /// <summary>
        /// Key looked up in BepInEx's loaded-plugin table before the optional patch below is
        /// installed.
        /// </summary>
        private const string UnnamedPluginGUID = "com.github.MiiMii1205.UnnamedProducts";

        /// <summary>
        /// Must be called explicitly with a Harmony instance, because the target type is found by
        /// name at runtime rather than through an attribute. Each missing piece (plugin, type or
        /// RunAction) logs and returns without patching. When all are found, the same Prefix below
        /// is attached to that type's RunAction.
        /// </summary>
        public static void PatchUnnamedClone(Harmony harmony)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(UnnamedPluginGUID))
            {
                Debug.Log("[Book Of Stones] Unnamed Products not found. Patch skipped.");
                return;
            }

            Type unnamedCloneType =
                AccessTools.TypeByName("UnnamedProducts.Behaviours.Action_UnnamedCloneSelectedItem");

            if (unnamedCloneType == null)
            {
                Debug.LogWarning("[Book Of Stones] Unnamed Clone type not found!");
                return;
            }

            MethodInfo unnamedMethod =
                AccessTools.DeclaredMethod(unnamedCloneType, "RunAction");

            if (unnamedMethod == null)
            {
                Debug.LogWarning("[Book Of Stones] Unnamed Clone RunAction not found!");
                return;
            }

            harmony.Patch(
                unnamedMethod,
                prefix: new HarmonyMethod(
                    typeof(StoneCloneSelectedItemPatch),
                    nameof(Prefix)
                )
            );

            Debug.Log("[Book Of Stones] Unnamed Clone patch installed!");
        }
        /// <summary>
        /// On the local client, a raycast picks the target item, and the cost is charged through
        /// HandleStonePetrify only after the tag and cooldown checks pass. Every path that reaches
        /// the end sends RPCA_Shoot and skips vanilla. Early returns of false cancel the action
        /// with no shot.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Action_CloneSelectedItem __instance)
        {
            if (__instance == null)
                return true;

            Item item = ItemField?.GetValue(__instance) as Item;

            if (item == null || item.holderCharacter == null)
                return true;

            Character character = item.holderCharacter;

            Debug.Log(
                "[Book Of Stones][DEBUG] CloneSelectedItem called! | Item: " +
                item.gameObject.name +
                " | IsStone: " +
                StoneTransformation.IsTransformed(character)
            );

            if (!StoneTransformation.IsTransformed(character))
                return true;

            bool hit = false;
            Vector3 shootDir = Vector3.zero;

            // Only the owning client does the interactable raycast; elsewhere hit stays false and
            // the camera fallback is used.
            if (character.IsLocal)
            {
                Interaction.instance.DoInteractableRaycasts(
                    out IInteractible result,
                    __instance.range,
                    false
                );

                if (result != null)
                {
                    Item clonableItem = result as Item;

                    if (clonableItem != null &&
                        (clonableItem.itemTags.HasFlag(Item.ItemTags.DoNotLog) ||
                        clonableItem.itemTags.HasFlag(Item.ItemTags.DoNotClone)))
                    {
                        // Items tagged DoNotLog or DoNotClone cancel the whole action, with no
                        // cost and no shot.
                        return false;
                    }
                        

                    if (clonableItem != null)
                    {
                        // Costs are vanilla percentage points and are divided by 100 below; for
                        // example, a cost of 20 becomes 0.2 curse.
                        int petrifyCost = clonableItem.itemTags.HasFlag(Item.ItemTags.Mystical)
                            ? __instance.petrifyMystical
                            : __instance.petrify;

                        StoneTransformationSync sync = character.GetComponent<StoneTransformationSync>();

                        if (sync == null)
                        {
                            Debug.LogError("[Book Of Stones] StoneTransformationSync not found!");
                            return false;
                        }

                        if (!StoneAmuletCooldownManager.TryUse(
                            character,
                            StoneAmuletCooldownManager.AmuletType.Clone,
                            item))
                        {
                            // A refused cooldown also cancels the shot, not just the cost.
                            return false;
                        }

                        sync.HandleStonePetrify(petrifyCost / 100f);

                        hit = true;
                        // Despite its name, shootDir holds a target point: the item's center of
                        // mass, pulled 0.5 units back toward the camera.
                        shootDir =
                            clonableItem.rig.worldCenterOfMass -
                            MainCamera.instance.transform.forward * 0.5f;
                    }
                }
            }

            // Without a charged clone, aims along the camera with a raycast of up to 1000 units;
            // the mask -2 clears only bit 0, so layer 0 is excluded.
            if (!hit)
            {
                Transform camera = MainCamera.instance.transform;

                if (!Physics.Raycast(
                        camera.position,
                        camera.forward,
                        out RaycastHit objectHit,
                        1000f,
                        -2))
                {
                    // Example: no hit gives a point 4 units ahead, a hit at 2.5 units uses the hit
                    // point, and a hit at 10 units falls back to 4 units ahead.
                    shootDir = camera.position + camera.forward * 4f;
                }
                else if (Vector3.Distance(objectHit.point, camera.position) < 4f)
                {
                    shootDir = objectHit.point;
                }
                else
                {
                    shootDir = camera.position + camera.forward * 4f;
                }
            }

            // Sent to all clients, including this one. hit is true only when a clone was paid for.
            item.photonView.RPC(
                "RPCA_Shoot",
                RpcTarget.All,
                shootDir,
                hit
            );

            return false;
        }
        
    }

    /// <summary>
    /// Owner-only entry point for changing stone state. It clears leftover vanilla petrify, plays
    /// the local sound and screen effect, and seeds the curse. The actual state change, timer and
    /// cooldown reset happen when RPC_SetStoneState comes back through RpcTarget.All.
    /// </summary>
    public void RequestSetStoneState(bool isStone)
    {
        if (base.photonView == null)
        {
            Debug.LogError("[Book Of Stones] PhotonView is NULL!");
            return;
        }

        if (!base.photonView.IsMine)
        {
            Debug.LogWarning("[Book Of Stones] Cannot change stone state: this client does not own the character.");
            return;
        }

        Character character = base.GetComponent<Character>();

        if (character == null)
        {
            Debug.LogError("[Book Of Stones] Character not found!");
            return;
        }

        // Read before the RPC, since RPC_SetStoneState is what flips the transformed flag.
        bool wasStone = StoneTransformation.IsTransformed(character);

        // Any vanilla petrify on an already-stone character is wiped, both when turning back and
        // on a repeated stone request.
        if (wasStone &&
            character.data != null &&
            character.data.petrifyAmount > 0)
        {
            int previousPetrify = character.data.petrifyAmount;

            character.data.SetPetrify(0);

            Debug.Log(
                "[Book Of Stones] Cleared normal Petrify from stone character: " +
                character.name +
                " | Previous Petrify: " +
                previousPetrify
            );
        }

        if (isStone && !wasStone && character.IsLocal)
        {
            PlayStoneTransformationSound();
        }

        if (isStone && !wasStone)
        {
            // Runs before the RPC marks the character as stone, so SetStoneCurse plays no curse
            // sound, skips the stamina clamp and exits CheckMaximumStoneCurse early. It also
            // overwrites any curse left from an earlier stone period; for example, 0.6 becomes
            // 0.1.
            SetStoneCurse(InitialStoneCurse);
        }

        Debug.Log("[Book Of Stones] Sending stone state: " + isStone);
        // The screen effect plays on every request with isStone true, even if the character is
        // already stone, and ends when the character turns back.
        if (isStone || wasStone)
        {
            PlayStoneTransformationScreenFX(!isStone);
        }
        // The transformed flag itself changes only when this RPC arrives, on every client
        // including the sender.
        base.photonView.RPC("RPC_SetStoneState", RpcTarget.All, new object[]
        {
            isStone
        });
    }
    /// <summary>
    /// Once the curse reaches 1, the owner sets vanilla petrify to 100 and plays the petrify
    /// effects, as long as the character is still stone.
    /// </summary>
    private void CheckMaximumStoneCurse()
    {
        if (stoneCurse < 1f)
            return;

        if (base.photonView == null || !base.photonView.IsMine)
            return;

        Character character = base.GetComponent<Character>();

        if (character == null)
            return;

        if (!StoneTransformation.IsTransformed(character))
            return;

        if (character.data == null)
            return;

        // Already at 100, so repeated calls at maximum neither re-set petrify nor replay the
        // effects.
        if (character.data.petrifyAmount >= 100)
            return;

        Debug.Log(
            "[StoneCurse] Maximum reached! Applying 100% Petrify to " +
            character.name
        );

        character.data.SetPetrify(100);

        PlayVanillaPetrifyEffects();
    }
    /// <summary>
    /// Plays the vanilla petrify feedback: the non-public StatusSFX is invoked through reflection
    /// with the Petrify type and 1f, then the petrify particles are played.
    /// </summary>
    private void PlayVanillaPetrifyEffects()
    {
        Character character = base.GetComponent<Character>();

        if (character == null)
            return;

        // only the local owner can control local audio/effects
        if (!character.IsLocal)
            return;

        CharacterAfflictions afflictions = character.refs.afflictions;

        if (afflictions == null)
            return;

        if (StatusSFXMethod == null)
        {
            Debug.LogError("[Book Of Stones] StatusSFX method not found!");
            return;
        }

        StatusSFXMethod.Invoke(
            afflictions,
            new object[]
            {
                CharacterAfflictions.STATUSTYPE.Petrify,
                1f
            }
        );

        // particles
        afflictions.PlayParticle(
            CharacterAfflictions.STATUSTYPE.Petrify
        );
        
    }
    /// <summary>
    /// Plays the transformation clip as a 3D sound at the torso, with logarithmic rolloff between 5
    /// and 50 units, and keeps it on the moving body with a follow coroutine for the clip's length.
    /// Only the local character hears it.
    /// </summary>
    private void PlayStoneTransformationSound()
    {
        Character character = base.GetComponent<Character>();

        if (character == null)
            return;

        if (!character.IsLocal)
            return;

        AudioClip transformationSound =
            Plugin.StoneTransformationSound;

        if (transformationSound == null)
        {
            Debug.LogWarning("[Book Of Stones] Transformation sound is not loaded!");
            return;
        }

        Bodypart torso =
            character.refs.ragdoll.partDict[BodypartType.Torso];

        if (torso == null || torso.Rig == null)
        {
            Debug.LogError("[Book Of Stones] Could not find Torso Rigidbody!");
            return;
        }

        // Stops any earlier follower first, so only one coroutine ever moves the shared source.
        if (stoneTransformationSoundFollowRoutine != null)
        {
            StopCoroutine(stoneTransformationSoundFollowRoutine);
            stoneTransformationSoundFollowRoutine = null;
        }

        if (stoneTransformationAudioSource == null)
        {
            GameObject audio =
                new GameObject("StoneTransformationAudio");

            stoneTransformationAudioSource =
                audio.AddComponent<AudioSource>();
        }

        AudioSource source =
            stoneTransformationAudioSource;

        // Detached so the source stays in world space; its position comes only from the follow
        // coroutine.
        source.transform.SetParent(null);

        source.transform.position =
            torso.Rig.position;

        source.transform.rotation =
            Quaternion.identity;

        source.playOnAwake = false;
        source.loop = false;

        source.spatialBlend = 1f;
        source.volume = 1f;
        source.pitch = 1f;

        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 5f;
        source.maxDistance = 50f;

        source.Stop();

        source.PlayOneShot(transformationSound);

        stoneTransformationSoundFollowRoutine =
            StartCoroutine(
                FollowStoneTransformationSound(
                    source,
                    torso,
                    transformationSound.length
                )
            );

        Debug.Log(
            "[Book Of Stones] Transformation sound following: " +
            character.name
        );
    }
    /// <summary>
    /// Each frame, moves the source to the torso rigidbody until the clip length has elapsed or the
    /// source, torso or rigidbody is destroyed. It then clears the handle so a later replay knows
    /// nothing is running.
    /// </summary>
    private IEnumerator FollowStoneTransformationSound(
        AudioSource source,
        Bodypart torso,
        float duration)
    {
        float elapsed = 0f;

        while (
            elapsed < duration &&
            source != null &&
            torso != null &&
            torso.Rig != null)
        {
            source.transform.position =
                torso.Rig.position;

            elapsed += Time.deltaTime;

            yield return null;
        }

        stoneTransformationSoundFollowRoutine = null;
    }
    /// <summary>
    /// Plays the curse clip as a non-spatial sound (spatialBlend 0) at volume 0.1, so the zero
    /// position set below does not affect what is heard. It plays only for the local character.
    /// </summary>
    private void PlayStoneCurseApplySound(Character character)
    {
        if (!character.IsLocal)
            return;

        AudioClip applySound =
            Plugin.StoneCurseApplySound;

        if (applySound == null)
        {
            Debug.LogWarning("[Book Of Stones] StoneCurse sound is not loaded!");
            return;
        }

        if (stoneCurseAudioSource == null)
        {
            GameObject audio =
                new GameObject("StoneCurseApplyAudio");

            stoneCurseAudioSource =
                audio.AddComponent<AudioSource>();
        }

        AudioSource source =
            stoneCurseAudioSource;

        source.transform.position =
            Vector3.zero;

        source.playOnAwake = false;
        source.loop = false;

        source.spatialBlend = 0f;

        source.volume = InitialStoneCurse;
        source.pitch = 1f;

        source.Stop();

        source.PlayOneShot(applySound);
    }

    /// <summary>
    /// Moves the source to the torso rigidbody each frame until the duration elapses or the source
    /// or torso is gone; it keeps no handle.
    /// </summary>
    private IEnumerator FollowStoneCurseSound(
    AudioSource source,
    Bodypart torso,
    float duration)
    {
        float elapsed = 0f;

        while (
            elapsed < duration &&
            source != null &&
            torso != null)
        {
            source.transform.position =
                torso.Rig.position;

            elapsed += Time.deltaTime;

            yield return null;
        }
    }

    /// <summary>
    /// Null whenever no curse timer runs; StopStoneCurseTimer and the end of StoneCurseTimer both
    /// clear it.
    /// </summary>
    private Coroutine stoneCurseRoutine;

    /// <summary>
    /// Read on every timer iteration, so a change of ascent affects the next wait. Ascent 6 and
    /// above waits 75 seconds; lower ascents wait 115.
    /// </summary>
    private float StoneCurseInterval
    {
        get
        {
            if (Ascents.currentAscent >= 6)
            {
                return HighStoneCurseInterval;
            }

            return NormalStoneCurseInterval;
        }
    }

    /// <summary>
    /// A fraction from 0 to 1. It is authoritative on the owner and mirrored on other clients
    /// through RPC_SyncStoneCurse.
    /// </summary>
    private float stoneCurse = 0f;
    public float StoneCurse => stoneCurse;

    /// <summary>
    /// Example from the initial 0.1: 0.3, 0.5, 0.7, 0.9, then 1.1 clamped to 1. That is five ticks,
    /// or 575 seconds at the normal interval.
    /// </summary>
    private const float StoneCurseIncrease = 0.2f;

    private const float NormalStoneCurseInterval = 115f;
    private const float HighStoneCurseInterval = 75f; // Ascent 6
    /// <summary>
    /// Starts or ends both full-screen petrify effects on the local client only; reverse ends them.
    /// </summary>
    private void PlayStoneTransformationScreenFX(bool reverse)
    {
        Character character = base.GetComponent<Character>();

        if (character == null || !character.IsLocal)
            return;

        GUIManager gui = GUIManager.instance;

        if (gui == null)
            return;

        if (gui.petrifySVFXFull == null || gui.petrifySVFX2Full == null)
        {
            Debug.LogError("[Book Of Stones] Petrify ScreenVFX references are missing!");
            return;
        }

        if (reverse)
        {
            gui.petrifySVFXFull.EndFX();
            gui.petrifySVFX2Full.EndFX();
        }
        else
        {
            gui.petrifySVFXFull.Play(1f, true);
            gui.petrifySVFX2Full.Play(1f, true);
        }
    }
    /// <summary>
    /// Runs on every client. Each client applies the visual stone state, then only the owner
    /// handles real transitions: becoming stone resets cooldowns and starts the timer, leaving
    /// stone stops the timer and resets cooldowns. A repeated identical state does nothing beyond
    /// SetStoneState.
    /// </summary>
    [PunRPC]
    public void RPC_SetStoneState(bool isStone)
    {
        Character character =
            base.GetComponent<Character>();

        if (character == null)
        {
            Debug.LogError("[Book Of Stones] Character not found on sync component!");
            return;
        }

        // Taken before SetStoneState on this client, so it reflects the local state at the moment
        // the RPC arrives.
        bool wasStone =
            StoneTransformation.IsTransformed(character);

        Debug.Log("[Book Of Stones] Received stone state: " + isStone + " | Character: " + character.name);

        StoneTransformation.SetStoneState(character, isStone);

        if (base.photonView == null ||
            !base.photonView.IsMine)
        {
            return;
        }

        if (isStone && !wasStone)
        {
            StoneAmuletCooldownManager.Reset(character);
            StartStoneCurseTimer();
        }
        else if (!isStone && wasStone)
        {
            StopStoneCurseTimer();
            StoneAmuletCooldownManager.Reset(character);

            Debug.Log(
                "[StoneCurse] Timer stopped: " +
                character.name
            );
        }
    }
    /// <summary>
    /// Stops any running timer first, so at most one exists. It does not start if the character is
    /// missing, dead or already at maximum curse.
    /// </summary>
    private void StartStoneCurseTimer()
    {
        StopStoneCurseTimer();

        Character character = base.GetComponent<Character>();

        if (character == null || character.data == null)
            return;

        if (character.data.dead)
            return;
        if (stoneCurse >= 1f)
            return;

        stoneCurseRoutine =
            StartCoroutine(StoneCurseTimer());

        Debug.Log(
            "[StoneCurse] Timer started: " +
            base.gameObject.name
        );
    }

    private void StopStoneCurseTimer()
    {
        if (stoneCurseRoutine != null)
        {
            StopCoroutine(stoneCurseRoutine);
            stoneCurseRoutine = null;
        }
    }

    /// <summary>
    /// Stops the timer as soon as the owner's character dies, instead of waiting for the loop to
    /// notice after its current interval.
    /// </summary>
    private void Update()
    {
        if (base.photonView == null || !base.photonView.IsMine)
            return;

        Character character = base.GetComponent<Character>();

        if (character == null || character.data == null)
            return;

        if (character.data.dead && stoneCurseRoutine != null)
        {
            StopStoneCurseTimer();

            Debug.Log("[StoneCurse] Timer stopped: player is dead.");
        }
    }

    /// <summary>
    /// Each loop waits one interval, then re-checks death, stone state and the maximum, since any
    /// of them may have changed during the wait. It then adds 0.2 curse. Reaching 1 breaks before
    /// logging, because SetStoneCurse has already applied full petrify. If the coroutine is stopped
    /// from outside, the final line never runs, which is why StopStoneCurseTimer clears the handle
    /// itself.
    /// </summary>
    private IEnumerator StoneCurseTimer()
    {
        Character character =
            GetComponent<Character>();

        while (
            character != null &&
            character.data != null &&
            !character.data.dead &&
            StoneTransformation.IsTransformed(character) &&
            stoneCurse < 1f)
        {
            yield return new WaitForSeconds(
                StoneCurseInterval
            );

            if (character == null ||
                character.data == null ||
                character.data.dead)
            {
                break;
            }

            if (!StoneTransformation.IsTransformed(character))
            {
                break;
            }

            if (stoneCurse >= 1f)
            {
                break;
            }

            ChangeStoneCurse(
                StoneCurseIncrease
            );

            if (stoneCurse >= 1f)
            {
                break;
            }

            Debug.Log(
                "[StoneCurse] Increased to: " +
                (stoneCurse * 100f).ToString("F0") +
                "% | Character: " +
                character.name
            );
        }

        stoneCurseRoutine = null;
    }
    /// <summary>
    /// Owner-only setter, and the only path that changes the owner's curse. Values are clamped, so
    /// 1.3 becomes 1 and triggers full petrify. A rise while stone plays the apply sound. The new
    /// value goes to other clients only, since the owner already holds it.
    /// </summary>
    public void SetStoneCurse(float value)
    {
        if (base.photonView == null ||
            !base.photonView.IsMine)
            return;

        Character character = base.GetComponent<Character>();

        float previousStoneCurse = stoneCurse;

        stoneCurse = Mathf.Clamp01(value);

        if (stoneCurse > previousStoneCurse &&
            character != null &&
            StoneTransformation.IsTransformed(character))
        {
            PlayStoneCurseApplySound(character);
        }

        base.photonView.RPC(
            "RPC_SyncStoneCurse",
            RpcTarget.Others,
            new object[]
            {
                stoneCurse
            }
        );

        if (character != null && StoneTransformation.IsTransformed(character))
        {
            // After each change while stone, re-clamps stamina and redraws the local stamina bar.
            character.ClampStamina();
            if (character.IsLocal && GUIManager.instance != null) GUIManager.instance.bar.ChangeBar();
        }

        CheckMaximumStoneCurse();
    }

    /// <summary>
    /// Clears the curse and restarts the timer that Update stopped on death. If the character is
    /// not stone, the timer loop exits at once.
    /// </summary>
    public void ResetStoneCurseAfterRevive()
    {
        if (base.photonView == null ||
            !base.photonView.IsMine)
            return;

        SetStoneCurse(0f);

        StartStoneCurseTimer();
    }

    /// <summary>
    /// Relative change routed through SetStoneCurse, so negative amounts lower the curse and the
    /// result is clamped to 0–1.
    /// </summary>
    public void ChangeStoneCurse(float amount)
    {
        if (base.photonView == null ||
            !base.photonView.IsMine)
            return;

        SetStoneCurse(
            stoneCurse + amount
        );
    }

    /// <summary>
    /// Mirrors the owner's value; unlike SetStoneCurse, it plays no sound, clamps no stamina and
    /// performs no maximum check.
    /// </summary>
    [PunRPC]
    public void RPC_SyncStoneCurse(float value)
    {
        stoneCurse =
            Mathf.Clamp01(value);

        Debug.Log(
            "[StoneCurse] Received: " +
            stoneCurse +
            " | Character: " +
            base.gameObject.name
        );
    }

    /// <summary>
    /// Returns false only when there is no Character or the character is not stone; non-owners
    /// return true without changing anything. On the owner, the curse absorbs petrify first:
    /// removed = min(curse, amount), and stamina rises by the removed amount. The rest becomes
    /// vanilla petrify points capped at 100. Example: curse 0.3 and amount 0.5 give curse 0, 0.3
    /// stamina and +20 petrify.
    /// </summary>
    public bool HandleStonePetrify(float petrifyAmount)
    {
        Character character =
            GetComponent<Character>();

        if (character == null)
            return false;

        if (!StoneTransformation.IsTransformed(character))
            return false;

        if (base.photonView == null ||
            !base.photonView.IsMine)
            return true;

        petrifyAmount =
            Mathf.Max(0f, petrifyAmount);

        // Zero or negative amounts change nothing but still report success.
        if (petrifyAmount <= 0f)
            return true;

        float removedStoneCurse =
            Mathf.Min(
                StoneCurse,
                petrifyAmount
            );

        // Because this lowers the curse, SetStoneCurse plays no apply sound for it.
        if (removedStoneCurse > 0f)
            ChangeStoneCurse(
                -removedStoneCurse
            );

        float remainingPetrify =
            petrifyAmount - removedStoneCurse;

        if (remainingPetrify > 0f &&
            character.data != null)
        {
            int petrifyIncrease =
                Mathf.RoundToInt(
                    remainingPetrify * 100f
                );

            int newPetrify =
                Mathf.Clamp(
                    character.data.petrifyAmount + petrifyIncrease,
                    0,
                    100
                );

            character.data.SetPetrify(
                newPetrify
            );
        }

        if (removedStoneCurse > 0f)
            character.AddStamina(removedStoneCurse);

        Debug.Log(
            "[StoneTransformation] " +
            character.name + ": " +
            $"Received Petrify: {petrifyAmount:F3}, " +
            $"Removed StoneCurse: {removedStoneCurse:F3}, " +
            $"Remaining Petrify: {remainingPetrify:F3}"
        );

        return true;
    }
    /// <summary>
    /// Works like HandleStonePetrify, except that any amount beyond the current curse is discarded
    /// and no vanilla petrify is added. Example: curse 0.1 and amount 0.4 give curse 0 and 0.1
    /// stamina, and the other 0.3 is ignored.
    /// </summary>
    public bool HandleSunPetrify(float petrifyAmount)
    {
        Character character =
            GetComponent<Character>();

        if (character == null)
            return false;

        if (!StoneTransformation.IsTransformed(character))
            return false;

        if (base.photonView == null ||
            !base.photonView.IsMine)
            return true;

        petrifyAmount =
            Mathf.Max(0f, petrifyAmount);

        if (petrifyAmount <= 0f)
            return true;

        float removedStoneCurse =
            Mathf.Min(
                StoneCurse,
                petrifyAmount
            );

        if (removedStoneCurse > 0f)
            ChangeStoneCurse(
                -removedStoneCurse
            );

        if (removedStoneCurse > 0f)
            character.AddStamina(removedStoneCurse);

        Debug.Log(
            "[StoneTransformation] " +
            character.name + ": " +
            $"Petrify Sun: {petrifyAmount:F3}, " +
            $"Removed StoneCurse: {removedStoneCurse:F3}, " +
            $"Remaining StoneCurse: {StoneCurse:F3}"
        );

        return true;
    }

    /// <summary>
    /// Sends the current curse to the newcomer alone, because earlier RpcTarget.Others syncs are
    /// not buffered and would not reach a player who joined later.
    /// </summary>
    public override void OnPlayerEnteredRoom(
        Photon.Realtime.Player newPlayer)
    {
        base.OnPlayerEnteredRoom(newPlayer);

        if (base.photonView == null ||
            !base.photonView.IsMine)
            return;

        base.photonView.RPC(
            "RPC_SyncStoneCurse",
            newPlayer,
            new object[]
            {
                stoneCurse
            }
        );
    }

    /// <summary>
    /// Both audio sources sit on their own root GameObjects, so they are destroyed explicitly here;
    /// otherwise they would outlive the character.
    /// </summary>
    private void OnDestroy()
    {
        StopStoneCurseTimer();

        if (stoneTransformationSoundFollowRoutine != null)
        {
            StopCoroutine(stoneTransformationSoundFollowRoutine);
            stoneTransformationSoundFollowRoutine = null;
        }

        if (stoneTransformationAudioSource != null)
        {
            GameObject.Destroy(stoneTransformationAudioSource.gameObject);
            stoneTransformationAudioSource = null;
        }

        if (stoneCurseAudioSource != null)
        {
            GameObject.Destroy(stoneCurseAudioSource.gameObject);
            stoneCurseAudioSource = null;
        }
    }
}
