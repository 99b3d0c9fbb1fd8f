namespace IsometricView;

/// <summary>
/// The structural role a piece plays in a building, as CutawayMath.Kind classifies it by name.
/// </summary>
internal enum BuildingKind
{
    Other,
    Wall,
    Frame,
    Floor,
    Roof,
    Stair,
    Structure
}
