/*
 * Turns a character's body into stone by swapping the materials on up to four body renderers for
 * one clone of the plugin's stone material per renderer, and turns it back by restoring a snapshot
 * of each renderer. SetStoneState is the entry point; ApplyAppearance collects renderers, captures
 * them, applies the clones and registers the character in transformedPlayers, which alone decides
 * IsTransformed. For the local player, conversion also saves and clears the curse and ordinary
 * statuses, and reversal puts them back, with the curse lowered by CurseReduction. A
 * StoneMatrixUpdater component pushes the root matrices every frame. Harmony patches restore
 * originals before a customization refresh and reapply the stone afterwards, and reset stamina and
 * petrify after a revive.
 */
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

/// <summary>
/// Handles the lifecycle and restoration of the Stone Transformation.
/// Details:
/// - Creates StoneMaterial instances for the character's body renderers.
/// - The saved curse is restored reduced by CurseReduction.
/// - Ordinary statuses are saved and cleared during the conversion and restored upon reversal.
/// - The Bing Bong Shield is removed before the conversion so that it is not saved or restored.
/// - Appearance is reapplied when the game refreshes the character customization.
/// </summary>
public static class StoneTransformation
{
    /// <summary>
    /// Snapshot of one renderer, taken before the stone material is applied.
    /// OriginalMaterialPropertyBlocks holds one block per material slot, in slot order, so index i
    /// is written back to slot i.
    /// </summary>
    private class SavedRenderer
    {
        public Renderer Renderer;
        public Material[] OriginalMaterials;
        public bool OriginalEnabled;
        public MaterialPropertyBlock OriginalPropertyBlock;
        public List<MaterialPropertyBlock> OriginalMaterialPropertyBlocks = new List<MaterialPropertyBlock>();
    }

    /// <summary>
    /// Per-character stone state. Renderers lists what must be restored. CreatedMaterials owns the
    /// cloned stone materials, which must be destroyed with DestroyCreatedMaterials when they are
    /// no longer used.
    /// </summary>
    private class SavedAppearance
    {
        public List<SavedRenderer> Renderers = new List<SavedRenderer>();
        public List<Material> CreatedMaterials = new List<Material>();
    }

    // The curse reduction applied during the reverse conversion.
    private const float CurseReduction = 0.1f;

    /// <summary>
    /// Property IDs are looked up once and reused for every property block and material write; the
    /// stone shader reads these three values.
    /// </summary>
    private static readonly int CharacterRootWorldToLocalID = Shader.PropertyToID("_CharacterRootWorldToLocal");
    private static readonly int StoneUVScaleID = Shader.PropertyToID("_StoneUVScale");
    private static readonly int CharacterRootLocalToWorldID = Shader.PropertyToID("_CharacterRootLocalToWorld");

    /// <summary>
    /// A character counts as transformed exactly while it is a key here; entries are added by
    /// ApplyAppearance and removed only in the reverse branch of SetStoneState.
    /// </summary>
    private static readonly Dictionary<Character, SavedAppearance> transformedPlayers = new Dictionary<Character, SavedAppearance>();
    /// <summary>
    /// Filled only when the local player is converted and has afflictions; RestoreCurse consumes
    /// and removes the entry.
    /// </summary>
    private static readonly Dictionary<Character, float> savedCurses = new Dictionary<Character, float>();
    private static readonly Dictionary<Character, Dictionary<CharacterAfflictions.STATUSTYPE, float>> savedStatuses =
        new Dictionary<Character, Dictionary<CharacterAfflictions.STATUSTYPE, float>>();
    /// <summary>
    /// Characters whose customization refresh has started (prefix ran) but not finished (postfix
    /// not yet run); during this window their Renderers list is empty.
    /// </summary>
    private static readonly HashSet<Character> pendingAppearanceRefresh = new HashSet<Character>();

    /// <summary>
    /// Reads the renderer's current block first so other properties already on it survive, then
    /// overwrites only the two root matrices. Both directions are written, so the shader has
    /// world-to-root and root-to-world without inverting a matrix.
    /// </summary>
    private static void SetCharacterRootMatrices(Renderer renderer, Transform characterRoot)
    {
        if (renderer == null || characterRoot == null) return;

        MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(propertyBlock);
        propertyBlock.SetMatrix(CharacterRootWorldToLocalID, characterRoot.worldToLocalMatrix);
        propertyBlock.SetMatrix(CharacterRootLocalToWorldID, characterRoot.localToWorldMatrix);
        renderer.SetPropertyBlock(propertyBlock);
    }
    
