/*
 * Swaps materials and shaders on mod prefabs for ones the game already has loaded, matched by
 * name. RegisterAssetBundle walks a loaded bundle's prefabs and everything they reference to
 * record their materials as modded; after ZNetScene wakes, loaded non-modded materials are cached
 * by name and effect-like scene prefabs are registered. When a registered prefab is instantiated,
 * or a ZNetView wakes on one, modded renderer materials are replaced by same-named cached ones;
 * the ZNetView path also walks component fields and reassigns Material shaders to cached shaders
 * with the same or a mapped name. InitLogFilter installs the ZNetView hook and a log filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using ItemManager;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace WildHorses.Utils;

public static class VanillaShaders
{
    /// <summary>
    /// Names of prefabs whose instances get shader fixes. It is filled by RegisterPrefab, by
    /// AutoRegisterAllEffects and by a successful bundle lookup in IsPrefabFromRegisteredBundle.
    /// </summary>
    private static readonly HashSet<string> s_registeredPrefabs = new();
    /// <summary>
    /// Bundle names, resolved against the currently loaded bundles each time they are used.
    /// </summary>
    private static readonly HashSet<string> s_registeredBundles = new();
    /// <summary>
    /// Materials found in registered bundles. GetReplacementMaterial swaps only these, and
    /// BuildVanillaMaterialCache leaves them out.
    /// </summary>
    private static readonly HashSet<Material> s_moddedMaterials = new();
    /// <summary>
    /// Maps a material name to the non-modded material chosen for it; it is filled once by
    /// BuildVanillaMaterialCache.
    /// </summary>
    private static readonly Dictionary<string, Material> s_vanillaMaterialCache = new();
    
    /// <summary>
    /// Records the name even when no bundle with that name is loaded, so later prefab lookups can
    /// still match it once it loads. Materials are tracked only if the bundle is loaded at this
    /// moment.
    /// </summary>
    public static void RegisterAssetBundle(string bundleName)
    {
        s_registeredBundles.Add(bundleName);
        
        var bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == bundleName);
        if (bundle != null)
        {
            var assets = bundle.LoadAllAssets<GameObject>();
            // One visited set is shared by all assets of the bundle, so a prefab referenced from
            // several assets is walked once.
            var processedPrefabs = new HashSet<GameObject>();
            
            foreach (var asset in assets)
            {
                if (asset == null)
                {
                    continue;
                }

                TrackMaterialsRecursive(asset, processedPrefabs);
            }
        }
    }
    
    /// <summary>
    /// Adds the shared materials of every renderer on the prefab and its children, inactive ones
    /// included, to the modded set. It then follows GameObject references held in component fields
    /// and does the same for them. The visited set ends cycles; there is no depth limit here.
    /// </summary>
    private static void TrackMaterialsRecursive(GameObject prefab, HashSet<GameObject> processedPrefabs)
    {
        if (prefab == null) return;
        if (processedPrefabs.Contains(prefab)) return;
        processedPrefabs.Add(prefab);
        
        var renderers = prefab.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }
            foreach (var material in renderer.sharedMaterials)
            {
                if (material != null)
                {
                    s_moddedMaterials.Add(material);
                }
            }
        }
        
        var allComponents = prefab.GetComponentsInChildren<Component>(true);
        foreach (var component in allComponents)
        {
            if (component == null)
            {
                continue;
            }
            
            // Reads public and non-public instance fields of the component's runtime type by
            // reflection, to find referenced prefabs that are not children.
            var componentType = component.GetType();
            var fields = componentType.GetFields(System.Reflection.BindingFlags.Public | 
                                                  System.Reflection.BindingFlags.NonPublic | 
                                                  System.Reflection.BindingFlags.Instance);
            
            foreach (var field in fields)
            {
                // A field whose read or walk throws is skipped, and the walk goes on with the next
                // field.
                try
                {
                    var value = field.GetValue(component);
                    if (value == null) continue;
                    
                    if (value is GameObject gameObject)
                    {
                        TrackMaterialsRecursive(gameObject, processedPrefabs);
                    }
                    else if (value is GameObject[] gameObjectArray)
                    {
                        foreach (var go in gameObjectArray)
                            TrackMaterialsRecursive(go, processedPrefabs);
                    }
                    else if (value is EffectList effectList && effectList.m_effectPrefabs != null)
                    {
                        foreach (var effectData in effectList.m_effectPrefabs)
                        {
                            if (effectData?.m_prefab != null)
                                TrackMaterialsRecursive(effectData.m_prefab, processedPrefabs);
                        }
                    }
                    else if (value is System.Collections.IList list && list.Count > 0)
                    {
                        foreach (var item in list)
                        {
                            if (item == null)
                            {
                                continue;
                            }
                            var itemType = item.GetType();
                            var prefabField = itemType.GetField("m_prefab");
                            if (prefabField != null)
                            {
                                var prefabValue = prefabField.GetValue(item) as GameObject;
                                if (prefabValue != null)
                                    TrackMaterialsRecursive(prefabValue, processedPrefabs);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
    
    /// <summary>
    /// Gathers every loaded material with a name, skipping runtime copies, modded materials and
    /// ones without a shader, and keys it by name. It returns early once the cache holds anything,
    /// so if nothing qualified, the next call scans again.
    /// </summary>
    private static void BuildVanillaMaterialCache()
    {
        if (s_vanillaMaterialCache.Count > 0) return;
        
        var allMaterials = Resources.FindObjectsOfTypeAll<Material>();
        
        foreach (var mat in allMaterials)
        {
            if (mat == null || string.IsNullOrEmpty(mat.name))
            {
                continue;
            }

            // Unity names per-renderer material copies with this suffix, and only the shared
            // originals are wanted.
            if (mat.name.Contains("(Instance)"))
            {
                continue;
            }

            if (s_moddedMaterials.Contains(mat))
            {
                continue;
            }

            var shader = mat.shader;
            if (shader == null)
            {
                continue;
            }

            // The first material seen with a name wins unless a later one's shader is supported
            // with at least one pass and the first one's isn't. For example, with two materials
            // named "Leaf", an unsupported one seen first is replaced by a working one seen later,
            // but not the other way round.
            if (!s_vanillaMaterialCache.TryGetValue(mat.name, out var existingMat))
            {
                s_vanillaMaterialCache[mat.name] = mat;
            }
            else
            {
                var existingWorks = existingMat.shader != null && existingMat.shader.isSupported && existingMat.shader.passCount > 0;
                var newWorks = shader.isSupported && shader.passCount > 0;
                
                if (newWorks && !existingWorks)
                {
                    s_vanillaMaterialCache[mat.name] = mat;
                }
            }
        }
    }
    
    /// <summary>
    /// Called from the ZNetScene.Awake postfix further down.
    /// </summary>
    public static void BuildVanillaMaterialCacheOnWorldLoad()
    {
        BuildVanillaMaterialCache();
    }
    
    /// <summary>
    /// Duplicate names are absorbed by the set.
    /// </summary>
    public static void RegisterPrefab(string prefabName)
    {
        s_registeredPrefabs.Add(prefabName);
    }
    
    /// <summary>
    /// Scans the scene's named prefabs and registers each one that is not yet registered and looks
    /// like an effect. Nothing happens before a ZNetScene exists.
    /// </summary>
    public static void AutoRegisterAllEffects()
    {
        if (ZNetScene.instance == null)
        {
            return;
        }
        
        var registeredCount = 0;
        foreach (var kvp in ZNetScene.instance.m_namedPrefabs)
        {
            var prefab = kvp.Value;
            if (prefab == null)
            {
                continue;
            }
            
            var prefabName = prefab.name;
            
            if (s_registeredPrefabs.Contains(prefabName))
            {
                continue;
            }
            
            // Counts as an effect if a particle system, light or audio source is found on the
            // prefab or its children, or an EffectList component is found on the root.
            var isEffectPrefab = prefab.GetComponentInChildren<ParticleSystem>() != null ||
                                 prefab.GetComponentInChildren<Light>() != null ||
                                 prefab.GetComponentInChildren<AudioSource>() != null ||
                                 prefab.GetComponent<EffectList>() != null;
            
            if (isEffectPrefab)
            {
                s_registeredPrefabs.Add(prefabName);
                registeredCount++;
            }
        }
        
    }

    /// <summary>
    /// Maps a custom shader name to the vanilla shader name FixMaterial should look up instead.
    /// </summary>
    private static readonly Dictionary<string, string> s_shaderNameMapping = new();
    
    /// <summary>
    /// Registering the same custom name again overwrites the earlier mapping.
    /// </summary>
    public static void RegisterShaderMapping(string customShaderName, string vanillaShaderName)
    {
        s_shaderNameMapping[customShaderName] = vanillaShaderName;
    }
    
    /// <summary>
    /// Merges into the existing map; keys that already exist take the new value, and other entries
    /// are kept.
    /// </summary>
    public static void RegisterShaderMappings(Dictionary<string, string> mappings)
    {
        foreach (var mapping in mappings)
            s_shaderNameMapping[mapping.Key] = mapping.Value;
    }
    
    public static bool IsRegistered(string prefabName)
    {
        return s_registeredPrefabs.Contains(prefabName);
    }
    
    /// <summary>
    /// Installs both hooks once per session, using its own Harmony instance. The Unity log source
    /// method is found by reflection and patched only if both the type and the method are found, so
    /// a missing method just leaves log messages unfiltered.
    /// </summary>
    public static void InitLogFilter()
    {
        if (s_logFilterInitialized) return;

        s_logFilterInitialized = true;
        
        var harmony = new Harmony("WildHorses.VanillaShaders.LogFilter");
        var bepinexSource = Type.GetType("BepInEx.Logging.UnityLogSource, BepInEx");
        if (bepinexSource != null)
        {
            var method = bepinexSource.GetMethod("OnUnityLogMessageReceived",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (method != null)
            {
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(VanillaShaders), nameof(FilterUnityLogMessage)));
            }
        }
        
        // This guard sits behind the first flag, so the ZNetView.Awake postfix is also added at
        // most once.
        if (!s_patchInitialized)
        {
            s_patchInitialized = true;
            var znetViewAwake = typeof(ZNetView).GetMethod("Awake", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (znetViewAwake != null)
            {
                harmony.Patch(znetViewAwake, postfix: new HarmonyMethod(typeof(VanillaShaders), nameof(OnZNetViewAwake)));
            }
        }
    }
    
    /// <summary>
    /// Runs the full fix, renderers plus referenced materials and prefabs, on any networked object
    /// whose prefab is registered or found in a registered bundle.
    /// </summary>
    private static void OnZNetViewAwake(ZNetView __instance)
    {
        if (__instance == null) return;
        
        var prefabName = __instance.gameObject.GetPrefabName();
        
        if (s_registeredPrefabs.Contains(prefabName) || 
            IsPrefabFromRegisteredBundle(prefabName))
        {
            FixShaders(__instance.gameObject);
        }
    }
    
    /// <summary>
    /// Looks in each registered, currently loaded bundle for an asset with this name. A hit is
    /// remembered in the registered-prefab set so later checks return early; a miss is not
    /// remembered, so each call for that name scans the bundles again.
    /// </summary>
    private static bool IsPrefabFromRegisteredBundle(string prefabName)
    {
        foreach (var bundleName in s_registeredBundles)
        {
            var bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == bundleName);
            if (bundle != null && bundle.Contains(prefabName))
            {
                s_registeredPrefabs.Add(prefabName);
                return true;
            }
        }
        
        return false;
    }
    
    private static bool s_logFilterInitialized;
    private static bool s_patchInitialized;

    /// <summary>
    /// Returning false stops the original handler, so log messages containing the
    /// missing-shader-data text are dropped and all others pass through.
    /// </summary>
    private static bool FilterUnityLogMessage(string message)
    {
        if (message != null && 
            message.Contains("Failed to find expected binary shader data"))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Set only at the end of BuildShaderCache, so a build that throws partway runs again on the
    /// next call.
    /// </summary>
    private static bool s_cacheBuilt;
    /// <summary>
    /// Shader name to shader, filled by BuildShaderCache and looked up by FixMaterial and
    /// SearchShaders.
    /// </summary>
    private static readonly Dictionary<string, Shader> s_shaderCache = new();
    private static readonly Dictionary<string, Material> s_materialCache = new();
    
    /// <summary>
    /// Builds name-keyed caches of every loaded shader and material, preferring entries whose
    /// shader is supported and has passes. Among several working ones with the same name, the last
    /// one seen wins; an unsupported one is kept only when no working one with that name exists.
    /// </summary>
    private static void BuildShaderCache()
    {
        if (s_cacheBuilt) return;

        var allShaders = Resources.FindObjectsOfTypeAll<Shader>();
        var unsupportedShaders = new Dictionary<string, Shader>();
        
        foreach (var shader in allShaders)
        {
            if (shader == null || string.IsNullOrEmpty(shader.name)) continue;
            
            var isSupported = shader.isSupported && shader.passCount > 0;
            
            if (isSupported)
            {
                s_shaderCache[shader.name] = shader;
            }
            else
            {
                // An unsupported shader seen before a working one with the same name is parked
                // here, and the second loop then skips it because the working one is already
                // cached.
                if (!s_shaderCache.ContainsKey(shader.name))
                {
                    unsupportedShaders[shader.name] = shader;
                }
            }
        }
        
        foreach (var kvp in unsupportedShaders)
        {
            if (!s_shaderCache.ContainsKey(kvp.Key))
            {
                s_shaderCache[kvp.Key] = kvp.Value;
            }
        }
        
        var allMaterials = Resources.FindObjectsOfTypeAll<Material>();
        var unsupportedMaterials = new Dictionary<string, Material>();
        
        foreach (var mat in allMaterials)
        {
            if (mat == null || string.IsNullOrEmpty(mat.name)) continue;
            // Runtime copies are skipped, as in the vanilla material cache.
            if (mat.name.Contains("(Instance)"))
            {
                continue;
            }
            
            var shader = mat.shader;
            if (shader == null) continue;
            
            var isSupported = shader.isSupported && shader.passCount > 0;
            
            if (isSupported)
            {
                s_materialCache[mat.name] = mat;
            }
            else
            {
                if (!s_materialCache.ContainsKey(mat.name))
                {
                    unsupportedMaterials[mat.name] = mat;
                }
            }
        }
        
        foreach (var kvp in unsupportedMaterials)
        {
            if (!s_materialCache.ContainsKey(kvp.Key))
            {
                s_materialCache[kvp.Key] = kvp.Value;
            }
        }

        s_cacheBuilt = true;
    }
    
    /// <summary>
    /// Fixes a GameObject and everything reachable from it in one pass, building the shader cache
    /// on first use.
    /// </summary>
    [PublicAPI]
    public static void FixShaders(GameObject gameObject)
    {
        if (gameObject == null) return;
        
        BuildShaderCache();

        // The visited set and counter are static and reset on every call, so one walk must finish
        // before another starts.
        s_processedObjects.Clear();
        s_totalFixed = 0;
        FixShadersRecursive(gameObject, 0);
    }

    private static readonly HashSet<int> s_processedObjects = new();
    private static int s_totalFixed;

    /// <summary>
    /// Visits an object at most once per FixShaders call, by instance ID, and stops past depth 10.
    /// A root is depth 0, so objects reached through up to ten references are fixed, and the
    /// eleventh is not.
    /// </summary>
    private static void FixShadersRecursive(GameObject gameObject, int depth)
    {
        if (gameObject == null || depth > 10) return;

        var instanceId = gameObject.GetInstanceID();
        if (s_processedObjects.Contains(instanceId)) return;
        s_processedObjects.Add(instanceId);
        
        // Covers renderers on the object and all its children, inactive ones included.
        FixRenderersOnObject(gameObject);

        // Each component in the hierarchy, child components included, has its fields searched for
        // more objects and materials to fix.
        var components = gameObject.GetComponentsInChildren<Component>(true);
        foreach (var component in components)
        {
            if (component == null)
            {
                continue;
            }
            FindAndFixReferences(component, depth);
        }
    }

    /// <summary>
    /// Each instance field of the component is checked by type. Referenced GameObjects are walked
    /// one level deeper, materials get their shaders reassigned, and effect lists and lists of
    /// m_prefab holders are followed.
    /// </summary>
    private static void FindAndFixReferences(Component component, int depth)
    {
        if (component == null) return;

        var componentType = component.GetType();
        var fields = componentType.GetFields(System.Reflection.BindingFlags.Public | 
                                              System.Reflection.BindingFlags.NonPublic | 
                                              System.Reflection.BindingFlags.Instance);

        foreach (var field in fields)
        {
            try
            {
                var value = field.GetValue(component);
                if (value == null) continue;

                if (value is GameObject gameObject)
                {
                    FixShadersRecursive(gameObject, depth + 1);
                }
                else if (value is Material material)
                {
                    FixMaterial(material);
                }
                else if (value is GameObject[] gameObjectArray)
                {
                    // Arrays are matched before the general IList case because arrays also
                    // implement IList and would otherwise be searched only for m_prefab fields.
                    foreach (var go in gameObjectArray)
                        FixShadersRecursive(go, depth + 1);
                }
                else if (value is Material[] materialArray)
                {
                    foreach (var mat in materialArray)
                        FixMaterial(mat);
                }
                else if (value is EffectList effectList)
                {
                    FixEffectList(effectList, depth);
                }
                else if (value is System.Collections.IList list && list.Count > 0)
                {
                    foreach (var item in list)
                    {
                        if (item == null)
                        {
                            continue;
                        }
                        var itemType = item.GetType();
                        var prefabField = itemType.GetField("m_prefab");
                        if (prefabField != null)
                        {
                            var prefabValue = prefabField.GetValue(item) as GameObject;
                            if (prefabValue != null)
                                FixShadersRecursive(prefabValue, depth + 1);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Effect prefabs are walked one level deeper than the component that holds the list; empty
    /// entries are skipped.
    /// </summary>
    private static void FixEffectList(EffectList effectList, int depth)
    {
        if (effectList?.m_effectPrefabs == null) return;

        foreach (var effectData in effectList.m_effectPrefabs)
        {
            if (effectData?.m_prefab != null)
            {
                FixShadersRecursive(effectData.m_prefab, depth + 1);
            }
        }
    }

    /// <summary>
    /// Replaces modded renderer materials with cached vanilla ones of the same base name.
    /// sharedMaterials hands back an array, so the changed array is assigned back, and only when at
    /// least one slot was replaced.
    /// </summary>
    private static void FixRenderersOnObject(GameObject gameObject)
    {
        var renderers = gameObject.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            var materials = renderer.sharedMaterials;
            var changed = false;

            for (var i = 0; i < materials.Length; i++)
            {
                var replacement = GetReplacementMaterial(materials[i]);
                if (replacement != null)
                {
                    materials[i] = replacement;
                    changed = true;
                }
            }

            if (changed)
            {
                renderer.sharedMaterials = materials;
            }
        }
    }

    /// <summary>
    /// Returns null for anything not from a registered bundle. Otherwise it strips a trailing "_x"
    /// and looks the name up in the vanilla cache: "Leaf_x" looks up "Leaf", while "Leaf" looks up
    /// "Leaf" unchanged. A miss also returns null, which leaves the slot as it is.
    /// </summary>
    private static Material? GetReplacementMaterial(Material? material)
    {
        if (material == null) return null;
        
        var isModded = s_moddedMaterials.Contains(material);
            
        if (!isModded)
        {
            return null;
        }
        
        var materialName = material.name;
        var baseMaterialName = materialName;
        
        if (materialName.EndsWith("_x"))
        {
            baseMaterialName = materialName.Substring(0, materialName.Length - 2);
        }
        
        var vanillaMat = FindCachedVanillaMaterial(baseMaterialName);
        if (vanillaMat != null)
        {
            s_totalFixed++;
            return vanillaMat;
        }
        
        return null;
    }
    
    /// <summary>
    /// Returns null when the name is not cached, including before the vanilla cache has been built.
    /// </summary>
    private static Material? FindCachedVanillaMaterial(string materialName)
    {
        s_vanillaMaterialCache.TryGetValue(materialName, out var mat);
        return mat;
    }

    /// <summary>
    /// Looks up a cached shader by the material's shader name, or by its mapped name if a mapping
    /// exists, and assigns it unless it is already that shader. The change is made on the Material
    /// object itself, so every renderer sharing it sees the new shader.
    /// </summary>
    private static bool FixMaterial(Material? material)
    {
        if (material == null || material.shader == null) return false;
        
        var originalShaderName = material.shader.name;
        var shaderNameToFind = originalShaderName;

        if (s_shaderNameMapping.TryGetValue(originalShaderName, out var mappedName))
            shaderNameToFind = mappedName;

        if (!s_shaderCache.TryGetValue(shaderNameToFind, out var vanillaShader))
            return false;

        // Instance IDs are compared so a material that already uses the cached shader is neither
        // reassigned nor counted.
        if (material.shader.GetInstanceID() == vanillaShader.GetInstanceID())
            return false;

        material.shader = vanillaShader;
        s_totalFixed++;
        return true;
    }

    /// <summary>
    /// Clears and rebuilds the shader and material caches from whatever is loaded now; the vanilla
    /// material cache is left as it is.
    /// </summary>
    [PublicAPI]
    public static void RebuildCache()
    {
        s_shaderCache.Clear();
        s_materialCache.Clear();
        s_cacheBuilt = false;
        BuildShaderCache();
    }
    
    /// <summary>
    /// Returns cached shader names containing the term, ignoring case, sorted alphabetically.
    /// </summary>
    [PublicAPI]
    public static List<string> SearchShaders(string searchTerm)
    {
        BuildShaderCache();
        
        return s_shaderCache.Keys
            .Where(name => name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(name => name)
            .ToList();
    }
    
    /// <summary>
    /// A lighter fix for an instance: it swaps renderer materials only and does not walk component
    /// fields. It runs for any instance, registered or not.
    /// </summary>
    public static void FixShadersOnInstantiate(GameObject instance)
    {
        if (instance == null) return;
        BuildShaderCache();
        FixRenderersOnObject(instance);
    }
    
    /// <summary>
    /// Same renderer-only fix, but only for instances whose prefab name is registered or found in a
    /// registered bundle.
    /// </summary>
    public static void FixShadersOnInstantiateIfRegistered(GameObject instance)
    {
        if (instance == null) return;
        
        // Unity appends "(Clone)" to instantiated names, so "Torch(Clone)" is checked as "Torch".
        var instanceName = instance.name.Replace("(Clone)", "").Trim();
        
        if (!s_registeredPrefabs.Contains(instanceName) && 
            !IsPrefabFromRegisteredBundle(instanceName))
        {
            return;
        }
        
        BuildShaderCache();
        FixRenderersOnObject(instance);
    }
}

/// <summary>
/// A second ZNetScene.Awake postfix that builds the vanilla material cache; by then the scene's
/// prefabs and their materials are loaded.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
public static class ZNetScene_Awake_Patch
{
    static void Postfix()
    {
        VanillaShaders.BuildVanillaMaterialCacheOnWorldLoad();
    }
}

/// <summary>
/// Hooks five non-generic Object.Instantiate overloads so that each newly created GameObject of a
/// registered prefab gets its renderer materials swapped. Results that are not GameObjects are
/// ignored.
/// </summary>
[HarmonyPatch]
public static class EffectShaderFix
{
    [HarmonyPatch(typeof(UnityEngine.Object), nameof(Object.Instantiate), new[] { typeof(UnityEngine.Object) })]
    [HarmonyPostfix]
    static void Instantiate_Postfix(UnityEngine.Object __result)
    {
        if (__result is GameObject instance)
        {
            VanillaShaders.FixShadersOnInstantiateIfRegistered(instance);
        }
    }
    
    [HarmonyPatch(typeof(UnityEngine.Object), nameof(Object.Instantiate), new[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion) })]
    [HarmonyPostfix]
    static void Instantiate_PosRot_Postfix(UnityEngine.Object __result)
    {
        if (__result is GameObject instance)
        {
            VanillaShaders.FixShadersOnInstantiateIfRegistered(instance);
        }
    }
    
    [HarmonyPatch(typeof(UnityEngine.Object), nameof(Object.Instantiate), new[] { typeof(UnityEngine.Object), typeof(Transform) })]
    [HarmonyPostfix]
    static void Instantiate_Parent_Postfix(UnityEngine.Object __result)
    {
        if (__result is GameObject instance)
        {
            VanillaShaders.FixShadersOnInstantiateIfRegistered(instance);
        }
    }
    
    [HarmonyPatch(typeof(UnityEngine.Object), nameof(Object.Instantiate), new[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion), typeof(Transform) })]
    [HarmonyPostfix]
    static void Instantiate_ParentPosRot_Postfix(UnityEngine.Object __result)
    {
        if (__result is GameObject instance)
        {
            VanillaShaders.FixShadersOnInstantiateIfRegistered(instance);
        }
    }
    
    [HarmonyPatch(typeof(UnityEngine.Object), nameof(Object.Instantiate), new[] { typeof(UnityEngine.Object), typeof(Transform), typeof(bool) })]
    [HarmonyPostfix]
    static void Instantiate_ParentWorldSpace_Postfix(UnityEngine.Object __result)
    {
        if (__result is GameObject instance)
        {
            VanillaShaders.FixShadersOnInstantiateIfRegistered(instance);
        }
    }
    
}
