/*
 * Controls the local player's petrified look per camera by setting the _VertexGhost float on each
 * material that uses the stone shader. A callback on the render pipeline's beginCameraRendering
 * runs before each camera renders. It gathers the stone materials once per character, measures the
 * camera's distance to the head, and sets 1 within 1.5 units (first person) or 0 otherwise. When
 * the plugin under FullBodyPluginGuid is present and enabled, materials on HideTheBody renderers
 * stay at 0 in first person. Harmony patches on Character.Awake register the callback, and a patch
 * on GetMaxStamina lowers max stamina by the stone curse.
 */
using System.Collections.Generic;
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

public static class StoneCameraVisibility
{
/// <summary>
/// Cached property ID, so the per-camera loop avoids string lookups.
/// </summary>
private static readonly int VertexGhost =
    Shader.PropertyToID("_VertexGhost");

/// <summary>
/// Camera-to-head distance in world units at or below which a camera counts as first person; e.g.
/// 1.2 gives ghost 1 and 3.0 gives 0.
/// </summary>
private const float FirstPersonDistance = 1.5f;

private const string StoneShaderName =
    "TheBookOfStones/URP Petrified Character";

/// <summary>
/// Filled from sharedMaterials, so a SetFloat on these affects every renderer that uses the same
/// material.
/// </summary>
private static readonly List<Material> stoneMaterials =
    new List<Material>();

private static bool initialized;

private static Character cachedCharacter;

    // FullBodyVisible compatibility
    private const string FullBodyPluginGuid =
        "yourname.fullbodyvisible";

    private static readonly HashSet<Material> fullBodyStoneMaterials =
        new HashSet<Material>();

    private static bool fullBodyReflectionInitialized;
    private static bool fullBodyPluginDetected;

    private static object fullBodyConfigEntry;

    private static PropertyInfo fullBodyConfigValueProperty;

    /// <summary>
    /// Last first-person state per camera instance ID, used only to log when a camera changes view.
    /// </summary>
    private static readonly Dictionary<int, bool> cameraStates =
        new Dictionary<int, bool>();
        
        private static bool fullBodyRenderersFound;



    /// <summary>
    /// Guarded by initialized, so the repeated calls from each Character.Awake subscribe the
    /// callback just once.
    /// </summary>
    public static void Initialize()
    {
        if (initialized)
        {
            return;
        }

        RenderPipelineManager.beginCameraRendering +=
            OnBeginCameraRendering;

        initialized = true;

        Debug.Log(
            "[Book Of Stones] Camera visibility system initialized!"
        );
    }

    /// <summary>
    /// Unsubscribes and resets every cache and reflection result, so a later Initialize starts
    /// fresh and detects the plugin again.
    /// </summary>
    public static void Shutdown()
    {
        if (initialized)
        {
            RenderPipelineManager.beginCameraRendering -=
                OnBeginCameraRendering;
        }

        initialized = false;
        stoneMaterials.Clear();
        fullBodyStoneMaterials.Clear();
        cameraStates.Clear();
        cachedCharacter = null;
        fullBodyRenderersFound = false;
        fullBodyReflectionInitialized = false;
        fullBodyPluginDetected = false;
        fullBodyConfigEntry = null;
        fullBodyConfigValueProperty = null;
    }

