/*
 * A modal screen for choosing a world theme, a page within it and an optional music track,
 * previewing each choice live. LoadContent wires the buttons and must run before ResetState, which
 * seeds the pending choice (mode, page) and the committed one (LoadedMode, LoadedPage). Clicks,
 * scrolling and page buttons change the pending choice and call ShowPreview, which applies it to
 * the shared ThemeRenderer at once. OnConfirm commits it and raises Changed. OnCancel reloads the
 * committed theme whenever the pending one differs.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class GameplayScreen : ScreenBase
{
	private ThemeRenderer themeRenderer;

	private Texture2D previewTexture;

	private short page;

	private ThemeRenderer.WorldTheme mode;

	private AudioManager.AudioTracks initialTrack;

	private Texture2D overlayTexture;

	private ImageBox previewBox;

	private Rectangle markerSource;

	private Rectangle markerShadowSource;

	private Vector2 markerPosition;

	public event EventHandler<EventArgs> Changed;

	public short LoadedPage
	{
		get
		{
			return this.loadedPage;
		}
		private set
		{
			this.loadedPage = value;
		}
	}

	public ThemeRenderer.WorldTheme LoadedMode
	{
		get
		{
			return this.loadedMode;
		}
		private set
		{
			this.loadedMode = value;
		}
	}

	public AudioManager.AudioTracks CurrentTrack
	{
		get
		{
			return this.currentTrack;
		}
		private set
		{
			this.currentTrack = value;
		}
	}

	private short loadedPage;

	private ThemeRenderer.WorldTheme loadedMode;

	/// <summary>
	/// Holds the theme whose preview texture is loaded; the -1 start and the reset in
	/// OnDoubleClicked make the next ShowPreview load the texture again.
	/// </summary>
	private ThemeRenderer.WorldTheme lastMode = (ThemeRenderer.WorldTheme)(-1);

	private AudioManager.AudioTracks currentTrack;

	public GameplayScreen(Game game)
		: base(game)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		this.themeRenderer = (ThemeRenderer)this.GameInstance.Services.GetService(typeof(ThemeRenderer));
		this.overlayTexture = this.loader.Load<Texture2D>(130, null);
		this.LoadLayout(930);
		Element[] elements = this.loader.Load<Element[]>(930, null);
		// Needs at least two elements: the last gives the marker sprite and the one before it
		// gives its shadow.
		this.markerSource = elements.Last().Bounds;
		this.markerShadowSource = elements[elements.Count() - 2].Bounds;
		this.previewBox = this.GetControl<ImageBox>("shopper");
		this.GetControl<ImageWidget>("1001_002").Activated2 += new EventHandler<EventArgs>(this.OnCancel);
		this.GetControl<ImageWidget>("1001_001").Activated2 += new EventHandler<EventArgs>(this.OnConfirm);
		this.GetControl<ImageWidget>("leave").Activated2 += new EventHandler<EventArgs>(this.OnPreviousPage);
		this.GetControl<ImageWidget>("enter").Activated2 += new EventHandler<EventArgs>(this.OnNextPage);
		foreach (UiComponent gameObject in this.Children)
		{
			// Only widgets whose type is exactly ImageWidget and whose LocalY is 110 or less
			// become theme buttons.
			if (gameObject.GetType() == typeof(ImageWidget) && gameObject.LocalY <= 110)
			{
				((ImageWidget)gameObject).Activated2 += new EventHandler<EventArgs>(this.OnThemeClicked);
				if (gameObject.Index <= 1100)
				{
					gameObject.Tag = true;
				}
			}
		}
		this.DoubleClicked += new EventHandler<EventArgs>(this.OnDoubleClicked);
	}

	public override void Activate()
	{
		// Default selection: Moss theme, page 4, MossCaverns track.
		this.ResetState(ThemeRenderer.WorldTheme.Moss, 4, AudioManager.AudioTracks.MossCaverns);
	}

	public void ResetState(ThemeRenderer.WorldTheme nextPID, short positionID, AudioManager.AudioTracks audioTrackToEnable)
	{
		base.Activate();
		this.page = positionID;
		this.mode = nextPID;
		this.LoadedMode = nextPID;
		this.LoadedPage = positionID;
		this.initialTrack = audioTrackToEnable;
		this.CurrentTrack = audioTrackToEnable;
		// Selection is cleared before the button for the starting theme is focused below.
		this.ResetSelection();
		foreach (ImageWidget button in this.Children.OfType<ImageWidget>())
		{
			if (button.IsChecked)
			{
				if (button.Index == (short)nextPID)
				{
					button.IsFocused = true;
				}
				// A track's value is its button's Index plus 1000, so track 1005 puts the marker
				// on the button with Index 5.
				if (button.Index == (short)this.CurrentTrack - 1000)
				{
					this.markerPosition = new Vector2((float)button.X, (float)button.Y);
				}
			}
		}
		this.ShowPreview(nextPID, positionID);
	}

	public override void Draw(TextSpriteBatch batch)
	{
		void DrawShade(int x, int y, int width, int height)
		{
			batch.Draw(this.overlayTexture, new Rectangle(x, y, width, height), Color.Black * 0.6f);
		}

		if (!this.IsActive)
		{
			return;
		}
		// Four shades darken the areas left of, right of, above and below the board rectangle.
		DrawShade(0, GridHelpers.BoardBounds.Y, GridHelpers.BoardBounds.X, GridHelpers.BoardBounds.Height);
		DrawShade(GridHelpers.BoardBounds.X + GridHelpers.BoardBounds.Width, GridHelpers.BoardBounds.Y, GridHelpers.BoardBounds.X, GridHelpers.BoardBounds.Height);
		DrawShade(0, 0, DisplayManager.DefaultSize.Width, GridHelpers.BoardBounds.Y);
		DrawShade(0, GridHelpers.BoardBounds.Y + GridHelpers.BoardBounds.Height, DisplayManager.DefaultSize.Width, DisplayManager.DefaultSize.Height - GridHelpers.BoardBounds.Y - GridHelpers.BoardBounds.Height);
		base.Draw(batch);
		// The marker is drawn only when the track's numeric value is above 1, with the shadow
		// first so the marker sits on top.
		if ((short)this.CurrentTrack <= 1)
		{
			return;
		}
		batch.Draw(this.TilesTexture, this.markerPosition, this.markerShadowSource, Color.White * 0.4f);
		batch.Draw(this.TilesTexture, this.markerPosition, this.markerSource, Color.White * 0.8f);
	}

	public override void Update(GameTime gameTime)
	{
		if (this.input.IsScrollUp())
		{
			this.OnPreviousPage(null, EventArgs.Empty);
		}
		if (this.input.IsScrollDown())
		{
			this.OnNextPage(null, EventArgs.Empty);
		}
		if (this.input.WasRightClicked())
		{
			foreach (ImageWidget button in this.Children.OfType<ImageWidget>())
			{
				Rectangle bounds = button.Bounds;
				// LoadContent tags only the buttons with an index of 1100 or less, which carry a track.
				if (bounds.Contains(this.input.PointerPosition) && button.IsChecked && true.Equals(button.Tag))
				{
					// A right-click on a tagged button selects its track and moves the marker
					// there; a right-click on the button of the current track sets the track to
					// None.
					if (button.Index != (short)this.CurrentTrack - 1000)
					{
						this.markerPosition = new Vector2((float)button.X, (float)button.Y);
						this.CurrentTrack = (AudioManager.AudioTracks)(short)(button.Index + 1000);
					}
					else
					{
						this.CurrentTrack = AudioManager.AudioTracks.None;
					}
				}
			}
		}
		base.Update(gameTime);
	}

	private void OnConfirm(object of, EventArgs ef)
	{
		this.audio.PlaySound(7001);
		// Commits the pending choice; the screen is removed before Changed is raised.
		this.LoadedMode = this.mode;
		this.LoadedPage = this.page;
		this.manager.Remove(this);
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	private void OnCancel(object of, EventArgs ef)
	{
		this.audio.PlaySound(7002);
		this.manager.Remove(this);
		// ShowPreview has already applied the pending theme to the renderer, so the committed one
		// is loaded again; either branch puts the track back to its starting value.
		if (this.LoadedMode != this.mode || this.LoadedPage != this.page)
		{
			this.themeRenderer.LoadTheme(this.LoadedMode, this.LoadedPage, false);
			this.CurrentTrack = this.initialTrack;
		}
		else if (this.CurrentTrack != this.initialTrack)
		{
			this.CurrentTrack = this.initialTrack;
		}
	}

	private void OnDoubleClicked(object of, EventArgs ef)
	{
		// After the preview texture is unloaded, resetting lastMode makes the next ShowPreview
		// load it again instead of reusing the unloaded texture.
		this.loader.Unload(this.previewTexture);
		this.lastMode = (ThemeRenderer.WorldTheme)(-1);
	}

	private void OnThemeClicked(object of, EventArgs ef)
	{
		this.audio.PlaySound(7000);
		ImageWidget button = of as ImageWidget;
		this.ResetSelection();
		// Buttons above 1100 have no track, so the track becomes None; either way the button's
		// Index becomes the pending theme.
		if (button.Index > 1100)
		{
			this.CurrentTrack = AudioManager.AudioTracks.None;
		}
		else
		{
			button.IsFocused = true;
			this.markerPosition = new Vector2((float)button.X, (float)button.Y);
			this.CurrentTrack = (AudioManager.AudioTracks)(short)(button.Index + 1000);
		}
		this.mode = (ThemeRenderer.WorldTheme)button.Index;
		this.ShowPreview(this.mode, this.page);
	}

	private void OnNextPage(object of, EventArgs ef)
	{
		// Keeps the page within 0 to 8; the preview is refreshed even when the page is already at
		// the limit.
		if (this.page + 1 <= 8)
		{
			this.page++;
		}
		this.ShowPreview(this.mode, this.page);
	}

	private void OnPreviousPage(object of, EventArgs ef)
	{
		if (this.page - 1 >= 0)
		{
			this.page--;
		}
		this.ShowPreview(this.mode, this.page);
	}

	private void ShowPreview(ThemeRenderer.WorldTheme video, int position)
	{
		// The texture is loaded only when the theme changes; a page change only moves the source
		// rectangle.
		if (this.lastMode != video)
		{
			this.previewTexture = this.loader.Load<Texture2D>(ThemeRenderer.GetThemeOffset(video) + 50, new SpriteOptions
			{
				Offset = new Point(54, 0),
				MaskColor = Color.Black,
				DisposeAfterUse = true
			});
			this.lastMode = video;
			this.previewBox.Texture = this.previewTexture;
		}
		// Each page shifts the window 37 pixels right; page 4 shows x 148 to 401.
		this.previewBox.SourceBounds = new Rectangle(position * 37, 0, 253, 84);
		// Applies the theme to the renderer on every call, so the preview is live until it is
		// confirmed or cancelled.
		this.themeRenderer.LoadTheme(video, position, false);
	}
}
