/*
 * Extension and helper methods convert between XNA Point, Vector2 and Rectangle values, parse hex
 * strings into opaque colors, split integers into decimal digits, clamp integers and swap the two
 * bytes of a short. The remaining internal methods each wrap one library call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal static class GraphicsExtensions {

    public static Vector2 ToVector2(this Point p) {
        return new Vector2(p.X, p.Y);
    }

    public static Point ToPoint(this Vector2 v) {
        // Casting truncates toward zero, so (2.7, -1.5) becomes (2, -1).
        return new Point((int)v.X, (int)v.Y);
    }

    public static Vector2 TopLeftVector(this Rectangle b) {
        return new Vector2(b.X, b.Y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Color ParseHexColor(this Color color, string str) {
        const string prefix = "0x";
        if (str.StartsWith(prefix, StringComparison.InvariantCulture)) {
            str = str.Remove(0, prefix.Length);
        }
        // Worked example: "0xFF8000" loses its prefix and parses to 16744448, giving R 255, G 128
        // and B 0, with alpha fixed at 255.
        uint num = uint.Parse(str, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        Color result = default;
        // Convert.ToByte throws OverflowException when this quotient exceeds 255, as it does for
        // strings with more than six hex digits.
        result.R = ToByteValue(num / 0x10000);
        result.G = ToByteValue(num / 0x100 % 0x100);
        result.B = (byte)(num % 0x100);
        result.A = (byte)255;
        
        return result;
    }

    public static int[] ToDigitArray(this int number, int minLength = 0) {
        List<int> b = new List<int>();
        if (number != 0) {
            // Digits are inserted at the front so they come out most significant first, so 305
            // gives {3, 0, 5}. A negative number never enters the loop and leaves the list empty
            // before padding.
            while (number > 0) {
                b.Insert(0, number % 10);
                number /= 10;
            }
        }
        else {
            b.Insert(0, 0);
        }
        // Padding zeros go before the digits, so 7 with minLength 3 gives {0, 0, 7}.
        if (b.Count < minLength) {
            int zeros = minLength - b.Count;
            for (int i = 0; i < zeros; i++) {
                b.Insert(0, 0);
            }
        }
        return b.ToArray();
    }

    public static int Clamp(this int y, int minY, int maxY) {
        if (y < minY) {
            y = minY;
        }
        else if (y > maxY) {
            y = maxY;
        }
        return y;
    }

    public static short SwapBytes(this short value) {
        byte[] temp = BitConverter.GetBytes(value);
        // BitConverter returns bytes in machine order, so on a little-endian machine 0x1234 yields
        // {0x34, 0x12} and the result is 0x3412.
        return (short)((temp[0] << 8) + temp[1]);
    }

    internal static bool StartsWithText(string text, string value, StringComparison comparison) {
        return text.StartsWith(value, comparison);
    }

    internal static string RemoveChars(string text, int startIndex, int count) {
        return text.Remove(startIndex, count);
    }

    internal static CultureInfo GetInvariantCulture() {
        return CultureInfo.InvariantCulture;
    }

    internal static byte ToByteValue(uint value) {
        return Convert.ToByte(value);
    }

    internal static byte[] GetShortBytes(short value) {
        return BitConverter.GetBytes(value);
    }
}
