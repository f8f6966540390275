/*
 * A draggable panel that previews a RecordFile's maps and, when editable, lets the user reorder
 * them. LoadItems clones the file into a working copy, and the scroller's position decides which
 * map the playfield, name label and map renderer show. The move buttons shift the current map
 * within the copy and log each move as a (from, to) level pair. OK writes the copy back into the
 * original file only if something moved, then reports the current level, the changed flag and the
 * moves through SelectionChanged. Hidden disposes the copy's records and clears the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

internal class PlaylistScreen : DraggablePanel
{
	private TileMap currentMap;

	private RecordFile recordFile;

	/// <summary>
	/// Clone of recordFile that all previews and moves act on, so the original is untouched until
	/// OK.
	/// </summary>
	private RecordFile workingCopy;

	/// <summary>
	/// Set by either move button and reset in LoadItems. It gates both the write-back and the moves
	/// array in OnOkTicked.
	/// </summary>
	private bool changed;

	private TileMapRenderer mapRenderer;

	private TilePlayfield playfield;

	private Button okButton;

	private Button cancelButton;

	private TextLabel nameLabel;

	private Button moveUpButton;

	private Button moveDownButton;

	private ScrollGame scroller;

	/// <summary>
	/// One (level before, level after) pair per move, in click order. For example, moving level 1
	/// up in a 4-map list logs (1, 4).
	/// </summary>
	private readonly List<KeyValuePair<int, int>> moves = new List<KeyValuePair<int, int>>();

	/// <summary>
	/// Exposes the scroller's upper bound, which LoadItems sets to the file's record count.
	/// </summary>
	public int Level
	{
		get
		{
			return scroller.MaxPosition;
		}
		set
		{
			scroller.MaxPosition = value;
		}
	}

	private event EventHandler<SelectionChangedArgs> selectionChanged;

	public event EventHandler<SelectionChangedArgs> SelectionChanged
	{
		// Lock-free add: the loop retries if another thread changed the delegate between the read
		// and the CompareExchange.
		add
		{
			EventHandler<SelectionChangedArgs> eventHandler = this.selectionChanged;
			EventHandler<SelectionChangedArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<SelectionChangedArgs> obj = (EventHandler<SelectionChangedArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = System.Threading.Interlocked.CompareExchange(ref this.selectionChanged, obj, eventHandler2);
			} while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<SelectionChangedArgs> eventHandler = this.selectionChanged;
			EventHandler<SelectionChangedArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<SelectionChangedArgs> obj = (EventHandler<SelectionChangedArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = System.Threading.Interlocked.CompareExchange(ref this.selectionChanged, obj, eventHandler2);
			} while (eventHandler != eventHandler2);
		}
	}

	public PlaylistScreen(Game game)
		: base(game)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void OnInitialize()
	{
		LoadResource(910);
		playfield = GetControl<TilePlayfield>(Module.q<string>(670482316));
		okButton = GetControl<Button>(Module.q<string>(1603636883));
		cancelButton = GetControl<Button>(Module.p<string>(605045396));
		nameLabel = GetControl<TextLabel>(Module.p<string>(-15307477));
		moveUpButton = GetControl<Button>(Module.p<string>(1746171049));
		moveDownButton = GetControl<Button>(Module.s<string>(1000875705));
		scroller = GetControl<ScrollGame>(Module.p<string>(401310747));
		mapRenderer = GetControl<TileMapRenderer>(Module.t<string>(-353428377));
		// Clicking the playfield steps back through the maps, and hovering steps forward.
		playfield.Clicked += scroller.StepBackward;
		playfield.Hovered += scroller.StepForward;
		okButton.Ticked += OnOkTicked;
		cancelButton.Ticked += OnCancelTicked;
		moveUpButton.Ticked += OnMoveUpTicked;
		moveDownButton.Ticked += OnMoveDownTicked;
		scroller.Dragged += OnDragged;
		scroller.PositionChanged += OnPositionChanged;
		Hidden += OnHidden;
		GetControl<Button>(Module.q<string>(299676777)).Ticked += OnPreviousTicked;
		GetControl<Button>(Module.r<string>(1413077138)).Ticked += OnNextTicked;
	}

	private void OnPreviousTicked(object sender, EventArgs e)
	{
		scroller.StepBackward(this, EventArgs.Empty);
	}

	private void OnNextTicked(object sender, EventArgs e)
	{
		scroller.StepForward(this, EventArgs.Empty);
	}

	private void OnPositionChanged(object sender, EventArgs e)
	{
		// The second argument is true only at the last position, where Position equals the working
		// copy's count.
		playfield.SetMap(workingCopy[scroller.Position], scroller.Position == workingCopy.Count);
		nameLabel.Text3 = workingCopy[scroller.Position].Name;
		mapRenderer.StartIndex = scroller.Position;
		// Tracks the shown map, so the move buttons and OK act on it.
		currentMap = workingCopy[scroller.Position];
	}

	private void OnDragged(object sender, EventArgs e)
	{
		// While dragging, only the renderer follows the scroller. The playfield and label update
		// on PositionChanged.
		mapRenderer.StartIndex = scroller.Position;
	}

	public void LoadItems(RecordFile file, int index, bool editable = false)
	{
		base.Uninitialize();
		recordFile = file;
		workingCopy = recordFile.Clone();
		playfield.IsValid = editable;
		changed = false;
		// Levels are 1-based, so the index is clamped to 1..Count. With 5 maps, 0 becomes 1 and 9
		// becomes 5.
		index = (int)Microsoft.Xna.Framework.MathHelper.Clamp(index, 1f, workingCopy.Count);
		currentMap = workingCopy[index];
		playfield.SetMap(currentMap, false);
		scroller.MaxPosition = file.Count;
		scroller.Position = index;
		// The move buttons work only when the caller passes editable.
		moveUpButton.IsEnabled = editable;
		moveDownButton.IsEnabled = editable;
	}

	public void SetButtonIndices(int okLayer, int cancelLayer)
	{
		okButton.Layer = okLayer;
		cancelButton.Layer = cancelLayer;
	}

	private void OnOkTicked(object sender, EventArgs e)
	{
		Audio.Play(7001);
		if (changed)
		{
			foreach (TileMap map in workingCopy)
			{
				// Levels are 1-based, so a map at level 3 is written to slot 2. A duplicate is
				// stored because OnHidden disposes the working copy's records.
				recordFile.Records[map.Level - 1] = map.Duplicate();
			}
		}
		if (this.selectionChanged != null)
		{
			// Changes is null unless something moved.
			this.selectionChanged(this, new SelectionChangedArgs(currentMap.Level, changed, changed ? moves.ToArray() : null));
		}
		Scene.Close(this);
	}

	private void OnCancelTicked(object sender, EventArgs e)
	{
		Audio.Play(7002);
		Scene.Close(this);
	}

	private void OnHidden(object sender, EventArgs e)
	{
		// Frees the clone's records and the move log, so the next LoadItems starts with an empty
		// log.
		workingCopy.DisposeRecords();
		moves.Clear();
	}

	private void OnMoveUpTicked(object sender, EventArgs e)
	{
		changed = true;
		int num2 = currentMap.Level;
		int num = currentMap.Level;
		// Moving up from level 1 wraps to the last level. With 4 maps, level 1 goes to 4 and level
		// 3 goes to 2.
		if (--num == 0)
		{
			num = workingCopy.Count;
		}
		workingCopy.InsertRecordAt(currentMap, num);
		moves.Add(new KeyValuePair<int, int>(num2, num));
		// Reads currentMap.Level after the insert, so the scroller lands on whatever level the map
		// holds then.
		scroller.Position = currentMap.Level;
	}

	private void OnMoveDownTicked(object sender, EventArgs e)
	{
		changed = true;
		int num2 = currentMap.Level;
		int num3 = currentMap.Level;
		// Moving down from the last level wraps to 1. With 4 maps, level 4 goes to 1 and level 2
		// goes to 3.
		if (++num3 > workingCopy.Count)
		{
			num3 = 1;
		}
		workingCopy.InsertRecordAt(currentMap, num3);
		moves.Add(new KeyValuePair<int, int>(num2, num3));
		scroller.Position = currentMap.Level;
	}
}