    private static void OnBeginCameraRendering(
        ScriptableRenderContext context,
        Camera camera)
    {
        if (camera == null)
        {
            return;
        }

        Character character = Character.localCharacter;

        // Leaving stone form or losing the local character drops the caches, so the next
        // transformation collects materials afresh.
        if (character == null ||
            !StoneTransformation.IsTransformed(character))
        {
            ClearCache();
            return;
        }

        RefreshMaterialsIfNeeded(character);

        if (stoneMaterials.Count == 0)
        {
            return;
        }

        // Measured from each camera's own transform, so every camera gets its own first-person
        // result.
        float distance =
            Vector3.Distance(
                camera.transform.position,
                character.Head
            );

        bool isFirstPerson =
            distance <= FirstPersonDistance;

        // Полная модель видна только при включённом FullBodyVisible
        // и только когда камера действительно стоит в первом лице
        bool fullBodyVisible =
            isFirstPerson &&
            fullBodyRenderersFound &&
            IsFullBodyVisibleEnabled();

        float defaultGhost =
            isFirstPerson ? 1f : 0f;

        // Values are set right before each camera renders, so two cameras in one frame can see
        // different ghost values on the same materials.
        foreach (Material material in stoneMaterials)
        {
            if (material == null)
            {
                continue;
            }

            float ghost = defaultGhost;

            // Example: in first person with the plugin enabled, ordinary stone materials get 1 and
            // those also found on HideTheBody renderers get 0.
            if (fullBodyVisible &&
                fullBodyStoneMaterials.Contains(material))
            {
                ghost = 0f;
            }

            material.SetFloat(
                VertexGhost,
                ghost
            );
        }

        int cameraId = camera.GetInstanceID();

        bool previousState;

        // Logs only the first time a camera is seen or when its first-person state flips, not
        // every frame.
        if (!cameraStates.TryGetValue(
            cameraId,
            out previousState) ||
            previousState != isFirstPerson)
        {
            cameraStates[cameraId] =
                isFirstPerson;

            Debug.Log(
                "[Book Of Stones] CAMERA RENDER | " +
                "Camera: " + camera.name +
                " | Distance: " + distance +
                " | FirstPerson: " + isFirstPerson +
                        " | FullBodyVisible: " + fullBodyVisible +
                        " | Ghost: " + defaultGhost
            );
        }
    }

    /// <summary>
    /// Rebuilds when the character changed, when the list is empty, or when every cached material
    /// has been destroyed; Unity reports destroyed objects as equal to null.
    /// </summary>
    private static void RefreshMaterialsIfNeeded(
        Character character)
    {
        bool shouldRefresh =
            cachedCharacter != character ||
            stoneMaterials.Count == 0;

        if (!shouldRefresh)
        {
            bool hasValidMaterial = false;

            foreach (Material material in stoneMaterials)
            {
                if (material != null)
                {
                    hasValidMaterial = true;
                    break;
                }
            }

            shouldRefresh = !hasValidMaterial;
        }

        if (!shouldRefresh)
        {
            return;
        }

        stoneMaterials.Clear();
        fullBodyStoneMaterials.Clear();

        cachedCharacter = character;
        fullBodyRenderersFound = false;

        // Основные материалы игрока
        Renderer[] renderers =
            character.GetComponentsInChildren<Renderer>(true);

        foreach (Renderer renderer in renderers)
        {
            AddStoneMaterials(renderer, stoneMaterials);
        }

        // Материалы полной модельки FullBodyVisible
        HideTheBody[] hideBodies =
            character.GetComponentsInChildren<HideTheBody>(true);

        // fullBodyRenderersFound becomes true only when at least one body, sash, medal or costume
        // renderer carries a stone material.
        foreach (HideTheBody hideTheBody in hideBodies)
        {
            if (hideTheBody == null)
            {
                continue;
            }

            bool foundRenderer = false;

            foundRenderer |= AddFullBodyRenderer(hideTheBody.body);
            foundRenderer |= AddFullBodyRenderer(hideTheBody.sash);
            foundRenderer |= AddFullBodyRenderer(hideTheBody.medal);

            if (hideTheBody.costumes != null)
            {
                foreach (SkinnedMeshRenderer costume in hideTheBody.costumes)
                {
                    foundRenderer |= AddFullBodyRenderer(costume);
                }
            }

            if (foundRenderer)
            {
                fullBodyRenderersFound = true;
            }
        }

        Debug.Log(
            "[Book Of Stones] Cached stone materials: " +
            stoneMaterials.Count +
            " | FullBody materials: " +
            fullBodyStoneMaterials.Count
        );
    }

    /// <summary>
    /// Returns whether this renderer added a new material, by comparing the set's count before and
    /// after.
    /// </summary>
    private static bool AddFullBodyRenderer(Renderer renderer)
    {
        if (renderer == null)
        {
            return false;
        }

        int before = fullBodyStoneMaterials.Count;
        AddStoneMaterials(renderer, fullBodyStoneMaterials);

        return fullBodyStoneMaterials.Count > before;
    }

    /// <summary>
    /// The list overload avoids duplicates with Contains, while the HashSet overload relies on the
    /// set. Both keep only materials on StoneShaderName that expose _VertexGhost.
    /// </summary>
    private static void AddStoneMaterials(
        Renderer renderer,
        List<Material> destination)
    {
        if (renderer == null)
        {
            return;
        }

        foreach (Material material in renderer.sharedMaterials)
        {
            if (material == null ||
                material.shader == null)
            {
                continue;
            }

            if (material.shader.name !=
                StoneShaderName)
            {
                continue;
            }

            if (!material.HasProperty(VertexGhost))
            {
                continue;
            }

            if (!destination.Contains(material))
            {
                destination.Add(material);
            }
        }
    }

