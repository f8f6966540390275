/*
 * Holds caption text, an untyped tag and a text color that starts as the grid highlight color.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

class CaptionStyle
{
    public string Text { get; set; } = string.Empty;
    public object Tag;
    public Color TextColor { get; set; } = GridHelper.HighlightColor;
}
