using System.Collections.Generic;

namespace WildHorses.Patches.Creature.Systems.Respawn;

/// <summary>
/// The creatures bound to a respawn shrine, by their ZDO id. Nothing binds one yet, so the hover
/// text's "Bound" mark never shows.
/// </summary>
public static class CreatureToShrine
{
    private static readonly Dictionary<ZDOID, ZDOID> s_shrineOfCreature = new Dictionary<ZDOID, ZDOID>();

    public static bool ContainsKey(ZDOID creature) => s_shrineOfCreature.ContainsKey(creature);
}
