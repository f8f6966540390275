/*
 * Handles network events, computes a CRC32 sync checksum over level state and reacts when an exit
 * tile at a grid cell is triggered. It also holds short handlers that mostly set exitRequested or
 * IsPaused, or forward a short tile code as TileTypes. Static pass-throughs wrap XNA, Stopwatch,
 * Random, Path and string calls. Two byte writers append big-endian 16-bit values to a buffer
 * struct passed by ref. The nested TileEntry records a tile's position and, for timed powerups, an
 * animator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
	/// <summary>
	/// If the player has a property keyed by levelName whose boxed value is true, one point is
	/// taken from the session score and no message is shown. Otherwise message 20035 is shown. The
	/// unboxing cast needs the stored value to be a bool, or it throws.
	/// </summary>
	public void RestoreState(PlayerInfo player)
	{
		if (player.TryGetProperty(levelName, out object obj) && (bool)obj)
		{
			session.Score -= 1;
			return;
		}
		this.ShowMessageById(20035);
	}

	/// <summary>
	/// actorNr is read as a NetworkEvent code. Each handled case consumes obj in its own shape: a
	/// byte[] for GameTurn, a boxed uint for SyncChecksum and a boxed ushort for TimingAdjustment.
	/// An unboxing cast to any other type throws. Message breaks out of the switch to the label
	/// code below, and unknown codes are ignored.
	/// </summary>
	public void HandleNetworkMessage(int sender, byte actorNr, object obj)
	{
		LevelScreen.NetworkEvent networkEvent = (LevelScreen.NetworkEvent)actorNr;
		switch (networkEvent)
		{
		case LevelScreen.NetworkEvent.GameTurn:
			this.RegisterActor(new SaveRecord((byte[])obj));
			return;
		case LevelScreen.NetworkEvent.Message:
			break;
		case LevelScreen.NetworkEvent.SyncChecksum:
			this.checksums.Add((uint)obj);
			return;
		case LevelScreen.NetworkEvent.TimingAdjustment:
			this.bestScore = (ushort)obj;
			return;
		default:
			return;
		}
		// Only Message reaches here. The label is tinted with the color of the session tile whose
		// key is the sender number.
		Color color = this.session.FindTileByKey(sender).GetColor();
		this.ShowLabel((string)obj, color, true);
	}

	public void ApplyOptions(PlayerInfo player, Hashtable hashtable)
	{
	}

	/// <summary>
	/// The buffer holds three 16-bit header fields, then an X and a Y per guard, so it is 6 + 4·n
	/// bytes. With 3 guards that is 18 bytes. Each value keeps only its low 16 bits, because
	/// WriteUInt16 drops bits above 15. The write order of seed, level, pending count and guard
	/// coordinates fixes the bytes, so any change here changes the CRC.
	/// </summary>
	public uint ComputeChecksum2()
	{
		LevelScreen.ChecksumBuffer buffer;
		buffer.Data = new byte[6 + this.guards.Count * 4];
		buffer.Offset = 0;
		// ChecksumBuffer is a struct, so it is passed by ref for each write's offset advance to
		// reach the next write.
		LevelScreen.WriteUInt16(this.checksumSeed, ref buffer);
		LevelScreen.WriteUInt16(this.level.Level, ref buffer);
		LevelScreen.WriteUInt16(this.pendingOperations.Count, ref buffer);
		foreach (Actor guard in this.guards)
		{
			LevelScreen.WriteUInt16(guard.Location.X, ref buffer);
			LevelScreen.WriteUInt16(guard.Location.Y, ref buffer);
		}
		return Crc32.ComputeCrc32(buffer.Data);
	}

	private void OnSessionClosed(object sender, EventArgs args)
	{
		this.SetNetworkActive(false);
	}

	private void OnDisconnected(object sender, EventArgs args)
	{
		this.SetNetworkActive(false);
	}

	private void ApplyPause(bool back)
	{
		this.RefreshTileStates(back);
	}

	private void ActivatePlayer(byte pNr)
	{
		this.guards[(int)pNr].ApplyTeleport(true);
	}

	/// <summary>
	/// The short code is cast to TileTypes without a range check, so any short reaches UpdateTiles.
	/// The other short-taking wrappers below do the same.
	/// </summary>
	private void PlaceTile(short tile, byte X, byte Y)
	{
		this.UpdateTiles((TileTypes)tile, X, Y);
	}

	private void RefreshTiles()
	{
		this.ResetEnemies();
	}

	private void SetTileFlag(bool includeLadders, short restoreType)
	{
		this.ApplyModeChange(includeLadders, (TileTypes)restoreType);
	}

	private void ReplaceTile(short oldType, short newType)
	{
		this.ShiftTileCounts((TileTypes)oldType, (TileTypes)newType);
	}

	private void SetScale(decimal newVolume)
	{
		this.ApplyScale(newVolume);
	}

	private void FillTile(short type, byte X, byte Y)
	{
		this.PlaceTile((TileTypes)type, X, Y);
	}

	private void ClearBoard()
	{
		this.ResetGameState();
	}

	/// <summary>
	/// Leaves pause and marks the hero alive together with switching activeLevel, so the new level
	/// starts unpaused and alive.
	/// </summary>
	private void BeginLevel(int levelID)
	{
		this.IsPaused = false;
		this.activeLevel = levelID;
		this.session.IsHeroAlive = true;
	}

	/// <summary>
	/// Raises the count of that tile type by one and revives the hero.
	/// </summary>
	private void SpawnTile(short tileType)
	{
		this.AdjustTileCount((TileTypes)tileType, 1);
		this.session.IsHeroAlive = true;
	}

	/// <summary>
	/// The next level is computed from level.Level, the loaded level, not from activeLevel.
	/// </summary>
	private void AdvanceTurn()
	{
		this.activeLevel = this.level.Level + 1;
		this.deathCount++;
	}

	/// <summary>
	/// Pause is lifted whenever the phase is anything other than ONLINE. While online, IsPaused is
	/// left as it was.
	/// </summary>
	private void OnConnectionChanged(object sender, EventArgs args)
	{
		if (this.session.CurrentPhase != GameMode.ONLINE)
		{
			this.IsPaused = false;
		}
	}

	private void RefreshDisplay(object sender, EventArgs args)
	{
		this.ShowStageBanner();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void CreateTileAt(Point tilePos)
	{
		// The capture carries this screen and the cell, so the frame callbacks OnDoorFrame and
		// OnPortalFrame can act on the same cell later.
		LevelScreen.ExitCapture capture = new LevelScreen.ExitCapture();
		capture.Owner = this;
		capture.Cell = tilePos;
		TileTypes tileTypes = this.level.GetTileAt(capture.Cell.X, capture.Cell.Y);
		switch (tileTypes)
		{
		// Only hidden enemy animators whose position maps to this cell are affected. If
		// level.TileAt(14, x, y) is below 4, the animator plays with true. Otherwise the Solid
		// flag is cleared first and it plays with false.
		case TileTypes.PhazeExit:
			foreach (SpriteAnimator exitTile in this.enemyTiles)
			{
				if (GridHelper.VectorToCell(exitTile.Position) == capture.Cell && !exitTile.Visible)
				{
					if (this.level.TileAt(14, capture.Cell.X, capture.Cell.Y) < 4)
					{
						exitTile.Play(true);
					}
					else
					{
						this.level.ClearTile(TileFlag.Solid, capture.Cell.X, capture.Cell.Y);
						exitTile.Play(false);
					}
				}
			}
			break;
		case TileTypes.LadderExit:
			this.level.PlaceTile(TileTypes.Ladder, capture.Cell.X, capture.Cell.Y);
			break;
		// Both door types loop their animation and fire OnDoorFrame once at frame 12. The early
		// return skips the animator restart and the row-1 portal fill below.
		case TileTypes.ExitDoor:
		case TileTypes.ExitDoorAll:
		{
			SpriteAnimator door = this.activeTiles2[capture.Cell];
			door.Looping = true;
			door.Play(false);
			this.activeTiles2[capture.Cell].OnFrameOnce(12, true, new Action(capture.OnDoorFrame));
			return;
		}
		case TileTypes.ExitToSecret:
			this.level.RefreshTileArea(capture.Cell.X, capture.Cell.Y, false);
			this.level.ClearTile(TileFlag.ExitPortal, capture.Cell.X, capture.Cell.Y);
			break;
		}
		// A character exit door whose animator has stopped gets a fresh animator created under the
		// name "Tile" plus the type name. It starts at frame 15, loops, and calls OnPortalFrame
		// once on reaching frame 15.
		if (TileRegistry.IsCharacterExitDoor(tileTypes) && this.activeTiles2[capture.Cell].Stopped)
		{
			this.activeTiles2[capture.Cell] = TileRegistry.GetRenderer(tileTypes).Create(LevelScreen.FormatString("Tile{0}", tileTypes));
			SpriteAnimator restarted = this.activeTiles2[capture.Cell];
			restarted.StartIndex = 15;
			restarted.Looping = true;
			restarted.Play(false);
			this.activeTiles2[capture.Cell].OnFrameOnce(15, true, new Action(capture.OnPortalFrame));
		}
		// The ExitPortal flag is set only when pendingCount is zero and the cell is on row 1.
		if (this.pendingCount == 0 && capture.Cell.Y == 1)
		{
			this.level.FillTile(TileFlag.ExitPortal, capture.Cell.X, capture.Cell.Y);
		}
	}

	private void ClearBusy()
	{
		this.isBusy = false;
	}

	private void RequestRedraw()
	{
		this.exitRequested = true;
	}

	/// <summary>
	/// If the loader is mid-transition while the session has the key and the hero is dead,
	/// scrolling stops and exitRequested is deferred until input fires OnLoadComplete. In every
	/// other case it is set at once.
	/// </summary>
	private void UpdateLoading()
	{
		if (this.assetLoader.IsTransitioning && this.session.HasKey && !this.session.IsHeroAlive)
		{
			this.assetLoader.StopScrolling();
			this.SubscribeToInput(new Action(this.OnLoadComplete));
			return;
		}
		this.exitRequested = true;
	}

	private void OnLoadComplete()
	{
		this.exitRequested = true;
	}

	private void TryRemoveTile(Point coords)
	{
		// Only gold tiles cause a border update. Any other tile type leaves the level unchanged.
		if (TileRegistry.IsGold(this.level.ReadTileType(coords.X, coords.Y)))
		{
			this.level.UpdateTileBorders(coords.X, coords.Y);
		}
	}

	private void MarkDirty()
	{
		this.exitRequested = true;
	}

	private void ResetReady()
	{
		this.IsPaused = false;
	}

	private void MarkForRedraw()
	{
		this.exitRequested = true;
	}

	private void FlagRedraw()
	{
		this.exitRequested = true;
	}

	private void RaiseChanged()
	{
		this.OnGameStateChanged(this, EventArgs.Empty);
	}

	private void ResetActive()
	{
		this.IsPaused = false;
	}

	private void ClearPaused()
	{
		this.isLoaded = false;
	}

	/// <summary>
	/// Writes the high byte first. For example, 300 (0x012C) becomes 0x01 then 0x2C, and Offset
	/// grows by 2. Two bytes must remain at Offset or the array write throws.
	/// </summary>
	private static void WriteInt16(int data, ref LevelScreen.PacketBuffer buffer)
	{
		buffer.Data[buffer.Offset] = (byte)(data >> 8);
		buffer.Data[buffer.Offset + 1] = (byte)(data & 255);
		buffer.Offset += 2;
	}

	private void InvalidateView()
	{
		this.exitRequested = true;
	}

	private static void WriteUInt16(int data, ref LevelScreen.ChecksumBuffer buffer)
	{
		buffer.Data[buffer.Offset] = (byte)(data >> 8);
		buffer.Data[buffer.Offset + 1] = (byte)(data & 255);
		buffer.Offset += 2;
	}

	/// <summary>
	/// These helpers forward directly to the framework call they wrap and add no checks of their
	/// own.
	/// </summary>
	internal static Delegate CombineDelegates(Delegate first, Delegate second)
	{
		return Delegate.Combine(first, second);
	}

	internal static Delegate RemoveDelegate(Delegate source, Delegate value)
	{
		return Delegate.Remove(source, value);
	}

	internal static void InitializeArray(Array array, RuntimeFieldHandle field)
	{
		RuntimeHelpers.InitializeArray(array, field);
	}

	internal static Stopwatch CreateStopwatch()
	{
		return new Stopwatch();
	}

	internal static GameServiceContainer GetServices(Game game)
	{
		return game.Services;
	}

	internal static Type TypeOf(RuntimeTypeHandle handle)
	{
		return Type.GetTypeFromHandle(handle);
	}

	internal static void AddService(GameServiceContainer services, Type type, object provider)
	{
		services.AddService(type, provider);
	}

	internal static void SetDrawOrder(DrawableGameComponent component, int order)
	{
		component.DrawOrder = order;
	}

	internal static Game GetGame(GameComponent component)
	{
		return component.Game;
	}

	internal static object FindService(GameServiceContainer services, Type type)
	{
		return services.GetService(type);
	}

	internal static void SetEnabled(GameComponent component, bool enabled)
	{
		component.Enabled = enabled;
	}

	internal static void SetVisible(DrawableGameComponent component, bool visible)
	{
		component.Visible = visible;
	}

	/// <summary>
	/// Exposes the base Initialize so code outside an override can run the DrawableGameComponent
	/// setup.
	/// </summary>
	internal void InitializeBase()
	{
		base.Initialize();
	}

	internal static GraphicsDevice GetGraphicsDevice(Game game)
	{
		return game.GraphicsDevice;
	}

	internal static EffectParameterCollection GetEffectParameters(Effect effect)
	{
		return effect.Parameters;
	}

	internal static EffectParameter GetEffectParameter(EffectParameterCollection parameters, string name)
	{
		return parameters[name];
	}

	internal static GraphicsDevice GetDeviceOf(DrawableGameComponent component)
	{
		return component.GraphicsDevice;
	}

	internal static Texture2D CreateTexture(GraphicsDevice device, int width, int height)
	{
		return new Texture2D(device, width, height);
	}

	internal void DisposeBase()
	{
		base.Dispose();
	}

	internal static Stopwatch StartTimer()
	{
		return Stopwatch.StartNew();
	}

	internal static Random CreateRandom(int seed)
	{
		return new Random(seed);
	}

	internal static int NextRandom(Random random)
	{
		return random.Next();
	}

	internal static void StopTimer(Stopwatch stopwatch)
	{
		stopwatch.Stop();
	}

	internal static void RestartTimer(Stopwatch stopwatch)
	{
		stopwatch.Restart();
	}

	internal static void ResetTimer(Stopwatch stopwatch)
	{
		stopwatch.Reset();
	}

	internal static TimeSpan GetElapsedGameTime(GameTime gameTime)
	{
		return gameTime.ElapsedGameTime;
	}

	/// <summary>
	/// maxValue is exclusive. Next(3, 6) yields 3, 4 or 5, and minValue greater than maxValue
	/// throws.
	/// </summary>
	internal static int NextRandomInRange(Random random, int minValue, int maxValue)
	{
		return random.Next(minValue, maxValue);
	}

	internal static int NextRandomBelow(Random random, int maxValue)
	{
		// maxValue is exclusive, so 0 always yields 0 and a negative value throws.
		return random.Next(maxValue);
	}

	internal static int MaxOf(int first, int second)
	{
		return Math.Max(first, second);
	}

	internal static int MinOf(int first, int second)
	{
		return Math.Min(first, second);
	}

	internal static void BeginSprites(SpriteBatch spriteBatch, SpriteSortMode sortMode, BlendState blendState)
	{
		spriteBatch.Begin(sortMode, blendState);
	}

	internal static void EndSprites(SpriteBatch spriteBatch)
	{
		spriteBatch.End();
	}

	internal static void BeginSpritesFull(SpriteBatch spriteBatch, SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect)
	{
		spriteBatch.Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect);
	}

	internal static EffectTechniqueCollection GetTechniques(Effect effect)
	{
		return effect.Techniques;
	}

	internal static EffectTechnique GetTechnique(EffectTechniqueCollection techniques, string name)
	{
		return techniques[name];
	}

	internal static void SetCurrentTechnique(Effect effect, EffectTechnique technique)
	{
		effect.CurrentTechnique = technique;
	}

	/// <summary>
	/// The string == operator compares ordinally and treats two nulls as equal.
	/// </summary>
	internal static bool AreEqual(string first, string second)
	{
		return first == second;
	}

	internal static void SetTextureValue(EffectParameter parameter, Texture texture)
	{
		parameter.SetValue(texture);
	}

	internal static void SetVectorArray(EffectParameter parameter, Vector2[] values)
	{
		parameter.SetValue(values);
	}

	internal static void DrawTexture(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
	{
		spriteBatch.Draw(texture, position, sourceRectangle, color);
	}

	internal static string FormatString(string format, object arg)
	{
		return string.Format(format, arg);
	}

	internal static CultureInfo GetInvariantCulture()
	{
		return CultureInfo.InvariantCulture;
	}

	internal static string Concat(string first, string second)
	{
		return first + second;
	}

	/// <summary>
	/// Math.Round defaults to rounding midpoints to even. RoundTo(2.5, 0) gives 2 and RoundTo(3.5,
	/// 0) gives 4.
	/// </summary>
	internal static double RoundTo(double value, int digits)
	{
		return Math.Round(value, digits);
	}

	internal static string ConcatThree(string first, string second, string third)
	{
		return first + second + third;
	}

	internal static string FormatTwo(string format, object arg0, object arg1)
	{
		return string.Format(format, arg0, arg1);
	}

	/// <summary>
	/// Throws on null, because ToString is called on the value itself.
	/// </summary>
	internal static string ToText(object value)
	{
		return value.ToString();
	}

	internal bool IsEnabled()
	{
		return base.Enabled;
	}

	internal static bool MoveNextItem(IEnumerator enumerator)
	{
		return enumerator.MoveNext();
	}

	internal static void DisposeItem(IDisposable disposable)
	{
		disposable.Dispose();
	}

	internal static GamePadState GetGamePadState(PlayerIndex playerIndex)
	{
		return GamePad.GetState(playerIndex);
	}

	internal static long GetStreamLength(Stream stream)
	{
		return stream.Length;
	}

	internal static int ReadStream(Stream stream, byte[] buffer, int offset, int count)
	{
		return stream.Read(buffer, offset, count);
	}

	/// <summary>
	/// If a later segment is rooted, Path.Combine drops the segments before it.
	/// </summary>
	internal static string CombinePaths(string first, string second, string third)
	{
		return Path.Combine(first, second, third);
	}

	internal static string CombinePath(string first, string second)
	{
		return Path.Combine(first, second);
	}

	internal static CultureInfo GetCurrentCulture()
	{
		return CultureInfo.CurrentCulture;
	}

	internal static string ToUpperCulture(string text, CultureInfo culture)
	{
		return text.ToUpper(culture);
	}

	internal static string GetFileStem(string path)
	{
		return Path.GetFileNameWithoutExtension(path);
	}

	internal static bool IsEmptyString(string text)
	{
		return string.IsNullOrEmpty(text);
	}

	internal static float ClampFloat(float value, float min, float max)
	{
		return MathHelper.Clamp(value, min, max);
	}

	/// <summary>
	/// Enumerable.Average throws InvalidOperationException on an empty sequence.
	/// </summary>
	internal static double AverageOf(IEnumerable<int> values)
	{
		return Enumerable.Average(values);
	}

	internal static StringBuilder CreateBuilder()
	{
		return new StringBuilder();
	}

	internal static StringBuilder AppendLine(StringBuilder builder, string text)
	{
		return builder.AppendLine(text);
	}

	internal static StringBuilder AppendNewLine(StringBuilder builder)
	{
		return builder.AppendLine();
	}

	internal static FileStream OpenFile(string path, FileMode mode, FileAccess access)
	{
		return new FileStream(path, mode, access);
	}

	internal static BinaryWriter CreateWriter(Stream stream)
	{
		return new BinaryWriter(stream);
	}

	internal static void WriteBytes(BinaryWriter writer, byte[] data)
	{
		writer.Write(data);
	}

	internal static void DrawRectangle(SpriteBatch spriteBatch, Texture2D texture, Rectangle destination, Color color)
	{
		spriteBatch.Draw(texture, destination, color);
	}

	/// <summary>
	/// Records a tile's type, its current and previous grid positions, and a current tile type. The
	/// previous position starts equal to the current one. Only timed powerups are queued and get an
	/// animator from CreateDefault; other entries keep a null owner.
	/// </summary>
	private class TileEntry
	{
		public TileEntry(TileTypes type, int x, int y)
		{
			this.tileType = type;
			this.position = new Point(x, y);
			this.previousPosition = this.position;
			if (TileRegistry.IsTimedPowerup(type))
			{
				this.isQueued = true;
				this.owner = TileRegistry.GetRenderer(type).CreateDefault();
			}
		}

		/// <summary>
		/// The IsActive guard keeps non-powerup entries, whose owner is null, from calling Update2.
		/// </summary>
		public void ProcessPending()
		{
			if (!this.IsActive)
			{
				return;
			}
			this.owner.Update2();
		}

		public TileTypes TileType
		{
			get
			{
				return this.tileType;
			}
		}

		public bool IsActive
		{
			get
			{
				return this.isQueued;
			}
		}

		private readonly TileTypes tileType;

		public Point position;

		public Point previousPosition;

		public TileTypes currentTile;

		private readonly bool isQueued;

		public SpriteAnimator owner;
	}
}
