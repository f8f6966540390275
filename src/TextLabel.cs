/*
 * Lays out and draws a text label. Assigning Text, directly or in Deserialize, runs LayoutText,
 * which splits the string into lines, places each one from the alignment, bounds and origin, and
 * caches the results in _lines. When underlining is on, marked words found in the unstripped
 * source become extra segments: either a bar under a word or the word redrawn in its own colour.
 * Draw renders the cached lines, with an optional black shadow, and then the segments. Positions
 * are absolute when they are computed, so changes to bounds, font or alignment take effect only
 * after RebuildLines.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

#nullable disable
internal class TextLabel : UiComponent
{
  private string _text = string.Empty;
  private bool _textureLoaded;
  private Texture2D _pixel;
  private bool _isCompact;
  private int _textId;
  private Point _origin;
  private TextLabel.TextAlignment _alignment;
  private bool _isUnderlined;
  private Color _textColor = Color.Black;
  private BitmapFont _font;
  private TextLabel.TextStyle _style;
  private readonly List<TextLabel.TextSegment> _segments = new List<TextLabel.TextSegment>();
  private readonly List<Tuple<string, Vector2>> _lines = new List<Tuple<string, Vector2>>();

  public TextLabel(Game game)
    : base(game)
  {
  }

  /// <summary>
  /// Fields are read in a fixed order that must match the stream, and the three colour bytes are
  /// red, green and blue. Text is assigned last so that its layout sees the font, alignment, flags
  /// and origin already read.
  /// </summary>
  protected internal override void Deserialize(BinaryReader reader)
  {
    this.ReadLayout(reader);
    this.Font = this.loader.Load<BitmapFont>(reader.ReadInt32(), null);
    this.Style = (TextLabel.TextStyle) reader.ReadByte();
    this.Color = new Color((int) reader.ReadByte(), (int) reader.ReadByte(), (int) reader.ReadByte());
    this.Alignment = (TextLabel.TextAlignment) reader.ReadByte();
    this.Centered = reader.ReadBoolean();
    this.IsUnderlined = reader.ReadBoolean();
    this.Origin = new Point(reader.ReadInt32(), reader.ReadInt32());
    this.TextId = reader.ReadInt32();
    this.Text = Strings.Get(this.TextId);
  }

  /// <summary>
  /// Only stores the bounds. Cached line positions stay as they are until RebuildLines runs or Text
  /// is assigned again.
  /// </summary>
  public void SetBounds(int x, int y, int width, int height)
  {
    this.LocalX = x;
    this.LocalY = y;
    this.Width = width;
    this.Height = height;
  }

  /// <summary>
  /// Lines are drawn first, each optionally preceded by a black copy one pixel down and right.
  /// Segments follow so they sit over the line text, and highlights are drawn as 2-pixel-high bars
  /// from the pixel texture.
  /// </summary>
  public override void Draw(TextSpriteBatch context)
  {
    if (!this.IsActive)
      return;
    foreach (Tuple<string, Vector2> tuple in this._lines)
    {
      if (this.Style == TextLabel.TextStyle.Shadow)
        context.DrawString(this.Font, tuple.Item1, new Vector2(tuple.Item2.X + 1f, tuple.Item2.Y + 1f), Color.Black);
      context.DrawString(this.Font, tuple.Item1, tuple.Item2, this.Color);
    }
    foreach (TextLabel.TextSegment segment in this._segments)
    {
      if (segment.IsHighlight)
        context.Draw(this._pixel, new Rectangle((int) segment.Position.X, (int) segment.Position.Y, segment.Width, 2), segment.Tint);
      else
        context.DrawString(this.Font, segment.Word, segment.Position, segment.Tint);
    }
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void LayoutText(string source)
  {
    this._lines.Clear();
    this._segments.Clear();
    if (string.IsNullOrEmpty(source))
      return;
    // rawLines keeps the marker tokens so that marked words can be found later, while text is the
    // stripped copy that is measured and shown.
    string text = source;
    // Each newline character separates on its own, so with a two-character newline "a\r\nb" splits
    // into "a", "" and "b".
    string[] rawLines = source.Split(Environment.NewLine.ToCharArray());
    text = text.Replace(Module.t<string>(-1182923657), "");
    if (text.Contains(Module.s<string>(-624979967)))
      text = new Regex(Module.t<string>(464299867)).Replace(text, "");
    string[] lines = text.Split(Environment.NewLine.ToCharArray());
    Vector2 size = this.Font.MeasureText(text);
    int offsetX = 0;
    switch (this.Alignment)
    {
      case TextLabel.TextAlignment.Left:
        offsetX = 0;
        break;
      case TextLabel.TextAlignment.Middle:
        // Example: a Width of 200 and text 120 wide give an offset of 40.
        offsetX = (this.Width - (int) size.X) / 2;
        break;
      case TextLabel.TextAlignment.Right:
        offsetX = this.Width - (int) size.X + this.Origin.X;
        break;
    }
    // The division is integer before rounding, so a Height of 25 and a LineSpacing of 14 give 11 /
    // 2 = 5.
    int offsetY = (int) Math.Round((double) ((this.Height - this.Font.LineSpacing) / 2), 0, MidpointRounding.AwayFromZero);
    if (lines.Length > 1)
    {
      int lineOffset = 0;
      int totalHeight = this.Font.LineSpacing * lines.Length;
      // Centres the whole block. Example: three lines at spacing 14 in a Height of 60 give (60 -
      // 42) / 2 = 9.
      offsetY = (int) Math.Round((double) ((this.Height - totalHeight) / 2), 0, MidpointRounding.AwayFromZero);
      foreach (string line in lines)
      {
        // Middle re-centres each trimmed line on its own width, while Left and Right keep the
        // offset taken from the whole text.
        if (this.Alignment == TextLabel.TextAlignment.Middle)
          offsetX = (this.Width - (int) this.Font.MeasureText(line.Trim()).X) / 2;
        this._lines.Add(Tuple.Create<string, Vector2>(line.Trim(), new Vector2((float) (this.X + this.Origin.X + offsetX), (float) (this.Y + this.Origin.Y + offsetY + lineOffset))));
        lineOffset += this.Font.LineSpacing;
      }
    }
    else
    {
      // Centered only decides whether a single line is shortened with Ellipsize to fit Width - 18;
      // it does not move the text.
      if (this.Centered)
        text = this.Font.Ellipsize(text, this.Width - 18, true);
      this._lines.Add(Tuple.Create<string, Vector2>(text, new Vector2((float) (this.X + this.Origin.X + offsetX), (float) (this.Y + this.Origin.Y + offsetY))));
    }
    if (!this.IsUnderlined)
      return;
    int lineIndex = 0;
    // Walks rawLines in step with _lines, so line and word indexes found in the marked source are
    // applied to the displayed lines. This relies on stripping leaving the same number of lines
    // and words.
    foreach (string rawLine in rawLines)
    {
      string[] markedWords = rawLine.Split(new char[1]{ ' ' });
      int wordIndex = 0;
      foreach (string word in markedWords)
      {
        if (word.StartsWith(Module.p<string>(-678588702), StringComparison.InvariantCulture) || word.StartsWith(Module.t<string>(140948229), StringComparison.InvariantCulture))
        {
          string[] words = this._lines[lineIndex].Item1.Split(new char[1]{ ' ' });
          float x = this._lines[lineIndex].Item2.X;
          int charCount = 0;
          for (int index = 0; index < wordIndex; ++index)
            charCount += words[index].Length;
          // charCount is the length of the preceding words and wordIndex adds one space for each.
          // For "see the map" with wordIndex 2, the prefix "see the " (3 + 3 + 2 = 8 characters)
          // is measured.
          x += this.Font.MeasureText(this._lines[lineIndex].Item1.Substring(0, charCount + wordIndex)).X;
          if (word.StartsWith(Module.s<string>(-712050893), StringComparison.InvariantCulture))
          {
            // A bar as wide as the displayed word, placed one LineSpacing below the top of the
            // line.
            this._segments.Add(new TextLabel.TextSegment()
            {
              Tint = this.Color,
              Width = (int) this.Font.MeasureText(words[wordIndex]).X,
              IsHighlight = true,
              Position = new Vector2(x, this._lines[lineIndex].Item2.Y + (float) this.Font.LineSpacing)
            });
          }
          else if (word.StartsWith(Module.r<string>(-1956105864), StringComparison.InvariantCulture))
          {
            // Takes six hex digits after a two-character prefix. Color is passed in alongside
            // them.
            Color tint = ConversionExtensions.ParseHexColor(this.Color, word.Substring(2, 6));
            // The displayed word is drawn again over the line text in the parsed tint.
            this._segments.Add(new TextLabel.TextSegment()
            {
              Tint = tint,
              Word = words[wordIndex],
              Position = new Vector2(x, this._lines[lineIndex].Item2.Y)
            });
          }
        }
        ++wordIndex;
      }
      ++lineIndex;
    }
    // The pixel texture is loaded once, on the first layout that reaches this point, and only
    // highlight segments use it.
    if (this._textureLoaded)
      return;
    this._pixel = this.loader.Load<Texture2D>(130, null);
    this._textureLoaded = true;
  }

  /// <summary>
  /// Re-runs layout on the current text after bounds, font, alignment or flags change.
  /// </summary>
  public void RebuildLines() => this.LayoutText(this._text);

  public bool Centered
  {
    get => this._isCompact;
    set => this._isCompact = value;
  }

  public string Text
  {
    get => this._text;
    // Every assignment re-runs layout, even with the same string, and null or empty clears both
    // lines and segments.
    set
    {
      this._text = value;
      this.LayoutText(value);
    }
  }

  public int TextId
  {
    get => this._textId;
    set => this._textId = value;
  }

  public Point Origin
  {
    get => this._origin;
    set => this._origin = value;
  }

  public int TextLength
  {
    get
    {
      return this.Text.Length;
    }
  }

  public TextLabel.TextAlignment Alignment
  {
    get => this._alignment;
    set => this._alignment = value;
  }

  public bool IsUnderlined
  {
    get => this._isUnderlined;
    set => this._isUnderlined = value;
  }

  public Color Color
  {
    get => this._textColor;
    set => this._textColor = value;
  }

  public BitmapFont Font
  {
    get => this._font;
    set => this._font = value;
  }

  public TextLabel.TextStyle Style
  {
    get => this._style;
    set => this._style = value;
  }

  public enum TextStyle
  {
    Normal,
    Shadow,
  }

  public enum TextAlignment
  {
    Left,
    Middle,
    Right,
  }

  /// <summary>
  /// One overlay item from the underline pass. A highlight bar uses Width and leaves Word null, and
  /// a coloured word uses Word and leaves Width zero.
  /// </summary>
  private struct TextSegment
  {
    public Vector2 Position;
    public int Width;
    public string Word;
    public Color Tint;
    public bool IsHighlight;
  }
}
