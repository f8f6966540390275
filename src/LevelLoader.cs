using System;

/// <summary>
/// The first import kind of the editor's open dialog (LevelEditor.LoadLevel(string)). No file of
/// the program holds the layout of these files, so each one is refused; the editor then shows its
/// load error (string 95033) and keeps the open set.
/// </summary>
internal static class LevelLoader
{
    public static PageSet Load(string path)
    {
        throw new NotSupportedException(path);
    }
}
