/*
 * One timed entry of a clip, active while the player position lies in the span from StartTime up
 * to StartTime + Duration; Type decides whether CueId is a sound or a sprite index.
 */
using System.Runtime.CompilerServices;

struct Frame2
{
    public int StartTime;
    
    public int Duration;
    
    public short OffsetX;
    public short OffsetY;
    public short CueId;
    
    public FrameTypes Type;

    public override string ToString()
    {
        // Type 0 has no named member, so such an entry prints as a blank marker.
        if (Type == 0)
        {
            return "!!BLANK FRAME!!";
        }

        return $"{CueId}:{Type}";
    }

    /// <summary>
    /// Possible frame types
    /// </summary>
    public enum FrameTypes : short
    {
        Unknown = 2,
        Unknown2 = 3,
        Graphic = 4,
        Partial = 5,
        Repeat = 6,
        Audio = 7,
        StopAudio = 8,
        MaskBackground = 9,
        Complete = 10
    }
}
