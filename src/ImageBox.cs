/*
 * Shows one rectangle of a texture, read from a binary layout, stretched to the component's bounds
 * and faded by Opacity.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

class ImageBox: UiComponent
{
    public ImageBox(Game game)
    : base(game)
    {
    }

    protected internal override void Deserialize(BinaryReader by)
    {
        ReadLayout(by);

        by.BaseStream.Seek(by.ReadInt32(), SeekOrigin.Current);
        SourceBounds = GetItemBounds(by.ReadInt32());

        if (!SourceBounds.IsEmpty)
        {
            // The texture loads only for a non-empty source rectangle and a positive itemCount, so
            // Texture can stay null.
            if (itemCount > 0)
                Texture = loader.Load<Texture2D>(itemCount, null);
        }

	    Opacity = by.ReadSingle();
    }

    public override void Draw(TextSpriteBatch bch)
    {
        if (!IsActive)
            return;

        if (SourceBounds.IsEmpty)
            return;

        // Color.White * Opacity scales all four channels, so 0.5 draws at half strength.
        if (Texture != null)
            bch.Draw(Texture, Bounds, SourceBounds, Color.White * Opacity);
    }

    Texture2D texture;
    public Texture2D Texture
    {
        get { return texture; }
        set { texture = value; }
    }

    float opacity = 1.0F;
    public float Opacity
    {
        get { return opacity; }
        set { opacity = value; }
    }

    Rectangle sourceBounds;
    public Rectangle SourceBounds
    {
        get { return sourceBounds; }
        set { sourceBounds = value; }
    }
}
