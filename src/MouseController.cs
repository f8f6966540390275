using System;
using System.Linq;
using Microsoft.Xna.Framework;

/// <summary>
/// The editor's toolbox as one horizontal bar (the layout of LevelScreen2, skin frame 2), centred
/// on the top or the bottom edge of the screen. Dragging it further than 8 pixels asks the editor
/// to swap back to the vertical toolbox.
/// </summary>
internal sealed class MouseController : GameplayBase
{
	private const int DragThreshold = 8;

	public MouseController(Game game) : base(game)
	{
	}

	protected override void LoadContent()
	{
		this.LoadLayout(960);
		base.LoadContent();
		this.SourceRect = this.GetItemBounds(2);
		this.Width = this.SourceRect.Width;
		this.Height = this.SourceRect.Height;
		// One row, 24 pixels between buttons, from (3, 3); the tile button sits one pixel off.
		int x = 3;
		foreach (ImageWidget button in this.Children.OfType<ImageWidget>())
		{
			button.LocalX = x;
			button.LocalY = 3;
			x += 24;
		}
		this.board.LocalX += 1;
		this.board.LocalY -= 1;
	}

	/// <summary>
	/// Placed by where the pointer is, since the vertical toolbox was dragged there.
	/// </summary>
	public override void Activate()
	{
		base.Activate();
		this.PlaceWithinBounds(-1, this.input.PointerPosition.Y);
	}

	public override void Update(GameTime gameTime)
	{
		base.Update(gameTime);
		// A press that stays within the threshold is a click on a button.
		if (this.IsClosing && (Math.Abs(this.input.PointerPosition.X - this.input.PressPosition.X) > DragThreshold
			|| Math.Abs(this.input.PointerPosition.Y - this.input.PressPosition.Y) > DragThreshold))
		{
			this.NotifyCompleted();
		}
	}

	/// <summary>
	/// The bar sits on the top edge (y 10) when asked for the upper 100 pixels, else on the bottom
	/// edge (y 444); x is always the centre.
	/// </summary>
	public override void PlaceWithinBounds(int x, int y)
	{
		this.LocalX = (DisplayManager.DefaultSize.Width - this.Width) / 2;
		this.LocalY = y >= 0 && y < 100 ? 10 : 444;
		this.Refresh2();
	}

	/// <summary>
	/// The palette opens at the bar's right end, below a bar on the top edge, else above it.
	/// </summary>
	protected override void RefreshPlayer()
	{
		this.player.LocalX = this.LocalX + this.Width - this.player.Width;
		this.player.LocalY = this.LocalY == 10 ? this.LocalY + this.Height + 2 : this.LocalY - this.player.Height - 2;
		this.player.Refresh2();
		base.RefreshPlayer();
	}

	public override bool CanStep
	{
		get
		{
			return false;
		}
	}
}