    private static void AddStoneMaterials(
        Renderer renderer,
        HashSet<Material> destination)
    {
        if (renderer == null)
        {
            return;
        }

        foreach (Material material in renderer.sharedMaterials)
        {
            if (material == null ||
                material.shader == null)
            {
                continue;
            }

            if (material.shader.name !=
                StoneShaderName)
            {
                continue;
            }

            if (!material.HasProperty(VertexGhost))
            {
                continue;
            }

            destination.Add(material);
        }
    }
    /// <summary>
    /// Reflection on the other plugin runs once. It needs the plugin's GUID to be loaded, a type
    /// found by name, and a static ModEnabled field whose object has a Value property. If any piece
    /// is missing, fullBodyPluginDetected stays false until Shutdown resets the flags.
    /// </summary>
    private static bool IsFullBodyVisibleEnabled()
    {
        if (!fullBodyReflectionInitialized)
        {
            fullBodyReflectionInitialized = true;

            try
            {
                if (!Chainloader.PluginInfos.ContainsKey(
                    FullBodyPluginGuid))
                {
                    return false;
                }

                Type pluginType =
                    AccessTools.TypeByName(
                        "FullBodyMod.FullBodyPlugin");

                if (pluginType == null)
                {
                    return false;
                }

                FieldInfo configField =
                    pluginType.GetField(
                        "ModEnabled",
                        BindingFlags.Static |
                        BindingFlags.Public |
                        BindingFlags.NonPublic);

                if (configField == null)
                {
                    return false;
                }

                fullBodyConfigEntry =
                    configField.GetValue(null);

                if (fullBodyConfigEntry == null)
                {
                    return false;
                }

                fullBodyConfigValueProperty =
                    fullBodyConfigEntry.GetType()
                        .GetProperty("Value");

                fullBodyPluginDetected =
                    fullBodyConfigValueProperty != null;
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "[Book Of Stones] FullBodyVisible detection failed: " +
                    exception.Message);

                fullBodyPluginDetected = false;
            }
        }

        if (!fullBodyPluginDetected)
        {
            return false;
        }

        try
        {
            // Value is read on every call, so changing the setting at runtime takes effect on the
            // next camera render; a non-bool value or a failed read counts as disabled.
            object value =
                fullBodyConfigValueProperty.GetValue(
                    fullBodyConfigEntry);

            return value is bool enabled && enabled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike Shutdown, this keeps the render callback and the reflection results; only the
    /// per-character caches are cleared.
    /// </summary>
    private static void ClearCache()
    {
        cachedCharacter = null;
        stoneMaterials.Clear();
        fullBodyStoneMaterials.Clear();
        cameraStates.Clear();
        fullBodyRenderersFound = false;
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
public static class StoneCameraVisibility_InitializePatch
{
    [HarmonyPostfix]
    public static void Postfix()
    {
        StoneCameraVisibility.Initialize();
    }

    /// <summary>
    /// For the local character, also logs its mesh UV layout through StoneBindPoseUV.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(Character __instance)
    {
        StoneCameraVisibility.Initialize();

        if (__instance != null &&
            __instance.IsLocal)
        {
            StoneBindPoseUV.InspectCharacter(
                __instance);
        }
    }
}

[HarmonyPatch(typeof(Character), "GetMaxStamina")]
public static class StoneCurseStaminaPatch
{
    [HarmonyPostfix]
    public static void Postfix(
        Character __instance,
        ref float __result)
    {
        if (__instance == null)
        {
            return;
        }

        if (!StoneTransformation.IsTransformed(__instance))
        {
            return;
        }

        StoneTransformationSync sync =
            __instance.GetComponent<StoneTransformationSync>();

        // Characters without StoneTransformationSync keep the unmodified value.
        if (sync == null)
        {
            return;
        }

        // Example: a max of 1 with StoneCurse 0.3 gives 0.7, while a curse of 1.4 gives 0, since
        // the result never drops below zero.
        __result =
            Mathf.Max(
                0f,
                __result - sync.StoneCurse
            );
    }
}