    /// <summary>
    /// Restores the stone state of a local transformed player after a revive.
    /// </summary>
    public static void RestoreStoneFormAfterRevive(Character character)
    {
        // Only the local, transformed player is handled; the revive patch calls this for every
        // revived character and relies on these checks to filter.
        if (character == null) return;
        if (!character.IsLocal) return;
        if (character.data == null) return;

        if (!IsTransformed(character)) return;

        StoneTransformationSync syncComponent = character.GetComponent<StoneTransformationSync>();
        if (syncComponent != null)
        {
            // The sync component is optional; without it only the local stamina and petrify reset
            // below happen.
            syncComponent.ResetStoneCurseAfterRevive();
        }

        // Petrify and extra stamina go to zero, stamina gets +1, and ClampStamina then keeps the
        // result within the character's limits.
        character.data.SetPetrify(0);
        character.SetExtraStamina(0f);
        character.AddStamina(1f);
        character.ClampStamina();

        // The stamina bar UI is refreshed only when the GUI manager and its bar exist, for example
        // not before the HUD is loaded.
        if (GUIManager.instance != null && GUIManager.instance.bar != null)
        {
            GUIManager.instance.bar.ChangeBar();
        }

        Debug.Log($"[Book Of Stones] Stone player restored after revive: {character.name}");
    }

    /// <summary>
    /// Called from StoneMatrixUpdater every LateUpdate. It does nothing for untransformed
    /// characters, and nothing while a refresh is pending, because the Renderers list is empty
    /// then.
    /// </summary>
    public static void UpdateCharacterRootMatrices(Character character)
    {
        if (character == null) return;
        if (!transformedPlayers.TryGetValue(character, out SavedAppearance appearance)) return;

        foreach (SavedRenderer entry in appearance.Renderers)
        {
            if (entry.Renderer != null)
            {
                SetCharacterRootMatrices(entry.Renderer, character.transform);
            }
        }
    }

    /// <summary>
    /// Outputs all renderers of the character to the console for debugging.
    /// </summary>
    private static void DebugCharacterRenderers(Character character)
    {
        // Diagnostic helper: logs every renderer under the customization object, including
        // inactive ones, because GetComponentsInChildren is called with true.
        if (character == null || character.refs == null || character.refs.customization == null)
            return;

        Renderer[] renderers = character.refs.customization.GetComponentsInChildren<Renderer>(true);
        
        Debug.Log("[Book Of Stones] ===== CHARACTER RENDERERS =====");
        
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }
            
            SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
            
            string meshName = "No Mesh";
            int vertexCount = 0;
            int boneCount = 0;
            
            // Only skinned renderers report mesh, vertex and bone data; any other renderer type
            // logs "No Mesh" and zero counts.
            if (skinnedRenderer != null && skinnedRenderer.sharedMesh != null)
            {
                meshName = skinnedRenderer.sharedMesh.name;
                vertexCount = skinnedRenderer.sharedMesh.vertexCount;
                
                if (skinnedRenderer.bones != null)
                    boneCount = skinnedRenderer.bones.Length;
            }
            
