/*
 * Draws one texture region stretched over the component's bounds, with its child components drawn
 * on top. Deserialize reads the layout, skips a block whose length is stored in the stream, then
 * reads an item index whose bounds become the source rectangle. The texture is loaded only when
 * that rectangle is non-empty and itemCount is positive.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


internal class BackgroundSprite : CompositeComponent
{
    private Texture2D _texture;

    private Rectangle _sourceRect;


    public BackgroundSprite(Game game)
        : base(game)
    {
    }


    protected internal override void Deserialize(BinaryReader reader)
    {
        ReadLayout(reader);
        // The skip length is read first and applied from the current position, so the next ReadInt
        // lands on the item index.
        SeekStream(GetStream(reader), ReadInt(reader), SeekOrigin.Current);
        SourceRect = GetItemBounds(ReadInt(reader));
        // When this test fails, Texture keeps whatever it held before, possibly null, and Draw
        // then skips the frame.
        if (!SourceRect.IsEmpty && itemCount > 0)
        {
            // itemCount is the key passed to the loader.
            Texture = loader.Load<Texture2D>(itemCount, null);
        }
    }


    public override void Draw(TextSpriteBatch batch)
    {
        if (IsActive)
        {
            // The frame is drawn only with both a texture and a non-empty source rectangle; the
            // children are drawn over it.
            if (!SourceRect.IsEmpty && Texture != null)
            {
                // The whole source region is scaled to fill Bounds.
                DrawTexture(batch, Texture, Bounds, SourceRect, Color.White);
            }
            base.Draw(batch);
        }
    }


    public override void Configure()
    {
    }


    public Texture2D Texture
    {
        get
        {
            return _texture;
        }

        set
        {
            _texture = value;
        }
    }

    public Rectangle SourceRect
    {
        get
        {
            return _sourceRect;
        }

        set
        {
            _sourceRect = value;
        }
    }

    internal static Stream GetStream(BinaryReader reader)
    {
        return reader.BaseStream;
    }

    internal static int ReadInt(BinaryReader reader)
    {
        return reader.ReadInt32();
    }

    internal static long SeekStream(Stream stream, long offset, SeekOrigin origin)
    {
        return stream.Seek(offset, origin);
    }

    internal static void DrawTexture(SpriteBatch batch, Texture2D texture, Rectangle destination, Rectangle? source, Color color)
    {
        batch.Draw(texture, destination, source, color);
    }
}
