namespace IsometricView;

/// <summary>
/// What the dungeon cutaway does with one shell triangle: keep it whole, drop it (a roof face), or
/// lift it out by cutting at the wall height.
/// </summary>
internal enum DungeonFace
{
    Keep,
    Hide,
    Lift
}
