/*
 * Adds two console commands that remove or spawn this mod's creatures, chosen by a type word from
 * CreatureTypeMap or by all. Both commands read the type from the second argument in lower case,
 * and print usage when it is missing or unknown. Removal compares each character's object name,
 * with (Clone) stripped, against the chosen prefab names, and destroys matches through ZNetScene
 * when their network view is valid. Spawning places each chosen prefab on a 5 m circle around the
 * local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WildHorses.Registration
{
    public static class Commands
    {
        /// <summary>
        /// Maps a console type word to the prefab names it covers. A new key becomes valid for both
        /// commands, but the usage and error text list the types separately.
        /// </summary>
        private static readonly Dictionary<string, List<string>> CreatureTypeMap = new()
        {
            ["horse"] = new() {
                "wh_horse_white_wild",
                "wh_horse_black_wild",
                "wh_horse_brown_wild",
                "wh_horse_gray_wild",
                "wh_horse_palomino_wild"
            }
        };

        // Register wh.remove and wh.add commands
        public static void RegisterCommands()
        {
            // isCheat is false, so both commands work without cheats being enabled.
            new Terminal.ConsoleCommand(
                "wh.remove",
                "Remove WildHorses creatures. Usage: wh.remove <type|all>",
                RemoveCreatures,
                isCheat: false,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false
            );

            new Terminal.ConsoleCommand(
                "wh.add",
                "Spawn WildHorses creatures. Usage: wh.add <type|all>",
                AddCreatures,
                isCheat: false,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false
            );
        }

        private static void RemoveCreatures(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                args.Context.AddString("Usage: wh.remove <type|all>");
                args.Context.AddString("Types: horse, all");
                return;
            }

            // args[0] is the command name itself, which is why fewer than two arguments means no
            // type was given.
            string typeArg = args[1].ToLower();
            int removed = 0;

            if (typeArg == "all")
            {
                // Walks a ToList snapshot, so the destroys below do not run while the live
                // character list is being iterated. The all option matches any wh_ name, which can
                // include creatures that are not in CreatureTypeMap.
                foreach (Character ch in Character.GetAllCharacters().ToList())
                {
                    if (ch == null) continue;

                    // Spawned instances carry a (Clone) suffix, and removing it gives back the
                    // prefab name used for matching.
                    string prefabName = ch.gameObject.name.Replace("(Clone)", "").Trim();
                    if (prefabName.StartsWith("wh_"))
                    {
                        var znv = ch.GetComponent<ZNetView>();
                        // A character without a valid network view is neither destroyed nor
                        // counted.
                        if (znv && znv.IsValid())
                        {
                            ZNetScene.instance.Destroy(ch.gameObject);
                            removed++;
                        }
                    }
                }
                args.Context.AddString($"Removed {removed} WildHorses creatures");
            }
            else if (CreatureTypeMap.TryGetValue(typeArg, out var prefabs))
            {
                foreach (Character ch in Character.GetAllCharacters().ToList())
                {
                    if (ch == null) continue;

                    string prefabName = ch.gameObject.name.Replace("(Clone)", "").Trim();
                    if (prefabs.Contains(prefabName))
                    {
                        var znv = ch.GetComponent<ZNetView>();
                        if (znv && znv.IsValid())
                        {
                            ZNetScene.instance.Destroy(ch.gameObject);
                            removed++;
                        }
                    }
                }
                args.Context.AddString($"Removed {removed} {typeArg} creatures");
            }
            else
            {
                args.Context.AddString($"Unknown type: {typeArg}");
                args.Context.AddString("Types: horse, all");
            }
        }

        private static void AddCreatures(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                args.Context.AddString("Usage: wh.add <type|all>");
                args.Context.AddString("Types: horse, all");
                return;
            }

            // Spawn positions are placed relative to the local player, so without one the command
            // stops here.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                args.Context.AddString("No local player found");
                return;
            }

            string typeArg = args[1].ToLower();
            int added = 0;
            const float radius = 5f;

            if (typeArg == "all")
            {
                var allPrefabs = new List<string>();
                foreach (var prefabs in CreatureTypeMap.Values)
                    allPrefabs.AddRange(prefabs);

                // Prefabs are spread evenly by angle. With the five horse prefabs the step is 72°,
                // so the second prefab lands at about (1.55, 0, 4.76) from the player, raised 0.5
                // units.
                float angleStep = 360f / allPrefabs.Count;
                for (int i = 0; i < allPrefabs.Count; i++)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(allPrefabs[i]);
                    // A prefab that ZNetScene does not know is skipped and not counted, which
                    // leaves a gap in the circle.
                    if (prefab == null) continue;

                    float angle = i * angleStep * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(
                        Mathf.Cos(angle) * radius,
                        0f,
                        Mathf.Sin(angle) * radius
                    );
                    Vector3 spawnPos = player.transform.position + offset + Vector3.up * 0.5f;

                    // Every creature spawns with identity rotation, and the count rises once per
                    // Instantiate call.
                    GameObject.Instantiate(prefab, spawnPos, Quaternion.identity);
                    added++;
                }
                args.Context.AddString($"Spawned {added} creatures");
            }
            else if (CreatureTypeMap.TryGetValue(typeArg, out var prefabs))
            {
                // Uses the same circle layout as all, but spaced over this type's prefabs only.
                float angleStep = 360f / prefabs.Count;
                for (int i = 0; i < prefabs.Count; i++)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabs[i]);
                    if (prefab == null) continue;

                    float angle = i * angleStep * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(
                        Mathf.Cos(angle) * radius,
                        0f,
                        Mathf.Sin(angle) * radius
                    );
                    Vector3 spawnPos = player.transform.position + offset + Vector3.up * 0.5f;
                    
                    GameObject.Instantiate(prefab, spawnPos, Quaternion.identity);
                    added++;
                }
                args.Context.AddString($"Spawned {added} {typeArg} creatures");
            }
            else
            {
                args.Context.AddString($"Unknown type: {typeArg}");
                args.Context.AddString("Types: horse, all");
            }
        }
    }
}
