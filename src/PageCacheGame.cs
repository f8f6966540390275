/*
 * A toolbar screen that turns button clicks into events. Each click handler goes through
 * RaiseRequest, which plays a sound, raises CancelRequested and then the button's own request
 * event. Update watches a 32-pixel strip along the bottom edge while the left button is pressed
 * and swaps pairs of controls when the pointer enters or leaves it. SetLevel and SetToggleState
 * let the owner push state in. Both depend on LoadContent having run first, since it loads the
 * layout and fills levelMap.
 */
using Microsoft.Xna.Framework;
using System;
using System.Runtime.CompilerServices;

internal class PageCacheGame : ScreenBase
{
    /// <summary>
    /// Assigned only in LoadContent and null until then, so calling SetLevel before LoadContent
    /// throws a NullReferenceException.
    /// </summary>
    private LevelTileMap levelMap;

    /// <summary>
    /// Reset at the start of every Update, so it only reflects a press in the current frame.
    /// </summary>
    private bool isHovered;

    public event EventHandler<EventArgs> ClearRequested;

    public event EventHandler<EventArgs> SaveRequested;

    public event EventHandler<EventArgs> LoadRequested;

    public event EventHandler<EventArgs> ExportRequested;

    public event EventHandler<EventArgs> ImportRequested;

    public event EventHandler<EventArgs> RefreshRequested;

    public event EventHandler<EventArgs> ZoomInRequested;

    public event EventHandler<EventArgs> ZoomOutRequested;

    public event EventHandler<EventArgs> PanLeftRequested;

    public event EventHandler<EventArgs> PanRightRequested;

    public event EventHandler<EventArgs> PanUpRequested;

    public event EventHandler<EventArgs> PanDownRequested;

    public event EventHandler<EventArgs> RotateRequested;

    public event EventHandler<EventArgs> FlipRequested;

    public event EventHandler<EventArgs> ResetRequested;

    public event EventHandler<EventArgs> UndoRequested;

    public event EventHandler<EventArgs> RedoRequested;

    public event EventHandler<EventArgs> SelectAllRequested;

    /// <summary>
    /// No button is wired to this directly; RaiseRequest raises it ahead of every other request
    /// event, so its listeners see each click first.
    /// </summary>
    public event EventHandler<EventArgs> CancelRequested;

	/// <summary>
	/// Remembers which side of the control pairs was last shown, so the swaps in Update run once
	/// per enter or leave rather than every frame. Starting at true makes the first Update without
	/// a press in the strip run the not-hovered swaps.
	/// </summary>
	private bool hoverShown = true;

	public PageCacheGame(Game game)
		: base(game)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		// Layout 950 is loaded before controls are looked up; the panel starts hidden and inactive at
		// the end of OnLoad, so a caller must show it.
		this.LoadLayout(950);
		this.GetControl<ImageWidget>(Module.r<string>(-1906722447)).Activated2 += new EventHandler<EventArgs>(OnClearClicked);
		this.GetControl<ImageWidget>(Module.r<string>(2302710)).Activated2 += new EventHandler<EventArgs>(OnSaveClicked);
		this.GetControl<ImageWidget>(Module.p<string>(44662054)).Activated2 += new EventHandler<EventArgs>(OnLoadClicked);
		this.GetControl<ImageWidget>(Module.p<string>(1908879282)).Activated2 += new EventHandler<EventArgs>(OnExportClicked);
		this.GetControl<ImageWidget>(Module.p<string>(26492875)).Activated2 += new EventHandler<EventArgs>(OnImportClicked);
		this.GetControl<ImageWidget>(Module.q<string>(-1208859804)).Activated2 += new EventHandler<EventArgs>(OnRefreshClicked);
		// This lookup key is reused in the swaps in Update, so this button's visibility and
		// activity follow the hover state; the redo button below shares a key the same way.
		this.GetControl<ImageWidget>(Module.q<string>(521804949)).Activated2 += new EventHandler<EventArgs>(OnZoomInClicked);
		this.GetControl<ImageWidget>(Module.p<string>(-905615739)).Activated2 += new EventHandler<EventArgs>(OnPanLeftClicked);
		this.GetControl<ImageWidget>(Module.o<string>(-639183433)).Activated2 += new EventHandler<EventArgs>(OnZoomOutClicked);
		this.GetControl<ImageWidget>(Module.q<string>(478481218)).Activated2 += new EventHandler<EventArgs>(OnPanRightClicked);
		this.GetControl<ImageWidget>(Module.o<string>(-872423793)).Activated2 += new EventHandler<EventArgs>(OnPanUpClicked);
		this.GetControl<ImageWidget>(Module.n<string>(1930348259)).Activated2 += new EventHandler<EventArgs>(OnPanDownClicked);
		this.GetControl<ImageWidget>(Module.p<string>(1561472687)).Activated2 += new EventHandler<EventArgs>(OnRotateClicked);
		this.GetControl<ImageWidget>(Module.q<string>(841943661)).Activated2 += new EventHandler<EventArgs>(OnRotateAltClicked);
		this.GetControl<ImageWidget>(Module.o<string>(2091401115)).Activated2 += new EventHandler<EventArgs>(OnFlipClicked);
		this.GetControl<ImageWidget>(Module.n<string>(-1159640249)).Activated2 += new EventHandler<EventArgs>(OnResetClicked);
		levelMap = this.GetControl<LevelTileMap>(Module.o<string>(-241002485));
		this.GetControl<ImageWidget>(Module.r<string>(-1750012168)).Activated2 += new EventHandler<EventArgs>(OnUndoClicked);
		this.GetControl<ImageWidget>(Module.o<string>(-1421374807)).Activated2 += new EventHandler<EventArgs>(OnRedoClicked);
		this.GetControl<ImageWidget>(Module.r<string>(692933589)).Activated2 += new EventHandler<EventArgs>(OnSelectAllClicked);
		IsVisible = false;
		IsActive = false;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public override void Update(GameTime gameTime)
	{
		base.Update(gameTime);
		isHovered = false;
		if (input.WasLeftClicked() || input.IsLeftButtonHeld())
		{
			// The strip spans the panel's full width and its last 32 pixels of height. A panel at
			// X=100, Y=50, Width=300, Height=200 gives (100, 218, 300, 32), covering y from 218 to
			// 249.
			Rectangle rect = new Rectangle(X, Y + Height - 32, Width, 32);
			isHovered = rect.Contains(input.PointerPosition);
		}
		if (!isHovered)
		{
			if (hoverShown)
			{
				hoverShown = false;
				ShowAndHide(Module.q<string>(-1935784690), Module.n<string>(422340483));
				ShowAndHide(Module.q<string>(1782294355), Module.q<string>(991980296));
				ShowAndHide(Module.q<string>(521804949), Module.q<string>(-1615645978));
				ShowAndHide(Module.o<string>(-1421374807), Module.q<string>(707871261));
			}
		}
		else if (!hoverShown)
		{
			hoverShown = true;
			ShowAndHide(Module.n<string>(422340483), Module.n<string>(1006336638));
			ShowAndHide(Module.q<string>(991980296), Module.q<string>(1782294355));
			ShowAndHide(Module.q<string>(-1615645978), Module.q<string>(521804949));
			ShowAndHide(Module.o<string>(-219746702), Module.o<string>(-1421374807));
		}
	}

