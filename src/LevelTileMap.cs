/*
 * Draws a level number as a row of digit sprites, cut from one texture using a table of element
 * bounds loaded under the same id. Deserialize reads the layout, a column count and a frame-set
 * flag, then resets Level to 0. Setting Level turns the value into per-column element indices in
 * digits, which Draw renders left to right. ColumnCount must be set before Level, because SetLevel
 * ignores values while the count is zero.
 */
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class LevelTileMap : UiComponent
{
    private readonly Element[] elements;
    private readonly Texture2D texture;
    /// <summary>
    /// Element indices, one per column: 0 to 9 for digits and 10 to fill a negative level.
    /// </summary>
    private int[] digits;
    private int level;
    private bool altFrames;
    private int columnCount;
    private bool wideStride = true;


    public LevelTileMap(Game g)
        : base(g)
    {
        digits = new int[0];
        texture = loader.Load<Texture2D>(890);
        elements = loader.Load<Element[]>(890);
    }

    protected internal override void Deserialize(BinaryReader input)
    {
        ReadLayout(input);

        ColumnCount = ReadCount(input);
        AltFrames = ReadFlag(input);
        // This goes through SetLevel with the count just read, so a zero count leaves digits
        // empty.
        Level = 0;
    }

    public override void Draw(TextSpriteBatch b)
    {
        if (IsActive)
        {
            if (ColumnCount <= 0)
                return;

            for (int i = 0; i < digits.Length; i++)
            {
                // Columns step 9 pixels when WideStride is set and 8 otherwise. AltFrames adds 11
                // to each index, moving past the eleven indices 0 to 10 into a second frame set.
                DrawSprite(
                    b,
                    texture,
                    new Vector2(X + i * (WideStride ? 9 : 8), Y),
                    elements[digits[i] + (AltFrames ? 11 : 0)].Bounds,
                    Color.White);
            }
        }
    }

    private void SetLevel(int value)
    {
        // With no columns the value is dropped, so level keeps its previous value.
        if (ColumnCount == 0)
            return;

        level = value;

        int i;
        if (level < 0)
        {
            digits = new int[ColumnCount];
            for (i = 0; i < digits.Length; i++)
                digits[i] = 10;
            return;
        }

        // A number too long for the columns saturates: 1234 with 3 columns shows 999.
        if (MeasureText(level.ToString(GetInvariantCulture())) > ColumnCount)
        {
            digits = new int[ColumnCount];

            for (i = 0; i < digits.Length; i++)
            {
                digits[i] = 9;
            }
            return;
        }

        digits = ConversionExtensions.ToDigits(level, ColumnCount);
    }

    public LodeRunner.Size TileSize
    {
        get { return elements[0].Size; }
    }

    public bool AltFrames
    {
        get { return altFrames; }
        set { altFrames = value; }
    }

    public bool WideStride
    {
        get { return wideStride; }
        set { wideStride = value; }
    }

    public int ColumnCount
    {
        get { return columnCount; }
        set { columnCount = value; }
    }

    public int Level
    {
        get { return level; }
        set { SetLevel(value); }
    }

    internal static bool ReadFlag(BinaryReader input)
    {
        return input.ReadBoolean();
    }

    internal static int ReadCount(BinaryReader input)
    {
        return input.ReadInt32();
    }

    internal static void DrawSprite(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle? source, Color color)
    {
        spriteBatch.Draw(texture, position, source, color);
    }

    internal static CultureInfo GetInvariantCulture()
    {
        return CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// The text is the invariant-culture form of a non-negative int, so its length is its digit
    /// count.
    /// </summary>
    internal static int MeasureText(string text)
    {
        return text.Length;
    }
}
