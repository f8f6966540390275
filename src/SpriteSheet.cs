/*
 * Loads one frame rectangle from saved state and, when it is non-empty and FrameCount is positive,
 * requests a texture from Content keyed by FrameCount. Draw then stretches that region of the
 * texture over Bounds before the base drawing. Until LoadState has run, Texture is null and only
 * the base content draws. Reset does nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;

class SpriteSheet : Container
{
    public Texture2D Texture { get; set; }
    public Rectangle SourceRect { get; set; } = Rectangle.Empty;

    public SpriteSheet(Game b)
        : base(b)
    {
    }

    // Load the sprite sheet frame
    protected internal override void LoadState(BinaryReader b)
    {
        // Call Base
        _Qm(b);

        // Seek
        Stream stream = b.BaseStream;
        // The int read here is a byte count from the current position, so that block is skipped
        // unread.
        stream.Seek(b.ReadInt32(), SeekOrigin.Current);

        // Get the SpriteSheet Frame
        SourceRect = _d4(b.ReadInt32());

        Rectangle source = SourceRect;

        if (!source.IsEmpty)
        {
            if (FrameCount > 0)
            {
                // Get the spritesheet texture
                Texture = Content._zgA<Texture2D>(FrameCount, null);
            }
        }
    }

    // Override
    public override void Draw(DrawContext b)
    {
        if (IsEnabled)
        {
            Rectangle source = SourceRect;

            if (!source.IsEmpty)
            {
                if (Texture != null)
                {
                    // Draw the spritesheet frame
                    b.Draw(Texture, Bounds, SourceRect, Color.White);
                }
            }

            // Runs even when no frame was drawn, but only while enabled.
            base.Draw(b);
        }
    }

    // Override
    public override void Reset()
    {
    }
}
