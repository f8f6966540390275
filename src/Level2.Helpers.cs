/*
 * Holds the small private members of the partial Level2 game component. Most are one-line state
 * changes on shared instance fields (exitRequested, Paused, isPending, hasPendingSpawn,
 * currentLevel, state.IsCompleted) or forwards to other Level2 members. ProcessTileAtPoint reacts
 * to the tile type found at a grid cell by swapping tiles, playing cell sprites and changing cell
 * flags. Two writers pack 16-bit values high byte first. Many thin static and instance wrappers
 * expose .NET and XNA calls for stopwatches, services, sprite batches, effects, strings, streams
 * and random numbers. The nested types cache tile entries, fold actor states into flags and carry
 * blast coordinates.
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
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using LodeRunner.Tiles;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
    /// <summary>
    /// Declared as decimal, so any use in float or double arithmetic needs an explicit conversion.
    /// </summary>
    private const decimal DefaultScale = 16m;

    /// <summary>
    /// The short is cast straight to TileTypes, so a value that matches no defined member reaches
    /// OnTileChanged as an undefined enum value.
    /// </summary>
    private void SetTileType(short tileType, byte first, byte second)
    {
        OnTileChanged((TileTypes)tileType, first, second);
    }

    private void CommitRefresh()
    {
        ResetRunners();
    }

    /// <summary>
    /// Unpauses before storing the new index, then marks the state completed.
    /// </summary>
    private void SetCurrentLevel(int levelIndex)
    {
        Paused = false;
        currentLevel = levelIndex;
        state.IsCompleted = true;
    }

    /// <summary>
    /// No tile is placed here: the count for the given type rises by one through AdjustTileCount,
    /// and the state is marked completed.
    /// </summary>
    private void SetTileAndMarkDirty(short tileType)
    {
        AdjustTileCount((TileTypes)tileType, 1);
        state.IsCompleted = true;
    }

    /// <summary>
    /// currentLevel becomes one past the level's revision, so a revision of 4 gives 5.
    /// frameCounter2 is incremented in an unchecked context, so it wraps at int.MaxValue.
    /// </summary>
    private void AdvanceStep()
    {
        currentLevel = level.Revision + 1;
        frameCounter2++;
    }

    /// <summary>
    /// Paused is cleared for every value other than ONLINE, and left as it is when the value is
    /// ONLINE.
    /// </summary>
    private void OnNetworkStateChanged(object sender, EventArgs e)
    {
        if (state.CurrentLevel != ConnectionState.ONLINE)
        {
            Paused = false;
        }
    }

    private void OnRefreshRequested(object sender, EventArgs e)
    {
        RefreshHud();
    }

    /// <summary>
    /// This method and the other Mark* and RequestRedraw members below differ only in name: each
    /// sets exitRequested to true.
    /// </summary>
    private void MarkNeedsRedraw()
    {
        exitRequested = true;
    }

    /// <summary>
    /// Looks up the tile type at the cell and reacts to it. LadderExit becomes a Ladder. Either
    /// exit door plays its sprite and returns early. ExitToSecret is reset and loses its ExitPortal
    /// flag. PhazeExit starts matching effects. The character-exit-door sprite swap and the
    /// first-row portal flag run afterwards for every type except the two exit doors.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessTileAtPoint(Point point)
    {
        TileTypes tileType;
        // The context records the owner and the cell. Method groups such as
        // context.ActivateExitPortal bind to this instance, so it lives on after the method
        // returns for as long as the frame subscriptions hold it.
        ActionContext context = new ActionContext();
        context.Owner = this;
        {
            context.Position = point;
            tileType = level.GetTileTypeAt(context.Position.X, context.Position.Y);

            if (tileType == TileTypes.LadderExit)
            {
                level.PlaceTile(TileTypes.Ladder, context.Position.X, context.Position.Y);
            }
            else
            {
                // This branch returns, so neither the sprite swap below nor the row-1 ExitPortal
                // flag is applied to the two exit door types.
                if ((tileType == TileTypes.ExitDoor) || (tileType == TileTypes.ExitDoorAll))
                {
                    SpriteAnimation doorSprite = cellSprites[context.Position];
                    doorSprite.IsLooping = true;
                    doorSprite.Play(false);
                    // ActivateExitPortal is called through the context when the door sprite
                    // reaches frame 12.
                    cellSprites[context.Position].SubscribeFrame(12, true, context.ActivateExitPortal);
                    return;
                }
                else
                {
                    if (tileType == TileTypes.ExitToSecret)
                    {
                        // The cell is reset before the ExitPortal flag is cleared.
                        level.ResetCell(context.Position.X, context.Position.Y, false);
                        level.ClearCell(TileFlag.ExitPortal, context.Position.X, context.Position.Y);
                    }
                    else
                    {
                        if (tileType == TileTypes.PhazeExit)
                        {
                            // Every effect that is not enabled and whose offset maps to this grid
                            // cell is started, so several effects on one cell all play.
                            foreach (SpriteAnimation effect in activeEffects)
                            {
                                if ((GridHelpers.ToGridCell(effect.Offset) == context.Position) && (!effect.IsEnabled))
                                {
                                    // A value below 4 for the cell starts the effect with true.
                                    // Any other value first clears the cell's Solid flag and then
                                    // starts the effect with false.
                                    if (level.GetTile(14, context.Position.X, context.Position.Y) < 4)
                                    {
                                        effect.Play(true);
                                    }
                                    else
                                    {
                                        level.ClearCell(TileFlag.Solid, context.Position.X, context.Position.Y);
                                        effect.Play(false);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // This runs only while the cell's current sprite is still playing. The sprite is
            // replaced by the renderer's actor named with the prefix plus the enum name, so a tile
            // type X looks up "_3e-X". The new sprite starts at frame 15 and calls
            // ReactivateExitPortal at that frame.
            if (TileRules.IsCharacterExitDoor(tileType) && cellSprites[context.Position].IsPlaying)
            {
                cellSprites[context.Position] = TileRules.GetRenderer(tileType).FindActor("_3e-" + tileType);
                SpriteAnimation cellSprite = cellSprites[context.Position];
                cellSprite.StartFrame = 15;
                cellSprite.IsLooping = true;
                cellSprite.Play(false);
                cellSprites[context.Position].SubscribeFrame(15, true, context.ReactivateExitPortal);
            }

            // Runs after every branch that did not return. With no deaths, any cell in row 1 gets
            // the ExitPortal flag.
            if ((deathCount == 0) && (context.Position.Y == 1))
            {
                level.SetCell(TileFlag.ExitPortal, context.Position.X, context.Position.Y);
            }
        }
    }

    private void ClearPendingFlag()
    {
        hasPendingSpawn = false;
    }

    private void RequestRedraw()
    {
        exitRequested = true;
    }

    /// <summary>
    /// The session is stopped only when it is finished, the state is flipped and the level is not
    /// completed. In that case MarkDirty is handed to RegisterSessionHandler instead of setting the
    /// flag directly. In every other case exitRequested is set at once.
    /// </summary>
    private void UpdateFrame()
    {
        if (gameSession.Finished && state.IsFlipped && !state.IsCompleted)
        {
            gameSession.Stop();
            RegisterSessionHandler(MarkDirty);
        }
        else
        {
            exitRequested = true;
        }
    }

    private void MarkDirty()
    {
        exitRequested = true;
    }

    /// <summary>
    /// Only gold is cleared; any other tile type at the point stays as it is.
    /// </summary>
    private void EraseTileAt(Point point)
    {
        if (TileRules.IsGold(level.GetTileType(point.X, point.Y)))
        {
            level.ClearTile(point.X, point.Y);
        }
    }

    private void MarkSceneDirty()
    {
        exitRequested = true;
    }

    private void ClearSelectionFlag()
    {
        Paused = false;
    }

    private void MarkLayoutDirty()
    {
        exitRequested = true;
    }

    private void MarkCameraDirty()
    {
        exitRequested = true;
    }

    /// <summary>
    /// Calls the next-step handler directly, with this as sender and EventArgs.Empty.
    /// </summary>
    private void RaiseChanged()
    {
        OnNextStepRequested(this, EventArgs.Empty);
    }

    private void ClearHoverFlag()
    {
        Paused = false;
    }

    /// <summary>
    /// Clears isPending; Paused is not touched.
    /// </summary>
    private void ClearPauseFlag()
    {
        isPending = false;
    }

    /// <summary>
    /// Writes the value high byte first and advances Index by two. For example, 0x1234 writes 0x12
    /// then 0x34. Bits above 16 are dropped by the byte casts, so 0x12345 writes 0x23 then 0x45,
    /// and -1 writes 0xFF 0xFF. The ref parameter makes the new Index visible to the caller even if
    /// the writer is a value type.
    /// </summary>
    private void WriteInt16BigEndian(int value, ref BufferWriter writer)
    {
        writer.Data[writer.Index] = (byte)(value >> 8);
        writer.Data[writer.Index + 1] = (byte)(value & 0xff);
        writer.Index += 2;
    }

    private void MarkPanelDirty()
    {
        exitRequested = true;
    }

    /// <summary>
    /// Same packing as WriteInt16BigEndian, but for a ByteSink.
    /// </summary>
    private void WriteInt16Split(int value, ref ByteSink sink)
    {
        sink.Data[sink.Index] = (byte)(value >> 8);
        sink.Data[sink.Index + 1] = (byte)(value & 0xff);
        sink.Index += 2;
    }

    /// <summary>
    /// Delegate.Combine returns the other operand when one is null, and returns null when both are.
    /// </summary>
    internal static Delegate CombineDelegates(Delegate first, Delegate second)
    {
        return Delegate.Combine(first, second);
    }

    /// <summary>
    /// Delegate.Remove returns source unchanged when value is not in its list, and returns null
    /// when removing empties the list.
    /// </summary>
    internal static Delegate RemoveDelegate(Delegate source, Delegate value)
    {
        return Delegate.Remove(source, value);
    }

    /// <summary>
    /// Fills the array from the static data blob that the field handle identifies.
    /// </summary>
    internal static void InitializeArrayFromHandle(Array array, RuntimeFieldHandle handle)
    {
        RuntimeHelpers.InitializeArray(array, handle);
    }

    /// <summary>
    /// The stopwatch returned here is not running, while StartNewStopwatch returns one that is
    /// already timing.
    /// </summary>
    internal static Stopwatch CreateStopwatch()
    {
        return new Stopwatch();
    }

    internal static GameServiceContainer GetServiceContainer(Game game)
    {
        return game.Services;
    }

    internal static Type GetTypeFromHandle(RuntimeTypeHandle handle)
    {
        return Type.GetTypeFromHandle(handle);
    }

    internal static void AddService(GameServiceContainer container, Type type, object provider)
    {
        container.AddService(type, provider);
    }

    internal static void SetDrawOrder(DrawableGameComponent component, int drawOrder)
    {
        component.DrawOrder = drawOrder;
    }

    internal static Game GetGame(GameComponent component)
    {
        return component.Game;
    }

    internal static object GetService(GameServiceContainer container, Type type)
    {
        return container.GetService(type);
    }

    internal void SetComponentEnabled(GameComponent component, bool enabled)
    {
        component.Enabled = enabled;
    }

    internal void SetComponentVisible(DrawableGameComponent component, bool visible)
    {
        component.Visible = visible;
    }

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

    internal static GraphicsDevice GetComponentGraphicsDevice(DrawableGameComponent component)
    {
        return component.GraphicsDevice;
    }

    internal static Texture2D CreateTexture2D(GraphicsDevice device, int width, int height)
    {
        return new Texture2D(device, width, height);
    }

    internal void DisposeBase()
    {
        base.Dispose();
    }

    internal static Stopwatch StartNewStopwatch()
    {
        return Stopwatch.StartNew();
    }

    internal static double FloorValue(double value)
    {
        return Math.Floor(value);
    }

    internal static Random CreateRandom(int seed)
    {
        return new Random(seed);
    }

    internal static void StopStopwatch(Stopwatch stopwatch)
    {
        stopwatch.Stop();
    }

    internal static void RestartStopwatch(Stopwatch stopwatch)
    {
        // Restart zeroes the elapsed time and keeps running; ResetStopwatch below zeroes it and
        // leaves it stopped.
        stopwatch.Restart();
    }

    internal static void ResetStopwatch(Stopwatch stopwatch)
    {
        stopwatch.Reset();
    }

    internal string CombinePathThree(string first, string second, string third)
    {
        return Path.Combine(first, second, third);
    }

    internal CultureInfo GetCurrentCulture()
    {
        return CultureInfo.CurrentCulture;
    }

    /// <summary>
    /// Formats with the current culture; FormatWithProvider lets the caller choose the culture.
    /// </summary>
    internal static string FormatThreeArgs(string format, object arg0, object arg1, object arg2)
    {
        return string.Format(format, arg0, arg1, arg2);
    }

    internal string CombinePath(string first, string second)
    {
        return Path.Combine(first, second);
    }

    internal TimeSpan GetElapsedGameTime(GameTime gameTime)
    {
        return gameTime.ElapsedGameTime;
    }

    internal static TimeSpan GetStopwatchElapsed(Stopwatch stopwatch)
    {
        return stopwatch.Elapsed;
    }

    internal static CultureInfo GetInvariantCulture()
    {
        return CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Math.Round defaults to round-half-to-even, so 2.5 with 0 digits gives 2 and 3.5 gives 4.
    /// digits must be between 0 and 15.
    /// </summary>
    internal static double RoundValue(double value, int digits)
    {
        return Math.Round(value, digits);
    }

    internal static string FormatWithProvider(IFormatProvider provider, string format, object[] args)
    {
        return string.Format(provider, format, args);
    }

    /// <summary>
    /// Computes value1 + (value2 - value1) * amount with no clamping, so (0, 10, 0.25) gives 2.5
    /// and an amount of 2 gives 20.
    /// </summary>
    internal static float LerpValue(float value1, float value2, float amount)
    {
        return MathHelper.Lerp(value1, value2, amount);
    }

    /// <summary>
    /// The upper bound is exclusive: (1, 4) yields 1, 2 or 3. A minValue greater than maxValue
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    internal static int NextInRange(Random random, int minValue, int maxValue)
    {
        return random.Next(minValue, maxValue);
    }

    /// <summary>
    /// Yields 0 up to maxValue - 1. A maxValue of 0 always yields 0, and a negative maxValue
    /// throws.
    /// </summary>
    internal static int NextBelow(Random random, int maxValue)
    {
        return random.Next(maxValue);
    }

    internal static int MaxValue(int first, int second)
    {
        return Math.Max(first, second);
    }

    internal static int MinValue(int first, int second)
    {
        return Math.Min(first, second);
    }

    internal void BeginSprites(SpriteBatch spriteBatch, SpriteSortMode sortMode, BlendState blendState)
    {
        spriteBatch.Begin(sortMode, blendState);
    }

    internal void EndSprites(SpriteBatch spriteBatch)
    {
        spriteBatch.End();
    }

    internal void BeginSpritesFull(SpriteBatch spriteBatch, SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect)
    {
        spriteBatch.Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect);
    }

    internal EffectTechniqueCollection GetTechniques(Effect effect)
    {
        return effect.Techniques;
    }

    internal EffectTechnique GetTechnique(EffectTechniqueCollection techniques, string name)
    {
        return techniques[name];
    }

    internal void SetCurrentTechnique(Effect effect, EffectTechnique technique)
    {
        effect.CurrentTechnique = technique;
    }

    /// <summary>
    /// String == compares contents ordinally, not references, and two nulls compare equal.
    /// </summary>
    internal bool IsSameString(string first, string second)
    {
        return first == second;
    }

    internal void SetTextureParameter(EffectParameter parameter, Texture texture)
    {
        parameter.SetValue(texture);
    }

    internal void SetVector2Parameter(EffectParameter parameter, Vector2[] values)
    {
        parameter.SetValue(values);
    }

    internal void DrawTexture(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
    {
        spriteBatch.Draw(texture, position, sourceRectangle, color);
    }

    internal string FormatOne(string format, object arg0)
    {
        return string.Format(format, arg0);
    }

    internal static string ConcatStrings(string first, string second)
    {
        return first + second;
    }

    internal string ConcatThreeStrings(string first, string second, string third)
    {
        return first + second + third;
    }

    internal string FormatTwo(string format, object arg0, object arg1)
    {
        return string.Format(format, arg0, arg1);
    }

    /// <summary>
    /// Throws NullReferenceException when value is null.
    /// </summary>
    internal string ToText(object value)
    {
        return value.ToString();
    }

    internal bool IsEnabled()
    {
        return base.Enabled;
    }

    internal static bool MoveNextEnumerator(IEnumerator enumerator)
    {
        return enumerator.MoveNext();
    }

    internal void DisposeObject(IDisposable disposable)
    {
        disposable.Dispose();
    }

    internal static GamePadState GetGamePadState(PlayerIndex playerIndex)
    {
        return GamePad.GetState(playerIndex);
    }

    internal long GetStreamLength(Stream stream)
    {
        return stream.Length;
    }

    /// <summary>
    /// May return fewer bytes than requested; 0 means the end of the stream.
    /// </summary>
    internal int ReadStream(Stream stream, byte[] buffer, int offset, int count)
    {
        return stream.Read(buffer, offset, count);
    }

    internal string ToUpperWith(string value, CultureInfo culture)
    {
        return value.ToUpper(culture);
    }

    internal string GetFileNameNoExtension(string path)
    {
        return Path.GetFileNameWithoutExtension(path);
    }

    internal float ClampValue(float value, float min, float max)
    {
        return MathHelper.Clamp(value, min, max);
    }

    /// <summary>
    /// Throws InvalidOperationException for an empty sequence.
    /// </summary>
    internal double AverageOf(IEnumerable<int> values)
    {
        return values.Average();
    }

    internal StringBuilder CreateStringBuilder()
    {
        return new StringBuilder();
    }

    internal StringBuilder AppendLine(StringBuilder builder, string line)
    {
        return builder.AppendLine(line);
    }

    internal StringBuilder AppendNewLine(StringBuilder builder)
    {
        return builder.AppendLine();
    }

    internal int NextAny(Random random)
    {
        return random.Next();
    }

    internal FileStream OpenFileStream(string path, FileMode mode, FileAccess access)
    {
        return new FileStream(path, mode, access);
    }

    internal BinaryWriter CreateBinaryWriter(Stream stream)
    {
        return new BinaryWriter(stream);
    }

    internal void WriteBytes(BinaryWriter writer, byte[] buffer)
    {
        writer.Write(buffer);
    }

    internal bool IsNullOrEmptyString(string value)
    {
        return string.IsNullOrEmpty(value);
    }

    internal void DrawTextureRect(SpriteBatch spriteBatch, Texture2D texture, Rectangle destinationRectangle, Color color)
    {
        spriteBatch.Draw(texture, destinationRectangle, color);
    }

    internal static NotImplementedException CreateNotImplemented()
    {
        return new NotImplementedException();
    }

    /// <summary>
    /// Records a tile's type and origin cell, and Position starts equal to Origin. Only timed
    /// powerups get an animation, taken from their renderer's first actor. For every other type
    /// Animation stays null unless assigned from outside, which is why Update checks HasAnimation
    /// first.
    /// </summary>
    private class CacheEntry
    {
        private readonly TileTypes tileType;
        private readonly bool hasAnimation;
        public Point Origin;
        public Point Position;
        public TileTypes PendingType;
        public SpriteAnimation Animation;

        public CacheEntry(TileTypes tileType, int x, int y)
        {
            this.tileType = tileType;
            Origin = new Point(x, y);

            if (TileRules.IsTimedPowerup(tileType))
            {
                hasAnimation = true;
                Animation = TileRules.GetRenderer(tileType).GetFirstActor();
            }

            Position = Origin;
        }

        public TileTypes TileType
        {
            get
            {
                return tileType;
            }
        }

        public bool HasAnimation
        {
            get
            {
                return hasAnimation;
            }
        }

        public void Update()
        {
            if (HasAnimation)
            {
                Animation.Update2();
            }
        }
    }

    /// <summary>
    /// One instance accumulates results across many Inspect calls. AnyFalling and AnyJackhammer are
    /// only ever set to true, and AllIdle is only ever set to false. A caller therefore needs a
    /// fresh instance per pass, with AllIdle set to true beforehand.
    /// </summary>
    private sealed class ActorFlags
    {
        public bool AnyFalling;
        public bool AnyJackhammer;
        public bool AllIdle;

        /// <summary>
        /// The actor is updated before its state is read, so the flags describe the state after
        /// this update.
        /// </summary>
        internal void Inspect(Actor actor)
        {
            actor.Update();

            // A falling Bungler does not count toward AnyFalling.
            if ((actor.State == Actor.ActorState.Fall) && (actor.TileType != TileTypes.Bungler))
            {
                AnyFalling = true;
            }

            if (actor.State == Actor.ActorState.UseJackhammer)
            {
                AnyJackhammer = true;
            }

            // Clears AllIdle for an actor that cannot move but is busy.
            if ((!actor.CanMove2) && actor.IsBusy)
            {
                AllIdle = false;
            }
        }
    }

    private sealed partial class BlastSpread
    {
        /// <summary>
        /// Ties a blast to its owning level and the tile coordinates it spreads from.
        /// </summary>
        public Level2 Owner;
        public int TileX;
        public int TileY;
    }
}
