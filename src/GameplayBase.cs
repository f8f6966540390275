/*
 * Pairs a board image widget with a tile palette screen and relays their activity as three events.
 * LoadContent makes image children with a positive Index raise Refreshed, finds the board, hooks
 * both of its activation events, and creates the palette. A palette selection change copies its
 * tileset and selected bounds onto the board and raises Changed. The PressToOpenPartsBin setting
 * decides which board event opens the palette. Subclasses call NotifyCompleted to close and raise
 * Completed. While the palette is active the screen reports itself as disabled.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal abstract class GameplayBase : ScreenBase
{
	/// <summary>
	/// Each accessor swaps the delegate with a compare-exchange loop and retries if another thread
	/// changed the field after it was read, so concurrent subscriptions are not lost.
	/// </summary>
	public event EventHandler<EventArgs> Refreshed
	{
		add
		{
			EventHandler<EventArgs> eventHandler = this.refreshed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.refreshed, (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value), eventHandler);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = this.refreshed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.refreshed, (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value), eventHandler);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Changed
	{
		add
		{
			EventHandler<EventArgs> eventHandler = this.changed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.changed, (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value), eventHandler);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = this.changed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.changed, (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value), eventHandler);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Completed
	{
		add
		{
			EventHandler<EventArgs> eventHandler = this.completed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.completed, (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value), eventHandler);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = this.completed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.completed, (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value), eventHandler);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public GameplayBase(Game game) : base(game)
	{
		this.IsActive = false;
		this.IsActive = false;
	}

	public abstract void PlaceWithinBounds(int x, int y);

	public abstract bool CanStep { get; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		foreach (ImageWidget widget in this.Children.OfType<ImageWidget>())
		{
			if (widget.Index > 0)
			{
				widget.Activated2 += this.OnWidgetActivated;
			}
		}
		// The board is found by a name resolved at runtime, and it must exist here because the
		// handlers below and SetTexture use it without a null check.
		this.board = this.GetControl<ImageWidget>(Module.p<string>(-1232660961));
		this.board.Activated += this.OnBoardActivated;
		this.board.Activated2 += this.OnBoardActivated2;
		// The palette is created only here, so SetTexture, TileType and IsDisabled need
		// LoadContent to have run first.
		this.player = new TilePaletteScreen(this.GameInstance);
		this.player.SelectionChanged += this.OnSelectionChanged;
	}

	public override void Draw(TextSpriteBatch spriteBatch)
	{
		// While another popup is on top, this screen is hidden; it still draws when its own
		// palette is the top dialog.
		if (this.IsActive && (!this.manager.TopDialog.IsPopup || (object)this.manager.TopDialog == (object)this.player))
		{
			base.Draw(spriteBatch);
		}
	}

	public void SetTexture(Texture2D texture)
	{
		this.player.Tileset = texture;
		this.board.Texture = texture;
		// The board's alternate source rectangle shows the palette's selected tile from the same
		// texture.
		this.board.AltSourceRect = this.player.SelectedBounds;
	}

	private void OnSelectionChanged(object sender, EventArgs e)
	{
		this.board.Texture = this.player.Tileset;
		this.board.AltSourceRect = this.player.SelectedBounds;
		// The handler is copied to a local first, so an unsubscribe between the null check and the
		// call cannot make it null.
		EventHandler<EventArgs> eventHandler = this.changed;
		if (eventHandler == null)
		{
			return;
		}
		eventHandler(this, e);
	}

	private void OnBoardActivated(object sender, EventArgs e)
	{
		// This handler and OnBoardActivated2 test the same setting in opposite ways, so each board
		// activation opens the palette through only one of the two events.
		if (SettingsStore.CurrentSettings.PressToOpenPartsBin)
		{
			this.RefreshPlayer();
		}
	}

	private void OnBoardActivated2(object sender, EventArgs e)
	{
		if (!SettingsStore.CurrentSettings.PressToOpenPartsBin)
		{
			this.RefreshPlayer();
		}
	}

	protected virtual void RefreshPlayer()
	{
		// Activation is skipped when the palette is already open, so repeated board activations do
		// not reopen it.
		if (!this.player.IsActive)
		{
			this.player.Activate();
		}
	}

	protected void NotifyCompleted()
	{
		// The screen's own close handling runs before Completed subscribers are told.
		this.OnClosed(this, EventArgs.Empty);
		EventHandler<EventArgs> eventHandler = this.completed;
		if (eventHandler == null)
		{
			return;
		}
		eventHandler(this, EventArgs.Empty);
	}

	public bool IsPlayable
	{
		get
		{
			// Because IsDisabled mirrors the palette's IsActive, the screen is not playable while
			// its palette is open.
			return this.IsActive && !this.IsClosing && !this.IsDisabled;
		}
	}

	public TileTypes TileType
	{
		get
		{
			return this.player.SelectedTileType;
		}
		set
		{
			this.player.SelectedTileType = value;
			// Texture and source rectangle are refreshed here as well, so setting the tile type
			// from code updates the board just as a palette selection does.
			this.board.Texture = this.player.Tileset;
			this.board.AltSourceRect = this.player.SelectedBounds;
		}
	}

	public bool IsDisabled
	{
		get
		{
			return this.player.IsActive;
		}
	}

	private void OnWidgetActivated(object sender, EventArgs e)
	{
		EventHandler<EventArgs> eventHandler = this.refreshed;
		if (eventHandler == null)
		{
			return;
		}
		// The activated widget, not this screen, is passed as sender, so subscribers can tell
		// which child fired.
		eventHandler(sender, e);
	}

	private EventHandler<EventArgs> refreshed;

	private EventHandler<EventArgs> changed;

	private EventHandler<EventArgs> completed;

	protected ImageWidget board;

	protected TilePaletteScreen player;
}
