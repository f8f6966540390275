#pragma warning disable 1587

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SDL2;

/// <summary>
/// Classe centrale regroupant les méthodes utilitaires de Loderunn
/// </summary>
static class GridHelpers
{
    public const int Columns = 28;
    public const int Rows = 16;
    public const int TileSize = 22;
    public const int BorderWidth = 11;

    // Rectangle de Loderunn
    public static readonly Rectangle BoardBounds = new Rectangle(12, 53, 616, 352);
    public static Random RandomSource = new Random();

    #region Math
    #region Pixels -> Grid
    /// <summary>
    /// Renvoie la case de la grille ([1..28] ; [1..16]) qui contient une position à l'écran
    /// </summary>
    public static Point ToGridCell(int X, int Y)
    {
        // Notez que les positions valides sont à partir de 1, pas 0.
        // Le but étant qu'en appliquant l'inverse de cette fonction, on retombe sur le même point. ¯\_(ツ)_/¯
        X = (int)Math.Floor(((double)X - BoardBounds.X) / TileSize) + 1;
        // Floor on a double keeps pixels left of or above the board below zero before the clamp.
        // With BoardBounds.X = 12 and TileSize = 22, pixels 12 to 33 give column 1 and pixel 34
        // gives column 2.
        Y = (int)Math.Floor(((double)Y - BoardBounds.Y) / TileSize) + 1;
        // Positions outside the board clamp to the nearest edge cell, so the result always lies in
        // [1..28] × [1..16].
        return new Point(
            (int)MathHelper.Clamp(X, 1, Columns),
            (int)MathHelper.Clamp(Y, 1, Rows)
        );
    }

    /// <summary>
    /// Turns a pixel position (float X, float Y) into a grid cell
    /// </summary>
    public static Point ToGridCell(float X, float Y) { return ToGridCell(new Point((int)X, (int)Y)); }
    /// <summary>
    /// Turns a pixel position into a grid cell
    /// </summary>
    public static Point ToGridCell(Vector2 coordinates) { return ToGridCell(ConversionExtensions.Vector2ToPoint(coordinates)); }
    /// <summary>
    /// Renvoie la case de la grille qui contient un point de l'écran
    /// </summary>
    public static Point ToGridCell(Point coordinates) { return ToGridCell(coordinates.X, coordinates.Y); }
    #endregion

    #region Grid -> Pixels

    /// <summary>
    /// [1..28] ; [1..16] => pixels
    /// </summary>
    /// <returns>Vector2 avec la position à l'écran du coin supérieur gauche de la case</returns>
    public static Vector2 GridCellToPosition(int X, int Y)
    {
        // Cells are 1-based, so cell (1,1) maps to (12,53) and cell (28,16) maps to (606,383).
        X--;
        var vector = new Vector2(
            (BoardBounds.X + (X * TileSize)),
            ((Y - 1) * TileSize) + BoardBounds.Y
        );
        return vector;
    }

    /// <summary>
    /// Transforms a Loderunn grid cell into pixel coordinates
    /// </summary>
    /// <param name="actorPosition">Grid cell</param>
    /// <returns>Vector2 with pixels coordinates</returns>
    public static Vector2 GridCellToPosition(Point actorPosition) { return GridCellToPosition(actorPosition.X, actorPosition.Y); }

    /// <summary>
    /// Float-based grid coordinates => pixels (the values are truncated)
    /// </summary>
    /// <returns>Vector2 with pixels coordinates</returns>
    public static Vector2 GridCellToPosition(float X, float Y) { return GridCellToPosition((int)X, (int)Y); }
    #endregion

