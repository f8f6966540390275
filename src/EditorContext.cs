/*
 * Presents a file browser over a saves folder, used either to pick an existing file (open mode) or
 * to choose a path to save to. A caller starts it through OpenFiles or OpenFile, which settle the
 * folder, the accepted extensions and the mode, and then rebuild the list. Each list row is backed
 * by two parallel collections: entries holds the navigation and action rows (parent, new folder,
 * subfolders), and filePaths holds one string per row, empty for those rows, so a row index reads
 * straight into either one. Confirming a choice stores PendingPath, raises FileChanged or
 * Dismissed, and removes the screen. Delete, copy, rename and new-folder actions go through
 * confirmation prompts on manager.helpOverlay or the shared nameEntry screen, and then rebuild the
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

internal class EditorContext : ScreenBase
{
    /// <summary>
    /// Raised in open mode once an existing file is confirmed; PendingPath already holds its full
    /// path when handlers run.
    /// </summary>
    public event EventHandler<EventArgs> FileChanged;

    /// <summary>
    /// Raised by Finish after a save path is chosen; PendingPath holds the chosen path, extension
    /// included.
    /// </summary>
    public event EventHandler<EventArgs> Dismissed;

    /// <summary>
    /// Raised only when the screen is cancelled.
    /// </summary>
    public event EventHandler<EventArgs> Refreshed;

    /// <summary>
    /// A non-file row. As RefreshList builds them, kind 0 is the parent-folder row, 1 is a
    /// subfolder and 2 is the new-folder action, and kind also picks the icon in iconSources.
    /// </summary>
    private struct FileEntry
    {
        public string sourcePath, displayName;
        /// <summary>
        /// The list row this entry occupies, so it must match the order in which rows are added.
        /// </summary>
        public int index;
        /// <summary>
        /// True for the parent and new-folder rows; subfolder rows leave it false, which
        /// OnSelectionChanged uses to show the folder options.
        /// </summary>
        public bool enabled;
        /// <summary>
        /// Run by OpenEntry when the row is activated; only the new-folder row sets it.
        /// </summary>
        public Action callback;
        public int kind;
    }

    private readonly string savesFolder = Path.Combine(SettingsStore.DataDirectory, "saves");
    private TextLabel titleLabel;
    private TextBox nameBox;
    private NameEntryScreen nameEntry;
    private ListMenu fileList;
    private SeekBarScreen scrollBar;
    /// <summary>
    /// Filled in the same order as the list rows, so entries[i].index equals i, which SelectEntry
    /// relies on.
    /// </summary>
    private readonly List<FileEntry> entries = new List<FileEntry>();
    /// <summary>
    /// One string per list row, including an empty placeholder for every entry row, so
    /// filePaths[SelectedIndex] is the file behind a file row.
    /// </summary>
    private readonly List<string> filePaths = new List<string>();
    /// <summary>
    /// When true, a subfolder passed to OpenFiles or OpenFile also becomes the navigation root.
    /// </summary>
    public bool allowEditing = true;
    /// <summary>
    /// Holds whichever handler is currently attached to nameEntry.Confirmed so OnNameEntryClosed
    /// can detach that exact delegate.
    /// </summary>
    private EventHandler<EventArgs> nameEntryHandler;
    private string pendingPath = string.Empty;
    /// <summary>
    /// RefreshList shows a parent-folder row only while CurrentFolder differs from this.
    /// </summary>
    private string rootFolder;
    private string[] extensions;
    /// <summary>
    /// True for picking existing files, false for choosing a save path; it also decides whether the
    /// new-folder row appears.
    /// </summary>
    private bool openMode;
    private Rectangle[] iconSources;
    private Texture2D pixelTexture;
    /// <summary>
    /// Upper limit for the selection underline width drawn in Draw.
    /// </summary>
    private int maxUnderlineWidth;

    public string PendingPath
    {
        get
        {
            return pendingPath;
        }
        set
        {
            pendingPath = value;
        }
    }

    private string currentFolder;

    public string CurrentFolder
    {
        get { return currentFolder; }
        private set { currentFolder = value; }
    }

    public string CurrentName
    {
        get
        {
            return titleLabel.Text;
        }
        set
        {
            titleLabel.Text = value;
        }
    }

    #region Constructor
    [MethodImpl(MethodImplOptions.NoInlining)]
    public EditorContext(Game g) : base(g)
    {

    }
    #endregion

    #region Methods
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void LoadContent()
    {
        // Looks up every control from the loaded layout by key, wires its handlers, and loads the
        // icon rectangles and the 1-pixel texture used by Draw.
        Element[] array;
        LoadLayout(750);

        titleLabel = GetControl<TextLabel>(Module.o<string>(2044357126));
        GetControl<ImageWidget>(Module.n<string>(141373316)).Activated2 += new EventHandler<EventArgs>(OnConfirmClicked);
        GetControl<ImageWidget>(Module.p<string>(355730291)).Activated2 += new EventHandler<EventArgs>(OnCancelClicked);
        nameBox = GetControl<TextBox>(Module.n<string>(-1379608130));
        nameBox.Submitted += new EventHandler<EventArgs>(OnNameSubmitted);
        scrollBar = GetControl<SeekBarScreen>(Module.p<string>(1912167573));
        GetControl<ImageWidget>(Module.p<string>(556687357)).Activated2 += new EventHandler<EventArgs>(OnScrollUpClicked);
        GetControl<ImageWidget>(Module.n<string>(481388782)).Activated2 += new EventHandler<EventArgs>(OnScrollDownClicked);
        fileList = GetControl<ListMenu>(Module.o<string>(-1468418796));

        fileList.SelectionChanged += new EventHandler<EventArgs>(OnSelectionChanged);
        fileList.ItemActivated += new EventHandler<EventArgs>(OnItemActivated);
        fileList.ScrollChanged += new EventHandler<EventArgs>(OnListScrolled);
        // Links the list to the scroll bar control whose key is the list's caption.
        fileList.AttachHost(GetControl<SeekBarScreen>(fileList.Caption));

        GetControl<ImageWidget>(Module.o<string>(-1393033763)).Activated2 += new EventHandler<EventArgs>(OnOptionsClicked);

        BackgroundSprite folderActions = GetControl<BackgroundSprite>(Module.r<string>(374084115));
        folderActions.GetControl<ImageWidget>(Module.o<string>(1028925392)).Activated2 += new EventHandler<EventArgs>(OnDeleteFolderClicked);
        folderActions.GetControl<ImageWidget>(Module.p<string>(1747548865)).Activated2 += new EventHandler<EventArgs>(OnCopyFolderClicked);
        folderActions.GetControl<ImageWidget>(Module.n<string>(-1623588819)).Activated2 += new EventHandler<EventArgs>(OnRenameFolderClicked);
        GetControl<ImageWidget>(Module.o<string>(-1159793403)).Activated2 += new EventHandler<EventArgs>(OnFileOptionsClicked);

        BackgroundSprite fileActions = GetControl<BackgroundSprite>(Module.o<string>(-535457356));
        fileActions.GetControl<ImageWidget>(Module.r<string>(-1695723008)).Activated2 += new EventHandler<EventArgs>(OnDeleteFileClicked);
        fileActions.GetControl<ImageWidget>(Module.r<string>(1485985587)).Activated2 += new EventHandler<EventArgs>(OnCopyFileClicked);
        fileActions.GetControl<ImageWidget>(Module.n<string>(-1209600397)).Activated2 += new EventHandler<EventArgs>(OnRenameFileClicked);

        // A single name-entry screen is reused for rename and new folder; each use attaches its
        // own Confirmed handler.
        nameEntry = new NameEntryScreen(GameInstance);
        nameEntry.Closing += new EventHandler<EventArgs>(OnNameEntryClosed);

        // Three consecutive elements give the icon rectangles, in the order of FileEntry.kind 0, 1
        // and 2.
        array = loader.Load<Element[]>(itemCount, null);
        iconSources = new Rectangle[]
        {
            array[0x16].Bounds,
            array[0x17].Bounds,
            array[0x18].Bounds
        };
        pixelTexture = loader.Load<Texture2D>(0x82, null);
        maxUnderlineWidth = fileList.GetContentWidth();
    }

    void OnScrollUpClicked(object O, EventArgs Q)
    {
        scrollBar.StepBackward(this, EventArgs.Empty);
    }

    void OnScrollDownClicked(object O, EventArgs Q)
    {
        scrollBar.StepForward(this, EventArgs.Empty);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Activate()
    {
        // Opens in open mode, accepting this one extension.
        OpenFiles(new string[] { "loderunn" });
    }

    public void OpenFiles(string[] extensionList, string subfolder = null)
    {
        // Resetting to empty when the mode is unchanged would lose the folder; it is reset only on
        // a mode switch. An empty CurrentFolder is not null, so PrepareFolder keeps it, then finds
        // that it does not exist and falls back to the saves folder.
        if (!openMode)
            CurrentFolder = string.Empty;
        PrepareFolder(subfolder);
        extensions = extensionList;
        openMode = true;
        ResetView();
    }

    public void OpenFile(string extension, string subfolder = null)
    {
        // Switching from open mode to save mode sends the browser back to the saves folder, as in
        // OpenFiles.
        if (openMode)
            CurrentFolder = string.Empty;
        PrepareFolder(subfolder);
        extensions = new string[] { extension };
        openMode = false;
        // Proposes a free default name: with PendingPath "level" and extension ".lr", an existing
        // level.lr makes the name box show "level2".
        ResetView(Path.GetFileNameWithoutExtension(GetUniquePath(PendingPath + extension)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStatus(int O, int Q)
    {
        GetControl<ImageWidget>(Module.p<string>(-2075019777)).RowCount = O;
        GetControl<ImageWidget>(Module.p<string>(355730291)).RowCount = Q;
    }

    /// <summary>
    /// Reactivates the base screen, fills the name box when a name is given, rebuilds the
    /// unfiltered list and hides the option panels. A default title is set only when CurrentName is
    /// empty, so a caller can set its own title before opening.
    /// </summary>
    void ResetView(string name = null)
    {
        base.Activate();
        if (!string.IsNullOrEmpty(name))
            nameBox.Text = name;
        RefreshList(extensions, null);
        UpdateButtons(false);
        if (string.IsNullOrEmpty(titleLabel.Text))
        {
            titleLabel.Text = Strings.Get(7502);
            // ClearEntries empties the title on every close, so each opening gets the default
            // again unless CurrentName was set.
            if (openMode)
                titleLabel.Text = Strings.Get(7501);
        }
    }

    void PrepareFolder(string subfolder = null)
    {
        // Falls back to the saves folder when the folder is unset or no longer exists on disk.
        CurrentFolder = CurrentFolder ?? savesFolder;
        if (!Directory.Exists(CurrentFolder))
            CurrentFolder = savesFolder;
        rootFolder = savesFolder;
        if (string.IsNullOrEmpty(subfolder))
            return;
        // A given subfolder always wins and is created on demand.
        CurrentFolder = Path.Combine(savesFolder, subfolder);
        if (!Directory.Exists(CurrentFolder))
            Directory.CreateDirectory(CurrentFolder);
        if (allowEditing)
            rootFolder = CurrentFolder;
    }
    #endregion

    /// <summary>
    /// Empties every row store, the name box and the title; called whenever the screen closes.
    /// </summary>
    void ClearEntries()
    {
        entries.Clear();
        filePaths.Clear();
        nameBox.Text = string.Empty;
        titleLabel.Text = string.Empty;
        fileList.Items.Clear();
        fileList.ClearSelection();
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        FileEntry entry;
        // Folder rows go to folder delete and file rows to file delete.
        if (input.WasKeyPressed(Keys.Delete) || input.WasButtonPressed(Buttons.Y))
        {
            // With nothing selected, Delete and Y do nothing. An entry row that is not a
            // subfolder, such as the parent or new-folder row, falls into neither branch.
            if (fileList.SelectedIndex != -1)
            {
                if (TryGetSelectedEntry(out entry))
                {
                    if (entry.kind == 1)
                        OnDeleteFolderClicked(this, EventArgs.Empty);
                }
                else
                    OnDeleteFileClicked(this, EventArgs.Empty);
            }
        }
        // F5 re-runs the filter with the current name box text, as Enter in the name box does.
        if (input.WasKeyPressed(Keys.F5))
            OnNameSubmitted(null, EventArgs.Empty);
        object focused = manager.FocusedWidget;
        // A confirms only while the list or the screen itself has focus, so A typed into the name
        // box does not confirm.
        if ((focused == fileList || focused == this) && input.WasButtonPressed(Buttons.A))
            OnConfirmClicked(this, EventArgs.Empty);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Draw(TextSpriteBatch batch)
    {
        int x, y, row, width;
        base.Draw(batch);
        int[] visible = fileList.GetVisibleIndices();
        // Draws each visible entry's icon at the left of its row. The icon is centred vertically:
        // with RowHeight 20 and an icon 12 high, y moves down by 10 - 6 = 4, then by RowHeight for
        // each visible row above it.
        foreach (FileEntry entry in entries)
        {
            x = fileList.X + fileList.Padding.X + fileList.ItemOffset.X;
            y = fileList.Y + fileList.ItemOffset.Y;
            if (visible.Contains(entry.index))
            {
                Rectangle value = iconSources[entry.kind];
                if (entry.kind == 0)
                    x -= 2;
                y += fileList.RowHeight / 2 - value.Height / 2;
                y += Array.IndexOf(visible, entry.index) * fileList.RowHeight;
                batch.Draw(TilesTexture, new Vector2(x, y), value, GridHelpers.HighlightColor);
            }
        }
        // Draws a faint line at the bottom of each visible row. Lines are drawn only for the
        // selected row and the row above it, so the selected row is framed top and bottom; each
        // line is as wide as that row's text, capped at maxUnderlineWidth.
        for (int i = 0; i < fileList.VisibleCount; i++)
        {
            x = fileList.X + fileList.Padding.X + fileList.ItemOffset.X;
            y = fileList.Y + fileList.ItemOffset.Y + (i + 1) * fileList.RowHeight;
            row = visible[0] + i;
            if (row > fileList.ItemCount - 1)
                continue;
            if (row == fileList.SelectedIndex || row == fileList.SelectedIndex - 1)
            {
                width = (int)MathHelper.Clamp(fileList.Font.MeasureText(fileList.Items[row].Text).X, 0.0f, maxUnderlineWidth);
                batch.Draw(pixelTexture, new Vector2(x, y), new Rectangle(0, 0, width, 1), GridHelpers.HighlightColor * 0.1f);
            }
        }
        // Debug overlay: filePaths minus entries is the number of file rows.
        if (SettingsStore.UseLoadingFlag)
        {
            ColoredTextQueue.EnqueueRed("Pos: " + entries.Count);
            ColoredTextQueue.EnqueueRed("play file: " + (filePaths.Count - entries.Count));
            ColoredTextQueue.EnqueueRed("files " + string.Join(Module.n<string>(1679880735), extensions));
        }
    }

    void OnConfirmClicked(object O, EventArgs Q)
    {
        FileEntry entry;
        // An entry row acts as navigation, not as a file choice.
        if (TryGetSelectedEntry(out entry))
        {
            OpenEntry(entry);
            return;
        }
        if (string.IsNullOrEmpty(nameBox.Text))
            return;
        string path = Path.Combine(CurrentFolder, nameBox.Text);
        // Matches the typed name to a listed file so the extension can be left off.
        path = ResolveFileName(path);
        if (openMode)
        {
            // In open mode only an existing file is accepted; otherwise a single-choice notice is
            // shown and the screen stays open.
            if (File.Exists(path))
            {
                // PendingPath is set before the event and the entries are cleared after it, so
                // handlers still see the state.
                PendingPath = path;
                EventHandler<EventArgs> handler = FileChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
                audio.PlaySound(7001);
                manager.Remove(this);
                ClearEntries();
                return;
            }
            manager.helpOverlay.Open(Strings.Get(75010), PromptScreen.PromptChoice.Yes);
            manager.helpOverlay.SetThresholds(7505, 0, 0);
            return;
        }
        // Save paths always end with the first accepted extension.
        if (!path.EndsWith(extensions[0], StringComparison.InvariantCultureIgnoreCase))
            path += extensions[0];
        FileInfo info = new FileInfo(path);
        if (!info.Exists)
        {
            Finish(path);
            return;
        }
        // An existing read-only file cannot be overwritten, so only a notice is shown.
        if (info.IsReadOnly)
        {
            manager.helpOverlay.Open(Strings.Get(75011), PromptScreen.PromptChoice.Yes);
            manager.helpOverlay.SetThresholds(7505, 0, 0);
            return;
        }
        manager.helpOverlay.Open(Strings.Get(7508), PromptScreen.PromptChoice.YesCancel);
        manager.helpOverlay.SetThresholds(7509, 0, 7506);
        // Overwriting an existing file needs a yes in the prompt; that choice then runs Finish
        // with the same path.
        manager.helpOverlay.SetCallbacks(() => Finish(path), null, null);
    }

    void OnCancelClicked(object O, EventArgs Q)
    {
        audio.PlaySound(7002);
        manager.Remove(this);
        Refreshed?.Invoke(this, EventArgs.Empty);
        ClearEntries();
    }

    void OnListScrolled(object O, EventArgs Q)
    {
        // Keeps the option buttons level with the selected row while the list scrolls.
        PositionButtons(fileList.GetSelectedY());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnSelectionChanged(object O, EventArgs Q)
    {
        FileEntry entry;
        // Any selection change hides the option panels first; the matching options button is then
        // re-enabled below.
        UpdateButtons(false);
        PositionButtons(fileList.GetSelectedY());
        if (fileList.SelectedItem == null)
            return;
        // A file row copies its text into the name box; an entry row overwrites it with
        // displayName, which is empty for the parent row and unset for the new-folder row.
        nameBox.Text = fileList.SelectedItem.Text;
        if (TryGetSelectedEntry(out entry))
        {
            nameBox.Text = entry.displayName;
            // Only subfolder rows leave enabled false, so this button appears for folders.
            if (!entry.enabled)
                GetControl<ImageWidget>(Module.p<string>(1711210507)).IsActive = true;
            return;
        }
        GetControl<ImageWidget>(Module.r<string>(691576360)).IsActive = true;
    }

    void OnItemActivated(object O, EventArgs Q)
    {
        FileEntry entry;
        if (fileList.SelectedItem != null)
        {
            // Entry rows navigate or run their action; file rows go through the same path as the
            // confirm button.
            if (TryGetSelectedEntry(out entry))
                OpenEntry(entry);
            else
                OnConfirmClicked(O, Q);
        }
    }

    void OnNameSubmitted(object O, EventArgs Q)
    {
        RefreshList(extensions, nameBox.Text);
    }

    void OnNameEntryClosed(object O, EventArgs Q)
    {
        // Detaches the handler attached by the last rename or new-folder request, so a later
        // request does not also fire an earlier handler.
        nameEntry.Confirmed -= nameEntryHandler;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RefreshList(string[] extensionList, string filter)
    {
        int index;
        // Rebuilds every row in a fixed order: parent row, new-folder row (save mode only),
        // subfolders, then files. Each non-file row adds an empty filePaths slot so indices stay
        // aligned.
        filter = filter ?? string.Empty;
        fileList.Items.Clear();
        filePaths.Clear();
        entries.Clear();
        fileList.ClearSelection();
        index = 0;
        if (rootFolder != CurrentFolder)
        {
            fileList.AddItem(Module.n<string>(1067335924) + Strings.Get(7503) + Module.p<string>(1560376590));
            filePaths.Add(string.Empty);
            // The parent row navigates to the directory one level above CurrentFolder.
            entries.Add(new FileEntry { sourcePath = new DirectoryInfo(CurrentFolder).Parent.FullName, index = index, enabled = true, displayName = string.Empty, kind = 0 });
            index++;
        }
        if (!openMode)
        {
            fileList.AddItem(Strings.Get(75029));
            filePaths.Add(string.Empty);
            entries.Add(new FileEntry { index = index, enabled = true, callback = () => OnNewFolderClicked(null, EventArgs.Empty), kind = 2 });
            index++;
        }
        foreach (string folder in Directory.EnumerateDirectories(CurrentFolder))
        {
            fileList.AddItem(Module.o<string>(2037271865) + Path.GetFileName(folder) + Module.n<string>(-1033105829));
            filePaths.Add(string.Empty);
            entries.Add(new FileEntry { sourcePath = folder, index = index, displayName = Path.GetFileName(folder), kind = 1 });
            index++;
        }
        // Files whose names start with the filter come first, then files that merely contain it,
        // each pass sorted by path. With filter "ab", abc.lr is listed before cab.lr. An empty
        // filter matches every file in the first pass.
        foreach (string file in EnumerateMatchingFiles(extensionList, name => name.StartsWith(filter, StringComparison.InvariantCultureIgnoreCase)))
        {
            // Skips paths already added, either by the first pass or yielded twice because more
            // than one extension matched.
            if (filePaths.Contains(file))
                continue;
            filePaths.Add(file);
        }
        foreach (string file in EnumerateMatchingFiles(extensionList, name => name.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) > -1))
        {
            if (filePaths.Contains(file))
                continue;
            filePaths.Add(file);
        }
        foreach (string path in filePaths)
        {
            // Empty placeholders belong to entry rows, which already have their list items.
            if (!string.IsNullOrEmpty(path))
                fileList.AddItem(Path.GetFileNameWithoutExtension(path));
        }
        fileList.RefreshLayout();
        fileList.ScrollToTop();
    }

    IEnumerable<string> EnumerateMatchingFiles(string[] extensionList, Func<string, bool> predicate)
    {
        // A file is yielded once for each extension it ends with, so callers must drop duplicates.
        foreach (string file in Directory.EnumerateFiles(CurrentFolder, Module.p<string>(-281287071)).OrderBy(file => file))
        {
            foreach (string extension in extensionList)
            {
                if (file.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase) && predicate(Path.GetFileName(file)))
                    yield return file;
            }
        }
    }

    /// <summary>
    /// Returns a default entry, with a null sourcePath, when no entry row is selected.
    /// </summary>
    FileEntry GetSelectedEntry()
    {
        foreach (FileEntry entry in entries)
        {
            if (fileList.SelectedIndex == entry.index)
                return entry;
        }
        return default(FileEntry);
    }

    bool TryGetSelectedEntry(out FileEntry result)
    {
        foreach (FileEntry entry in entries)
        {
            if (fileList.SelectedIndex == entry.index)
            {
                result = entry;
                return true;
            }
        }
        result = default(FileEntry);
        return false;
    }

    void OpenEntry(FileEntry entry)
    {
        // Runs the row's action first; the new-folder row has no sourcePath, so it stops there.
        if (entry.callback != null)
            entry.callback();
        if (string.IsNullOrEmpty(entry.sourcePath))
            return;
        // Moves into the parent or subfolder and lists it unfiltered.
        CurrentFolder = entry.sourcePath;
        nameBox.Text = string.Empty;
        RefreshList(extensions, string.Empty);
    }

    void SelectEntry(string path)
    {
        int i;
        // Matches by folder name against displayName, and uses the position in entries as the row
        // to select.
        string name = new DirectoryInfo(path).Name;
        for (i = 0; i < entries.Count; i++)
        {
            if (string.Equals(entries[i].displayName, name))
            {
                fileList.ScrollToIndex(i);
                OnSelectionChanged(null, EventArgs.Empty);
                fileList.SelectIndex(i);
                break;
            }
        }
    }

    void Finish(string path)
    {
        audio.PlaySound(7001);
        manager.Remove(this);
        // Entries are cleared before PendingPath is set and Dismissed is raised, so the chosen
        // path is what handlers read.
        ClearEntries();
        PendingPath = path;
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    string ResolveFileName(string path)
    {
        int i;
        // If the typed name already ends with an accepted extension, it is compared without that
        // extension. Otherwise the whole typed name is compared with each listed file's name minus
        // its extension, and the first such match is returned.
        bool hasKnownExtension = false;
        string[] list = extensions;
        for (i = 0; i < list.Length; i++)
        {
            if (path.EndsWith(list[i], StringComparison.InvariantCultureIgnoreCase))
                hasKnownExtension = true;
        }
        foreach (string file in filePaths)
        {
            string name = hasKnownExtension ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path);
            if (!Path.GetFileNameWithoutExtension(file).Equals(name, StringComparison.InvariantCultureIgnoreCase))
                continue;
            if (!hasKnownExtension)
                return file;
            // With a typed extension, a matching file is returned only if it also ends with a
            // suffix built around that extension; if nothing matches, the typed path comes back
            // unchanged.
            if (file.EndsWith(Module.r<string>(1754617588) + Path.GetExtension(path) + Module.n<string>(45988868),
                StringComparison.InvariantCultureIgnoreCase))
                return file;
        }
        return path;
    }

    string GetUniquePath(string path)
    {
        int counter;
        string candidate;
        string name;
        // An empty path is returned as is, without being joined to CurrentFolder.
        if (string.IsNullOrEmpty(path))
            return path;
        // Numbering starts at 2 and is appended before the extension: if map.lr and map2.lr exist,
        // the result is map3.lr. A name without an extension is treated as a folder, so an
        // existing Levels gives Levels2.
        counter = 2;
        // Returns a full path under CurrentFolder; a path that is already rooted is kept by
        // Path.Combine.
        candidate = Path.Combine(CurrentFolder, path);
        if (Path.HasExtension(path))
        {
            string extension = Path.GetExtension(path);
            name = Path.GetFileNameWithoutExtension(path);
            while (File.Exists(candidate))
                candidate = Path.Combine(CurrentFolder, name + counter++ + extension);
        }
        else
        {
            name = new DirectoryInfo(candidate).Name;
            while (Directory.Exists(candidate))
                candidate = Path.Combine(CurrentFolder, name + counter++);
        }
        return candidate;
    }

    void DeleteSelectedFile()
    {
        int selected = fileList.SelectedIndex;
        // Indexes filePaths by list row, which is valid only because entry rows hold empty
        // placeholders.
        File.Delete(filePaths[selected]);
        RefreshList(extensions, null);
        // Scrolls back near the deleted row's old position after the rebuild.
        fileList.ScrollToIndex(selected);
        nameBox.Text = string.Empty;
    }

    void DeleteSelectedFolder()
    {
        int selected = fileList.SelectedIndex;
        // Deletes recursively, including every file and subfolder inside.
        Directory.Delete(GetSelectedEntry().sourcePath, true);
        RefreshList(extensions, null);
        fileList.ScrollToIndex(selected);
        nameBox.Text = string.Empty;
    }

    void OnDeleteFileClicked(object O, EventArgs Q)
    {
        manager.helpOverlay.Open(Strings.Get(75018), PromptScreen.PromptChoice.YesCancel);
        manager.helpOverlay.SetThresholds(75019, 0, 7506);
        // The file is deleted only if the prompt's yes callback runs.
        manager.helpOverlay.SetCallbacks(() => DeleteSelectedFile(), null, null);
    }

    void OnRenameFileClicked(object O, EventArgs Q)
    {
        // Starts the prompt with the current name minus its extension; the extension is added back
        // in OnRenameConfirmed.
        nameEntry.SetName(Path.GetFileNameWithoutExtension(nameBox.Text));
        nameEntry.SetLimits(75016, 7507, 0);
        nameEntry.MaxLength = 50;
        nameEntry.Letters = Path.GetInvalidFileNameChars();
        // Characters invalid in file names are given to the prompt as its Letters set, together
        // with a 50-character limit.
        nameEntry.Confirmed += nameEntryHandler = new EventHandler<EventArgs>(OnRenameConfirmed);
    }

    void OnDeleteFolderClicked(object O, EventArgs Q)
    {
        manager.helpOverlay.Open(Strings.Get(75025), PromptScreen.PromptChoice.YesCancel);
        manager.helpOverlay.SetThresholds(75026, 0, 7506);
        manager.helpOverlay.SetCallbacks(() => DeleteSelectedFolder(), null, null);
    }

    void OnRenameFolderClicked(object O, EventArgs Q)
    {
        nameEntry.SetName(GetSelectedEntry().displayName);
        nameEntry.SetLimits(75023, 7507, 0);
        nameEntry.MaxLength = 50;
        nameEntry.Letters = Path.GetInvalidFileNameChars();
        nameEntry.Confirmed += nameEntryHandler = new EventHandler<EventArgs>(OnRenameConfirmed);
    }

    void OnRenameConfirmed(object O, EventArgs Q)
    {
        int selected;
        FileEntry entry;
        string target;
        // An empty name cancels without changes.
        if (string.IsNullOrEmpty(nameEntry.Name))
            return;
        selected = fileList.SelectedIndex;
        if (TryGetSelectedEntry(out entry))
        {
            // Folder rows are moved to a free name and the whole list is rebuilt, because folder
            // order may change.
            target = GetUniquePath(Path.Combine(CurrentFolder, nameEntry.Name));
            Directory.Move(entry.sourcePath, target);
            RefreshList(extensions, null);
        }
        else
        {
            // File rows keep their original extension. The row text and filePaths slot are updated
            // in place, so there is no rebuild and the row keeps its position.
            target = Path.Combine(CurrentFolder, nameEntry.Name + Path.GetExtension(filePaths[selected]));
            target = GetUniquePath(target);
            File.Move(filePaths[selected], target);
            fileList.Items[selected].Text = Path.GetFileNameWithoutExtension(target);
            filePaths[selected] = target;
        }
        // Reselects the same row index and re-runs the selection logic so the name box and buttons
        // match the new name.
        fileList.ScrollToIndex(selected);
        fileList.SelectIndex(selected);
        OnSelectionChanged(null, EventArgs.Empty);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateButtons(bool visible)
    {
        FileEntry entry;
        // Exactly one of the two option buttons and one of the two panels can be enabled at a
        // time: the folder ones for entry rows, the file ones otherwise. Passing false hides all
        // four.
        bool isEntry = TryGetSelectedEntry(out entry);
        GetControl<ImageWidget>(Module.o<string>(-1159793403)).IsActive = visible && !isEntry;
        GetControl<ImageWidget>(Module.p<string>(1711210507)).IsActive = visible & isEntry;
        BackgroundSprite filePanel = GetControl<BackgroundSprite>(Module.p<string>(1564760978));
        bool showFile = visible && !isEntry;
        filePanel.IsVisible = showFile;
        filePanel.IsActive = showFile;
        BackgroundSprite folderPanel = GetControl<BackgroundSprite>(Module.n<string>(-758625497));
        bool showFolder = visible & isEntry;
        folderPanel.IsVisible = showFolder;
        folderPanel.IsActive = showFolder;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PositionButtons(int y)
    {
        // -1 means no selected row; the buttons are moved to -100, outside the row area.
        if (y == -1)
            y = -100;
        GetControl<BackgroundSprite>(Module.q<string>(-2006467917)).LocalY = y;
        GetControl<BackgroundSprite>(Module.n<string>(-758625497)).LocalY = y;
        GetControl<ImageWidget>(Module.r<string>(691576360)).LocalY = y;
        GetControl<ImageWidget>(Module.n<string>(616361024)).LocalY = y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCopyFileClicked(object O, EventArgs Q)
    {
        string path = filePaths[fileList.SelectedIndex], name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        // Adds a suffix to the copy's name unless the name already ends with it, and GetUniquePath
        // then numbers it if that name is taken.
        if (!name.EndsWith(Module.p<string>(-1414352751), StringComparison.InvariantCultureIgnoreCase))
            name = name + Module.o<string>(-542542617);
        path = GetUniquePath(Path.Combine(CurrentFolder, name + extension));
        // Copies without overwriting; the target name is already free.
        File.Copy(filePaths[fileList.SelectedIndex], path, false);
        RefreshList(extensions, null);
        // Finds the new copy by its displayed name and selects it.
        for (int i = 0; i < fileList.ItemCount; i++)
        {
            if (fileList.Items[i].Text == Path.GetFileNameWithoutExtension(path))
            {
                fileList.SelectIndex(i);
                fileList.ScrollToIndex(i);
                OnSelectionChanged(O, Q);
                break;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCopyFolderClicked(object O, EventArgs Q)
    {
        FileEntry entry = GetSelectedEntry();
        string target = entry.sourcePath;
        if (!target.EndsWith(Module.p<string>(-1414352751), StringComparison.InvariantCultureIgnoreCase))
        {
            target = target + Module.n<string>(-1231662218);
        }
        // sourcePath is a full path, so Path.Combine keeps it and the copy is created beside the
        // original.
        target = GetUniquePath(Path.Combine(CurrentFolder, target));
        Directory.CreateDirectory(target);
        // Only files directly inside the folder are copied, not its subfolders.
        foreach (string file in Directory.EnumerateFiles(entry.sourcePath))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        RefreshList(extensions, null);
        SelectEntry(target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnNewFolderClicked(object O, EventArgs Q)
    {
        nameEntry.SetName(Module.q<string>(301085087));
        nameEntry.SetLimits(75028, 7506, 0);
        nameEntry.MaxLength = 50;
        nameEntry.Letters = Path.GetInvalidFileNameChars();
        // Reuses the shared name-entry screen, so OnNameEntryClosed detaches this handler as it
        // does for renames.
        nameEntry.Confirmed += nameEntryHandler = new EventHandler<EventArgs>(OnNewFolderConfirmed);
    }

    void OnNewFolderConfirmed(object O, EventArgs Q)
    {
        string path;
        if (string.IsNullOrEmpty(nameEntry.Name))
            return;
        // Takes a free folder name, so an existing name gets a number appended instead of failing.
        path = GetUniquePath(Path.Combine(CurrentFolder, nameEntry.Name));
        Directory.CreateDirectory(path);
        RefreshList(extensions, null);
        SelectEntry(path);
    }

    void OnOptionsClicked(object O, EventArgs Q)
    {
        // Shows the folder options for an entry row, or the file options otherwise, as
        // UpdateButtons decides.
        UpdateButtons(true);
    }

    void OnFileOptionsClicked(object O, EventArgs Q)
    {
        // Does the same as OnOptionsClicked; UpdateButtons decides which panel appears.
        UpdateButtons(true);
    }
}
