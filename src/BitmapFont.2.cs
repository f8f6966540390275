/*
 * Draws and measures text with a sprite-sheet font. Each character maps through a dictionary to an
 * index into parallel lists of glyph rectangles and cropping vectors. DrawText and MeasureText
 * walk a string the same way: they reset at '\n', skip '\r', add a kerning offset for each
 * adjacent pair and advance by the cropping Z value. Ellipsize and WrapLines call MeasureText on
 * candidate strings until one fits a pixel width.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

internal class BitmapFont
{
	private readonly Texture2D _texture;

	/// <summary>
	/// Glyph source rectangles, indexed by each character's position in the constructor's character
	/// list.
	/// </summary>
	private readonly List<Rectangle> _glyphBounds;

	/// <summary>
	/// Per glyph, X is the left offset, Y the vertical offset and Z the horizontal advance.
	/// </summary>
	private readonly List<Vector3> _cropping;

	/// <summary>
	/// Kerning triples made of the first character code, the second character code and the
	/// adjustment.
	/// </summary>
	private readonly List<Vector3> _kerning;

	private readonly Dictionary<char, int> _characterMap;

	private int _lineSpacing;

	private string _text;

	private char? _fallbackChar = '?';

	public BitmapFont(string text, Texture2D texture, List<Rectangle> glyphBounds, List<Vector3> cropping, List<char> characters, int lineSpacing, List<Vector3> kerning)
	{
		Text = text;
		_texture = texture;
		_glyphBounds = glyphBounds;
		_cropping = cropping;
		LineSpacing = lineSpacing;
		_characterMap = new Dictionary<char, int>();
		// Dictionary.Add throws on a duplicate, so each character must appear only once in the
		// list.
		for (int i = 0; i < characters.Count; i++)
		{
			_characterMap.Add(characters[i], i);
		}
		_kerning = kerning;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal void DrawText(TextSpriteBatch spriteBatch, string text, Vector2 position, Color color)
	{
		if (text == null)
		{
			throw new ArgumentNullException("text");
		}
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		float num = position.X;
		float num2 = position.Y;
		int num3 = 0;
		// flag marks the first glyph of a line, whose left cropping offset is ignored. c is the
		// previous character; it starts as a space and is not reset at newlines.
		bool flag = true;
		char c = ' ';
		while (num3 < text.Length)
		{
			char c2 = text[num3];
			if (c2 == '\n')
			{
				flag = true;
				num = position.X;
				num2 += LineSpacing;
			}
			else if (c2 != '\r')
			{
				float num4 = GetKerning(c, c2);
				int num5 = GetCharacterIndex(c2);
				// For example, with the pen at 10, cropping (2, 3, 8) and kerning -1, a glyph that
				// is not first on its line is drawn at x 11, and the pen moves to 17.
				spriteBatch.Draw(_texture, new Vector2(num + (flag ? 0f : _cropping[num5].X) + num4, num2 + _cropping[num5].Y), _glyphBounds[num5], color);
				num = num + _cropping[num5].Z + num4;
				flag = false;
				c = c2;
			}
			num3++;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal void DrawText(TextSpriteBatch spriteBatch, StringBuilder text, Vector2 position, Color color)
	{
		if (text == null)
		{
			throw new ArgumentNullException("text");
		}
		DrawText(spriteBatch, text.ToString(), position, color);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public Vector2 MeasureText(string text)
	{
		if (text == null)
		{
			throw new ArgumentNullException("text");
		}
		if (string.IsNullOrEmpty(text))
		{
			return Vector2.Zero;
		}
		float num = 0f;
		float num2 = 0f;
		// Height starts at one LineSpacing and grows by one per newline. A glyph taller than that
		// running total raises it. Width is the widest line.
		float num3 = LineSpacing;
		char c = ' ';
		int num4 = 0;
		while (num4 < text.Length)
		{
			char c2 = text[num4];
			if (c2 == '\n')
			{
				num = Math.Max(num, num2);
				num3 += LineSpacing;
				num2 = 0f;
			}
			else if (c2 != '\r')
			{
				int num6 = GetCharacterIndex(c2);
				// Uses the same advance as DrawText, which is cropping Z plus kerning, without the
				// left offset.
				num2 += _cropping[num6].Z + GetKerning(c, c2);
				num3 = Math.Max(_glyphBounds[num6].Height, num3);
				c = c2;
			}
			num4++;
		}
		num = Math.Max(num, num2);
		return new Vector2(num, num3);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public Vector2 MeasureText(StringBuilder text)
	{
		if (text == null)
		{
			throw new ArgumentNullException("text");
		}
		return MeasureText(text.ToString());
	}

	public string Ellipsize(string text, int maxWidth, bool addEllipsis = true)
	{
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		string result = text;
		if (maxWidth <= 0)
		{
			return text;
		}
		if (text.Length <= 0)
		{
			return result;
		}
		string original = result;
		if (MeasureText(original).X <= maxWidth)
		{
			return result;
		}
		// Cuts one trailing character at a time and re-measures. If nothing fits, result ends up
		// empty.
		int num = 1;
		while (num <= original.Length)
		{
			result = original.Substring(0, original.Length - num);
			if (MeasureText(result).X <= maxWidth)
			{
				break;
			}
			num++;
		}
		// A trailing whitespace character is dropped before the ellipsis. The ellipsis width is
		// not checked against maxWidth.
		if (result.Length > 0 && char.IsWhiteSpace(result[result.Length - 1]))
		{
			result = result.Remove(result.Length - 1);
		}
		if (addEllipsis)
		{
			result = result + "...";
		}
		return result;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public string[] WrapLines(string text, int maxWidth, bool addEllipsis = true)
	{
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		List<string> list = new List<string>();
		// An empty separator array makes Split break on whitespace. A single word is returned
		// whole, whatever its width.
		string[] array = text.Split(new char[]
		{
		});
		string s = string.Empty;
		string separator = " ";
		if (array.Length == 1)
		{
			return new string[] { array[0] };
		}
		for (int i = 0; i < array.Length; i++)
		{
			string word = array[i];
			// A line is closed once it plus a space reaches maxWidth, or once the next word would
			// make it reach maxWidth. A word too wide for an empty line is emitted alone.
			if (MeasureText(s + separator).X >= maxWidth)
			{
				list.Add(s.Trim());
				s = word;
			}
			else if (MeasureText(s + separator + word).X >= maxWidth)
			{
				if (s == string.Empty)
				{
					list.Add(word);
				}
				else
				{
					list.Add(s.Trim());
					s = word;
				}
			}
			else
			{
				s = s + separator + word;
			}
		}
		list.Add(s.Trim());
		return list.ToArray();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private int GetCharacterIndex(char character)
	{
		int result;
		// Unknown characters use FallbackChar's glyph. With no fallback set, an ArgumentException
		// is thrown.
		if (!_characterMap.TryGetValue(character, out result))
		{
			if (!FallbackChar.HasValue)
			{
				throw new ArgumentException("Character not found in this SpriteFont.", "character");
			}
			result = _characterMap[FallbackChar.Value];
		}
		return result;
	}

	private float GetKerning(char first, char second)
	{
		int num = first;
		int num2 = second;
		foreach (Vector3 current in _kerning)
		{
			// Kerning entries store character codes in X and Y as floats; the first match wins,
			// and the search is linear per character pair.
			if ((int)current.X == num && (int)current.Y == num2)
			{
				return current.Z;
			}
		}
		return 0f;
	}

	public char? FallbackChar
	{
		get
		{
			return this._fallbackChar;
		}
		set
		{
			this._fallbackChar = value;
		}
	}

	public int LineSpacing
	{
		get
		{
			return this._lineSpacing;
		}
		set
		{
			this._lineSpacing = value;
		}
	}

	public string Text
	{
		get
		{
			return this._text;
		}
		set
		{
			this._text = value;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public string GetDisplayText()
	{
		// Returns a fixed placeholder when Text is null or empty.
		if (string.IsNullOrEmpty(this.Text))
		{
			return "<3";
		}
		return this.Text;
	}
}