    // Renvoie la partie du rectangle source p1 qui reste visible dans p2 une fois dessinée à la position donnée
    // position étant passée par référence (ref Vector2 position), cela modifiera également le vecteur d'origine
    public static Rectangle ClipRectangle(ref Vector2 position, Rectangle p1, Rectangle p2)
    {
        int x = p1.X;
        int y = p1.Y;
        int width = p1.Width;
        int heigth = p1.Height;

        // An empty p2 means no clipping, so the source comes back unchanged and position is
        // untouched.
        if (p2.IsEmpty)
            return new Rectangle(x, y, width, heigth);

        // This is where the source would land on screen. Clipping compares it against p2 in screen
        // space.
        var a2 = new Rectangle((int)position.X, (int)position.Y, p1.Width, p1.Height);

        // Définit le point de départ d'intersection dans p2
        if (a2.Intersects(p2))
        {
            // Trimming the top or left moves both the source start and the draw position by the
            // same amount, so the visible pixels stay in place. For example, position Y = 40 with
            // p2.Top = 53 shifts y and position.Y by 13 and reduces the height by 13.
            if (a2.Top < p2.Top)
            {
                y += (p2.Top - a2.Top);
                heigth -= (p2.Top - a2.Top);
                position.Y += (p2.Top - a2.Top);
            }
            if (a2.Left < p2.Left)
            {
                x += (p2.Left - a2.Left);
                width -= (p2.Left - a2.Left);
                position.X += (p2.Left - a2.Left);
            }
        }
        else
            return Rectangle.Empty;

        // Définit le point d'arrivée de l'intersection
        if (a2.Right > p2.Right)
            width = p2.Right - a2.Left;
        // The right and bottom limits are measured from the unmoved a2, so the top and left trims
        // above are not subtracted a second time here.
        if (a2.Bottom > p2.Bottom)
            heigth = p2.Bottom - a2.Top;

        return new Rectangle(x, y, width, heigth);
    }
    #endregion

    // Renvoie les cases voisines (gauche, droite, haut, bas) qui sont dans la grille
    public static IEnumerable<Point> FloodFill(int column, int row)
    {
        // Neighbours come out in the order left, right, up, down, and cells rejected by
        // Level.IsOutOfBounds2 are skipped.
        if (!Level.IsOutOfBounds2(column - 1, row))
            yield return new Point(column - 1, row);
        if (!Level.IsOutOfBounds2(column + 1, row))
            yield return new Point(column + 1, row);
        if (!Level.IsOutOfBounds2(column, row - 1))
            yield return new Point(column, row - 1);
        if (!Level.IsOutOfBounds2(column, row + 1))
            yield return new Point(column, row + 1);
    }

    #region Colors
    public static readonly Color HighlightColor = new Color(255, 191, 0); // Amber
    #endregion

    public static byte[] StringToBytes(string text, int length = 0)
    {
        byte[] array = null;
        int i = 0;
        //Null check
        if (string.IsNullOrEmpty(text))
            text = string.Empty;
        // A non-zero length cuts the value off or pads it with '\0'
        if (length != 0)
        {
            // A length of 0 leaves the text at its own size.
            if (length < text.Length)
                text = text.Substring(0, length);
            else if (length > text.Length)
                text = text.PadRight(length, '\0');
        }

        array = new byte[text.Length];

        // We take the int value of each character and keep its low byte
        for (; i < text.Length; i++)
        {
            // The byte cast keeps only the low 8 bits, so characters above 255 lose their high
            // bits.
            array[i] = (byte)Convert.ToInt32(text[i]);
        }
        return array;
    }

    #region Lecture & écriture de chaînes sur le flux

    public static string ReadHexString(BinaryReader reader, int count)
    {
        return FormatHexBytes(reader.ReadBytes(count), 0, count);
    }

    // Turns every byte into a character, up to the first zero byte
    public static string FormatHexBytes(byte[] bytes, int fromByte, int count)
    {
        string hexValue = BitConverter.ToString(bytes, fromByte, count);
        if (string.IsNullOrEmpty(hexValue))
            return hexValue;

        string[] parts = hexValue.Split('-');
        string text = string.Empty;
        for (int index = 0; index < parts.Length; index++)
        {
            // Each byte becomes the character with that code point, from 0 to 255. Bytes after the
            // first zero byte are ignored.
            int value = Convert.ToInt32(parts[index], 16);
            if (value == 0)
                break;
            text += char.ConvertFromUtf32(value);
        }
        return text;
    }

