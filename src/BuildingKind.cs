// The structural role a piece plays in a building, as CutawayMath.Kind classifies it by name.
namespace IsometricView;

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
