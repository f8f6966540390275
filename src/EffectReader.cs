/*
 * Creates an Effect from the asset's raw bytes and names it after the asset's label.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class EffectReader : AssetReader
{
	public override string ReaderKey
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return "Microsoft.Xna.Framework.Content.EffectReader";
		}
	}

	public override bool ResetsStreamPosition
	{
		get
		{
			return true;
		}
	}

	public EffectReader(ContentLoader2 loader) : base(loader)
	{
	}

	protected override object ReadContent(ReadOptions options)
	{
		// Exactly Header.Size bytes are read from the start offset and passed whole to the Effect
		// constructor together with the game's graphics device.
		Effect effect = new Effect(this.Services.Game.GraphicsDevice, this.Reader.ReadBytes(this.Header.Size));
		effect.Name = this.Header.Label;
		return effect;
	}
}
