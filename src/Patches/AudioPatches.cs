/*
 * After the audio manager wakes, routes every AudioSource in the mod's bundled prefabs, inactive
 * children included, to the master mixer's first group matching "SFX". If no such group exists, it
 * returns before the bundle is even registered. Because the prefabs themselves are changed,
 * objects later instantiated from them carry the same routing.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using ItemManager;
using JetBrains.Annotations;

namespace WildHorses.Patches;

[HarmonyPatch]
[UsedImplicitly]
public static class AudioPatches
{
    [HarmonyPatch(typeof(AudioMan), nameof(AudioMan.Awake))]
    [HarmonyPostfix]
    [UsedImplicitly]
    private static void AudioMan_Awake_Postfix(AudioMan __instance)
    {
        var groups = __instance.m_masterMixer.FindMatchingGroups("SFX");
        if (groups == null || groups.Length == 0)
        {
            return;
        }
        // With several matching groups, only the first returned one is used.
        var targetGroup = groups[0];

        var bundle = PrefabManager.RegisterAssetBundle("wh_bundle", "assets");
        foreach (var prefab in bundle.LoadAllAssets<GameObject>())
        {
            if (prefab == null)
            {
                continue;
            }

            var audioSources = prefab.GetComponentsInChildren<AudioSource>(true);
            foreach (var source in audioSources)
            {
                if (source == null)
                {
                    continue;
                }

                source.outputAudioMixerGroup = targetGroup;
            }
        }
    }
}
