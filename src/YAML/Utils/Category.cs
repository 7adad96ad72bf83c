/*
 * Puts a prefab name into one of the groups in CategoryOrder by case-insensitive substring tests.
 * The first match wins, so "horse_foal" gives Foals.
 */
namespace WildHorses.YAML.Utils;

public static class Category
{
    public static readonly string[] CategoryOrder = 
    {
        "Horses", "Foals", "Statues", "Structures", "Other"
    };

    public static string GetCategory(string prefabName)
    {
        string lower = prefabName.ToLower();
        if (lower.Contains("foal")) return "Foals";
        if (lower.Contains("horse")) return "Horses";
        if (lower.Contains("statue")) return "Statues";
        if (lower.Contains("stable") || lower.Contains("fence")) return "Structures";
        return "Other";
    }
}
