// Replacement for the PieceManager library that plug-ins of this kind compile in as source (no
// registry serves it), written from this plug-in's calls. The first commit registers no piece,
// so only the types and the members that src/Registration/Piece.cs reads are here.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace PieceManager
{
    public enum BuildPieceCategory { Misc, Crafting, Building, Furniture, All, Custom }

    public enum CraftingTable { None, Inventory, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, Custom }

    public struct Requirement
    {
        public string itemName;
        public int amount;
    }

    public struct SpecialProperties
    {
        public bool AdminOnly;
    }

    public class PieceTool
    {
        public readonly HashSet<string> Tools = new();
    }

    public class BuildingPieceCategory
    {
        public BuildPieceCategory Category;
        public string custom = "";
    }

    public struct CraftingStationConfig
    {
        public CraftingTable Table;
        public int level;
        public string custom;
    }

    public class CraftingStationList
    {
        public readonly List<CraftingStationConfig> Stations = new();
    }

    public class RequiredResourcesList
    {
        public readonly List<Requirement> Requirements = new();
    }

    public class BuildPiece
    {
        public static bool ConfigurationEnabled = true;
        public static BaseUnityPlugin _plugin;

        public GameObject Prefab;
        public SpecialProperties SpecialProperties;
        public readonly PieceTool Tool = new();
        public readonly BuildingPieceCategory Category = new();
        public readonly CraftingStationList Crafting = new();
        public readonly RequiredResourcesList RequiredItems = new();
    }
}
