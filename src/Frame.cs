/*
 * One timed sequence entry, active from StartTime for Duration and drawn at an offset. ImageIndex
 * is the sprite frame or, for audio types, the sound index.
 */
using System.Runtime.CompilerServices;

#nullable disable
internal struct Frame
{
  public int StartTime;
  public int Duration;
  public short OffsetX;
  public short OffsetY;
  public short ImageIndex;
  public Frame.FrameTypes Type;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override string ToString()
  {
    // Zero is not a named type, so a default Frame reports as empty.
    if (this.Type == 0)
      return "Empty Frame";
    return string.Format("The {0} {1}", (object) this.ImageIndex, (object) this.Type.ToString());
  }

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
    Complete = 10, // 0x000A
  }
}
