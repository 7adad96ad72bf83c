namespace WildHorses.Patches.MountController;

/// <summary>
/// What kind of the add-on's creatures a prefab is, read from its name.
/// </summary>
public enum CreatureType
{
    None,
    Horse,
    Foal
}
