namespace IsometricView;

/// <summary>
/// How the room cutaway shows one building part: as the game draws it, hidden, cut at a height, or
/// protected from the occlusion fade.
/// </summary>
internal enum PartView
{
    Native,
    Hidden,
    Cut,
    Protected
}
