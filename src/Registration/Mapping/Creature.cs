using System.Collections.Generic;
using UnityEngine;

namespace WildHorses.Registration.Mapping
{
    /// <summary>
    /// Prefab names handled by this add-on. The set uses case-sensitive matching.
    /// </summary>
    public static class Creature
    {
        // Creatures managed by Wild Horses
        public static readonly HashSet<string> ManagedCreatures = new HashSet<string>
        {
            // White horse variants
            "wh_horse_white_wild",
            
            // Black horse variants
            "wh_horse_black_wild",
            
            // Gray horse variants
            "wh_horse_gray_wild",
            
            // Brown horse variants
            "wh_horse_brown_wild",
            
            // Palomino variants
            "wh_horse_palomino_wild",
            
            // Cosmic variants
            "wh_horse_cosmic_wild",
            
            // Ruby variants
            "wh_horse_ruby_wild",
        };
        
        /// <summary>
        /// Empty, so no creature is listed as flying.
        /// </summary>
        public static readonly HashSet<string> FlyingCreatures = new HashSet<string>
        {
        };
    }
}
