/*
 * Assembles a SpriteAnimator from parts stored under the same Id: a Frame array, a Texture2D, a
 * Rectangle array and a ClipInfo. The Rectangle[] lookup must succeed, or loading stops with
 * ContentLoadException. The frames and texture are read with this asset's own reference, the
 * rectangles and ClipInfo with references returned by _oA.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

internal class SpriteSheetReader : AssetReader
{
	public override string ReaderKey
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return "Microsoft.Xna.Framework.Content.SpriteFontReader";
		}
	}

	public override bool ResetsStreamPosition
	{
		get
		{
			return true;
		}
	}

	public SpriteSheetReader(ContentLoader2 loader) : base(loader)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override object ReadContent(ReadOptions options)
	{
		AssetReference rectanglesId;
		if (!this.Services._oA<Rectangle[]>(this.Header.Id, out rectanglesId))
		{
			throw new ContentLoadException(string.Format("SpriteFont expects a Texture2D with id {0} and priority {1}", this.Header.Label, this.Header.Id));
		}
		Frame[] characters = this.Services._AK<Frame[]>(this.Reader.BaseStream, this.Header);
		Texture2D texture = this.Services._dw<Texture2D>(this.Reader.BaseStream, this.Header, options);
		Rectangle[] rectangles = this.Services._AK<Rectangle[]>(this.Reader.BaseStream, rectanglesId);
		AssetReference id;
		// The return value of this lookup is not checked; id is passed on as the call left it.
		this.Services._oA<ClipInfo>(this.Header.Id, out id);
		ClipInfo metrics = this.Services._AK<ClipInfo>(this.Reader.BaseStream, id);
		return new SpriteAnimator(texture, characters, rectangles, metrics)
		{
			Name = metrics.Name
		};
	}
}