            Debug.Log(
                $"[Book Of Stones] Renderer: {renderer.name} | " +
                $"Type: {renderer.GetType().Name} | " +
                $"Mesh: {meshName} | " +
                $"Vertices: {vertexCount} | " +
                $"Bones: {boneCount} | " +
                $"Enabled: {renderer.enabled}"
            );
        }
    }

    /// <summary>
    /// Flips the current state; a null character is ignored.
    /// </summary>
    public static void Toggle(Character character)
    {
        if (character == null) return;

        SetStoneState(character, !IsTransformed(character));
    }

    public static bool IsTransformed(Character character)
    {
        // Membership in transformedPlayers is the only test, so a failed conversion (no renderers
        // found) still reads as not transformed.
        return character != null && transformedPlayers.ContainsKey(character);
    }

    public static void SetStoneState(Character character, bool isStone)
    {
        if (character == null) return;

        // Asking for the state the character is already in changes nothing; this prevents a second
        // save from overwriting the first.
        bool currentState = IsTransformed(character);
        if (currentState == isStone) return;

        // Reverse conversion.
        if (!isStone)
        {
            // Clearing the pending flag first means a refresh postfix arriving later will not
            // reapply stone to a character that has already been restored.
            pendingAppearanceRefresh.Remove(character);

            if (transformedPlayers.TryGetValue(character, out SavedAppearance appearance))
            {
                RestoreAppearance(appearance);
                transformedPlayers.Remove(character);

                Debug.Log($"[Book Of Stones] Transformation removed: {character.name}");
            }

            // Curse and statuses were saved only for the local player, so only the local player
            // restores them. Weight was cleared without being saved, so it is recomputed instead
            // of restored.
            if (character.IsLocal)
            {
                RestoreCurse(character);
                RestoreStatuses(character);
                RecalculateWeight(character);
            }
        }
        // Stone conversion.
        else
        {
            // Checked before anything is touched, so a missing material leaves the character fully
            // unchanged.
            if (The_Book_Of_Stones.Plugin.StoneMaterial == null)
            {
                Debug.LogError("[Book Of Stones] Stone material is NULL!");
                return;
            }

            // The Bing Bong Shield is removed before the state is saved, so it is neither saved nor restored.
            RemoveBingBongShield(character);

            // The curse is read before the appearance changes, but it is stored only after the
            // conversion has succeeded.
            float savedCurseAmount = 0f;
            bool canSaveState =
                character.IsLocal &&
                character.refs != null &&
                character.refs.afflictions != null;

            if (canSaveState)
            {
                savedCurseAmount = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Curse);
            }

            ApplyAppearance(character);

            // If ApplyAppearance found no usable renderers, nothing is saved or cleared; the
            // shield removal above has already happened at this point.
            if (!IsTransformed(character))
                return;

            if (canSaveState)
            {
                // Writes by key, so the saved curse replaces any earlier entry for this character.
                savedCurses[character] = savedCurseAmount;
                SaveAndClearStatuses(character);

                // Curse and Weight are not part of the saved statuses and are cleared here.
                character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Curse, 0f, true);
                character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Weight, 0f, true);

                Debug.Log($"[Book Of Stones] Curse saved and cleared: {savedCurseAmount}");
            }
        }
    }

    /// <summary>
    /// Removes the Bing Bong Shield from the local player.
    /// </summary>
    private static void RemoveBingBongShield(Character character)
    {
        // Only the local player's afflictions are changed here; remote characters keep their
        // shield state.
        if (character == null || !character.IsLocal) return;
        if (character.refs == null || character.refs.afflictions == null) return;

        CharacterAfflictions afflictions = character.refs.afflictions;
        Affliction bingBongAffliction;

        if (afflictions.HasAfflictionType(
            Affliction.AfflictionType.BingBongShield,
            out bingBongAffliction))
        {
            afflictions.RemoveAffliction(bingBongAffliction, false, true);
            Debug.Log($"[Book Of Stones] Bing Bong Shield removed: {character.name}");
        }
    }

    /// <summary>
    /// Saves ordinary status levels and clears them.
    /// </summary>
    private static void SaveAndClearStatuses(Character character)
    {
        // Runs only for the local player with afflictions; SetStoneState already checks the same
        // conditions before calling.
        if (character == null || !character.IsLocal) return;
        if (character.refs == null || character.refs.afflictions == null) return;

        CharacterAfflictions afflictions = character.refs.afflictions;
        Dictionary<CharacterAfflictions.STATUSTYPE, float> saved = new Dictionary<CharacterAfflictions.STATUSTYPE, float>();

        // Walks every value of the status enum, so any status not in the skip list below is saved
        // and cleared automatically.
        foreach (CharacterAfflictions.STATUSTYPE statusType in System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            // These statuses are not part of the ordinary saved statuses.
            if (statusType == CharacterAfflictions.STATUSTYPE.Curse)
                continue;

            if (statusType == CharacterAfflictions.STATUSTYPE.Stamina)
                continue;

            if (statusType == CharacterAfflictions.STATUSTYPE.Weight)
                continue;

            if (statusType == CharacterAfflictions.STATUSTYPE.Thorns)
                continue;

            if (statusType == CharacterAfflictions.STATUSTYPE.Voided)
                continue;

            // Only positive values are recorded, so a status at 0.3 is saved as 0.3 and a status
            // at 0 is left out; both are set to 0 below.
            float value = afflictions.GetCurrentStatus(statusType);

            if (value > 0f)
            {
                saved[statusType] = value;
            }

            // Each status is set with false inside the loop, and the changes are pushed once after
            // the loop through PushStatuses.
            afflictions.SetStatus(statusType, 0f, false);
        }

        // Replaces any earlier saved set for this character; the dictionary is empty if every
        // status was zero.
        savedStatuses[character] = saved;
        afflictions.PushStatuses(null);
        Debug.Log($"[Book Of Stones] Ordinary statuses saved: {saved.Count}");
    }

    /// <summary>
    /// Restores the saved normal statuses.
    /// </summary>
    private static void RestoreStatuses(Character character)
    {
        // The entry is removed before it is applied, so a second call finds nothing and changes
        // nothing.
        if (character == null || !character.IsLocal) return;
        if (character.refs == null || character.refs.afflictions == null) return;
        if (!savedStatuses.TryGetValue(character, out Dictionary<CharacterAfflictions.STATUSTYPE, float> saved)) return;

        savedStatuses.Remove(character);

        CharacterAfflictions afflictions = character.refs.afflictions;

        foreach (KeyValuePair<CharacterAfflictions.STATUSTYPE, float> pair in saved)
        {
            // Only statuses saved as positive are set again. Any status gained while in stone form
            // that was not saved stays at its current value.
            afflictions.SetStatus(pair.Key, pair.Value, false);
        }

        afflictions.PushStatuses(null);

        // The stamina clamp and bar refresh follow the push, so the UI reflects the restored
        // statuses.
        character.ClampStamina();

        if (GUIManager.instance != null && GUIManager.instance.bar != null)
        {
            GUIManager.instance.bar.ChangeBar();
        }

        Debug.Log($"[Book Of Stones] Ordinary statuses restored: {saved.Count}");
    }

    /// <summary>
    /// Restores the saved curse with the selected reduction.
    /// </summary>
    private static void RestoreCurse(Character character)
    {
        // There is no local check here; the saved curse exists only for characters that passed the
        // local check during conversion.
        if (character == null || character.refs == null || character.refs.afflictions == null) return;
        if (!savedCurses.TryGetValue(character, out float savedCurse)) return;

        savedCurses.Remove(character);

        // The restored curse never goes below zero.
        float correctedCurse = Mathf.Max(0f, savedCurse - CurseReduction);

        character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Curse, correctedCurse, true);

        Debug.Log($"[Book Of Stones] Curse restored: {correctedCurse}");
    }

    private static void RecalculateWeight(Character character)
    {
        if (character == null || character.refs == null || character.refs.afflictions == null) return;

        // The game's UpdateWeight is found by name through reflection on every call; if it cannot
        // be found, the error is logged and the weight stays at the 0 set during conversion.
        MethodInfo method = AccessTools.Method(typeof(CharacterAfflictions), "UpdateWeight");

        if (method == null)
        {
            Debug.LogError("[Book Of Stones] UpdateWeight not found!");
            return;
        }

        method.Invoke(character.refs.afflictions, null);
    }

    /// <summary>
    /// Collects at most four renderers in a fixed order: body and head from hideTheBody, then
    /// shorts and skirt. Missing parts are skipped, and missing references give an empty list.
    /// </summary>
    private static List<Renderer> GetTargetRenderers(Character character)
    {
        List<Renderer> result = new List<Renderer>();
        if (character == null || character.refs == null || character.refs.customization == null) return result;

        CustomizationRefs refs = character.refs.customization.refs;
        if (refs == null) return result;

        HashSet<Renderer> processed = new HashSet<Renderer>();

        HideTheBody hideTheBody = character.refs.hideTheBody;
        if (hideTheBody != null)
        {
            AddRenderer(hideTheBody.body, result, processed);
            AddRenderer(hideTheBody.headRend, result, processed);
        }

        AddRenderer(refs.shorts, result, processed);
        AddRenderer(refs.skirt, result, processed);

        return result;
    }

    /// <summary>
    /// HashSet.Add returns false for a renderer already seen, so a renderer shared by two slots is
    /// listed once, at its first position.
    /// </summary>
    private static void AddRenderer(Renderer renderer, List<Renderer> result, HashSet<Renderer> processed)
    {
        if (renderer == null) return;

        if (!processed.Add(renderer)) return;

        result.Add(renderer);
    }

    /// <summary>
    /// A fresh SavedAppearance is built on every call. The customization's mainRenderer serves as
    /// the reference for UV scaling and may be null, which gives a scale of 1.
    /// </summary>
    private static void ApplyAppearance(Character character)
    {
        if (character == null) return;

        SavedAppearance appearance = new SavedAppearance();
        List<Renderer> renderers = GetTargetRenderers(character);
        Renderer referenceRenderer = null;

        if (character.refs != null && character.refs.customization != null && character.refs.customization.refs != null)
        {
            referenceRenderer = character.refs.customization.refs.mainRenderer;
        }

        foreach (Renderer renderer in renderers)
        {
            ApplyStoneMaterial(renderer, appearance, character.transform, referenceRenderer);
        }

        // Nothing is registered in this case, so IsTransformed stays false and SetStoneState stops
        // before saving any state.
        if (appearance.Renderers.Count == 0)
        {
            Debug.LogError($"[Book Of Stones] No target Renderers found: {character.name}");
            DestroyCreatedMaterials(appearance);
            return;
        }

        transformedPlayers[character] = appearance;

        // An existing updater is reused rather than duplicated; Initialize only points it at this
        // character.
        StoneMatrixUpdater matrixUpdater = character.GetComponent<StoneMatrixUpdater>();
        if (matrixUpdater == null)
        {
            matrixUpdater = character.gameObject.AddComponent<StoneMatrixUpdater>();
        }
        matrixUpdater.Initialize(character);

        Debug.Log($"[Book Of Stones] Stone appearance applied: {character.name} | Renderers: {appearance.Renderers.Count}");
    }

    /// <summary>
    /// Any missing input or unusable mesh falls back to a scale of 1 and logs the reason, so stone
    /// is always applied, only possibly with unscaled texture density.
    /// </summary>
    private static float CalculateUVScale(Renderer renderer, Renderer referenceRenderer, Transform characterRoot)
    {
        string rendererName = renderer != null ? renderer.name : "NULL";

        if (renderer == null)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: Renderer is NULL");
            return 1f;
        }

        if (referenceRenderer == null)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: {rendererName} | Reference Renderer is NULL");
            return 1f;
        }

        if (characterRoot == null)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: {rendererName} | Character Root is NULL");
            return 1f;
        }

        Mesh rendererMesh = GetRendererMesh(renderer);
        Mesh referenceMesh = GetRendererMesh(referenceRenderer);

        if (rendererMesh == null)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: {rendererName} | Mesh is NULL");
            return 1f;
        }

        if (referenceMesh == null)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: {rendererName} | Reference Mesh is NULL");
            return 1f;
        }

        if (!rendererMesh.isReadable)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: {rendererName} | Mesh is NOT READABLE");
            return 1f;
        }

        if (!referenceMesh.isReadable)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: {rendererName} | Reference Mesh is NOT READABLE");
            return 1f;
        }

        // Both meshes are measured in the character root's local space, so the comparison does not
        // depend on where the character stands or how it is rotated.
        Matrix4x4 rendererToRootMatrix =
            characterRoot.worldToLocalMatrix * renderer.localToWorldMatrix;

        Matrix4x4 referenceToRootMatrix =
            characterRoot.worldToLocalMatrix * referenceRenderer.localToWorldMatrix;

        float rendererDensity =
            CalculateMeshDensity(rendererMesh, rendererToRootMatrix);

        float referenceDensity =
            CalculateMeshDensity(referenceMesh, referenceToRootMatrix);

        Debug.Log(
            $"[Book Of Stones] UV Density: {rendererName} | " +
            $"Mesh: {rendererDensity:F6} | " +
            $"Reference ({referenceRenderer.name}): {referenceDensity:F6}"
        );

        if (rendererDensity <= 0f)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: {rendererName} | Mesh Density is ZERO or INVALID");
            return 1f;
        }

        if (referenceDensity <= 0f)
        {
            Debug.LogWarning($"[Book Of Stones] UV Scale fallback: {rendererName} | Reference Density is ZERO or INVALID");
            return 1f;
        }

        // Density is surface area per unit of UV area, and the square root turns that area ratio
        // into a linear scale: densities 4 and 1 give sqrt(4) = 2.
        float calculatedScale = Mathf.Sqrt(rendererDensity / referenceDensity);

        // The scale is kept between 0.25 and 8; a density ratio of 100 would give 10 and is
        // clamped to 8, and a ratio of 1/64 gives 0.125 and is raised to 0.25.
        calculatedScale = Mathf.Clamp(calculatedScale, 0.25f, 8f);

        Debug.Log($"[Book Of Stones] UV Scale calculated: {rendererName} = {calculatedScale:F6}");

        return calculatedScale;
    }

    /// <summary>
    /// Skinned renderers report their shared mesh. Other renderers use a MeshFilter on the same
    /// object, and any renderer without one returns null, which leads to a scale of 1.
    /// </summary>
    private static Mesh GetRendererMesh(Renderer renderer)
    {
        if (renderer == null)
            return null;

        SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
        if (skinnedRenderer != null)
            return skinnedRenderer.sharedMesh;

        MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
        return meshFilter != null ? meshFilter.sharedMesh : null;
    }

    /// <summary>
    /// Returns the ratio of total triangle area, in the space given by meshMatrix, to total UV
    /// area. Example: a triangle (0,0,0),(1,0,0),(0,1,0) has area 0.5; with UVs
    /// (0,0),(0.5,0),(0,0.5) its UV area is 0.125, so the density is 4.
    /// </summary>
    private static float CalculateMeshDensity(Mesh mesh, Matrix4x4 meshMatrix)
    {
        Vector3[] vertices = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        int[] triangles = mesh.triangles;

        // One UV per vertex and at least one whole triangle are required; otherwise 0 is returned
        // and the caller falls back to scale 1.
        if (vertices.Length == 0 || uvs.Length != vertices.Length || triangles.Length < 3) return 0f;

        double totalWorldArea = 0.0;
        double totalUvArea = 0.0;

        for (int i = 0; i < triangles.Length; i += 3)
        {
            int indexA = triangles[i];
            int indexB = triangles[i + 1];
            int indexC = triangles[i + 2];

            // Triangles whose indices fall outside the vertex array are skipped rather than
            // counted.
            if (indexA < 0 || indexB < 0 || indexC < 0 || indexA >= vertices.Length || indexB >= vertices.Length || indexC >= vertices.Length)
                continue;

            Vector3 a = meshMatrix.MultiplyPoint3x4(vertices[indexA]);
            Vector3 b = meshMatrix.MultiplyPoint3x4(vertices[indexB]);
            Vector3 c = meshMatrix.MultiplyPoint3x4(vertices[indexC]);

            // Half the length of the cross product of two edges is the triangle's area; the UV
            // area below is the same formula in 2D, taken as an absolute value so winding does not
            // matter.
            totalWorldArea += Vector3.Cross(b - a, c - a).magnitude * 0.5;
            totalUvArea += Mathf.Abs(
                (uvs[indexB].x - uvs[indexA].x) * (uvs[indexC].y - uvs[indexA].y) -
                (uvs[indexC].x - uvs[indexA].x) * (uvs[indexB].y - uvs[indexA].y)
            ) * 0.5;
        }

        // Near-zero totals, such as a mesh with collapsed UVs, return 0 instead of a huge or
        // infinite ratio.
        if (totalWorldArea <= 0.000001 || totalUvArea <= 0.000001) return 0f;
        return (float)(totalWorldArea / totalUvArea);
    }

    /// <summary>
    /// Renderers without materials are skipped before capture, so they are neither changed nor
    /// restored. The snapshot is taken before any change, and a single clone fills every material
    /// slot.
    /// </summary>
    private static void ApplyStoneMaterial(
    Renderer renderer,
    SavedAppearance appearance,
    Transform characterRoot,
    Renderer referenceRenderer)
    {
        if (renderer == null || The_Book_Of_Stones.Plugin.StoneMaterial == null) return;

        Material[] sources = renderer.sharedMaterials;
        if (sources == null || sources.Length == 0) return;

        SavedRenderer saved = CaptureRenderer(renderer);
        appearance.Renderers.Add(saved);

        Material material = new Material(The_Book_Of_Stones.Plugin.StoneMaterial);
        material.name = $"BookOfStones_{renderer.name}";
        appearance.CreatedMaterials.Add(material);

        float uvScale = 1f;

        // The reference renderer itself keeps scale 1 because it is the baseline the others are
        // measured against.
        if (renderer != null && referenceRenderer != null && renderer != referenceRenderer)
        {
            uvScale = CalculateUVScale(renderer, referenceRenderer, characterRoot);
        }

        material.SetFloat(StoneUVScaleID, uvScale);

        Debug.Log($"[Book Of Stones] UV Scale: {renderer.name} = {uvScale:F3}");

        Material[] replacements = new Material[sources.Length];

        for (int i = 0; i < replacements.Length; i++)
            replacements[i] = material;

        renderer.sharedMaterials = replacements;
        
        // Remove any MaterialProperty overrides, including per-submesh blocks.
        renderer.SetPropertyBlock(null);

        for (int i = 0; i < replacements.Length; i++)
            renderer.SetPropertyBlock(null, i);

        SetCharacterRootMatrices(renderer, characterRoot);
    }

    /// <summary>
    /// Captures the material array, the enabled flag, the whole-renderer block and one block per
    /// material slot.
    /// </summary>
    private static SavedRenderer CaptureRenderer(Renderer renderer)
    {
        SavedRenderer saved = new SavedRenderer
        {
            Renderer = renderer,
            OriginalMaterials = renderer.sharedMaterials,
            OriginalEnabled = renderer.enabled,
            OriginalPropertyBlock = new MaterialPropertyBlock()
        };

        renderer.GetPropertyBlock(saved.OriginalPropertyBlock);

        for (int i = 0; i < saved.OriginalMaterials.Length; i++)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, i);
            saved.OriginalMaterialPropertyBlocks.Add(block);
        }

        return saved;
    }
    
    /// <summary>
    /// Puts the captured original appearance back before the game refreshes the customization,
    /// so that the stone material can be reapplied afterwards.
    /// </summary>
    private static void PrepareAppearanceRefresh(Character character)
    {
        // The pending check stops a repeated prefix from running again while the refresh is
        // already in progress.
        if (!IsTransformed(character)) return;
        if (pendingAppearanceRefresh.Contains(character)) return;

        // The game's refresh then works on the original materials. The clones stay alive until
        // FinishAppearanceRefresh destroys them.
        if (!transformedPlayers.TryGetValue(character, out SavedAppearance appearance)) return;

        // Restore the captured original materials before the customization update.
        RestoreRendererEntries(appearance);

        // The created materials are kept until the refresh finishes.
        appearance.Renderers.Clear();
        pendingAppearanceRefresh.Add(character);
    }

    private static void FinishAppearanceRefresh(Character character)
    {
        if (character == null) return;
        // Remove returns false if no prefix marked the character, or if a reversal cleared the
        // flag, and then nothing is reapplied.
        if (!pendingAppearanceRefresh.Remove(character)) return;

        if (!transformedPlayers.TryGetValue(character, out SavedAppearance appearance)) return;

        // The old clones are destroyed, and the renderers are collected and captured again, so the
        // new snapshot reflects whatever the refresh changed. If none are found, the character
        // stays registered with an empty list.
        DestroyCreatedMaterials(appearance);

        List<Renderer> renderers = GetTargetRenderers(character);
        Renderer referenceRenderer = null;

        if (character.refs != null && character.refs.customization != null && character.refs.customization.refs != null)
        {
            referenceRenderer = character.refs.customization.refs.mainRenderer;
        }

        foreach (Renderer renderer in renderers)
        {
            ApplyStoneMaterial(renderer, appearance, character.transform, referenceRenderer);
        }

        Debug.Log($"[Book Of Stones] Appearance refreshed: {character.name} | Renderers: {appearance.Renderers.Count}");
    }

    /// <summary>
    /// The full reversal path: original renderer state comes back, the clones are destroyed, and
    /// the list is emptied.
    /// </summary>
    private static void RestoreAppearance(SavedAppearance appearance)
    {
        if (appearance == null) return;

        RestoreRendererEntries(appearance);
        DestroyCreatedMaterials(appearance);

        appearance.Renderers.Clear();
    }

    /// <summary>
    /// Renderers destroyed since capture compare equal to null in Unity and are skipped.
    /// </summary>
    private static void RestoreRendererEntries(SavedAppearance appearance)
    {
        if (appearance == null) return;

        foreach (SavedRenderer saved in appearance.Renderers)
        {
            if (saved.Renderer == null) continue;
            
            saved.Renderer.sharedMaterials = saved.OriginalMaterials;
            saved.Renderer.enabled = saved.OriginalEnabled;

            // Writes back the block saved on the whole renderer, which also removes the stone
            // matrices, before the per-slot blocks are written back.
            saved.Renderer.SetPropertyBlock(saved.OriginalPropertyBlock);

            for (int i = 0; i < saved.OriginalMaterialPropertyBlocks.Count; i++)
            {
                saved.Renderer.SetPropertyBlock(
                    saved.OriginalMaterialPropertyBlocks[i],
                    i
                );
            }

            // Extra logging for renderers whose name contains "head" in any case: lists each
            // restored material and its shader support.
            if (saved.Renderer.name.ToLower().Contains("head"))
            {
                Debug.Log(
                    $"[Book Of Stones] HEAD RESTORE: {saved.Renderer.name}"
                );

                foreach (Material mat in saved.Renderer.sharedMaterials)
                {
                    if (mat == null)
                    {
                        Debug.LogError(
                            "[Book Of Stones] HEAD MATERIAL IS NULL!"
                        );
                        continue;
                    }

                    Debug.Log(
                        $"[Book Of Stones] HEAD MATERIAL: {mat.name} | " +
                        $"Shader: {(mat.shader != null ? mat.shader.name : "NULL")} | " +
                        $"Shader Supported: {mat.shader != null && mat.shader.isSupported}"
                    );
                }
            }
        }
    }

    /// <summary>
    /// Destroys only the materials this code cloned, never the renderers' original materials, and
    /// empties the list so a second call does nothing.
    /// </summary>
    private static void DestroyCreatedMaterials(SavedAppearance appearance)
    {
        if (appearance == null) return;

        foreach (Material material in appearance.CreatedMaterials)
        {
            if (material != null) Object.Destroy(material);
        }

        appearance.CreatedMaterials.Clear();
    }

    // Reapplies the stone appearance around the game's customization refresh.
    [HarmonyPatch]
    private static class CharacterCustomizationPatch
    {
        /// <summary>
        /// Harmony resolves the patched method by its name, OnPlayerDataChange, on
        /// CharacterCustomization.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(CharacterCustomization), "OnPlayerDataChange");
        }

        /// <summary>
        /// Runs before the game rebuilds the appearance; the Character must be on the same object
        /// as the customization component, or the refresh is left alone.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(CharacterCustomization __instance)
        {
            if (__instance == null) return;

            Character character = __instance.GetComponent<Character>();

            if (character == null) return;

            PrepareAppearanceRefresh(character);
        }

        /// <summary>
        /// Runs after the game's refresh and reapplies stone only if the matching prefix marked the
        /// character.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(CharacterCustomization __instance)
        {
            if (__instance == null) return;

            Character character = __instance.GetComponent<Character>();

            if (character == null) return;

            FinishAppearanceRefresh(character);
        }
    }
    
    /// <summary>
    /// After a revive, restores the stone state of a transformed player.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition", new System.Type[] { typeof(Vector3), typeof(bool), typeof(int) })]
    private static class CharacterRevivePatch
    {
        // Runs after every revive through the (Vector3, bool, int) overload;
        // RestoreStoneFormAfterRevive itself ignores characters that are not local or not
        // transformed.
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            StoneTransformation.RestoreStoneFormAfterRevive(__instance);
        }
    }
}
