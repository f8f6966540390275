/*
 * Small helpers that convert between XNA point, vector and rectangle types, turn a hex colour
 * string into an opaque Color, split an int into decimal digits and swap the two bytes of a short.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.CompilerServices;

static class ConversionExtensions
{
    // Microsoft.Xna.Framework.Point --> Microsoft.Xna.Framework.Vector2
    public static Vector2 PointToVector2(this Point pt)
        => new Vector2(pt.X, pt.Y);

    // Microsoft.Xna.Framework.Vector2 --> Microsoft.Xna.Framework.Point
    public static Point Vector2ToPoint(this Vector2 vec)
        => new Point((int)vec.X, (int)vec.Y);

    // Microsoft.Xna.Framework.Rectangle --> Microsoft.Xna.Framework.Vector2
    public static Vector2 RectangleToVector2(this Rectangle rect)
        => new Vector2
        (
            rect.X,
            rect.Y
        );

    // hex string to color
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Color ParseHexColor(this Color _, string hexColor)
    {
        if (hexColor.StartsWith("#", StringComparison.InvariantCulture))
        {
            hexColor = hexColor.Remove(0, 1);
        }
        // Convert.ToByte below throws OverflowException once a channel passes 255, so input with
        // more than six hex digits fails.
        var hex = uint.Parse(hexColor, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        Color result = new Color();
        // Division and modulo split 0xRRGGBB: "#1E90FF" gives R = 0x1E = 30, G = 0x1E90 % 0x100 =
        // 144, B = 0xFF = 255.
        result.R = Convert.ToByte(hex / 0x010000);
        result.G = Convert.ToByte((hex / 0x000100) % 0x000100);
        result.B = Convert.ToByte((hex / 0x000001) % 0x000100);
        result.A = 255;
        return result;
    }

    // number to array (foreach digit)
    // Example: 123 -> [1, 2, 3]
    public static int[] ToDigits(this int value, int maxLen = 0)
    {
        int zeroes, i;
        List<int> result = new List<int>();

        if (value == 0)
        {
            result.Add(0);
        }
        else
        {
            // Each pass prepends the last digit, so the most significant digit comes first; a
            // negative value skips the loop and leaves the list empty.
            while (value > 0)
            {
                result.Insert(0, value % 10);
                value /= 10;
            }
        }

        // Pads with leading zeros, so 42 with maxLen 4 gives [0, 0, 4, 2]; longer numbers are not
        // cut.
        if (result.Count < maxLen)
        {
            for (zeroes = maxLen - result.Count, i = 0; i < zeroes; i++)
                result.Insert(0, 0);
        }

        return result.ToArray();
    }

    // Switch the bytes (e.g. Big endien vs Little endien)
    // 0x0504 -> 0x0405
    public static short SwapByteOrder(this short _)
    {
        // GetBytes follows the machine's byte order; on little-endian 0x0504 yields [0x04, 0x05],
        // and byte 0 becomes the high byte, giving 0x0405.
        byte[] bendien = BitConverter.GetBytes(_);
        return (short)((bendien[0] << 8) + bendien[1]);
    }
}
