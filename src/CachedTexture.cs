/*
 * Bundles a Texture2D with its pixel array, size, checksum and name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.CompilerServices;

internal struct CachedTexture
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override string ToString()
	{
		// Falls back to a string from Module.r when Name is null.
		return this.Name ?? Module.r<string>(-1071596350);
	}

	public Color[] Pixels;

	public uint Checksum;

	public short Width;

	public short Height;

	public string Name;

	public Texture2D Texture;
}
