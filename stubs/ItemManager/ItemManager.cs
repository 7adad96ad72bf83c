// Replacement for the ItemManager library that plug-ins of this kind compile in as source (no
// registry serves it), written from this plug-in's calls: it loads prefabs from the plug-in's
// embedded asset bundles, puts them into ZNetScene and ObjectDB when those wake, and keeps each
// item's recipe and creature drops in step with the calls that update them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    /// <summary>
    /// Loads item prefabs and keeps their recipes and creature drops in the game's databases.
    /// Item(bundle, prefab) goes through PrefabManager, which loads each embedded bundle resource
    /// once per file name and records the prefab; the ZNetScene.Awake prefix adds the recorded
    /// prefabs not already listed. Each Update call edits one named RecipeData, created on first
    /// use, and rebuilds its Recipe at once, but only while ObjectDB.instance exists. The
    /// ObjectDB.Awake prefix adds each registered item's prefab, and the postfix rebuilds every
    /// stored recipe and drop, so settings made earlier take effect then. Requirements whose item
    /// name ObjectDB does not know are left out, and upgrade amounts are matched by item name.
    /// UpdateCharacterDrop removes the drop entries it recorded before, then adds one for each
    /// target whose creature prefab has a CharacterDrop.
    /// </summary>
    public enum Configurability { Disabled = 0, Recipe = 1, Stats = 2, Drop = 4, Full = 7 }

    public enum CraftingTable { Disabled, Inventory, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, Custom }

    public struct Requirement
    {
        public string itemName;
        public int amount;
        public int quality;
    }

    public class DropTarget
    {
        public string creature;
        public float chance;
        public int min;
        public int max;
        public bool levelMultiplier;
    }

    public class DropTargets
    {
        public readonly List<DropTarget> Drops = new();

        public void Add(string creatureName, float chance, int min = 1, int? max = null, bool levelMultiplier = true) =>
            Drops.Add(new DropTarget { creature = creatureName, chance = chance, min = min, max = max ?? min, levelMultiplier = levelMultiplier });
    }

    public class Item
    {
        private static readonly List<Item> registeredItems = new();

        /// <summary>One recipe of the item: where it is crafted and what it costs.</summary>
        private class RecipeData
        {
            public CraftingTable Table = CraftingTable.Disabled;
            public string CustomTable = "";
            public int StationLevel = 1;
            public List<Requirement> Requirements = new();
            public List<Requirement> UpgradeRequirements = new();
            public int Amount = 1;
            public bool RequireOneIngredient;
            public float QualityMultiplier = 1f;
            public Recipe Recipe;
        }

        public class SerializedRequirements
        {
            public readonly List<Requirement> Reqs;
            public SerializedRequirements(List<Requirement> requirements) => Reqs = requirements;
        }

        public readonly GameObject Prefab;
        public Configurability Configurable = Configurability.Full;
        public readonly DropTargets DropsFrom = new();
        private readonly Dictionary<string, RecipeData> recipes = new();
        private readonly Dictionary<CharacterDrop, CharacterDrop.Drop> characterDrops = new();

        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
            : this(PrefabManager.RegisterPrefab(assetBundleFileName, prefabName, folderName)) { }

        public Item(GameObject prefab, bool skipRegistering = false)
        {
            Prefab = prefab;
            if (!skipRegistering) registeredItems.Add(this);
        }

        /// <summary>Changes one recipe of the item (made on first use) and builds it anew.</summary>
        private void UpdateRecipe(string recipeName, Action<RecipeData> change)
        {
            if (!recipes.TryGetValue(recipeName, out RecipeData data)) recipes[recipeName] = data = new RecipeData();
            change(data);
            ApplyRecipe(recipeName, data);
        }

        public void UpdateItemTableConfig(string recipeName, CraftingTable table, string customTableValue) =>
            UpdateRecipe(recipeName, data => { data.Table = table; data.CustomTable = customTableValue; });

        public void UpdateStationLevel(string recipeName, int level) => UpdateRecipe(recipeName, data => data.StationLevel = level);

        public void UpdateCraftConfig(string recipeName, SerializedRequirements craftReqs, SerializedRequirements upgradeReqs) =>
            UpdateRecipe(recipeName, data => { data.Requirements = craftReqs.Reqs; data.UpgradeRequirements = upgradeReqs.Reqs; });

        public void UpdateCraftAmount(string recipeName, int amount) => UpdateRecipe(recipeName, data => data.Amount = amount);

        public void UpdateRequireOneIngredient(string recipeName, bool value) => UpdateRecipe(recipeName, data => data.RequireOneIngredient = value);

        public void UpdateQualityMultiplier(string recipeName, float value) => UpdateRecipe(recipeName, data => data.QualityMultiplier = value);

        /// <summary>Builds the recipe into ObjectDB: the station by its prefab, the resources by their item names.</summary>
        private void ApplyRecipe(string recipeName, RecipeData data)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            if (data.Recipe == null)
            {
                data.Recipe = ScriptableObject.CreateInstance<Recipe>();
                data.Recipe.name = "Recipe_" + Prefab.name + recipeName;
                db.m_recipes.Add(data.Recipe);
            }
            Recipe recipe = data.Recipe;
            recipe.m_item = Prefab.GetComponent<ItemDrop>();
            recipe.m_enabled = data.Table != CraftingTable.Disabled;
            recipe.m_craftingStation = GetStation(data.Table, data.CustomTable);
            recipe.m_minStationLevel = data.StationLevel;
            recipe.m_amount = data.Amount;
            recipe.m_requireOnlyOneIngredient = data.RequireOneIngredient;
            recipe.m_qualityResultAmountMultiplier = data.QualityMultiplier;
            recipe.m_resources = data.Requirements
                .Select(r => (r, item: db.GetItemPrefab(r.itemName)?.GetComponent<ItemDrop>()))
                .Where(r => r.item != null)
                .Select(r => new Piece.Requirement
                {
                    m_resItem = r.item,
                    m_amount = r.r.amount,
                    m_amountPerLevel = data.UpgradeRequirements.FirstOrDefault(u => u.itemName == r.r.itemName).amount,
                    m_recover = true
                }).ToArray();
        }

        private static CraftingStation GetStation(CraftingTable table, string custom)
        {
            string name = table switch
            {
                CraftingTable.Workbench => "piece_workbench",
                CraftingTable.Cauldron => "piece_cauldron",
                CraftingTable.Forge => "forge",
                CraftingTable.ArtisanTable => "piece_artisanstation",
                CraftingTable.StoneCutter => "piece_stonecutter",
                CraftingTable.MageTable => "piece_magetable",
                CraftingTable.BlackForge => "blackforge",
                CraftingTable.Custom => custom,
                _ => null
            };
            return name == null ? null : ZNetScene.instance?.GetPrefab(name)?.GetComponent<CraftingStation>();
        }

        /// <summary>The item drops from the creatures of DropsFrom: each creature prefab's CharacterDrop holds one entry for it.</summary>
        public void UpdateCharacterDrop()
        {
            if (ZNetScene.instance == null) return;
            foreach (var pair in characterDrops) pair.Key.m_drops.Remove(pair.Value);
            characterDrops.Clear();
            foreach (DropTarget target in DropsFrom.Drops)
            {
                GameObject creature = ZNetScene.instance.GetPrefab(target.creature);
                if (creature == null || !creature.TryGetComponent(out CharacterDrop characterDrop)) continue;
                var drop = new CharacterDrop.Drop
                {
                    m_prefab = Prefab,
                    m_chance = target.chance,
                    m_amountMin = target.min,
                    m_amountMax = target.max,
                    m_levelMultiplier = target.levelMultiplier
                };
                characterDrop.m_drops.Add(drop);
                characterDrops[characterDrop] = drop;
            }
        }

        /// <summary>Runs the callback on the prefab's item data and on every copy of the item in the world.</summary>
        public void ApplyToAllInstances(Action<ItemDrop.ItemData> callback)
        {
            callback(Prefab.GetComponent<ItemDrop>().m_itemData);
            string name = Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == name))
                callback(drop.m_itemData);
            foreach (Player player in Player.GetAllPlayers())
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == name))
                    callback(item);
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class RegisterItems
        {
            [HarmonyPriority(Priority.VeryHigh)]
            private static void Prefix(ObjectDB __instance)
            {
                foreach (Item item in registeredItems)
                    if (!__instance.m_items.Contains(item.Prefab)) __instance.m_items.Add(item.Prefab);
            }

            [HarmonyPriority(Priority.VeryHigh)]
            private static void Postfix()
            {
                foreach (Item item in registeredItems)
                {
                    foreach (var recipe in item.recipes) item.ApplyRecipe(recipe.Key, recipe.Value);
                    item.UpdateCharacterDrop();
                }
            }
        }
    }

    /// <summary>Loads the plug-in's embedded asset bundles and registers their prefabs with ZNetScene.</summary>
    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> bundleCache = new();
        private static readonly List<GameObject> prefabs = new();

        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets")
        {
            if (bundleCache.TryGetValue(assetBundleFileName, out AssetBundle cached)) return cached;
            Assembly assembly = typeof(PrefabManager).Assembly;
            string resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(folderName + "." + assetBundleFileName));
            using Stream stream = assembly.GetManifestResourceStream(resource)!;
            return bundleCache[assetBundleFileName] = AssetBundle.LoadFromStream(stream);
        }

        public static GameObject RegisterPrefab(string assetBundleFileName, string prefabName, string folderName = "assets") =>
            RegisterPrefab(RegisterAssetBundle(assetBundleFileName, folderName), prefabName);

        public static GameObject RegisterPrefab(AssetBundle assets, string prefabName)
        {
            GameObject prefab = assets.LoadAsset<GameObject>(prefabName);
            if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
            return prefab;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class RegisterPrefabs
        {
            [HarmonyPriority(Priority.VeryHigh)]
            private static void Prefix(ZNetScene __instance)
            {
                foreach (GameObject prefab in prefabs)
                    if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
            }
        }
    }
}
