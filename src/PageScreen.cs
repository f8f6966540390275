/*
 * Lets the user browse a set of pages with a seek bar and, when editable, reorder them on a cloned
 * working copy. LoadPages clones the set, clamps the start page and sets up the controls. Seeking
 * reloads the renderer, and each move click shifts the current page one slot with wraparound and
 * logs the move. Confirm writes reordered pages back into the original set and raises PageChanged,
 * while Cancel discards them. The Closing handler resets the copy and clears the log.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

internal class PageScreen : ScreenBase
{
	private Level currentLevel;

	private PageSet pageSet;

	/// <summary>
	/// Clone of pageSet that the move handlers act on, so the original changes only on Confirm.
	/// </summary>
	private PageSet workingPages;

	private bool isDirty;

	private LevelTileMap tileMap;

	private LevelRenderer levelRenderer;

	private ImageWidget confirmButton;

	private ImageWidget cancelButton;

	private TextLabel titleLabel;

	private ImageWidget moveUpButton;

	private ImageWidget moveDownButton;

	private SeekBarScreen seekBar;

	/// <summary>
	/// Holds the (old, new) position of each move since the last close and is cleared in OnClosed.
	/// </summary>
	private readonly List<KeyValuePair<int, int>> changes = new List<KeyValuePair<int, int>>();

	public event EventHandler<PageChangedEventArgs> PageChanged;

	public PageScreen(Game g) : base(g)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		this.LoadLayout(910);
		base.Closing += this.OnClosed;
		this.cancelButton = this.GetControl<ImageWidget>(Module.o<string>(2105571637));
		this.cancelButton.Activated2 += this.OnCancelClicked;
		this.levelRenderer = this.GetControl<LevelRenderer>(Module.n<string>(-1684588105));
		this.tileMap = this.GetControl<LevelTileMap>(Module.n<string>(-1100591950));
		this.confirmButton = this.GetControl<ImageWidget>(Module.q<string>(-1955850132));
		this.confirmButton.Activated2 += this.OnConfirmClicked;
		this.moveDownButton = this.GetControl<ImageWidget>(Module.o<string>(541188889));
		this.moveDownButton.Activated2 += this.OnMoveDownClicked;
		this.moveUpButton = this.GetControl<ImageWidget>(Module.q<string>(-738684457));
		this.moveUpButton.Activated2 += this.OnMoveUpClicked;
		this.titleLabel = this.GetControl<TextLabel>(Module.p<string>(-1855893532));
		this.seekBar = this.GetControl<SeekBarScreen>(Module.o<string>(616573922));
		// Scrolling on the renderer steps the seek bar, just like the next and previous buttons.
		this.levelRenderer.ScrolledUp += this.seekBar.StepBackward;
		this.levelRenderer.ScrolledDown += this.seekBar.StepForward;
		this.seekBar.Committed += this.OnSeekCommitted;
		this.seekBar.PositionChanged += this.OnSeekPositionChanged;
		this.GetControl<ImageWidget>(Module.o<string>(2023101343)).Activated2 += this.OnNextClicked;
		this.GetControl<ImageWidget>(Module.q<string>(-588647822)).Activated2 += this.OnPreviousClicked;
	}

	private void OnPreviousClicked(object sender, EventArgs e)
	{
		this.seekBar.StepBackward(this, EventArgs.Empty);
	}

	private void OnNextClicked(object sender, EventArgs e)
	{
		this.seekBar.StepForward(this, EventArgs.Empty);
	}

	private void OnSeekCommitted(object sender, EventArgs e)
	{
		// The second argument is true only on the last page, when the seek value equals PageCount.
		this.levelRenderer.LoadLevel(this.workingPages[this.seekBar.Value], this.seekBar.Value == this.workingPages.PageCount);
		this.titleLabel.Text = this.workingPages[this.seekBar.Value].Title;
		this.tileMap.Level = this.seekBar.Value;
		this.currentLevel = this.workingPages[this.seekBar.Value];
	}

	private void OnSeekPositionChanged(object sender, EventArgs e)
	{
		// While the seek position moves only the tile map follows; the renderer reloads on commit.
		this.tileMap.Level = this.seekBar.Value;
	}

	public void LoadPages(PageSet pages, int pageIndex, bool editable = false)
	{
		base.Activate();
		this.pageSet = pages;
		this.workingPages = this.pageSet.Clone();
		this.isDirty = false;
		// Positions are 1-based: 0 becomes 1, and with 5 pages 9 becomes 5.
		pageIndex = (int)MathHelper.Clamp(pageIndex, 1f, this.workingPages.PageCount);
		this.currentLevel = this.workingPages[pageIndex];
		this.levelRenderer.ReadFlag = editable;
		this.levelRenderer.LoadLevel(this.currentLevel, false);
		this.seekBar.Maximum = pages.PageCount;
		this.seekBar.Value = pageIndex;
		if (!editable)
		{
			this.moveUpButton.IsActive = false;
			this.moveDownButton.IsActive = false;
		}
		else
		{
			this.moveUpButton.IsActive = true;
			this.moveDownButton.IsActive = true;
		}
	}

	public void SetToggleValues(int confirmRows, int cancelRows)
	{
		this.confirmButton.RowCount = confirmRows;
		this.cancelButton.RowCount = cancelRows;
	}

	private void OnConfirmClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7001);
		if (this.isDirty)
		{
			foreach (Level level in this.workingPages)
			{
				// Revision is the page's 1-based position, so it maps to slot Revision - 1 of the
				// original set.
				this.pageSet.Pages[level.Revision - 1] = level.Clone();
			}
		}
		EventHandler<PageChangedEventArgs> handler = this.PageChanged;
		if (handler != null)
		{
			// The change log is passed only when dirty; otherwise Changes is null.
			handler(this, new PageChangedEventArgs(this.currentLevel.Revision, this.isDirty, this.isDirty ? this.changes.ToArray() : null));
		}
		manager.Remove(this);
	}

	private void OnCancelClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7002);
		manager.Remove(this);
	}

	private void OnClosed(object sender, EventArgs e)
	{
		// This is the Closing handler: resetting the working copy and emptying the log keeps a
		// later LoadPages from inheriting old moves.
		this.workingPages.Reset();
		this.changes.Clear();
	}

	private void OnMoveUpClicked(object sender, EventArgs e)
	{
		this.isDirty = true;
		int oldIndex = this.currentLevel.Revision;
		int newIndex = this.currentLevel.Revision - 1;
		// Moving up from position 1 wraps to the end: with 5 pages, 1 goes to 5.
		if (newIndex == 0)
		{
			newIndex = this.workingPages.PageCount;
		}
		this.workingPages.MovePage(this.currentLevel, newIndex);
		this.changes.Add(new KeyValuePair<int, int>(oldIndex, newIndex));
		// The seek bar follows the page's Revision after the move, so the moved page stays in
		// view.
		this.seekBar.Value = this.currentLevel.Revision;
	}

	private void OnMoveDownClicked(object sender, EventArgs e)
	{
		this.isDirty = true;
		int oldIndex = this.currentLevel.Revision;
		int newIndex = this.currentLevel.Revision + 1;
		// Moving down past the last page wraps to the front: with 5 pages, 5 goes to 1.
		if (newIndex > this.workingPages.PageCount)
		{
			newIndex = 1;
		}
		this.workingPages.MovePage(this.currentLevel, newIndex);
		this.changes.Add(new KeyValuePair<int, int>(oldIndex, newIndex));
		this.seekBar.Value = this.currentLevel.Revision;
	}
}
