using Microsoft.Xna.Framework;

/// <summary>
/// One frame of an image entry, as RecordArrayReader reads it: its place in the sheet and its size.
/// </summary>
internal struct Element
{
    public short Index;
    public int Offset;
    public short X;
    public short Y;
    public short Width;
    public short Height;

    public Rectangle Bounds => new Rectangle(X, Y, Width, Height);

    public LodeRunner.Size Size => new LodeRunner.Size(Width, Height);
}
