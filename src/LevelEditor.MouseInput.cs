using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal partial class LevelEditor : DrawableGameComponent, IRenderable
{
	/// <summary>
	/// The editor's mouse layer, run each frame while no dialog takes the input; the cursor keys
	/// come first. A press that starts on the board, off the toolbox, with the palette closed and
	/// no block floating, uses the current tool: the left button with the brush, the right button
	/// erasing. Paint and Erase act on each cell the pointer reaches; Line, Block and SelectRegion
	/// show their shape while held and apply it on release; FloodFill, EyeDropper and
	/// AdjustSettings act on the click. What one press changes is one undo batch. Any other press
	/// (isClimbing, also set when the toolboxes swap under a held button) is ignored until the
	/// buttons are released.
	/// </summary>
	private void ProcessInput(GameTime gameTime)
	{
		ProcessEditorKeys();
		bool left = inputState.IsLeftButtonHeld();
		bool right = inputState.IsRightButtonHeld();
		bool onBoard = GridHelpers.BoardBounds.Contains(inputState.PointerPosition);
		if (!left && !right)
		{
			if (isDragging)
			{
				switch (currentTool)
				{
					case EditorTool.FloodFill:
						if (onBoard)
							ApplyEditAtCursor(isWaiting);
						break;
					case EditorTool.EyeDropper:
						if (onBoard)
							UpdateToolFromTile();
						break;
					case EditorTool.AdjustSettings:
						if (onBoard)
							ApplyTileAction(!isWaiting, cursorCell);
						break;
					case EditorTool.Line:
						StepAlongPath();
						break;
					case EditorTool.Block:
						RedrawDirtyRegion();
						break;
					case EditorTool.SelectRegion:
						SelectTilesInRect();
						break;
				}
			}
			isDragging = false;
			isWaiting = false;
			SplitPendingQueue();
			// A window that opens resets the input, so a held button reads as released for a
			// frame; an ignored press ends only when the buttons are really up.
			if (inputState.IsIdle())
				isClimbing = false;
			return;
		}

		if (!isDragging && !isClimbing)
		{
			Point press = inputState.PressPosition;
			isDragging = GridHelpers.BoardBounds.Contains(press) && activeState.IsPlayable && !HasPendingTiles
				&& !(activeState.IsActive && activeState.Bounds.Contains(press));
			isClimbing = !isDragging;
			dragOrigin = Point.Zero;
		}
		if (!isDragging)
			return;

		isWaiting = right;
		switch (currentTool)
		{
			case EditorTool.Paint:
			case EditorTool.Erase:
				// dragOrigin is the cell edited last, so a held pointer edits each cell once.
				if (onBoard && cursorCell != dragOrigin)
				{
					if (right || currentTool == EditorTool.Erase)
						BlastTile(cursorCell);
					else
						PlaceTile(cursorCell, brushTile);
				}
				break;
			case EditorTool.Line:
				ComputePath(inputState.PressPosition, inputState.PointerPosition);
				break;
			case EditorTool.Block:
				dirtyRegion = GetTargetBounds();
				break;
			case EditorTool.SelectRegion:
				SetSelectionRect(GetTargetBounds());
				break;
		}
	}

	private static bool EqualsWith(string a, string b, StringComparison comparison) => string.Equals(a, b, comparison);

	private static string GetFileExtension(string path) => Path.GetExtension(path);

	private static string GetFileStem(string path) => Path.GetFileNameWithoutExtension(path);

	private static bool ContainsText(string text, string part) => text.Contains(part);

	private static string Slice(string text, int start, int length) => text.Substring(start, length);

	private static int IndexOfText(string text, string part, StringComparison comparison) => text.IndexOf(part, comparison);

	private static string CombinePaths(string a, string b, string c) => Path.Combine(a, b, c);

	private static string ConcatFour(string a, string b, string c, string d) => string.Concat(a, b, c, d);

	private static CultureInfo GetInvariantCulture() => CultureInfo.InvariantCulture;

	private static string FormatTextPair(string format, object a, object b) => string.Format(format, a, b);

	private static bool IsDebuggerAttached() => Debugger.IsAttached;

	private static Stopwatch StartStopwatch() => Stopwatch.StartNew();

	private static void StopStopwatch(Stopwatch stopwatch) => stopwatch.Stop();

	private static int MaxInt(int a, int b) => Math.Max(a, b);

	private static int MinInt(int a, int b) => Math.Min(a, b);

	private static float MinFloat(float a, float b) => Math.Min(a, b);

	private static float AbsFloat(float value) => Math.Abs(value);

	private static float ClampFloat(float value, float min, float max) => MathHelper.Clamp(value, min, max);

	private static int NextInRange(Random random, int min, int max) => random.Next(min, max);

	private static int NextInt(Random random) => random.Next();

	private static void SetEnabled(GameComponent component, bool enabled) => component.Enabled = enabled;

	private static void SetVisible(DrawableGameComponent component, bool visible) => component.Visible = visible;

	private static void DrawTexture(TextSpriteBatch batch, Texture2D texture, Vector2 position, Rectangle source, Color color) => batch.Draw(texture, position, source, color);

	/// <summary>Shift+FloodFill: the brush goes on every cell whose top tile is the clicked one.</summary>
	private sealed class BlastContext
	{
		public LevelEditor Owner;

		public LodeRunner.Tiles.TileTypes TargetTileType;

		public void FillMatching(Point cell)
		{
			if (Owner.tileMap.LastTile(cell.X, cell.Y) == TargetTileType)
				Owner.PlaceTile(cell, Owner.brushTile);
		}
	}

	/// <summary>The close prompt: Yes saves (then closes), No closes, Cancel stays.</summary>
	private sealed class RelayOnChange
	{
		public LevelEditor Owner;

		public object Sender;

		public EventArgs Args;

		public void RaiseChanged() => Owner.OnLevelChanged(Sender, Args);

		public void ResetEditor() => Owner.ResetState();

		public void ClearAction() => Owner.pendingAction = null;
	}

	/// <summary>The prompt before opening a set: Yes saves first, No opens at once, Cancel stays.</summary>
	private sealed class LoadDialogHandler
	{
		public LevelEditor Owner;

		public object Sender;

		public EventArgs Args;

		public void RaiseSaved() => Owner.OnLevelChanged(Sender, Args);

		public void UpdateState() => Owner.ReportFailure();

		public void ClearSavedAction() => Owner.pendingAction = null;
	}

	/// <summary>The prompt before a new set: Yes saves first, No starts it at once, Cancel stays.</summary>
	private sealed class NewLevelDialogHandler
	{
		public LevelEditor Owner;

		public object Sender;

		public EventArgs Args;

		public void RaiseReset() => Owner.OnLevelChanged(Sender, Args);

		public void Restart() => Owner.NewLevel();

		public void ClearResetAction() => Owner.pendingAction = null;
	}

	/// <summary>The delete prompt: Yes deletes the current page.</summary>
	private sealed class DeleteDialogHandler
	{
		public LevelEditor Owner;

		public object Sender;

		public EventArgs Args;

		public void RaiseRefresh() => Owner.OnDeletePage(Sender, Args);
	}
}
