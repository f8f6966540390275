/*
 * A concrete gameplay screen that loads layout 960, opens its palette beside itself, and jumps to
 * one side of the board when double-clicked. Once it begins closing, it counts game time and
 * raises Completed after more than 500 ms. A first-refresh flag makes sure the palette is
 * positioned before it is activated for the first time.
 */
using System;
using Microsoft.Xna.Framework;

internal sealed class LevelScreen2 : GameplayBase
{
	public LevelScreen2(Game game) : base(game)
	{
		this.firstRefresh = true;
	}

	protected override void LoadContent()
	{
		// The layout is loaded before base setup builds and wires the children.
		this.LoadLayout(960);
		this.Opened += this.OnOpening;
		this.DoubleClicked += this.OnDoubleClicked;
		base.LoadContent();
	}

	public override void Activate()
	{
		base.Activate();
		// Resetting here keeps a previous closing countdown from shortening the next one.
		this.elapsed = 0f;
	}

	public override void Update(GameTime gameTime)
	{
		base.Update(gameTime);
		if (this.IsClosing)
		{
			// Each frame adds the millisecond part of the elapsed time; at 16 ms per frame, 32
			// frames give 512, which passes 500 and completes.
			this.elapsed += (float)gameTime.ElapsedGameTime.Milliseconds;
			if (this.elapsed > 500f)
			{
				this.elapsed = 0f;
				this.NotifyCompleted();
			}
		}
	}

	private void OnOpening(object sender, EventArgs e)
	{
		Point offset = new Point(78, 74);
		this.player.LocalX = this.LocalX + offset.X;
		this.player.LocalY = this.LocalY + offset.Y;
		// For example, with a default width of 1000, LocalX 800 and a palette width of 200,
		// 800+78+200 = 1078 ≥ 1000, so the palette moves to 800-202 = 598, left of the screen with
		// a 2-pixel gap.
		if (this.LocalX + offset.X + this.player.Width >= DisplayManager.DefaultSize.Width)
		{
			this.player.LocalX = this.LocalX + -(this.player.Width + 2);
		}
		if (this.LocalY + offset.Y + this.player.Height >= DisplayManager.DefaultSize.Height)
		{
			// If the palette would overflow the bottom, it is pinned to the bottom edge instead of
			// moving above the screen.
			this.player.LocalY = DisplayManager.DefaultSize.Height - this.player.Height;
		}
		this.player.Refresh2();
	}

	private void OnDoubleClicked(object sender, EventArgs e)
	{
		if (this.Bounds.Contains(this.input.PointerPosition))
		{
			this.PlaceWithinBounds(-1, -1);
		}
	}

	/// <summary>
	/// A coordinate of -1 asks for automatic placement: the screen goes to the side of the board
	/// nearer its centre, 25 pixels in, and the result is then clamped to the display.
	/// </summary>
	public override void PlaceWithinBounds(int x, int y)
	{
		int halfWidth = DisplayManager.DefaultSize.Width / 2;
		if (DisplayManager.NeedsRefresh)
		{
			halfWidth = (int)(DisplayManager.CurrentDisplayMode.Width / DisplayManager.Scale.X - DisplayManager.Viewport.X / DisplayManager.Scale.Y) / 2;
		}
		bool onRight = this.X + this.Width / 2 + DisplayManager.Offset.X > halfWidth;
		int margin = 25;
		this.LocalX = x;
		this.LocalY = y;
		if (x == -1)
		{
			// The screen sits outside the board only when the side gap is wider than its width
			// plus 15; otherwise it stays inside the board's edge.
			if (DisplayManager.NeedsRefresh && this.Width + 15 < Math.Abs(DisplayManager.Offset.X))
			{
				this.LocalX = (onRight ? (GridHelpers.BoardBounds.Right + margin) : (GridHelpers.BoardBounds.X - this.Width - margin));
			}
			else
			{
				this.LocalX = (onRight ? (GridHelpers.BoardBounds.Right - this.Width - margin) : (GridHelpers.BoardBounds.X + margin));
			}
			x = this.LocalX;
		}
		if (y == -1)
		{
			this.LocalY = GridHelpers.BoardBounds.Y + margin;
			y = this.LocalY;
		}
		if (!DisplayManager.NeedsRefresh)
		{
			// For example, x = -40 clamps to 0 and y beyond the bottom clamps to
			// DefaultSize.Height minus Height; with NeedsRefresh the limits are shifted by
			// DisplayManager.Offset.
			this.LocalX = (int)MathHelper.Clamp(x, 0f, DisplayManager.DefaultSize.Width - this.Width);
			this.LocalY = (int)MathHelper.Clamp(y, 0f, DisplayManager.DefaultSize.Height - this.Height);
		}
		else
		{
			this.LocalX = (int)MathHelper.Clamp(x, -DisplayManager.Offset.X, DisplayManager.DefaultSize.Width + DisplayManager.Offset.X - this.Width);
			this.LocalY = (int)MathHelper.Clamp(y, -DisplayManager.Offset.Y, DisplayManager.DefaultSize.Height + DisplayManager.Offset.Y - this.Height);
		}
		this.Refresh2();
	}

	protected override void RefreshPlayer()
	{
		if (!this.firstRefresh)
		{
			base.RefreshPlayer();
			return;
		}
		// On the first palette open the palette is positioned explicitly, so it is placed before
		// its first activation.
		this.OnOpening(this, EventArgs.Empty);
		this.firstRefresh = false;
		base.RefreshPlayer();
	}

	public override bool CanStep
	{
		get
		{
			return true;
		}
	}

	private float elapsed;

	private bool firstRefresh;
}
