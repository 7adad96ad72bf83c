// Replacement for the CreatureManager library that plug-ins of this kind compile in as source (no
// registry serves it), written from this plug-in's calls: a Creature loads its prefab from the
// plug-in's bundle, and when the world wakes its settings reach the prefab (faction, taming,
// food, drops) and the spawn system (a SpawnData per creature).
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CreatureManager
{
    public enum SpawnArea { Center, Edge, Everywhere }
    public enum Forest { Yes, No, Both }
    public enum SpawnTime { Day, Night, Always }
    public enum GlobalKey { None, KilledEikthyr, KilledTheElder, KilledBonemass, KilledModer, KilledYagluth, KilledQueen, KilledFader }
    [Flags] public enum Weather { None = 0, ClearSkies = 1, MeadowsClearSkies = 2, LightRain = 4, Rain = 8, ThunderStorm = 16, Snow = 32, SnowStorm = 64, Fog = 128, AshRain = 256 }

    public struct Range
    {
        public float min;
        public float max;

        public Range(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public class Drop
    {
        public Range Amount = new(1, 1);
        public float DropChance = 100f;
        public bool DropOnePerPlayer;
        public bool MultiplyDropByLevel = true;
    }

    public class Drops
    {
        public readonly Dictionary<string, Drop> drops = new();

        public Drop this[string prefabName]
        {
            get
            {
                if (!drops.TryGetValue(prefabName, out Drop drop)) drops[prefabName] = drop = new Drop();
                return drop;
            }
        }
    }

    public class Creature
    {
        private static readonly List<Creature> registeredCreatures = new();

        public readonly GameObject Prefab;
        public readonly Drops Drops = new();
        public bool ConfigurationEnabled = true;
        public bool CanSpawn = true;
        public bool SpawnsTamed;
        public bool CanBeTamed;
        public Character.Faction Faction;
        public string FoodItems = "";
        public float FedDuration = 600f;
        public float TamingTime = 1800f;
        public Heightmap.Biome Biome = Heightmap.Biome.Meadows;
        public SpawnArea SpecificSpawnArea = SpawnArea.Everywhere;
        public Forest ForestSpawn = Forest.Both;
        public float SpawnAltitude = 10f;
        public Range RequiredAltitude = new(5, 1000);
        public Range RequiredOceanDepth = new(0, 0);
        public SpawnTime SpecificSpawnTime = SpawnTime.Always;
        public GlobalKey RequiredGlobalKey = GlobalKey.None;
        public Weather RequiredWeather = Weather.None;
        public float SpawnChance = 100f;
        public int Maximum = 1;
        public int CheckSpawnInterval = 600;
        public Range GroupSize = new(1, 1);
        public bool CanHaveStars = true;
        public bool AttackImmediately;

        public Creature(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = ItemManager.PrefabManager.RegisterPrefab(assetBundleFileName, prefabName, folderName);
            registeredCreatures.Add(this);
        }

        /// <summary>The creature's settings onto its prefab; items are named by prefab and looked up in ObjectDB.</summary>
        private void ApplyToPrefab(ObjectDB db)
        {
            if (Prefab.TryGetComponent(out Character character)) character.m_faction = Faction;
            if (Prefab.TryGetComponent(out Tameable tameable))
            {
                tameable.m_fedDuration = FedDuration;
                tameable.m_tamingTime = TamingTime;
                tameable.m_startsTamed = SpawnsTamed;
            }
            if (Prefab.TryGetComponent(out MonsterAI monsterAI))
                monsterAI.m_consumeItems = FoodItems.Split(',').Select(f => db.GetItemPrefab(f.Trim())?.GetComponent<ItemDrop>()).Where(i => i != null).ToList();
            if (Prefab.TryGetComponent(out CharacterDrop characterDrop))
                characterDrop.m_drops = Drops.drops.Select(d => (d, item: db.GetItemPrefab(d.Key))).Where(d => d.item != null)
                    .Select(d => new CharacterDrop.Drop
                    {
                        m_prefab = d.item,
                        m_amountMin = (int)d.d.Value.Amount.min,
                        m_amountMax = (int)d.d.Value.Amount.max,
                        m_chance = d.d.Value.DropChance / 100f,
                        m_onePerPlayer = d.d.Value.DropOnePerPlayer,
                        m_levelMultiplier = d.d.Value.MultiplyDropByLevel
                    }).ToList();
        }

        private SpawnSystem.SpawnData CreateSpawnData() => new()
        {
            m_name = Prefab.name,
            m_enabled = CanSpawn,
            m_prefab = Prefab,
            m_biome = Biome,
            m_biomeArea = SpecificSpawnArea switch { SpawnArea.Center => Heightmap.BiomeArea.Median, SpawnArea.Edge => Heightmap.BiomeArea.Edge, _ => Heightmap.BiomeArea.Everything },
            m_maxSpawned = Maximum,
            m_spawnInterval = CheckSpawnInterval,
            m_spawnChance = SpawnChance,
            m_spawnDistance = SpawnAltitude,
            m_groupSizeMin = (int)GroupSize.min,
            m_groupSizeMax = (int)GroupSize.max,
            m_requiredGlobalKey = RequiredGlobalKey == GlobalKey.None ? "" : RequiredGlobalKey.ToString(),
            m_requiredEnvironments = Enum.GetValues(typeof(Weather)).Cast<Weather>().Where(w => w != Weather.None && RequiredWeather.HasFlag(w)).Select(w => w.ToString()).ToList(),
            m_spawnAtDay = SpecificSpawnTime != SpawnTime.Night,
            m_spawnAtNight = SpecificSpawnTime != SpawnTime.Day,
            m_minAltitude = RequiredAltitude.min,
            m_maxAltitude = RequiredAltitude.max,
            m_minOceanDepth = RequiredOceanDepth.min,
            m_maxOceanDepth = RequiredOceanDepth.max,
            m_inForest = ForestSpawn != Forest.No,
            m_outsideForest = ForestSpawn != Forest.Yes,
            m_huntPlayer = AttackImmediately,
            m_maxLevel = CanHaveStars ? 3 : 1
        };

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class ApplySettings
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(ObjectDB __instance)
            {
                if (ZNetScene.instance == null || registeredCreatures.Count == 0) return;
                foreach (Creature creature in registeredCreatures) creature.ApplyToPrefab(__instance);
                GameObject spawns = GameObject.Find("WildHorses Spawns") ?? new GameObject("WildHorses Spawns");
                SpawnSystemList list = spawns.GetComponent<SpawnSystemList>() ?? spawns.AddComponent<SpawnSystemList>();
                list.m_spawners = registeredCreatures.Select(c => c.CreateSpawnData()).ToList();
            }
        }
    }
}
