/*
 * Lists the prefab names of the wild horses, seven adults and seven foals in the same colour
 * order, and can join them into one array.
 */
using System.Linq;

namespace WildHorses.Registration;

public static class Footstep
{
    public static readonly string[] WildHorsePrefabs =
    [
        "wh_horse_white_wild", "wh_horse_black_wild", "wh_horse_gray_wild",
        "wh_horse_brown_wild", "wh_horse_palomino_wild",
        "wh_horse_cosmic_wild", "wh_horse_ruby_wild"
    ];

    /// <summary>
    /// Each foal name is the adult name with "foal_" inserted after "wh_horse_".
    /// </summary>
    public static readonly string[] WildFoalPrefabs =
    [
        "wh_horse_foal_white_wild", "wh_horse_foal_black_wild", "wh_horse_foal_gray_wild",
        "wh_horse_foal_brown_wild", "wh_horse_foal_palomino_wild",
        "wh_horse_foal_cosmic_wild", "wh_horse_foal_ruby_wild"
    ];

    /// <summary>
    /// Combine all prefabs into one array
    /// </summary>
    public static string[] GetAllPrefabs()
    {
        // Builds a new 14 element array on each call: the adults first, then the foals, in
        // declaration order.
        return WildHorsePrefabs.Concat(WildFoalPrefabs).ToArray();
    }
}
