/*
 * Holds a sequence's settings. The animation player reads only Step, the amount CurrentTime
 * advances per tick, and ToString falls back to "Atlas".
 */
using System.Runtime.CompilerServices;

#nullable disable
internal struct SequenceDefinition
{
  public short Id;
  public short Group;
  public short Priority;
  public int Hash;
  public short Level;
  public short Order;
  public int Seed;
  public short Padding;
  public short Step;
  public short Delay;
  public short Repeat;
  public string Label;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override string ToString() => this.Label ?? "Atlas";
}
