using System.Collections.Generic;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// The registered tiles (ThemeRenderer.RegisterTiles fills the table) and the rules that group tile
/// types: actors are 1 to 5, items 10 to 7999 and terrain 8000 and up (see TileTypes). All members
/// are static and share one dictionary with no locking.
/// </summary>
internal static class TileRules
{
	private static readonly Dictionary<TileTypes, Tile> Renderers = new Dictionary<TileTypes, Tile>();

	/// <summary>
	/// Gives every registered tile's animations the theme's new textures.
	/// </summary>
	public static void RefreshTextures(Texture2D texture, Texture2D overlayTexture)
	{
		foreach (Tile value in Renderers.Values)
		{
			value.RefreshTextures(texture, overlayTexture);
		}
	}

	public static void RegisterRenderer(Tile renderer)
	{
		// Dictionary.Add throws ArgumentException if a renderer for the same tile type is already
		// registered, so each type may be registered once.
		Renderers.Add(renderer.TileType, renderer);
	}

	public static bool TryGetRenderer(TileTypes tileType, out Tile renderer)
	{
		return Renderers.TryGetValue(tileType, out renderer);
	}

	public static Tile GetRenderer(TileTypes tileType)
	{
		// Throws KeyNotFoundException for an unregistered type; use TryGetRenderer when the type
		// may be missing.
		return Renderers[tileType];
	}

	public static bool IsBasicTile(TileTypes tileType)
	{
		// Inclusive range 1 to 5; IsSolidBasicTile uses the same range but excludes 5.
		if ((int)tileType >= 1 && (int)tileType <= 5)
		{
			return true;
		}
		return false;
	}

	public static bool IsSolidBasicTile(TileTypes tileType)
	{
		// Upper bound is exclusive, so value 5 is basic but not solid.
		if ((int)tileType >= 1 && (int)tileType < 5)
		{
			return true;
		}
		return false;
	}

	public static bool IsSpecialTile(TileTypes tileType)
	{
		// Special tiles run from 10 up to but not including 8000, where editor-only tiles begin.
		if ((int)tileType >= 10 && (int)tileType < 8000)
		{
			return true;
		}
		return false;
	}

	public static bool IsTimedPowerup(TileTypes tileType)
	{
		// Every gold tile counts as a timed power-up, in addition to the three tool families
		// below.
		if (IsGold(tileType))
		{
			return true;
		}
		switch (tileType)
		{
		case TileTypes.SlimeBucket:
		case TileTypes.SlimeBucketJake:
		case TileTypes.SlimeBucketJane:
		case TileTypes.SlimeBucketWes:
		case TileTypes.SlimeBucketDigmo:
			return true;
		case TileTypes.Jackhammer:
		case TileTypes.JackhammerJake:
		case TileTypes.JackhammerJane:
		case TileTypes.JackhammerWes:
		case TileTypes.JackhammerDigmo:
			return true;
		case TileTypes.BefuddlementGas:
		case TileTypes.BefuddlementGasJake:
		case TileTypes.BefuddlementGasJane:
		case TileTypes.BefuddlementGasWes:
		case TileTypes.BefuddlementGasDigmo:
			return true;
		default:
			return false;
		}
	}

	public static bool IsEditorOnlyTile(TileTypes tileType)
	{
		// Shares the 8000 boundary with IsSpecialTile, so no value is both special and
		// editor-only.
		if ((int)tileType >= 8000)
		{
			return true;
		}
		return false;
	}

