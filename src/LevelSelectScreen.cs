/*
 * Runs a modal level picker over the play area, where the player browses a biome and stage,
 * previews them live, and then confirms or cancels. LoadLevel seeds both the committed values
 * (Stage, LevelId, Track) and the pending selection. The biome buttons, the stage buttons, the
 * keyboard and clicks in Update change only the pending selection and the preview. Confirm copies
 * the pending values into the committed properties and raises LevelChanged. Cancel reloads the
 * committed level's tile textures if they differ and restores the original track.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Draws a dimmed frame around the play area so the tile map behind it shows the previewed level.
/// </summary>
internal class LevelSelectScreen : DraggablePanel
{
	public event EventHandler<EventArgs> LevelChanged;

	public LevelSelectScreen(Game game) : base(game)
	{
	}

	public short Stage
	{
		get
		{
			return this._stage;
		}
		private set
		{
			this._stage = value;
		}
	}

	public TileMapRenderer2.Biome LevelId
	{
		get
		{
			return this._levelId;
		}
		private set
		{
			this._levelId = value;
		}
	}

	public AudioManager.AudioTracks Track
	{
		get
		{
			return this._track;
		}
		private set
		{
			this._track = value;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void OnInitialize()
	{
		// The shared tile map is reused here, so every preview change redraws the real playfield.
		this._tileMap = (TileMapRenderer2)base.Game.Services.GetService(typeof(TileMapRenderer2));
		this._shadeTexture = Content.Load<Texture2D>(130, null);
		LoadResource(930);
		Frame[] array = Content.Load<Frame[]>(930, null);
		// The last frame of resource 930 is the marker and the second to last is its shadow, so
		// the array needs at least two entries.
		this._markerFrame = array.Last<Frame>().Region;
		this._markerShadowFrame = array[array.Count<Frame>() - 2].Region;
		this._preview = base.FindChild<ImageSprite>("shopper");
		this.FindChild<Button>("coin_up").Ticked += this.OnCancelTicked;
		this.FindChild<Button>("coin_down").Ticked += this.OnConfirmTicked;
		this.FindChild<Button>("leave").Ticked += this.PreviousStage;
		this.FindChild<Button>("enter").Ticked += this.NextStage;
		// Only buttons with RelativeY up to 110 get the biome handler. Of those, only Ids up to
		// 1100 get Tag set to true, which Update reads as clickable for the music marker.
		foreach (Widget child in this.children)
		{
			if (child.GetType() == typeof(Button) && child.RelativeY <= 110)
			{
				((Button)child).Ticked += this.OnBiomeButtonTicked;
				if (child.Id <= 1100)
				{
					child.Tag = true;
				}
			}
		}
		// Hooks Hidden so the preview texture is released whenever the panel is hidden.
		this.Hidden += this.OnHidden;
	}

	public override void Uninitialize()
	{
		// Resets the panel to Moss, stage 4 and the MossCaverns track through LoadLevel.
		this.LoadLevel(TileMapRenderer2.Biome.Moss, 4, AudioManager.AudioTracks.MossCaverns);
	}

	/// <summary>
	/// Sets the committed values and the pending ones to the same level, and stores the track that
	/// cancel restores.
	/// </summary>
	public void LoadLevel(TileMapRenderer2.Biome biome, short stage, AudioManager.AudioTracks track)
	{
		base.Uninitialize();
		this.Stage = stage;
		this.LevelId = biome;
		this.Track = track;
		this._originalTrack = track;
		this._selectedStage = stage;
		this._selectedBiome = biome;
		this.ResetBusyFlags();
		foreach (Button button in this.children.OfType<Button>())
		{
			if (button.IsLocked)
			{
				if (button.Id == (short)biome)
				{
					button.IsBusy = true;
				}
				// Track values sit 1000 above button Ids, so a track of 1005 places the marker on
				// the button with Id 5.
				if (button.Id == (short)this.Track - 1000)
				{
					this._markerPosition = new Vector2((float)button.PositionX, (float)button.PositionY);
				}
			}
		}
		// Loads the preview texture and the tile map textures for the starting level.
		this.ShowPreview(biome, stage);
	}

	public override void Draw(DrawContext context)
	{
		void DrawShade(int x, int y, int width, int height)
		{
			context.Draw(this._shadeTexture, new Rectangle(x, y, width, height), Color.Black * 0.6f);
		}

		if (!this.IsEnabled)
		{
			return;
		}
		// The left and right strips are each PlayArea.X wide, then come the strips above and below
		// the play area.
		DrawShade(0, GridHelper.PlayArea.Y, GridHelper.PlayArea.X, GridHelper.PlayArea.Height);
		DrawShade(GridHelper.PlayArea.X + GridHelper.PlayArea.Width, GridHelper.PlayArea.Y, GridHelper.PlayArea.X, GridHelper.PlayArea.Height);
		DrawShade(0, 0, ScreenManager2.DesignSize.Width, GridHelper.PlayArea.Y);
		DrawShade(0, GridHelper.PlayArea.Y + GridHelper.PlayArea.Height, ScreenManager2.DesignSize.Width, ScreenManager2.DesignSize.Height - GridHelper.PlayArea.Y - GridHelper.PlayArea.Height);
		base.Draw(context);
		// The marker and its shadow are drawn only for track values above 1.
		if ((short)this.Track > 1)
		{
			context.Draw(this.Skin, this._markerPosition, new Rectangle?(this._markerShadowFrame), Color.White * 0.4f);
			context.Draw(this.Skin, this._markerPosition, new Rectangle?(this._markerFrame), Color.White * 0.8f);
		}
	}

	public override void Update(GameTime gameTime)
	{
		if (Input.IsPreviousPressed())
		{
			this.PreviousStage(null, EventArgs.Empty);
		}
		if (Input.IsNextPressed())
		{
			this.NextStage(null, EventArgs.Empty);
		}
		if (Input.IsClicked())
		{
			foreach (Button button in this.children.OfType<Button>())
			{
				// Clicking a locked button that has the tag toggles the music. Clicking the
				// current track's button sets Track to None. Clicking any other moves the marker
				// there and sets Track to Id + 1000.
				if (button.Bounds.Contains(Input.MousePosition) && button.IsLocked && (bool)button.Tag)
				{
					if (button.Id == (short)this.Track - 1000)
					{
						this.Track = AudioManager.AudioTracks.None;
					}
					else
					{
						this._markerPosition = new Vector2((float)button.PositionX, (float)button.PositionY);
						this.Track = (AudioManager.AudioTracks)((short)button.Id + 1000);
					}
				}
			}
		}
		base.Update(gameTime);
	}

	private void OnConfirmTicked(object sender, EventArgs e)
	{
		Audio.PlaySound(7001);
		// Commits the pending selection before removing the panel, so LevelChanged handlers read
		// the new LevelId and Stage.
		this.LevelId = this._selectedBiome;
		this.Stage = this._selectedStage;
		Scene.Remove(this);
		EventHandler<EventArgs> handler = this.LevelChanged;
		if (handler == null)
		{
			return;
		}
		handler(this, EventArgs.Empty);
	}

	private void OnCancelTicked(object sender, EventArgs e)
	{
		Audio.PlaySound(7002);
		Scene.Remove(this);
		// The preview loaded the pending level into the tile map, so the committed one is reloaded
		// when the two differ.
		if (this.Stage != this._selectedStage || this.LevelId != this._selectedBiome)
		{
			this._tileMap.LoadTextures(this.LevelId, this.Stage, false);
		}
		if (this.Track != this._originalTrack)
		{
			this.Track = this._originalTrack;
		}
	}

	private void OnHidden(object sender, EventArgs e)
	{
		Content.Unload(this._previewTexture);
		// -1 means nothing is loaded, so the next ShowPreview reloads the texture.
		this._loadedBiome = (TileMapRenderer2.Biome)(-1);
	}

	private void OnBiomeButtonTicked(object sender, EventArgs e)
	{
		Audio.PlaySound(7000);
		Button button = sender as Button;
		this.ResetBusyFlags();
		// Ids up to 1100 carry a track, set to Id + 1000 with the marker moved to the button.
		// Other Ids set Track to None. In both cases the Id becomes the pending biome.
		if (button.Id <= 1100)
		{
			button.IsBusy = true;
			this._markerPosition = new Vector2((float)button.PositionX, (float)button.PositionY);
			this.Track = (AudioManager.AudioTracks)((short)button.Id + 1000);
		}
		else
		{
			this.Track = AudioManager.AudioTracks.None;
		}
		this._selectedBiome = (TileMapRenderer2.Biome)((short)button.Id);
		this.ShowPreview(this._selectedBiome, this._selectedStage);
	}

	private void NextStage(object sender, EventArgs e)
	{
		// Keeps the stage at 8 or below. At 8 the call still refreshes the preview.
		if (this._selectedStage + 1 <= 8)
		{
			this._selectedStage++;
		}
		this.ShowPreview(this._selectedBiome, this._selectedStage);
	}

	private void PreviousStage(object sender, EventArgs e)
	{
		// Keeps the stage at 0 or above.
		if (this._selectedStage - 1 >= 0)
		{
			this._selectedStage--;
		}
		this.ShowPreview(this._selectedBiome, this._selectedStage);
	}

	private void ShowPreview(TileMapRenderer2.Biome biome, int stage)
	{
		// The strip texture is reloaded only when the biome changes. Stage changes only move the
		// source rectangle.
		if (this._loadedBiome != biome)
		{
			this._previewTexture = Content.Load<Texture2D>(TileMapRenderer2.GetBiomeOffset(biome) + 50, new LoadOptions
			{
				Offset = new Point(54, 0),
				ColorKey = Color.Black,
				UseColorKey = true
			});
			this._preview.Texture = this._previewTexture;
			this._loadedBiome = biome;
		}
		// Stages sit 37 pixels apart along the strip, so stage 2 shows the 253×84 region starting
		// at x 74.
		this._preview.SourceRect = new Rectangle(stage * 37, 0, 253, 84);
		this._tileMap.LoadTextures(biome, stage, false);
	}

	private TileMapRenderer2 _tileMap;

	private Texture2D _previewTexture;

	/// <summary>
	/// Starts at -1 so the first ShowPreview always loads a texture.
	/// </summary>
	private TileMapRenderer2.Biome _loadedBiome = (TileMapRenderer2.Biome)(-1);

	private short _stage;

	private TileMapRenderer2.Biome _levelId;

	private AudioManager.AudioTracks _track;

	private Texture2D _shadeTexture;

	private ImageSprite _preview;

	private Rectangle _markerFrame;

	private Rectangle _markerShadowFrame;

	private Vector2 _markerPosition;

	/// <summary>
	/// The pending stage and biome change while browsing. Stage and LevelId change only on confirm.
	/// </summary>
	private short _selectedStage;

	private TileMapRenderer2.Biome _selectedBiome;

	private AudioManager.AudioTracks _originalTrack;
}
