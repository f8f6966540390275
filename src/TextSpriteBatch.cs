/*
 * Extends SpriteBatch with DrawString overloads that take a BitmapFont and pass the text, position
 * and color, along with this batch, to that font's DrawText.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

internal class TextSpriteBatch : SpriteBatch
{
    public TextSpriteBatch(GraphicsDevice GraphicsDevice)
        : base(GraphicsDevice)
    {
       
    }

    public void DrawString(BitmapFont sb, String str, Vector2 pos, Color color)
    {
        sb.DrawText(this, str, pos, color);
    }

    /// <summary>
    /// Same forwarding as the string overload, for text held in a StringBuilder.
    /// </summary>
    public void DrawString(BitmapFont sb, StringBuilder str, Vector2 pos, Color color)
    {
        sb.DrawText(this, str, pos, color);
    }
}
