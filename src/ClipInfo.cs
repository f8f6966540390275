/*
 * Plain record of a clip's size and playback values; FramePlayer adds Speed to its position each
 * tick, and ToString shows a marker text when Name is null.
 */
using System.Runtime.CompilerServices;

struct ClipInfo
{
    public short Width;
    public short Height;
    public short Columns;
    public int FrameCount;
    public short Padding;
    public short Spacing;
    public int Flags;
    public short Layers;
    public short Speed;
    public short OriginX;
    public short OriginY;
    public string Name;

    public override string ToString()
    {
        string a = Name;
        if (a == null)
        {
            return "!!Empty Frame List!!";
        }

        return a;
    }
}
