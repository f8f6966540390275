/*
 * Shows a number as a row of digit sprites cut from one texture. LoadState reads a flag and a
 * count, then sets the index to zero, which rebuilds the digit array. Draw picks each frame by
 * digit, adding 11 when the alternate set is on, and steps 9 or 8 pixels per digit.
 */
using System.Globalization;
using System.IO;
using LodeRunner;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

class TileMapRenderer : Widget
{
  readonly Frame[]          _frames;
  readonly Texture2D        _texture;

  int[]                     _digits;

  int                       _startIndex;
  bool                      _useAltFrames;
  int                       _tileCount;
  bool                      _useWideSpacing = true;

  public TileMapRenderer (Game b) : base (b)
  {
    // Starts empty, so Draw shows nothing until an index is set with a nonzero count.
    _digits      = new int[0];
    _frames      = Content._zgA     <Frame[]    > (890, null);
    _texture     = Content._zgA     <Texture2D  > (890, null);
  }

  protected internal
  override    void          LoadState (BinaryReader b)
  {
    _Qm (b);
    UseAltFrames = ReadFlag (b);
    // The count has to be read before StartIndex is set, because SetStartIndex sizes the array
    // from it and returns early while it is zero.
    TileCount = ReadCount (b);
    StartIndex = 0;
  }

  public
  override    void          Draw (DrawContext b)
  {
    if (IsEnabled)
    {
      if (TileCount > 0)
        for (var i = 0; i < _digits.Length; i++)
          DrawSprite (b, _texture, new Vector2 (PositionX + i * (UseWideSpacing ? 9 : 8), PositionY), _frames[_digits[i] + (UseAltFrames ? 11 : 0)]._Lf, Color.White);
    }
  }

  void SetStartIndex (int b)
  {
    if (TileCount == 0)
      return;
    _startIndex = b;
    if (_startIndex < 0)
    {
      _digits = new int[TileCount];
      for (var i = 0; i < _digits.Length; i++)
        _digits[i] = 10;
    }
    else if (GetTextLength (_startIndex.ToString (GetInvariantCulture ())) <= TileCount)
    {
      _digits = GraphicsExtensions.ToDigitArray (_startIndex, TileCount);
    }
    else
    {
      _digits = new int[TileCount];
      for (var i = 0; i < _digits.Length; i++)
        _digits[i] = 9;
    }
  }

  public LodeRunner.
  Size            FrameSize
  {
    get
    {
      // Reads the first frame, so the frame array must not be empty.
      return _frames[0]._uU;
    }
  }

  public bool UseAltFrames
  {
    get
    {
      return _useAltFrames;
    }
    set
    {
      _useAltFrames = value;
    }
  }

  public bool UseWideSpacing
  {
    get
    {
      return _useWideSpacing;
    }
    set
    {
      _useWideSpacing = value;
    }
  }

  public int TileCount
  {
    get
    {
      return _tileCount;
    }
    set
    {
      _tileCount = value;
    }
  }

  public int StartIndex
  {
    get
    {
      return _startIndex;
    }
    // While TileCount is zero the stored index and the digits stay unchanged.
    set
    {
      SetStartIndex (value);
    }
  }

  internal static bool ReadFlag (BinaryReader b)
  {
    return b.ReadBoolean ();
  }

  internal static int ReadCount (BinaryReader b)
  {
    return b.ReadInt32 ();
  }

  internal static void DrawSprite (SpriteBatch b, Texture2D texture, Vector2 position, Rectangle? source, Color color)
  {
    b.Draw (texture, position, source, color);
  }

  internal static CultureInfo GetInvariantCulture ()
  {
    return CultureInfo.InvariantCulture;
  }

  internal static int GetTextLength (string b)
  {
    return b.Length;
  }
}
