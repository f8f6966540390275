/*
 * Holds one sprite's pixel colours, size, name, revision number and texture, and prints as its
 * name.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal struct SpriteData
{
	public Color[] Pixels;

	public uint Revision;

	public short Width;

	public short Height;

	public string Name;

	public Texture2D Texture;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public override string ToString()
	{
		// A null Name falls back to the string from Module.q.
		return Name ?? Module.q<string>(430390219);
	}
}
