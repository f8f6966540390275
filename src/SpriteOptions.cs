using Microsoft.Xna.Framework;

/// <summary>
/// Options for one image or sprite load. A load with options gets its own copy unless Cached or
/// IsShared asks for the loader's shared one; MaskColor turns the pixels of that colour transparent.
/// </summary>
internal class SpriteOptions : ReadContext
{
    public bool Cached;
    public bool IsShared;
    public int ThemeOffset;
    public Point Offset;
    public Color MaskColor;
    public bool DisposeAfterUse;
    public LodeRunner.Size TextureSize;
}
