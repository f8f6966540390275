/// <summary>
/// A component that saves its state when the program exits or after a crash. Launcher calls
/// SaveReport on every component that implements it.
/// </summary>
internal interface IRenderable
{
    void SaveReport();
}
