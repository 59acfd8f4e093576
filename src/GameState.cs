/// <summary>
/// Whether the active game is being edited or played.
/// </summary>
public enum GameState
{
    Editing,
    Playing
}