	public static bool IsLadder(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.Ladder:
		case TileTypes.LadderBuried:
			return true;
		default:
			return false;
		}
	}

	public static bool IsExitDoor(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.ExitDoor:
		case TileTypes.ExitDoorGreen:
		case TileTypes.ExitDoorRed:
		case TileTypes.ExitDoorWes:
		case TileTypes.ExitDoorJane:
		case TileTypes.ExitDoorJake:
		case TileTypes.ExitDoorOrange:
		case TileTypes.ExitToSecret:
		case TileTypes.ExitDoorAll:
		case TileTypes.ExitDoorDigmo:
			return true;
		}
		return false;
	}

	public static bool IsCharacterExitDoor(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.ExitDoorGreen:
		case TileTypes.ExitDoorRed:
		case TileTypes.ExitDoorWes:
		case TileTypes.ExitDoorJane:
		case TileTypes.ExitDoorJake:
		case TileTypes.ExitDoorOrange:
		case TileTypes.ExitDoorDigmo:
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns true only when door is a character exit door and tileType is the key paired with
	/// that door; generic doors such as ExitDoor, ExitDoorAll and ExitToSecret always give false.
	/// KeyOrange and KeyRed pair with ExitDoorOrange and ExitDoorRed.
	/// </summary>
	public static bool CanOpenExitDoor(TileTypes tileType, TileTypes door)
	{
		if (IsCharacterExitDoor(door))
		{
			switch (tileType)
			{
			case TileTypes.KeyJane:
				return door == TileTypes.ExitDoorJane;
			case TileTypes.KeyGreen:
				return door == TileTypes.ExitDoorGreen;
			case TileTypes.KeyOrange:
				return door == TileTypes.ExitDoorOrange;
			case TileTypes.KeyRed:
				return door == TileTypes.ExitDoorRed;
			case TileTypes.KeyJake:
				return door == TileTypes.ExitDoorJake;
			case TileTypes.KeyWes:
				return door == TileTypes.ExitDoorWes;
			case TileTypes.KeyDigmo:
				return door == TileTypes.ExitDoorDigmo;
			}
		}
		return false;
	}

	public static bool IsSwitchTile(TileTypes tileType)
	{
		// Unsigned-subtraction range check: values below 171 wrap to large numbers, so this is
		// true only for 171 through 177 inclusive.
		if ((uint)(tileType - 171) <= 6u)
		{
			return true;
		}
		return false;
	}

	public static bool IsGold(TileTypes tileType)
	{
		// Matches 141 to 144 inclusive before the named per-character gold values.
		if ((uint)(tileType - 141) <= 3u)
		{
			return true;
		}
		switch (tileType)
		{
		case TileTypes.GoldCoinJake:
		case TileTypes.GoldOreJake:
		case TileTypes.GoldSkullJake:
		case TileTypes.GoldIgnotJake:
		case TileTypes.GoldCoinWes:
		case TileTypes.GoldOreWes:
		case TileTypes.GoldSkullWes:
		case TileTypes.GoldIgnotWes:
		case TileTypes.GoldCoinJane:
		case TileTypes.GoldOreJane:
		case TileTypes.GoldSkullJane:
		case TileTypes.GoldIgnotJane:
		case TileTypes.GoldCoinDigmo:
		case TileTypes.GoldOreDigmo:
		case TileTypes.GoldSkullDigmo:
		case TileTypes.GoldIgnotDigmo:
			return true;
		default:
			return false;
		}
	}

	public static bool IsKeyCompatible(TileTypes tileType)
	{
		// Matches 145 to 149 inclusive; KeyJane and KeyDigmo are listed separately, so they need
		// not fall in that range.
		if ((uint)(tileType - 145) <= 4u)
		{
			return true;
		}
		switch (tileType)
		{
		case TileTypes.KeyJane:
		case TileTypes.KeyDigmo:
			return true;
		default:
			return false;
		}
	}

	public static bool IsAnyBomb(TileTypes tileType)
	{
		if (!IsBomb(tileType))
		{
			return IsBigBomb(tileType);
		}
		return true;
	}

	public static bool IsBomb(TileTypes tileType)
	{
		// Covers 1210 to 1217 inclusive by the same wrap-around trick, then the named bomb values
		// below.
		if ((uint)(tileType - 1210) <= 7u)
		{
			return true;
		}
		switch (tileType)
		{
		case TileTypes.Bomb:
		case TileTypes.BombJake:
		case TileTypes.BombJane:
		case TileTypes.BombWes:
		case TileTypes.BombDigmo:
		case TileTypes.BombPreLit:
		case TileTypes.BombRegen:
		case TileTypes.BombRegenJake:
		case TileTypes.BombRegenWes:
			return true;
		}
		return false;
	}

	public static bool IsBigBomb(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.BombBig:
		case TileTypes.BombBigJake:
		case TileTypes.BombBigJane:
		case TileTypes.BombBigWes:
		case TileTypes.BombBigDigmo:
			return true;
		default:
			return false;
		}
	}

	public static bool IsSpecialBlock(TileTypes tileType)
	{
		// True for 127 to 129 and for 1210 to 1217, both inclusive; the second range is the same
		// one IsBomb tests first.
		if ((uint)(tileType - 127) <= 2u || (uint)(tileType - 1210) <= 7u)
		{
			return true;
		}
		return false;
	}

	public static bool IsBunglerRange(TileTypes tileType)
	{
		// True only for 1213 to 1217 inclusive, a sub-range of the one IsBomb and IsSpecialBlock
		// test.
		if ((uint)(tileType - 1213) <= 4u)
		{
			return true;
		}
		return false;
	}

	public static bool IsTraversable(TileTypes tileType)
	{
		// Tests run in order but any match returns true, so the order does not affect the result.
		if (IsBasicTile(tileType))
		{
			return true;
		}
		if (IsSpecialBlock(tileType))
		{
			return true;
		}
		if (IsExitDoor(tileType))
		{
			return true;
		}
		switch (tileType)
		{
		case TileTypes.BunglerEntryDoor:
		case TileTypes.LadderExit:
			return true;
		}
		return false;
	}

	public static bool IsToolTile(TileTypes tileType)
	{
		// Pick axes, snares and big bombs count as tools; ordinary bombs from IsBomb do not.
		if (!IsKeyCompatible(tileType) && !IsSnare(tileType) && !IsJackhammer(tileType) && !IsPickAxe(tileType) && !IsSlimeBucket(tileType) && !IsBefuddlementGas(tileType))
		{
			return IsBigBomb(tileType);
		}
		return true;
	}

	public static bool IsJackhammer(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.Jackhammer:
		case TileTypes.JackhammerJake:
		case TileTypes.JackhammerJane:
		case TileTypes.JackhammerWes:
		case TileTypes.JackhammerDigmo:
			return true;
		}
		return false;
	}

	public static bool IsSlimeBucket(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.SlimeBucket:
		case TileTypes.SlimeBucketJake:
		case TileTypes.SlimeBucketJane:
		case TileTypes.SlimeBucketWes:
		case TileTypes.SlimeBucketDigmo:
			return true;
		}
		return false;
	}

	public static bool IsPickAxe(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.PickAxe:
		case TileTypes.PickAxeJake:
		case TileTypes.PickAxeJane:
		case TileTypes.PickAxeWes:
		case TileTypes.PickAxeDigmo:
			return true;
		}
		return false;
	}

	public static bool IsSnare(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.Snare:
		case TileTypes.SnareJake:
		case TileTypes.SnareJane:
		case TileTypes.SnareWes:
		case TileTypes.SnareDigmo:
			return true;
		}
		return false;
	}

	public static bool IsBefuddlementGas(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.BefuddlementGas:
		case TileTypes.BefuddlementGasJake:
		case TileTypes.BefuddlementGasJane:
		case TileTypes.BefuddlementGasWes:
		case TileTypes.BefuddlementGasDigmo:
			return true;
		}
		return false;
	}

	public static bool IsBlocking(TileTypes tileType)
	{
		switch (tileType)
		{
		case TileTypes.Phaze:
		case TileTypes.Goo:
		case TileTypes.Solid:
		case TileTypes.Blastable:
		case TileTypes.PhazeExit:
			return true;
		}
		return false;
	}

	public static bool IsActiveTrigger(TileTypes tileType)
	{
		// Three unsigned range checks, each inclusive: 3 to 4, 175 to 177, and 1211 to 1217; the
		// switch below adds named cases outside these ranges.
		if ((uint)(tileType - 3) <= 1u || (uint)(tileType - 175) <= 2u || (uint)(tileType - 1211) <= 6u)
		{
			return true;
		}
		switch (tileType)
		{
		case TileTypes.KeyJane:
		case TileTypes.GoldCoinJane:
		case TileTypes.GoldOreJane:
		case TileTypes.GoldSkullJane:
		case TileTypes.GoldIgnotJane:
		case TileTypes.KeyDigmo:
		case TileTypes.GoldCoinDigmo:
		case TileTypes.GoldOreDigmo:
		case TileTypes.GoldSkullDigmo:
		case TileTypes.GoldIgnotDigmo:
			return true;
		case TileTypes.BombJane:
		case TileTypes.SnareJane:
		case TileTypes.SlimeBucketJane:
		case TileTypes.JackhammerJane:
		case TileTypes.PickAxeJane:
		case TileTypes.BefuddlementGasJane:
		case TileTypes.BombBigJane:
		case TileTypes.BombDigmo:
		case TileTypes.SnareDigmo:
		case TileTypes.SlimeBucketDigmo:
		case TileTypes.JackhammerDigmo:
		case TileTypes.PickAxeDigmo:
		case TileTypes.BefuddlementGasDigmo:
		case TileTypes.BombBigDigmo:
			return true;
		case TileTypes.PhazeExit:
		case TileTypes.ExitDoorJane:
		case TileTypes.ExitDoorAll:
		case TileTypes.ExitToSecret:
		case TileTypes.ExitDoorDigmo:
			return true;
		}
		return false;
	}
}
