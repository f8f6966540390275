/*
 * Implements a file and folder browser panel that runs either in open mode (pick an existing file
 * matching any of several extensions) or save mode (type a name that gets one extension).
 * SetSelection or SelectPath picks the mode and starting folder, and PopulateList then rebuilds
 * three parallel collections: the visible rows in fileList, the files list with one slot per row,
 * and ListEntry records for the synthetic rows (parent folder, new folder, subfolders). Confirming
 * a choice sets SelectedPath, hides the panel and raises PathChanged (open) or FileOpened (save);
 * closing raises ListCleared. Rename, duplicate, delete and new-folder actions change the disk and
 * then rebuild the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using static Module;

internal class FileBrowserGame : DraggablePanel
{
	public string SelectedPath { get; set; } = string.Empty;
	public string CurrentRoot { get; private set; }
	public string StatusText { get => statusLabel.Text3; set => statusLabel.Text3 = value; }

	/// <summary>
	/// When false, SetRoot makes the requested subfolder the upper limit, so no parent row is
	/// offered above it.
	/// </summary>
	public bool autoRoot = true;

	private TextLabel statusLabel;
	private TextBox nameBox;
	private MenuScreen namePrompt;
	private ScrollableList fileList;
	private ScrollGame scrollBar;
	private EventHandler<EventArgs> promptHandler;
	private string rootPath;
	private string[] extensions;
	private bool isOpenMode;
	private Rectangle[] iconSources;
	private Texture2D lineTexture;
	private int maxLineWidth;
	/// <summary>
	/// Base folder for every browse; SetRoot falls back to it and SetDefaultRoot can replace it.
	/// </summary>
	private string defaultRoot = Path.Combine(SettingsManager.DataPath, 第("roxlnulrSsSsSt"));
	/// <summary>
	/// One record per synthetic row (parent, new folder, subfolder), each keyed by its row index;
	/// file rows have none, so a failed lookup means a file row or no selection.
	/// </summary>
	private readonly List<ListEntry> entries = new List<ListEntry>();
	/// <summary>
	/// Parallel to the rows of fileList: synthetic rows hold an empty string and file rows hold the
	/// full path, so files[SelectedIndex] is the selected file.
	/// </summary>
	private readonly List<string> files = new List<string>();

	public event EventHandler<EventArgs> PathChanged;

	public event EventHandler<EventArgs> FileOpened;

	public event EventHandler<EventArgs> ListCleared;

	public FileBrowserGame(Game b) : base(b)
	{

	}

	protected override void OnInitialize()
	{
		LoadResource(750);

		Frame[] frames = Content._zgA<Frame[]>(FrameCount, null);

		statusLabel = _MGA<TextLabel>(第("CHlB"));
		_MGA<Button>(第("SHlB")).Ticked += OnConfirm;

		nameBox = _MGA<TextBox>(第("EHlB"));
		fileList = _MGA<ScrollableList>(第("FHlB"));
		namePrompt = new MenuScreen(Game);
		namePrompt.Hidden += OnPromptHidden;

		fileList.Activated3 += OnSelectionChanged;
		fileList.Clicked3 += OnItemClicked;
		fileList.Scrolled2 += OnListScrolled;

		nameBox.allowedChars = Path.GetInvalidFileNameChars();
		nameBox.Submitted += ApplyFilter;

		scrollBar = _MGA<ScrollGame>(第("HHlB"));

		_MGA<Button>(第("IHlB")).Ticked += OnScrollUp;

		_MGA<Button>(第("JHlB")).Ticked += OnFolderActionsRequested;

		SpriteSheet fileActions = _MGA<SpriteSheet>(第("KHlB"));
		fileActions._MGA<Button>(第("LHlB")).Ticked += PromptDeleteFile;
		fileActions._MGA<Button>(第("MHlB")).Ticked += DuplicateSelectedFile;
		fileActions._MGA<Button>(第("NHlB")).Ticked += PromptRenameFile;

		_MGA<Button>(第("OHlB")).Ticked += OnClose;

		_MGA<Button>(第("PHlB")).Ticked += OnScrollDown;

		_MGA<Button>(第("QHlB")).Ticked += OnFileActionsRequested;

		SpriteSheet folderActions = _MGA<SpriteSheet>(第("RHlB"));
		folderActions._MGA<Button>(第("THlB")).Ticked += PromptDeleteFolder;
		folderActions._MGA<Button>(第("UHlB")).Ticked += DuplicateSelectedFolder;
		folderActions._MGA<Button>(第("VHlB")).Ticked += PromptRenameFolder;

		fileList.SetScrollModel(_MGA<ScrollGame>(fileList.Title));

		lineTexture = Content._zgA<Texture2D>(130, null);
		maxLineWidth = fileList.GetTextWidth();

		// Icon source rectangles indexed by ListEntry.kind: 0 parent, 1 folder, 2 new-folder
		// action.
		iconSources = new Rectangle[3] {
			frames[22]._Lf,
			frames[23]._Lf,
			frames[24]._Lf
		};
	}

	private void OnScrollUp(object b, EventArgs @as)
	{
		scrollBar.StepBackward(this, EventArgs.Empty);
	}

	private void OnScrollDown(object b, EventArgs @as)
	{
		scrollBar.StepForward(this, EventArgs.Empty);
	}

	public override void Uninitialize()
	{
		SetSelection(new string[] { 第("WHlB") }, null);
	}

	/// <summary>
	/// Enters open mode. Switching from save mode sets CurrentRoot to an empty string, which
	/// SetRoot's Directory.Exists check turns into defaultRoot; staying in open mode keeps the last
	/// folder if it still exists.
	/// </summary>
	public void SetSelection(string[] patterns, string subfolder = null)
	{
		if (!isOpenMode)
		{
			CurrentRoot = string.Empty;
		}

		SetRoot(subfolder);

		extensions = patterns;
		isOpenMode = true;

		ResetView(null);
	}

	/// <summary>
	/// Enters save mode, with the same folder reset as SetSelection when the mode changes. With
	/// makeUnique, the suggested name is numbered past existing files, e.g. "map" plus ".x" becomes
	/// "map2" when map.x exists.
	/// </summary>
	public void SelectPath(string extension, string subfolder = null, bool makeUnique = true)
	{
		if (isOpenMode)
		{
			CurrentRoot = string.Empty;
		}

		SetRoot(subfolder);

		extensions = new string[] { extension };

		isOpenMode = false;

		string path = makeUnique ? MakeUnique(SelectedPath + extension) : SelectedPath;
		ResetView(Path.GetFileNameWithoutExtension(path));
	}

	public void SetMargins(int b, int @as)
	{
		_MGA<Button>(第("XHlB")).Layer = b;
		_MGA<Button>(第("OHlB")).Layer = @as;
	}

	/// <summary>
	/// Shared tail of both mode entry points: resets the base panel, fills the name box only when a
	/// name is given, lists the folder unfiltered, hides the action buttons, and supplies a
	/// mode-specific status text only if none was set.
	/// </summary>
	private void ResetView(string fileName = null)
	{
		base.Uninitialize();

		if (!string.IsNullOrEmpty(fileName))
		{
			nameBox.Text2 = fileName;
		}

		PopulateList(extensions, null);
		UpdateActionButtons(false);

		if (string.IsNullOrEmpty(statusLabel.Text3))
		{
			statusLabel.Text3 = isOpenMode ? Strings._1g(7501) : Strings._1g(7502);
		}
	}

	/// <summary>
	/// CurrentRoot is null only before the first call; null or a missing folder becomes
	/// defaultRoot. rootPath marks the top of navigation, and the parent row appears only while
	/// CurrentRoot differs from it.
	/// </summary>
	private void SetRoot(string subfolder = null)
	{
		CurrentRoot = CurrentRoot ?? defaultRoot;

		if (!Directory.Exists(CurrentRoot))
		{
			CurrentRoot = defaultRoot;
		}

		rootPath = defaultRoot;

		if (string.IsNullOrEmpty(subfolder))
		{
			return;
		}

		// A subfolder always replaces the current folder and is created on demand, so reopening
		// with a subfolder does not keep earlier navigation.
		CurrentRoot = Path.Combine(defaultRoot, subfolder);

		if (!autoRoot)
		{
			rootPath = CurrentRoot;
		}

		if (!Directory.Exists(CurrentRoot))
		{
			Directory.CreateDirectory(CurrentRoot);
		}
	}

	private void ClearAll()
	{
		entries.Clear();
		files.Clear();

		statusLabel.Text3 = string.Empty;
		nameBox.Text2 = string.Empty;

		fileList.Items.Clear();
		fileList.ClearSelection();
	}

	public override void Update(GameTime b)
	{
		base.Update(b);

		// Delete key or Y asks to delete a subfolder or a file; the parent and new-folder rows
		// match neither branch and are ignored.
		if ((Input._NgA(Keys.Delete) || Input._5k(Buttons.Y)) && fileList.SelectedIndex != -1)
		{
			if (TryGetSelectedEntry(out ListEntry selected))
			{
				if (selected.kind == 1)
					PromptDeleteFolder(this, EventArgs.Empty);
			}
			else
				PromptDeleteFile(this, EventArgs.Empty);
		}

		// F5 re-lists the folder using the name box text as a filter.
		if (Input._NgA(Keys.F5))
			ApplyFilter(null, EventArgs.Empty);

		if (((object)Scene._6k == fileList || (object)Scene._6k == this) && Input._5k(Buttons.A))
			OnConfirm(this, EventArgs.Empty);
	}

	public override void Draw(DrawContext b)
	{
		base.Draw(b);

		// Icons are drawn only for entries whose row index is in the visible range, placed by that
		// row's position within the visible slice.
		int[] visible = fileList.GetVisibleIndices();

		foreach (ListEntry entry in entries)
		{
			if (!visible.Contains(entry.index))
			{
				continue;
			}

			int x = fileList.PositionX + fileList.TextOffset.X + fileList.ItemPadding.X;
			int y = fileList.PositionY + fileList.ItemPadding.Y;

			Rectangle source = iconSources[entry.kind];

			if (entry.kind != 0)
			{
				x -= 2;
			}

			// Centers the icon vertically in its row; e.g. a LineHeight of 20 and an icon height
			// of 12 give a 4 pixel offset.
			y += fileList.LineHeight / 2 - source.Height / 2;
			y += Array.IndexOf(visible, entry.index) * fileList.LineHeight;

			b.Draw(Skin, new Vector2(x, y), source, GridHelper.HighlightColor);
		}

		for (int i = 0; i < fileList.VisibleItemCount; i++)
		{
			int x = fileList.PositionX + fileList.TextOffset.X + fileList.ItemPadding.X;
			// A faint line under each visible row, as wide as its text up to maxLineWidth; lines
			// under the selected row and the row above it are skipped so the selection has no line
			// on either side.
			int y = fileList.PositionY + fileList.ItemPadding.Y + (i + 1) * fileList.LineHeight;
			int index = visible[0] + i;

			if (index > fileList.ItemCount - 1)
			{
				break;
			}

			if (index == fileList.SelectedIndex || index == fileList.SelectedIndex - 1)
			{
				continue;
			}

			int width = (int)MathHelper.Clamp(fileList.Font._GO(fileList.Items[index]._o5).X, 0f, maxLineWidth);

			b.Draw(lineTexture, new Vector2(x, y), new Rectangle(0, 0, width, 1), GridHelper.HighlightColor * 0.1F);
		}

		if (SettingsManager.IsAllowed)
		{
			ColoredMessageQueue.QueueWithDefaultColor(string.Format(第("ZHlB"), entries.Count));
			// files holds one empty slot per entry, so this difference is the number of real files
			// listed.
			ColoredMessageQueue.QueueWithDefaultColor(string.Format(第("aHlB"), files.Count - entries.Count));
			ColoredMessageQueue.QueueWithDefaultColor(第("bHlB") + string.Join(第("cHlB"), extensions));
		}
	}

	private void OnConfirm(object b, EventArgs @as)
	{
		// A synthetic row is opened by navigating or running its action; when Input._DR() is true
		// and the row has a path, that folder is opened in the system shell instead.
		if (TryGetSelectedEntry(out ListEntry entry))
		{
			if (Input._DR() && !string.IsNullOrEmpty(entry.fullPath))
			{
				ProcessStartInfo entryInfo = new ProcessStartInfo(entry.fullPath);
				entryInfo.UseShellExecute = true;
				Process.Start(entryInfo);
			}
			else
			{
				OpenEntry(entry);
			}

			return;
		}

		if (string.IsNullOrEmpty(nameBox.Text2))
		{
			return;
		}

		// Otherwise the typed name is used, mapped to a listed file when its name matches one,
		// ignoring case.
		string path = Path.Combine(CurrentRoot, nameBox.Text2);
		path = ResolveExistingFile(path);

		if (isOpenMode)
		{
			if (!File.Exists(path))
			{
				Scene._V4.ShowDialog(
					Strings._1g(75010),
					GameplayScene.DialogChoice.Yes);

				Scene._V4.ApplyButtonValues(
					7505,
					0, 0);

				return;
			}

			// When Input._DR() is true, a valid choice in open mode opens the current folder in
			// the shell instead of picking the file.
			if (Input._DR())
			{
				ProcessStartInfo rootInfo = new ProcessStartInfo(CurrentRoot);
				rootInfo.UseShellExecute = true;
				Process.Start(rootInfo);
				return;
			}

			SelectedPath = path;

			PathChanged?.Invoke(this, EventArgs.Empty);

			Audio._ZI(7001);
			Scene._0s(this);
			ClearAll();
			return;
		}

		// Save mode: the first extension is appended unless already present, e.g. "level" becomes
		// "level" plus extensions[0].
		if (!path.EndsWith(extensions[0], StringComparison.InvariantCultureIgnoreCase))
		{
			path += extensions[0];
		}

		FileInfo info = new FileInfo(path);

		if (info.Exists)
		{
			if (info.IsReadOnly)
			{
				Scene._V4.ShowDialog(
					Strings._1g(75011),
					GameplayScene.DialogChoice.Yes);

				Scene._V4.ApplyButtonValues(
					7505,
					0, 0);

				return;
			}

			Scene._V4.ShowDialog(
				Strings._1g(7508),
				GameplayScene.DialogChoice.YesCancel);

			Scene._V4.ApplyButtonValues(
				7509,
				0,
				7506);

			// Overwriting an existing file is done only from the dialog's confirm callback; a new
			// file commits at once.
			Scene._V4.SetCallbacks(
				delegate
				{
					Commit(path);
				},
				null,
				null);

			return;
		}

		Commit(path);
	}

	private void OnClose(object b, EventArgs @as)
	{
		Audio._ZI(7002);

		Scene._0s(this);

		ListCleared?.Invoke(this, EventArgs.Empty);

		ClearAll();
	}

	private void OnListScrolled(object b, EventArgs @as)
	{
		PositionActionButtons(fileList.GetSelectedY());
	}

	/// <summary>
	/// Every selection change first hides the action buttons and moves them beside the selected
	/// row.
	/// </summary>
	private void OnSelectionChanged(object b, EventArgs @as)
	{
		UpdateActionButtons(false);

		PositionActionButtons(fileList.GetSelectedY());

		if (fileList.SelectedItem == null)
		{
			return;
		}

		// File row: its text is copied to the name box.
		if (!TryGetSelectedEntry(out ListEntry entry))
		{
			_MGA<Button>(Module.q<string>(-767707897)).IsEnabled = true;

			nameBox.Text2 = fileList.SelectedItem._o5;

			return;
		}

		nameBox.Text2 = entry.name;

		// Subfolder entries leave isEnabled at its default of false, so this branch applies to
		// them and not to the parent or new-folder rows.
		if (!entry.isEnabled)
		{
			_MGA<Button>(Module.q<string>(-1142607249)).IsEnabled = true;
		}
	}

	/// <summary>
	/// A click navigates or runs a synthetic row, but a file row goes through the full confirm
	/// path.
	/// </summary>
	private void OnItemClicked(object b, EventArgs @as)
	{
		if (fileList.SelectedItem != null)
		{
			if (TryGetSelectedEntry(out ListEntry entry))
			{
				OpenEntry(entry);
				return;
			}

			OnConfirm(b, @as);
		}
	}

	private void ApplyFilter(object b, EventArgs @as)
	{
		PopulateList(extensions, nameBox.Text2);
	}

	/// <summary>
	/// Removes the handler the last prompt attached, so the next prompt does not also fire an
	/// earlier rename or new-folder handler.
	/// </summary>
	private void OnPromptHidden(object b, EventArgs @as)
	{
		namePrompt.Finished -= promptHandler;
	}

	public void SetDefaultRoot(string b)
	{
		if (!string.IsNullOrEmpty(b))
		{
			defaultRoot = b;
		}
	}

	/// <summary>
	/// Rebuilds all rows in order: optional parent row, new-folder row in save mode only,
	/// subfolders, then files. Each synthetic row adds an empty slot to files to keep row indexes
	/// aligned.
	/// </summary>
	private void PopulateList(string[] b, string @as)
	{
		entries.Clear();
		files.Clear();

		fileList.Items.Clear();
		fileList.ClearSelection();

		string filter = @as ?? string.Empty;
		int index = 0;

		if (rootPath != CurrentRoot)
		{
			fileList.AddItem(Module.q<string>(-898132765) + Strings._1g(7503) + Module.s<string>(372347782));

			files.Add(string.Empty);

			entries.Add(new ListEntry()
			{
				fullPath = new DirectoryInfo(CurrentRoot).Parent.FullName,
				index = index,
				isEnabled = true,
				name = string.Empty,
				kind = 0
			});

			index++;
		}

		if (!isOpenMode)
		{
			fileList.AddItem(Strings._1g(75029));

			files.Add(string.Empty);

			entries.Add(new ListEntry()
			{
				index = index,
				isEnabled = true,
				action = () => PromptNewFolder(null, EventArgs.Empty),
				kind = 2
			});

			index++;
		}

		foreach (string path in Directory.EnumerateDirectories(CurrentRoot))
		{
			fileList.AddItem(Module.p<string>(-1575867632) + Path.GetFileName(path) + Module.r<string>(-1564546745));

			files.Add(string.Empty);

			entries.Add(new ListEntry()
			{
				fullPath = path,
				index = index,
				name = Path.GetFileName(path),
				kind = 1
			});

			index++;
		}

		// Files whose names start with the filter come first, then those containing it elsewhere;
		// e.g. filter "ab" lists abc before xab. The Contains checks drop files already added,
		// including repeats when a file matches several extensions. An empty filter matches every
		// file in the first pass.
		foreach (string file in GetMatchingFiles(b, name => name.StartsWith(filter, StringComparison.InvariantCultureIgnoreCase)))
		{
			if (!files.Contains(file))
			{
				files.Add(file);
			}
		}

		foreach (string file in GetMatchingFiles(b, name => name.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) > -1))
		{
			if (files.Contains(file))
			{
				continue;
			}

			files.Add(file);
		}

		foreach (string file in files)
		{
			if (string.IsNullOrEmpty(file))
			{
				continue;
			}

			fileList.AddItem(Path.GetFileNameWithoutExtension(file));
		}

		fileList.Relayout();

		fileList.ScrollToFirst();
	}

	/// <summary>
	/// Files in CurrentRoot sorted by path; a file is yielded once for each extension it ends with
	/// that also passes the name test.
	/// </summary>
	private IEnumerable<string> GetMatchingFiles(string[] b, Func<string, bool> @as)
	{
		foreach (string file in Directory.EnumerateFiles(CurrentRoot, 第("WHlB")).OrderBy(path => path))
		{
			foreach (string extension in b)
			{
				if (!file.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}

				if (@as(Path.GetFileName(file)))
				{
					yield return file;
				}
			}
		}
	}

	/// <summary>
	/// Same lookup as TryGetSelectedEntry, but returns a default ListEntry with null fields when a
	/// file row or nothing is selected.
	/// </summary>
	private ListEntry GetSelectedEntry()
	{
		foreach (ListEntry entry in entries)
		{
			if (fileList.SelectedIndex != entry.index)
			{
				continue;
			}

			return entry;
		}

		return default;
	}

	private bool TryGetSelectedEntry(out ListEntry b)
	{
		foreach (ListEntry entry in entries)
		{
			if (fileList.SelectedIndex != entry.index)
			{
				continue;
			}

			b = entry;
			return true;
		}

		b = default;
		return false;
	}

	/// <summary>
	/// The new-folder row has an action and no path, so it only opens the prompt; the parent and
	/// subfolder rows have a path and navigate there, clearing the filter and name box.
	/// </summary>
	private void OpenEntry(ListEntry b)
	{
		b.action?.Invoke();

		if (string.IsNullOrEmpty(b.fullPath))
		{
			return;
		}

		CurrentRoot = b.fullPath;

		PopulateList(extensions, string.Empty);

		nameBox.Text2 = string.Empty;
	}

	/// <summary>
	/// Matches on folder name only and selects the entry at that position, firing the selection
	/// logic and scrolling to it.
	/// </summary>
	private void SelectByName(string b)
	{
		string name = new DirectoryInfo(b).Name;

		for (int i = 0; i < entries.Count; i++)
		{
			if (entries[i].name != name)
			{
				continue;
			}

			fileList.SelectItem(i);

			OnSelectionChanged(null, EventArgs.Empty);

			fileList.EnsureVisible(i);

			break;
		}
	}

	/// <summary>
	/// The panel is hidden and cleared before SelectedPath is set, so FileOpened handlers still
	/// read the committed path.
	/// </summary>
	private void Commit(string b)
	{
		Audio._ZI(7001);
		Scene._0s(this);

		ClearAll();

		SelectedPath = b;

		FileOpened?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Maps a typed name to a listed file ignoring case. When the name already ends with a known
	/// extension, stems are compared and the file's ending must also match; otherwise the bare name
	/// is compared to each stem, e.g. "Level1" returns the listed path of level1 with its
	/// extension. With no match the input is returned unchanged.
	/// </summary>
	private string ResolveExistingFile(string b)
	{
		string[] array = extensions;
		bool flag = false;
		for (int i = 0; i < array.Length; i = i + 1)
		{
			string text = array[i];
			if (b.EndsWith(text, StringComparison.InvariantCultureIgnoreCase))
			{
				flag = true;
			}
		}
		using (List<string>.Enumerator enumerator = files.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				string text2 = enumerator.Current;
				string name;
				if (flag)
				{
					name = Path.GetFileNameWithoutExtension(b);
				}
				else
				{
					name = Path.GetFileName(b);
				}
				if (!Path.GetFileNameWithoutExtension(text2).Equals(name, StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}
				if (!flag)
				{
					return text2;
				}
				if (text2.EndsWith(Module.q<string>(-270859877) + Path.GetExtension(b) + Module.t<string>(-201101707), StringComparison.InvariantCultureIgnoreCase))
				{
					return text2;
				}
			}
		}
		return b;
	}

	/// <summary>
	/// Only the final name part is numbered, starting at 2: map.x, map2.x, map3.x. Names with an
	/// extension are checked against files, others against folders. Path.Combine returns b itself
	/// when b is already rooted.
	/// </summary>
	private string MakeUnique(string b)
	{
		if (string.IsNullOrEmpty(b))
		{
			return b;
		}

		int counter = 2;

		string path = Path.Combine(CurrentRoot, b);

		if (Path.HasExtension(b))
		{
			string stem = Path.GetFileNameWithoutExtension(b);
			string extension = Path.GetExtension(b);

			while (File.Exists(path))
			{
				path = Path.Combine(CurrentRoot, stem + (counter++) + extension);
			}
		}
		else
		{
			string name = new DirectoryInfo(path).Name;

			while (Directory.Exists(path))
			{
				path = Path.Combine(CurrentRoot, name + (counter++));
			}
		}

		return path;
	}

	/// <summary>
	/// files[index] is the path of the selected row; after the rebuild the old index is scrolled
	/// back into view to keep roughly the same position.
	/// </summary>
	private void DeleteSelectedFile()
	{
		int index = fileList.SelectedIndex;

		File.Delete(files[index]);

		PopulateList(extensions, null);

		fileList.EnsureVisible(index);

		nameBox.Text2 = string.Empty;
	}

	private void DeleteSelectedFolder()
	{
		int index = fileList.SelectedIndex;

		// Deletes the folder recursively, contents included.
		Directory.Delete(GetSelectedEntry().fullPath, true);

		PopulateList(extensions, null);

		fileList.EnsureVisible(index);

		nameBox.Text2 = string.Empty;
	}

	private void PromptDeleteFile(object b, EventArgs @as)
	{
		Scene._V4.ShowDialog(
			Strings._1g(75018),
			GameplayScene.DialogChoice.YesCancel);

		Scene._V4.ApplyButtonValues(
			75019,
			0,
			7506);

		Scene._V4.SetCallbacks(new Action(DeleteSelectedFile), null, null);
	}

	/// <summary>
	/// The prompt's Finished event drives the rename; the handler is stored so OnPromptHidden can
	/// detach it.
	/// </summary>
	private void PromptRenameFile(object b, EventArgs @as)
	{
		namePrompt.SetLevel(Path.GetFileNameWithoutExtension(nameBox.Text2));
		namePrompt.SetCounters(
			75016,
			7507, 0);

		namePrompt.LevelNumber = 50;

		namePrompt.PasswordBuffer = Path.GetInvalidFileNameChars();

		promptHandler = new EventHandler<EventArgs>(OnRenameFinished);

		namePrompt.Finished += promptHandler;
	}

	private void PromptDeleteFolder(object b, EventArgs @as)
	{
		Scene._V4.ShowDialog(
			Strings._1g(75025),
			GameplayScene.DialogChoice.YesCancel);

		Scene._V4.ApplyButtonValues(
			75026,
			0,
			7506);

		Scene._V4.SetCallbacks(new Action(DeleteSelectedFolder), null, null);
	}

	private void PromptRenameFolder(object b, EventArgs @as)
	{
		namePrompt.SetLevel(GetSelectedEntry().name);
		namePrompt.SetCounters(
			75023,
			7507, 0);

		namePrompt.LevelNumber = 50;

		namePrompt.PasswordBuffer = Path.GetInvalidFileNameChars();

		promptHandler = new EventHandler<EventArgs>(OnRenameFinished);

		namePrompt.Finished += promptHandler;
	}

	/// <summary>
	/// An empty name cancels. A selected entry is treated as a folder and moved with a numbered
	/// name if taken; a file keeps its original extension and is updated in place without a
	/// rebuild.
	/// </summary>
	private void OnRenameFinished(object b, EventArgs @as)
	{
		if (string.IsNullOrEmpty(namePrompt.LevelName))
		{
			return;
		}

		int index = fileList.SelectedIndex;

		if (TryGetSelectedEntry(out ListEntry entry))
		{
			string target = MakeUnique(Path.Combine(CurrentRoot, namePrompt.LevelName));

			Directory.Move(entry.fullPath, target);

			PopulateList(extensions, null);

			fileList.EnsureVisible(index);
			fileList.SelectItem(index);
		}
		else
		{
			string target = Path.Combine(CurrentRoot, namePrompt.LevelName + Path.GetExtension(files[index]));

			target = MakeUnique(target);

			File.Move(files[index], target);

			// Keeps files and the row text in step with the renamed file, since the list is not
			// rebuilt here.
			files[index] = target;

			fileList.Items[index]._o5 = Path.GetFileNameWithoutExtension(target);
		}

		OnSelectionChanged(null, EventArgs.Empty);
	}

	private void DuplicateSelectedFile(object b, EventArgs @as)
	{
		string source = files[fileList.SelectedIndex];

		string extension = Path.GetExtension(source);

		string stem = Path.GetFileNameWithoutExtension(source);

		// The suffix is added only when the stem lacks the other ending, then MakeUnique numbers
		// the name; File.Copy never overwrites.
		if (!stem.EndsWith(第("gHlB"), StringComparison.InvariantCultureIgnoreCase))
		{
			stem += 第("fHlB");
		}

		string target = MakeUnique(Path.Combine(CurrentRoot, stem + extension));

		File.Copy(files[fileList.SelectedIndex], target, false);

		PopulateList(extensions, null);

		// After the rebuild the copy is found by its displayed stem and selected.
		for (int i = 0; i < fileList.ItemCount; i++)
		{
			if (fileList.Items[i]._o5 != Path.GetFileNameWithoutExtension(target))
			{
				continue;
			}

			fileList.SelectItem(i);

			fileList.EnsureVisible(i);

			OnSelectionChanged(b, @as);

			break;
		}
	}

	private void DuplicateSelectedFolder(object b, EventArgs @as)
	{
		ListEntry entry = GetSelectedEntry();
		string target = entry.fullPath;

		if (!target.EndsWith(第("fHlB"), StringComparison.InvariantCultureIgnoreCase))
		{
			target += 第("gHlB");
		}

		target = MakeUnique(Path.Combine(CurrentRoot, target));
		Directory.CreateDirectory(target);

		// Only files directly inside the folder are copied; its subfolders are not.
		foreach (string file in Directory.EnumerateFiles(entry.fullPath))
		{
			File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
		}

		PopulateList(extensions, null);

		SelectByName(target);
	}

	private void PromptNewFolder(object b, EventArgs @as)
	{
		namePrompt.SetLevel(第("hHlB"));
		namePrompt.SetCounters(
			75028,
			7506, 0);

		namePrompt.LevelNumber = 50;

		namePrompt.PasswordBuffer = Path.GetInvalidFileNameChars();

		promptHandler = new EventHandler<EventArgs>(OnNewFolderFinished);

		namePrompt.Finished += promptHandler;
	}

	/// <summary>
	/// An empty name cancels; otherwise the folder gets a numbered name if taken, then the list is
	/// rebuilt and the new folder selected.
	/// </summary>
	private void OnNewFolderFinished(object b, EventArgs @as)
	{
		if (string.IsNullOrEmpty(namePrompt.LevelName))
		{
			return;
		}

		string target = MakeUnique(Path.Combine(CurrentRoot, namePrompt.LevelName));

		Directory.CreateDirectory(target);

		PopulateList(extensions, null);

		SelectByName(target);
	}

	/// <summary>
	/// false hides every action control; true shows the file set or the folder set, depending on
	/// whether the selection is a file row or an entry.
	/// </summary>
	private void UpdateActionButtons(bool b)
	{
		bool isEntry = TryGetSelectedEntry(out ListEntry _);
		_MGA<Button>(第("iHlB")).IsEnabled = b && !isEntry;
		_MGA<Button>(第("jHlB")).IsEnabled = b && isEntry;

		SpriteSheet fileSheet = _MGA<SpriteSheet>(第("kHlB"));
		fileSheet.IsEnabled = (fileSheet.IsVisible = b && !isEntry);

		SpriteSheet folderSheet = _MGA<SpriteSheet>(第("RHlB"));
		folderSheet.IsEnabled = (folderSheet.IsVisible = b && isEntry);
	}

	private void PositionActionButtons(int b)
	{
		// No selection (-1) parks the buttons at -100, outside the panel.
		if (b == -1)
			b = -100;

		_MGA<Button>(第("QHlB")).RelativeY = b;
		_MGA<Button>(第("iHlB")).RelativeY = b;
		_MGA<SpriteSheet>(第("kHlB")).RelativeY = b;
		_MGA<SpriteSheet>(第("qHlB")).RelativeY = b;
	}

	private void OnFileActionsRequested(object b, EventArgs @as)
	{
		UpdateActionButtons(true);
	}

	private void OnFolderActionsRequested(object b, EventArgs @as)
	{
		UpdateActionButtons(true);
	}

	/// <summary>
	/// Describes one synthetic row; index is its row in fileList and kind selects its icon and
	/// behavior.
	/// </summary>
	private struct ListEntry
	{
		public string fullPath;
		public string name;
		public int index;
		public bool isEnabled;
		public Action action;
		public int kind;
	}
}
