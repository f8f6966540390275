/*
 * Builds a FramePlayer from up to four separately stored parts of one asset: a background
 * Texture2D, a ClipInfo header, a Frame2 array and a SpriteAnimator. Each part is looked up
 * through _oA and, only when that returns true, read through _AK from the same base stream. A part
 * whose lookup fails stays unset on the player.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class AnimationSetReader : AssetReader
{
	public override string ReaderKey
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return "Microsoft.Xna.Framework.Content.ModelReader";
		}
	}

	public override bool ResetsStreamPosition
	{
		get
		{
			return false;
		}
	}

	public AnimationSetReader(ContentLoader2 loader) : base(loader)
	{
	}

	protected override object ReadContent(ReadOptions options)
	{
		FramePlayer player = new FramePlayer(this.Services.Game);
		AssetReference id;
		player.AssetName = this.Header.Label;
		// The background is looked up under Id minus 10, while the other three parts use Id
		// itself.
		if (this.Services._oA<Texture2D>(this.Header.Id - 10, out id))
		{
			player.Background = this.Services._AK<Texture2D>(this.Reader.BaseStream, id);
		}
		if (this.Services._oA<ClipInfo>(this.Header.Id, out id))
		{
			player.Header = this.Services._AK<ClipInfo>(this.Reader.BaseStream, id);
		}
		if (this.Services._oA<Frame2[]>(this.Header.Id, out id))
		{
			player.Frames = this.Services._AK<Frame2[]>(this.Reader.BaseStream, id);
		}
		if (this.Services._oA<SpriteAnimator>(this.Header.Id, out id))
		{
			player.Renderer = this.Services._AK<SpriteAnimator>(this.Reader.BaseStream, id);
		}
		return player;
	}
}
