/*
 * Draws and measures text from one texture atlas, one character at a time. The constructor maps
 * each character to its position in parallel lists of source rectangles and glyph offsets; every
 * later lookup goes through GetGlyphIndex, which uses FallbackChar for characters the font lacks.
 * DrawString and MeasureString both skip '\r', start a new line on '\n' and advance by each
 * glyph's Z offset plus kerning. TruncateToWidth and WrapText make their decisions purely from
 * MeasureString widths. The StringBuilder variants convert to a string and delegate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class BitmapFont
{
    /// <summary>
    /// Atlas texture that every glyph is cut from through its source rectangle.
    /// </summary>
    private readonly Texture2D _texture;

    private readonly List<Rectangle> _sourceRectangles;

    /// <summary>
    /// Per glyph: X is a horizontal offset (skipped for the first glyph of a line), Y a vertical
    /// offset and Z the advance to the next glyph.
    /// </summary>
    private readonly List<Vector3> _glyphOffsets;

    /// <summary>
    /// Each entry holds a first glyph index in X, a second glyph index in Y and the kerning amount
    /// in Z.
    /// </summary>
    private readonly List<Vector3> _kerningPairs;

    /// <summary>
    /// Character to index into the parallel lists; built once by the constructor.
    /// </summary>
    private readonly Dictionary<char, int> _glyphIndices;

    private int _lineSpacing;

    private string _text;

    /// <summary>
    /// Used by GetGlyphIndex for unknown characters; null makes unknown characters throw instead.
    /// </summary>
    private char? _fallbackChar = '?';

    /// <summary>
    /// Index i of characters must line up with index i of sourceRectangles and glyphOffsets. The
    /// lists are stored as given, not copied.
    /// </summary>
    public BitmapFont(string text, Texture2D texture, List<Rectangle> sourceRectangles, List<Vector3> glyphOffsets, List<char> characters, int lineSpacing, List<Vector3> kerningPairs)
    {
        Text = text;
        _glyphIndices = new Dictionary<char, int>();
        for (int i = 0; i < characters.Count; i++)
        {
            // Dictionary.Add throws on a duplicate character, so each character may appear only
            // once.
            _glyphIndices.Add(characters[i], i);
        }
        LineSpacing = lineSpacing;
        _texture = texture;
        _sourceRectangles = sourceRectangles;
        _glyphOffsets = glyphOffsets;
        _kerningPairs = kerningPairs;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void DrawString(DrawContext context, string text, Vector2 position, Color color)
    {
        if (text == null)
        {
            throw CreateArgumentNullException(nameof(text));
        }
        if (IsEmpty(text))
        {
            return;
        }
        float y = position.Y;
        float x = position.X;
        bool firstGlyphOfLine = true;
        // A space acts as the left neighbour of the first glyph, so GetKerning looks up ' ' and
        // the font needs a space glyph or a fallback.
        char previous = ' ';
        string source = text;
        for (int i = 0; i < LengthOf(source); i++)
        {
            char current = CharAt(source, i);
            if (current == '\r')
            {
                continue;
            }
            if (current == '\n')
            {
                // Carriage returns are skipped above, so "\r\n" and "\n" give the same single line
                // break. previous is not reset here, so kerning still pairs the last glyph of a
                // line with the first of the next.
                x = position.X;
                y += LineSpacing;
                firstGlyphOfLine = true;
                continue;
            }
            float kerning = GetKerning(previous, current);
            int index = GetGlyphIndex(current);
            // Kerning shifts where this glyph is drawn and, below, is also added to the advance.
            DrawGlyph(context, _texture, new Vector2(x + (firstGlyphOfLine ? 0f : _glyphOffsets[index].X) + kerning, y + _glyphOffsets[index].Y), _sourceRectangles[index], color);
            x += _glyphOffsets[index].Z + kerning;
            firstGlyphOfLine = false;
            previous = current;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void DrawStringBuilder(DrawContext context, StringBuilder text, Vector2 position, Color color)
    {
        if (text == null)
        {
            throw CreateArgumentNullException(nameof(text));
        }
        DrawString(context, ObjectToString(text), position, color);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 MeasureString(string text)
    {
        if (text == null)
        {
            throw CreateArgumentNullException(nameof(text));
        }
        if (IsEmpty(text))
        {
            return Vector2.Zero;
        }
        float lineWidth = 0f;
        float width = 0f;
        // Height starts at one line, grows by LineSpacing per '\n' and is raised to the tallest
        // source rectangle seen. With LineSpacing 20, "ab\ncd" measures 40 high unless a glyph is
        // taller.
        float height = LineSpacing;
        char previous = ' ';
        for (int i = 0; i < LengthOf(text); i++)
        {
            if (CharAt(text, i) == '\r')
            {
                continue;
            }
            if (CharAt(text, i) == '\n')
            {
                // A finished line's width only counts once a '\n' ends it; the final line is
                // folded in after the loop.
                width = MaxFloat(width, lineWidth);
                height += LineSpacing;
                lineWidth = 0f;
                continue;
            }
            int index = GetGlyphIndex(CharAt(text, i));
            // Width sums advances and kerning only; the glyphs' X offsets are not included.
            lineWidth += _glyphOffsets[index].Z + GetKerning(previous, CharAt(text, i));
            previous = CharAt(text, i);
            height = MaxFloat(_sourceRectangles[index].Height, height);
        }
        width = MaxFloat(width, lineWidth);
        return new Vector2(width, height);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 MeasureStringBuilder(StringBuilder builder)
    {
        if (builder == null)
        {
            throw CreateArgumentNullException(nameof(builder));
        }
        return MeasureString(ObjectToString(builder));
    }

    public string TruncateToWidth(string text, int maxWidth, bool addEllipsis = true)
    {
        // Null or empty input returns null, not the input.
        if (IsEmpty(text))
        {
            return null;
        }
        string result = text;
        // A non-positive maxWidth disables truncation and returns the text unchanged.
        if (maxWidth <= 0)
        {
            return text;
        }
        if (LengthOf(text) <= 0)
        {
            return result;
        }
        string source = result;
        if (MeasureString(source).X <= maxWidth)
        {
            return result;
        }
        // Shortens the text one character per pass from the end until a prefix fits.
        for (int cut = 1; cut <= LengthOf(source); cut++)
        {
            result = SubstringOf(source, 0, LengthOf(source) - cut);
            // Once a prefix fits, trailing whitespace is stripped one character at a time. For
            // "Hello world", if "Hello " fits, the space is removed and "Hello..." is returned.
            // The width check is made before the dots are added.
            while (MeasureString(result).X <= maxWidth)
            {
                // An empty prefix always measures zero, so a positive maxWidth always returns here
                // by the last pass at the latest.
                if (LengthOf(result) == 0 || !char.IsWhiteSpace(CharAt(result, LengthOf(result) - 1)))
                {
                    if (addEllipsis)
                    {
                        result = Concat(result, RepeatChar('.', 3));
                    }
                    return result;
                }
                result = RemoveFrom(result, LengthOf(result) - 1);
            }
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string[] WrapText(string text, int maxWidth, bool option = true)
    {
        if (IsEmpty(text))
        {
            return null;
        }
        List<string> lines = new List<string>();
        // An empty separator array makes String.Split break on white-space characters. Consecutive
        // white space yields empty words.
        string[] words = SplitChars(text, Array.Empty<char>());
        string line = string.Empty;
        string separator = " ";
        if (words.Length == 1)
        {
            // A single word is returned as is, even if it is wider than maxWidth.
            return new string[1] { words[0] };
        }
        string[] source = words;
        for (int i = 0; i < source.Length; i++)
        {
            string word = source[i];
            // line begins empty and each word is appended after a separator, so the leading space
            // is only removed by TrimText. Example, with every character 10 wide and maxWidth 50:
            // "ab cd ef" yields "ab" (" ab cd" is 60), then "cd" ("cd ef" is 50, not below 50),
            // then "ef".
            if (MeasureString(Concat(line, separator)).X < maxWidth)
            {
                if (MeasureString(Concat3(line, separator, word)).X >= maxWidth)
                {
                    if (!AreEqual(line, string.Empty))
                    {
                        lines.Add(TrimText(line));
                        line = word;
                    }
                    else
                    {
                        // A word too wide for an empty line becomes its own line. line stays
                        // empty, so the next word starts fresh.
                        lines.Add(word);
                    }
                }
                else
                {
                    line = Concat3(line, separator, word);
                }
            }
            else
            {
                lines.Add(TrimText(line));
                line = word;
            }
        }
        // The last line is always added, even when it is empty.
        lines.Add(TrimText(line));
        return lines.ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int GetGlyphIndex(char character)
    {
        int index;
        if (!_glyphIndices.TryGetValue(character, out index))
        {
            char? fallback = FallbackChar;
            if (!fallback.HasValue)
            {
                // Thrown only when the character is missing and FallbackChar is null.
                throw CreateArgumentException("The character is not available in this font.", nameof(character));
            }
            // The fallback character must itself be in the font, or the dictionary indexer throws.
            index = _glyphIndices[fallback.Value];
        }
        return index;
    }

    private float GetKerning(char first, char second)
    {
        int firstIndex = GetGlyphIndex(first);
        int secondIndex = GetGlyphIndex(second);
        // Linear scan in list order; the first matching pair wins, and no match means zero
        // kerning.
        foreach (Vector3 pair in _kerningPairs)
        {
            // Both characters are resolved through GetGlyphIndex, so unknown characters are kerned
            // as the fallback glyph.
            if (pair.X == firstIndex && pair.Y == secondIndex)
            {
                return pair.Z;
            }
        }
        return 0f;
    }

    internal void VisitGlyphIndices()
    {
        // Enumerates every entry and discards each value; no state changes.
        foreach (KeyValuePair<char, int> entry in _glyphIndices)
        {
            _ = entry.Value;
        }
    }

    public char? FallbackChar
    {
        get => _fallbackChar;
        set => _fallbackChar = value;
    }

    public int LineSpacing
    {
        get => _lineSpacing;
        set => _lineSpacing = value;
    }

    public string Text
    {
        get => _text;
        set => _text = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString() => !IsEmpty(Text) ? Text : "BitmapFont";

    internal static ArgumentNullException CreateArgumentNullException(string name)
    {
        return new ArgumentNullException(name);
    }

    internal static bool IsEmpty(string value)
    {
        return string.IsNullOrEmpty(value);
    }

    internal static char CharAt(string value, int index)
    {
        return value[index];
    }

    internal static void DrawGlyph(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
    {
        // A null source rectangle would draw the whole texture; this class always passes a glyph's
        // rectangle.
        spriteBatch.Draw(texture, position, sourceRectangle, color);
    }

    internal static int LengthOf(string value)
    {
        return value.Length;
    }

    internal static string ObjectToString(object value)
    {
        return value.ToString();
    }

    internal static float MaxFloat(float first, float second)
    {
        return Math.Max(first, second);
    }

    internal static string SubstringOf(string value, int start, int length)
    {
        return value.Substring(start, length);
    }

    internal static string RemoveFrom(string value, int start)
    {
        return value.Remove(start);
    }

    internal static string RepeatChar(char character, int count)
    {
        return new string(character, count);
    }

    internal static string Concat(string first, string second)
    {
        return first + second;
    }

    internal static string[] SplitChars(string value, char[] separators)
    {
        return value.Split(separators);
    }

    internal static string Concat3(string first, string second, string third)
    {
        return first + second + third;
    }

    internal static bool AreEqual(string first, string second)
    {
        return first == second;
    }

    internal static string TrimText(string value)
    {
        return value.Trim();
    }

    internal static ArgumentException CreateArgumentException(string message, string paramName)
    {
        return new ArgumentException(message, paramName);
    }
}