	/// <summary>
	/// Passes the value straight to the tile map and does no range check of its own.
	/// </summary>
	public void SetLevel(int level)
	{
		levelMap.Level = level;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetToggleState(bool enabled)
	{
		if (enabled)
		{
			ShowAndHide(Module.o<string>(-1887855527), Module.n<string>(1967334737));
		}
		else
		{
			// The hidden key here matches the rotate button wired in LoadContent, so passing false
			// hides and deactivates that button.
			ShowAndHide(Module.o<string>(-1812470494), Module.p<string>(1561472687));
		}
	}

	/// <summary>
	/// Takes the event's delegate as read by the calling click handler, so subscribers added later
	/// are not included in this call. The sound plays even when no one listens.
	/// </summary>
	private void RaiseRequest(EventHandler<EventArgs> handler)
	{
		audio.PlaySound(7000);
		// Copied to a local so the null check and the invoke use the same delegate even if a
		// subscriber detaches in between.
		EventHandler<EventArgs> eventHandler = CancelRequested;
		if (eventHandler != null)
		{
			eventHandler.Invoke((object)this, EventArgs.Empty);
		}
		// Null when nothing subscribed to the specific event; the click then only produces the
		// sound and CancelRequested.
		if (handler != null)
		{
			handler((object)this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Visibility and activity are set together so a hidden control also stops taking input. If
	/// both names are the same, the control ends hidden because the second assignment wins.
	/// </summary>
	private void ShowAndHide(string shownName, string hiddenName)
	{
		ImageWidget obj = this.GetControl<ImageWidget>(shownName);
		obj.IsActive = (obj.IsVisible = true);
		ImageWidget obj2 = this.GetControl<ImageWidget>(hiddenName);
		obj2.IsActive = (obj2.IsVisible = false);
	}

	private void OnClearClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(ClearRequested);
	}

	private void OnSaveClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(SaveRequested);
	}

	private void OnLoadClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(LoadRequested);
	}

	private void OnExportClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(ExportRequested);
	}

	private void OnImportClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(ImportRequested);
	}

	private void OnRefreshClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(RefreshRequested);
	}

	private void OnZoomInClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(ZoomInRequested);
	}

	private void OnPanLeftClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(PanLeftRequested);
	}

	private void OnZoomOutClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(ZoomOutRequested);
	}

	private void OnPanRightClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(PanRightRequested);
	}

	private void OnPanUpClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(PanUpRequested);
	}

	private void OnPanDownClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(PanDownRequested);
	}

	private void OnRotateClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(RotateRequested);
	}

	/// <summary>
	/// Raises the same event as OnRotateClicked, so subscribers cannot tell which of the two
	/// buttons was pressed.
	/// </summary>
	private void OnRotateAltClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(RotateRequested);
	}

	private void OnFlipClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(FlipRequested);
	}

	private void OnResetClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(ResetRequested);
	}

	private void OnUndoClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(UndoRequested);
	}

	private void OnRedoClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(RedoRequested);
	}

	private void OnSelectAllClicked(object sender, EventArgs e)
	{
		this.RaiseRequest(SelectAllRequested);
	}
}
