/*
 * Handles the editor's file and page commands: new, load, save, import, backup, adding, inserting,
 * deleting and stepping through pages, and editing the current page's settings and title.
 * currentLevel holds the page set, and history keeps one list per page, so every handler that adds
 * or removes a page changes both together. changeCount counts unsaved edits. When it is above
 * zero, the new, load and close handlers open a yes/no/cancel prompt and store the follow-up step
 * in pendingAction. LoadLevel2 runs that stored step once the file is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

internal partial class LevelEditor : DrawableGameComponent, IRenderable
{
	/// <summary>
	/// Sets isLevelComplete when any page needs the extended file format: an MSDOS or Commodore64
	/// theme, or a Mode above 2 with a tile that TileRules.IsActiveTrigger accepts. Also leaves pendingCount at
	/// the largest Mode across all pages.
	/// </summary>
	private void CountTiles()
	{
		Stopwatch stopwatch = StartStopwatch();
		isLevelComplete = false;
		pendingCount = 0;

		// Takes the highest Mode over all pages. For example, modes 1, 3 and 2 leave pendingCount
		// at 3.
		foreach (Level level in currentLevel)
		{
			pendingCount = MaxInt(pendingCount, level.Mode);
		}

		foreach (Level level in currentLevel)
		{
			if (level.Style == ThemeRenderer.WorldTheme.MSDOS)
			{
				isLevelComplete = true;
				break;
			}
			if (level.Style == ThemeRenderer.WorldTheme.Commodore64)
			{
				isLevelComplete = true;
				break;
			}
			if (level.Mode > 2)
			{
				// Grid coordinates run from 1 to Columns and Rows. The !isLevelComplete test ends
				// both loops once a trigger is found, because the break below only leaves the tile
				// loop.
				for (int x = 1; x <= GridHelpers.Columns && !isLevelComplete; x++)
				{
					for (int y = 1; y <= GridHelpers.Rows && !isLevelComplete; y++)
					{
						foreach (TileTypes tile in level[x, y])
						{
							if (TileRules.IsActiveTrigger(tile))
							{
								isLevelComplete = true;
								break;
							}
						}
					}
				}
				// Leaves the page loop as well, since one match is enough.
				if (isLevelComplete) break;
			}
		}

		StopStopwatch(stopwatch);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ReportFailure()
	{
		// Four empty entries are passed when the loading flag is set or a debugger is attached,
		// otherwise two. CommitContext is then stored as the step to run next.
		editorContext.OpenFiles(SettingsStore.UseLoadingFlag || IsDebuggerAttached() ? new string[] { "", "", "", "" } : new string[] { "", "" }, null);
		editorContext.SetStatus(95035, 95036);
		editorContext.CurrentName = Strings.Get(95029);
		pendingAction = CommitContext;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ShowStatus()
	{
		editorContext.PendingPath = BuildCountSummary();
		editorContext.OpenFile(Module.s<string>(1925378489), null);
		editorContext.SetStatus(95037, 95036);
		editorContext.CurrentName = Strings.Get(95030);
	}

	private void LoadLevel2(string path)
	{
		// This depends on CountTiles having just run, as OnLevelChanged makes sure. Five is chosen
		// when a page needs the extended format, otherwise Four.
		currentLevel.Kind = isLevelComplete ? PageSet.PageKind.Five : PageSet.PageKind.Four;
		currentLevel.SaveFile(path);
		// The change counter is reset only once the file is written, so a failed save keeps it.
		changeCount = 0;
		// Runs the step stored by a handler such as OnWindowClosing or OnNewLevelRequested, so it
		// happens only after the save.
		pendingAction?.Invoke();
	}

	private void ImportLevel(string path)
	{
		PageSet imported = new PageSet(path);
		int startCount = currentLevel.PageCount;
		foreach (Level level in imported)
		{
			// Imported pages are cloned and added at the end. Each takes the new page count as its
			// Revision. For example, importing 2 pages into 3 gives revisions 4 and 5.
			currentLevel.Pages.Add(level.Clone());
			currentLevel.Pages.Last().Revision = (short)currentLevel.Pages.Count();
		}
		imported.Reset();
		currentLevel.RenumberPages();
		int index = startCount;
		while (index < currentLevel.PageCount)
		{
			// Adds one history list per new page so history stays aligned with the pages.
			history.Add(new List<Queue<ActorState>>());
			index++;
		}
		changeCount++;
		CountTiles();
		// Opens the first imported page, which is startCount + 1.
		LoadLevel(startCount + 1);
		pendingAction = null;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private string BuildCountSummary()
	{
		string summary = Module.t<string>(259343934);
		// The count part is added only when some page has a Mode above zero.
		if (pendingCount > 0)
		{
			summary = FormatTextPair(Module.t<string>(-1726463895), pendingCount, summary);
		}
		return summary;
	}

	private void NewLevel()
	{
		// Clearing pendingAction first means no deferred step from an earlier prompt can run on
		// the new set.
		pendingAction = null;
		currentLevel = new PageSet();
		currentLevel.AddNewPage();
		changeCount = 0;
		isLevelComplete = false;
		ResetHistory();
		LoadLevel(1);
	}

	private void ResetHistory()
	{
		history.Clear();
		int index = 0;
		while (index < currentLevel.PageCount)
		{
			history.Add(new List<Queue<ActorState>>());
			index++;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SaveReport()
	{
		// A backup is written only while logging is on and there are unsaved edits.
		if (isLogging && changeCount > 0)
		{
			// Falls back to a fixed name when the set has no file stem yet.
			string name = GetFileStem(currentLevel.FilePath) ?? Module.q<string>(-1146989636);
			DateTime now = DateTime.Now;
			string stamp = now.ToString("ddMMyyHHmmss", GetInvariantCulture());
			// When the name contains the marker text, it is cut at that text, so a backup of a
			// backup does not repeat it.
			if (ContainsText(name, Module.s<string>(-1397562660)))
			{
				name = Slice(name, 0, IndexOfText(name, Module.t<string>(1229398848), StringComparison.InvariantCultureIgnoreCase) - 1);
			}
			// The backup goes beside the sets, into the saves folder made at the program's start.
			string path = CombinePaths(SettingsStore.DataDirectory, "saves", ConcatFour(name, Module.s<string>(271030895), stamp, Module.t<string>(1921800125)));
			currentLevel.SaveFile(path);
		}
	}

	private void PlayAlertSound()
	{
		audio.PlaySound(6007, 0.15f);
	}

	private void OnExitRequested(object sender, EventArgs e)
	{
		CommitMove();
	}

	private void OnWindowClosing(object sender, EventArgs e)
	{
		RelayOnChange handler = new RelayOnChange();
		handler.Owner = this;
		handler.Sender = sender;
		handler.Args = e;
		// Escape while tiles are pending commits the move and does not close.
		if (inputState.WasKeyPressed(Keys.Escape) && HasPendingTiles)
		{
			CommitMove();
			return;
		}
		// With unsaved edits, ResetState is deferred behind the prompt. Otherwise it runs at once.
		if (changeCount > 0)
		{
			dialogHost.helpOverlay.SetCallbacks(handler.RaiseChanged, handler.ResetEditor, handler.ClearAction);
			dialogHost.helpOverlay.Open(Strings.Get(95016), PromptScreen.PromptChoice.YesNoCancel);
			dialogHost.helpOverlay.SetThresholds(95017, 95018, 95019);
			pendingAction = ResetState;
			return;
		}
		ResetState();
	}

	private void OnLoadRequested(object sender, EventArgs e)
	{
		LoadDialogHandler handler = new LoadDialogHandler();
		handler.Owner = this;
		handler.Sender = sender;
		handler.Args = e;
		// Without unsaved edits the load dialog opens straight away. Otherwise it waits for the
		// prompt.
		if (changeCount <= 0)
		{
			ReportFailure();
			return;
		}
		dialogHost.helpOverlay.SetCallbacks(handler.RaiseSaved, handler.UpdateState, handler.ClearSavedAction);
		dialogHost.helpOverlay.Open(Strings.Get(95016), PromptScreen.PromptChoice.YesNoCancel);
		dialogHost.helpOverlay.SetThresholds(95017, 95018, 95019);
		pendingAction = ReportFailure;
	}

	private void OnSaveRequested(object sender, EventArgs e)
	{
		if (currentLevel.HasFilePath)
		{
			string path = currentLevel.FilePath;
			// Discards the in-memory pages and reads the same file again.
			currentLevel.Reset();
			LoadLevel(path);
		}
	}

	private void OnLevelChanged(object sender, EventArgs e)
	{
		// Counts first so LoadLevel2 picks the right format. A set with no path goes to ShowStatus
		// so a file can be chosen.
		CountTiles();
		if (currentLevel.HasFilePath)
		{
			LoadLevel2(currentLevel.FilePath);
			return;
		}
		ShowStatus();
	}

	private void OnCountsChanged(object sender, EventArgs e)
	{
		CountTiles();
		ShowStatus();
	}

	private void OnNewLevelRequested(object sender, EventArgs e)
	{
		NewLevelDialogHandler handler = new NewLevelDialogHandler();
		handler.Owner = this;
		handler.Sender = sender;
		handler.Args = e;
		if (changeCount <= 0)
		{
			NewLevel();
			return;
		}
		dialogHost.helpOverlay.SetCallbacks(handler.RaiseReset, handler.Restart, handler.ClearResetAction);
		dialogHost.helpOverlay.Open(Strings.Get(95016), PromptScreen.PromptChoice.YesNoCancel);
		dialogHost.helpOverlay.SetThresholds(95017, 95018, 95019);
		pendingAction = NewLevel;
	}

	private void OnAddPage(object sender, EventArgs e)
	{
		currentLevel.AddNewPage();
		history.Add(new List<Queue<ActorState>>());
		changeCount++;
		LoadLevel(currentLevel.PageCount);
	}

	private void OnInsertPage(object sender, EventArgs e)
	{
		Level page;
		int index = tileMap.Revision;
		// Revision is the current page's 1-based number, so as a 0-based index it points just
		// after the current page. For example, on page 2 of 4 the history is inserted at 2, the
		// new page moves to position 3, and page 3 is loaded.
		history.Insert(index, new List<Queue<ActorState>>());
		page = currentLevel.AddNewPage();
		currentLevel.MovePage(page, index + 1);
		changeCount++;
		LoadLevel(page.Revision);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnLaunchClicked(object sender, EventArgs e)
	{
		editorContext.OpenFiles(new string[] { Module.s<string>(1925378489) }, null);
		editorContext.CurrentName = Strings.Get(95028);
		pendingAction = PresentContext;
	}

	private void OnConfirmDelete(object sender, EventArgs e)
	{
		DeleteDialogHandler handler = new DeleteDialogHandler();
		handler.Owner = this;
		handler.Sender = sender;
		handler.Args = e;
		dialogHost.helpOverlay.Open(Strings.Get(95020), PromptScreen.PromptChoice.YesCancel);
		dialogHost.helpOverlay.SetThresholds(95021, 0, 95014);
		dialogHost.helpOverlay.SetCallbacks(handler.RaiseRefresh, null, null);
	}

	private void OnDeletePage(object sender, EventArgs e)
	{
		int page;
		// The last page is replaced by an empty Level instead of being removed, so the set never
		// becomes empty.
		if (currentLevel.PageCount <= 1)
		{
			currentLevel.Pages[0] = new Level();
			page = 1;
		}
		else
		{
			currentLevel.RemovePage(tileMap);
			// Revision minus one is the 0-based history slot of the removed page. Afterwards the
			// previous page is opened, clamped to 1.
			history.RemoveAt(tileMap.Revision - 1);
			page = tileMap.Revision - 1;
			if (page < 1)
			{
				page = 1;
			}
		}
		LoadLevel(page);
		changeCount++;
	}

	private void OnClearPages(object sender, EventArgs e)
	{
		// Steps back one page and wraps to the last. For example, with 3 pages, page 1 goes to
		// page 3.
		int page = tileMap.Revision - 1;
		if (page < 1)
		{
			page = currentLevel.PageCount;
		}
		LoadLevel(page);
	}

	private void OnNextPage(object sender, EventArgs e)
	{
		int page = tileMap.Revision + 1;
		// Steps forward and wraps from the last page to page 1.
		if (page > currentLevel.PageCount)
		{
			page = 1;
		}
		LoadLevel(page);
	}

	private void OnToggleGrid(object sender, EventArgs e)
	{
		tileMap.IsLocked = !tileMap.IsLocked;
		// The toolbar toggle mirrors the page's locked flag.
		toolbar.SetToggleState(tileMap.IsLocked);
		changeCount++;
	}

	private void OnApplySettings(object sender, EventArgs e)
	{
		// Copies the current page's values into modeState. OnSettingsChanged reads them back after
		// editing.
		modeState.ResetState(tileMap.Style, tileMap.Lives, tileMap.Tracks);
	}

	private void OnSettingsChanged(object sender, EventArgs e)
	{
		tileMap.Lives = modeState.LoadedPage;
		tileMap.Style = modeState.LoadedMode;
		tileMap.Tracks = modeState.CurrentTrack;
		changeCount++;
		// Reloads the page so the new settings take effect on screen.
		LoadLevel(tileMap.Revision);
	}

	private void OnExportRequested(object sender, EventArgs e)
	{
		// Fills the name editor with the page title. OnImportCompleted copies the result back and
		// counts it as an edit.
		enemyManager.SetName(tileMap.Title);
		enemyManager.SetLimits(95038, 95039, 95040);
	}

	private void OnImportCompleted(object sender, EventArgs e)
	{
		tileMap.Title = enemyManager.Name;
		changeCount++;
	}

	private void OnSaveLevel(object sender, EventArgs e)
	{
		// Hands the whole set and the current page number to actorController.
		actorController.LoadPages(currentLevel, tileMap.Revision, true);
		actorController.SetToggleValues(9108, 9109);
	}
}
