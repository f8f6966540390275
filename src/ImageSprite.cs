/*
 * Draws one rectangular region of a texture into the widget's bounds, with the source rectangle,
 * the texture and a tint factor read from a binary stream by LoadState. Scale multiplies the white
 * tint color, so it dims or fades the image rather than resizing it.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class ImageSprite : Widget
{
	private Texture2D texture;
	private Rectangle sourceRect;
	private float scale = 1f;
	public ImageSprite(Game b) : base(b)
	{
	}
	/// <summary>
	/// Fields are read in a fixed order that must match the stream layout. The texture is only
	/// assigned when the source rectangle is non-empty and FrameCount is positive; otherwise it
	/// keeps its old value.
	/// </summary>
	protected internal override void LoadState(BinaryReader b)
	{
		_Qm(b);
		// Skips a block whose byte length is the Int32 just read, counted from the current
		// position.
		b.BaseStream.Seek(b.ReadInt32(), SeekOrigin.Current);
		SourceRect = _d4(b.ReadInt32());
		Rectangle source = SourceRect;
		if (!source.IsEmpty && FrameCount > 0)
		{
			Texture = Content._zgA<Texture2D>(FrameCount, null);
		}
		Scale = b.ReadSingle();
	}
	public override void Draw(DrawContext b)
	{
		if (IsEnabled)
		{
			Rectangle value = SourceRect;
			// An empty source rectangle or a null texture draws nothing, so a sprite that loaded
			// no texture stays invisible.
			if (!value.IsEmpty && Texture != null)
			{
				b.Draw(Texture, Bounds, value, Color.White * Scale);
			}
		}
	}
	public Texture2D Texture
	{
		get
		{
			return texture;
		}
		set
		{
			texture = value;
		}
	}
	public float Scale
	{
		get
		{
			return scale;
		}
		set
		{
			scale = value;
		}
	}
	public Rectangle SourceRect
	{
		get
		{
			return sourceRect;
		}
		set
		{
			sourceRect = value;
		}
	}
}
