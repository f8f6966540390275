/*
 * Pairs a keyed text with a Start and End range, a flag and a note; an entry without Text prints
 * as "Sprite".
 */
using System.Runtime.CompilerServices;

#nullable disable
internal struct TextEntry
{
  public string Key;
  public short Flag;
  public string Text;
  public int Start;
  public int End;
  public string Note;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override string ToString() => this.Text ?? "Sprite";
}
