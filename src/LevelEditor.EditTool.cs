/*
 * Names the level editor's tools as an enum with explicit values from None = 0 to FlipVertically =
 * 14.
 */
using Microsoft.Xna.Framework;

internal partial class LevelEditor : DrawableGameComponent, IUpdatable
{
	private enum EditTool
	{
		None = 0,
		FloodFill = 1,
		Paint = 2,
		Block = 3,
		Line = 4,
		Erase = 5,
		EyeDropper = 6,
		AdjustSettings = 7,
		Undo = 8,
		SelectRegion = 9,
		Cut = 10,
		Copy = 11,
		Paste = 12,
		FlipHorizontally = 13,
		FlipVertically = 14,
	}
}