    public static void WriteString(string text, BinaryWriter writer, int length = 0)
    {
        writer.Write(StringToBytes(text, length));
    }

    /// <summary>
    /// Writes count random bytes (1..255) to the stream using RandomSource
    /// </summary>
    public static void WriteRandomBytes(BinaryWriter writer, int count)
    {
        int index = 0;
        while (index < count)
        {
            // Next(1, 256) yields values from 1 to 255, so the written bytes are never zero.
            writer.Write((byte)RandomSource.Next(1, 256));
            index++;
        }
    }

    #endregion Lecture & écriture de chaînes sur le flux

    // Copier-coller : première ligne du presse-papier
    public static string ReadClipboardFirstLine()
    {
        var text = SDL.SDL_GetClipboardText();
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        // Only the exact Environment.NewLine sequence ends the first line. Other line breaks stay
        // in the text.
        if (text.Contains(Environment.NewLine))
            text = text.Substring(0, text.IndexOf(Environment.NewLine, StringComparison.InvariantCultureIgnoreCase));
        return text;
    }

    #region Sens
    /// <summary>
    /// Fournit le vecteur de direction correspondant à l'orientation d'un sprite
    /// </summary>
    public static Point EffectsToDirection(SpriteEffects boundary)
    {
        switch (boundary)
        {
            case SpriteEffects.None:
                return new Point(1, 0);
            case SpriteEffects.FlipHorizontally:
                return new Point(-1, 0);
            // Any other flag value, such as FlipVertically, gives no horizontal direction.
            default:
                return Point.Zero;
        }
    }

    // C'est l'inverse de la fonction [sens] qui prend les valeurs renvoyées de la fonction mentionnée.
    public static SpriteEffects DirectionToEffects(Point p)
    {
        // Every point other than (-1, 0), including Point.Zero, maps to None. This is the reverse
        // of EffectsToDirection only for None and FlipHorizontally.
        if (!(p == new Point(-1, 0))) return SpriteEffects.None; else return SpriteEffects.FlipHorizontally;
    }
    #endregion

    #region Content
    /// <summary>
    /// Applies a XOR to every byte with the non-zero bytes of a resource file,
    /// read from the given position (chosen at random when -1) and wrapping around at the end of the file.
    /// </summary>
    /// <param name="data">Bytes to transform in place</param>
    /// <param name="offset">Start position in the file, or -1</param>
    /// <returns>The start position that was used</returns>
    public static int XorBytesWithFile(ref byte[] data, int offset = -1)
    {
        // The key bytes come from a resource file read in a loop. XOR is its own inverse, so
        // calling this again with the returned offset on the same file restores the original
        // bytes.
        using (var stream = File.OpenRead(AssetLoader.GetPath(2)))
        {
            // An offset of -1 picks a random start in [0, Length - 2], because the upper bound of
            // Random.Next is exclusive.
            if (offset == -1)
                offset = RandomSource.Next(0, (int)stream.Length - 1);
            stream.Seek(offset, SeekOrigin.Begin);

            for (int index = 0; index < data.Length; index++)
            {
                // Zero key bytes are skipped, because XOR with zero would leave a data byte
                // unchanged.
                byte key = 0;
                while (key == 0)
                {
                    key = (byte)stream.ReadByte();
                    // The stream wraps to the start right after its last byte is read, so data
                    // longer than the file keeps getting key bytes.
                    if (stream.Position == stream.Length)
                        stream.Seek(0L, SeekOrigin.Begin);
                }
                data[index] = (byte)(data[index] ^ key);
            }
        }
        // The caller must keep this offset to undo the transform when it was chosen at random.
        return offset;
    }
    #endregion
}
