/// <summary>
/// Switches for drawing aids on the game board (Level2.Draw). All are off; nothing in the program
/// turns them on.
/// </summary>
internal static class GameFlags
{
    /// <summary>
    /// Draws the crumbling bricks above the exit overlay instead of under the falling slime.
    /// </summary>
    public static bool DigsOnTop;

    /// <summary>
    /// Outlines the play area.
    /// </summary>
    public static bool ShowPlayArea;

    /// <summary>
    /// Draws a bar of how far a replay has got.
    /// </summary>
    public static bool ShowProgress;
}
