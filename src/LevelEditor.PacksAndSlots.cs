/*
 * Manages the editor's multi-record level file: appending, inserting, deleting, reordering and
 * cycling records, saving, timestamped backups, and prompts when there are unsaved changes. State
 * is shared through currentLevel (the RecordFile), historyStacks (per-record history lists, kept
 * alongside the records), moveCount (the unsaved-change counter) and pendingAction. When moveCount
 * is positive, the prompt handlers show a dialog and store their follow-up in pendingAction.
 * OpenLevel runs that follow-up after writing the file and then zeroes moveCount. Record numbers
 * from board.Level are 1-based, while historyStacks indices are 0-based.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

internal partial class LevelEditor : DrawableGameComponent, IUpdatable
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void SaveLevel()
  {
    // The suggested file name from SerializeLevel goes in before the selector opens, so the user
    // starts from the default name or the numbered name.
    this.blockEditor.SelectedPath = this.SerializeLevel();
    this.blockEditor.SelectPath(Module.s<string>(1925378489), (string) null, true);
    this.blockEditor.SetMargins(95037, 95036);
    this.blockEditor.StatusText = Strings._1g(95030);
  }

  private void OpenLevel(string b)
  {
    // The tier is picked just before writing: Extended when hasRegion is set, otherwise Standard.
    this.currentLevel.Tier = !this.hasRegion ? RecordFile.TierLevel.Standard : RecordFile.TierLevel.Extended;
    this.currentLevel.Save(b);
    // Zeroing the counter after the write makes the save prompts stop asking until the next edit.
    this.moveCount = 0;
    // A follow-up deferred by a prompt, such as NewLevel, runs only after the file is written;
    // when none is queued, nothing more happens.
    Action action = this.pendingAction;
    if (action == null)
      return;
    action();
  }

  private void ImportLevelText(string b)
  {
    // The record count before the import is both the first history index to fill and, plus one,
    // the number of the first imported record. Example: 3 records plus 2 imported adds stacks for
    // indices 3 and 4, adds 2 to moveCount and selects record 4.
    int count = this.currentLevel.Count;
    RecordFile imported = new RecordFile(b);
    foreach (TileMap record in imported)
    {
      // Each imported record is duplicated before the imported file's records are disposed, and it
      // is numbered with the new 1-based count.
      this.currentLevel.Records.Add(record.Duplicate());
      ((IEnumerable<TileMap>) this.currentLevel.Records).Last<TileMap>().Level = (short) ((IEnumerable<TileMap>) this.currentLevel.Records).Count<TileMap>();
    }
    imported.DisposeRecords();
    this.currentLevel.RenumberRecords();
    for (int index = count; index < this.currentLevel.Count; ++index)
    {
      this.historyStacks.Add(new List<Queue<CellState>>());
      this._pd();
      ++this.moveCount;
    }
    this.SelectLevel(count + 1);
    this.pendingAction = (Action) null;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private string SerializeLevel()
  {
    string b = Module.t<string>(259343934);
    // With levelNumber 0 or below, the bare default name is returned; otherwise the number is
    // formatted into it.
    if (this.levelNumber > 0)
      b = this.FormatWithArgs(Module.t<string>(-1726463895), (object) this.levelNumber, b);
    return b;
  }

  private void NewLevel()
  {
    this.pendingAction = (Action) null;
    this.currentLevel = new RecordFile();
    this.currentLevel.CreateRecord();
    this.moveCount = 0;
    this.hasRegion = false;
    // A fresh file has one record, so this leaves exactly one empty history list.
    this.RebuildSlotQueues();
    this.SelectLevel(1);
  }

  private void RebuildSlotQueues()
  {
    // Clearing before refilling keeps index i paired with record i+1.
    this.historyStacks.Clear();
    for (int index = 0; index < this.currentLevel.Count; ++index)
      this.historyStacks.Add(new List<Queue<CellState>>());
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void WriteLogEntry()
  {
    // No backup is written before loading finishes or while there are no unsaved moves.
    if (!this.isLoaded)
      return;
    if (this.moveCount <= 0)
      return;
    // A fallback name is used when no base name can be taken from the file path.
    string b = this.GetFileNameWithoutExtension(this.currentLevel.FilePath) ?? Module.q<string>(-1146989636);
    DateTime dateTime = DateTime.Now;
    string stamp = dateTime.ToString(Module.r<string>(-255413680), (IFormatProvider) this.GetInvariantCulture());
    // When the name contains a marker, it is cut off at the position that a case-insensitive
    // search for it finds.
    if (this.ContainsText(b, Module.s<string>(-1397562660)))
      b = this.SubstringAt(b, 0, this.IndexOfText(b, Module.t<string>(1229398848), StringComparison.InvariantCultureIgnoreCase) - 1);
    // The backup goes under DataPath in a subfolder, named from the base name, a separator, the
    // invariant-culture timestamp and a suffix.
    string path = this.CombinePaths(SettingsManager.DataPath, Module.q<string>(-83410201), this.ConcatStrings(b, Module.s<string>(271030895), stamp, Module.t<string>(1921800125)));
    this.currentLevel.Save(path);
  }

  private void StartFade() => this.fader.PlaySoundAtVolume(6007, 0.15f);

  private void OnExitRequested(object b, EventArgs a) => this.ApplyMovement();

  /// <summary>
  /// The forwarder captures the owner, sender and arguments so the three dialog buttons can act
  /// after this handler returns. ClearState is deferred when there are unsaved moves and runs at
  /// once otherwise.
  /// </summary>
  private void PromptSaveChanges(object b, EventArgs a)
  {
    LevelEditor.EventForwarderA forwarder = new LevelEditor.EventForwarderA();
    forwarder.Owner = this;
    forwarder.Sender = b;
    forwarder.Arguments = a;
    if (this.moveCount > 0)
    {
      this.componentManager.HelpBalloon.SetCallbacks(new Action(forwarder.ForwardEvent), new Action(forwarder.RunOwnerAction), new Action(forwarder.ClearHandler));
      this.componentManager.HelpBalloon.ShowDialog(Strings._1g(95016), GameplayScene.DialogChoice.YesNoCancel);
      this.componentManager.HelpBalloon.ApplyButtonValues(95017, 95018, 95019);
      this.pendingAction = new Action(this.ClearState);
      return;
    }
    this.ClearState();
  }

  private void PromptUnsavedChanges(object b, EventArgs a)
  {
    LevelEditor.DiscardChoicePrompt prompt = new LevelEditor.DiscardChoicePrompt();
    prompt.Owner = this;
    prompt.Sender = b;
    prompt.Arguments = a;
    if (this.moveCount > 0)
    {
      // Same flow as PromptSaveChanges, with the method named _vu as the deferred step.
      this.componentManager.HelpBalloon.SetCallbacks(new Action(prompt.ForwardEvent), new Action(prompt.RunOwnerAction), new Action(prompt.ClearHandler));
      this.componentManager.HelpBalloon.ShowDialog(Strings._1g(95016), GameplayScene.DialogChoice.YesNoCancel);
      this.componentManager.HelpBalloon.ApplyButtonValues(95017, 95018, 95019);
      this.pendingAction = new Action(this._vu);
      return;
    }
    this._vu();
  }

  private void ReopenCurrentFile(object b, EventArgs a)
  {
    // Without a file path there is nothing to reload from; the records are disposed before the
    // same path is handed on.
    if (!this.currentLevel.HasFilePath)
      return;
    string filePath = this.currentLevel.FilePath;
    this.currentLevel.DisposeRecords();
    this._GN(filePath);
  }

  private void SaveCurrentLevel(object b, EventArgs a)
  {
    this._pd();
    // A file with no path goes through the name selector; otherwise it is written back in place.
    if (!this.currentLevel.HasFilePath)
      this.SaveLevel();
    else
      this.OpenLevel(this.currentLevel.FilePath);
  }

  private void SaveLevelAs(object b, EventArgs a)
  {
    this._pd();
    this.SaveLevel();
  }

  private void PromptNewLevel(object b, EventArgs a)
  {
    LevelEditor.EventForwarderC forwarder = new LevelEditor.EventForwarderC();
    forwarder.Owner = this;
    forwarder.Sender = b;
    forwarder.Arguments = a;
    if (this.moveCount > 0)
    {
      this.componentManager.HelpBalloon.SetCallbacks(new Action(forwarder.ForwardEvent), new Action(forwarder.RunOwnerAction), new Action(forwarder.ClearHandler));
      this.componentManager.HelpBalloon.ShowDialog(Strings._1g(95016), GameplayScene.DialogChoice.YesNoCancel);
      this.componentManager.HelpBalloon.ApplyButtonValues(95017, 95018, 95019);
      this.pendingAction = new Action(this.NewLevel);
      return;
    }
    this.NewLevel();
  }

  private void AddNewSlot(object b, EventArgs a)
  {
    // The record and its history list are both appended, and Count is then the 1-based number of
    // the new last record.
    this.currentLevel.CreateRecord();
    this.historyStacks.Add(new List<Queue<CellState>>());
    ++this.moveCount;
    this.SelectLevel(this.currentLevel.Count);
  }

  private void InsertSlotAfterCurrent(object b, EventArgs a)
  {
    // Example: with record 2 current, the new record goes to position 3 and its history list to
    // index 2, which is the third entry.
    int level = (int) this.board.Level;
    TileMap record = this.currentLevel.CreateRecord();
    this.currentLevel.InsertRecordAt(record, level + 1);
    this.historyStacks.Insert(level, new List<Queue<CellState>>());
    ++this.moveCount;
    this.SelectLevel((int) record.Level);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void RequestExit(object b, EventArgs a)
  {
    // The selector gets a single entry, and HandleSelectionCancelled is queued as the follow-up.
    this.blockEditor.SetSelection(new string[1]{ Module.s<string>(1925378489) }, (string) null);
    this.blockEditor.StatusText = Strings._1g(95028);
    this.pendingAction = new Action(this.HandleSelectionCancelled);
  }

  private void ConfirmDeleteSlot(object b, EventArgs a)
  {
    LevelEditor.DeletePrompt prompt = new LevelEditor.DeletePrompt();
    prompt.Owner = this;
    prompt.Sender = b;
    prompt.Arguments = a;
    // This is a two-button dialog, so only the first callback is given; the unused middle button
    // value is 0.
    this.componentManager.HelpBalloon.ShowDialog(Strings._1g(95020), GameplayScene.DialogChoice.YesCancel);
    this.componentManager.HelpBalloon.ApplyButtonValues(95021, 0, 95014);
    this.componentManager.HelpBalloon.SetCallbacks(new Action(prompt.ForwardEvent), (Action) null, (Action) null);
  }

  private void DeleteCurrentSlot(object b, EventArgs a)
  {
    int num;
    // With more than one record, the current one and its history list at index Level-1 are
    // removed, and the previous record is selected, clamped to 1. Example: deleting record 1 gives
    // 0, which becomes 1.
    if (this.currentLevel.Count > 1)
    {
      this.currentLevel.RemoveRecord(this.board);
      this.historyStacks.RemoveAt((int) this.board.Level - 1);
      num = (int) this.board.Level - 1;
      if (num < 1)
        num = 1;
    }
    else
    {
      // The only record is replaced with an empty map instead of removed, so the file never ends
      // up with zero records; its history list stays.
      this.currentLevel.Records[0] = new TileMap();
      num = 1;
    }
    ++this.moveCount;
    this.SelectLevel(num);
  }

  private void SelectPreviousSlot(object b, EventArgs a)
  {
    // Navigation wraps: from record 1 it goes to the last record, and SelectNextSlot goes from the
    // last record back to 1.
    int num = (int) this.board.Level - 1;
    if (num < 1)
      num = this.currentLevel.Count;
    this.SelectLevel(num);
  }

  private void SelectNextSlot(object b, EventArgs a)
  {
    int num = (int) this.board.Level + 1;
    if (num > this.currentLevel.Count)
      num = 1;
    this.SelectLevel(num);
  }

  private void ToggleSlotFlag(object b, EventArgs a)
  {
    this.board.IsEnabled ^= true;
    // The menu's visibility follows the flipped flag.
    this.tools.SetMenuVisible(this.board.IsEnabled);
    ++this.moveCount;
  }

  private void ApplyInspectorValues(object b, EventArgs a) => this.historyTool.LoadLevel(this.board.Scene, this.board.Lives, this.board.Audio);

  private void ReadInspectorValues(object b, EventArgs a)
  {
    // This reads the inspector back into the board, the reverse of ApplyInspectorValues.
    this.board.Lives = this.historyTool.Stage;
    this.board.Scene = this.historyTool.LevelId;
    this.board.Audio = this.historyTool.Track;
    ++this.moveCount;
    // The current record is reselected so the editor refreshes with the new values.
    this.SelectLevel((int) this.board.Level);
  }

  private void ApplyPaletteTile(object b, EventArgs a)
  {
    this.palette.SetLevel(this.board.Name);
    this.palette.SetCounters(95038, 95039, 95040);
  }

  private void PickPaletteTile(object b, EventArgs a)
  {
    this.board.Name = this.palette.LevelName;
    ++this.moveCount;
  }

  private void PreviewLevel(object b, EventArgs a)
  {
    this.lineEditor.LoadItems(this.currentLevel, (int) this.board.Level, true);
    this.lineEditor.SetButtonIndices(9108, 9109);
  }

  private void OnSlotsReordered(object b, SelectionChangedArgs a)
  {
    // A non-zero anchorCell turns the selection into the exit door's target at that cell instead
    // of navigation; Point.Zero means no anchor, so cell (0,0) cannot act as one.
    if (this.anchorCell != Point.Zero)
    {
      this._1HA(this.anchorCell.X, this.anchorCell.Y);
      this.board.SetTile(TileTypes.ExitDoor, this.anchorCell.X, this.anchorCell.Y, a.SelectedIndex);
      ++this.moveCount;
      return;
    }
    if (!a.WasChanged)
    {
      if (this.board.Level != a.SelectedIndex)
        this.SelectLevel(a.SelectedIndex);
      return;
    }
    // Each change moves a history list from 1-based position Key to Value, so history follows its
    // record. The moves apply in order, so each one sees the previous ones. Example: lists [A,B,C]
    // with change 1→3 become [B,C,A].
    KeyValuePair<int, int>[] changes = a.Changes;
    for (int index = 0; index < changes.Length; ++index)
    {
      KeyValuePair<int, int> keyValuePair = changes[index];
      List<Queue<CellState>> stack = this.historyStacks[keyValuePair.Key - 1];
      this.historyStacks.Remove(stack);
      this.historyStacks.Insert(keyValuePair.Value - 1, stack);
    }
    ++this.moveCount;
    this.SelectLevel(a.SelectedIndex);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void ExportLevelToFile(object b, EventArgs a)
  {
    // Mode 0 only shows an information dialog; nothing starts.
    if (this.board.Mode == 0)
    {
      this.componentManager.HelpBalloon.ShowDialog(Strings._1g(95015), GameplayScene.DialogChoice.Yes);
      this.componentManager.HelpBalloon.ApplyButtonValues(95014, 0, 0);
      return;
    }
    // The editor is disabled and hidden before the play session starts.
    this.SetComponentEnabled(this, false);
    this.SetComponentVisible(this, false);
    this.tools._w();
    this.cursorState._w();
    LevelState state = new LevelState();
    state.Title = this.GetFileNameWithoutExtension(this.currentLevel.FilePath) ?? Module.s<string>(-613924326);
    state.CurrentPhase = this.board.Mode == 1 ? GameMode.Single : GameMode.Multi;
    state.Opponent = this.board.Duplicate();
    state.Score = this.board.Mode;
    state.IsCustom = true;
    state.QuirksMode = this.currentLevel.IsHidden;
    state.IsRunning = this.currentLevel.IsLocked;
    // The dragging flag is handed to the session and then cleared.
    state.IsDirty = this.isDragging;
    this.isDragging = false;
    for (int index = 0; index < this.board.Mode; ++index)
    {
      // Mode 1 gives a single session with delay 1; any other mode gives a multi session with
      // delay 5. One tile definition is added per mode step, with types 1 through Mode. Example:
      // Mode 2 adds types 1 and 2, each with delay 5.
      int delay = this.board.Mode != 1 ? 5 : 1;
      state.Tiles.Add(new TileDefinition()
      {
        Type = (TileTypes) (index + 1),
        FrameDelay = delay,
        Phase = delay
      });
    }
    this.inputState.StartSession(state);
  }

  private void ApplyCameraPosition(object b, EventArgs a) => this.camera.Configure(this.currentLevel.IsHidden, this.currentLevel.IsLocked);

  private void ReadCameraPosition(object b, EventArgs a)
  {
    // This pulls the camera's two flags back into the file, the reverse of ApplyCameraPosition.
    this.currentLevel.IsHidden = this.camera.Enabled;
    this.currentLevel.IsLocked = this.camera.Looping;
    ++this.moveCount;
  }
}
