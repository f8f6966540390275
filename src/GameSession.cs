/*
 * Holds the state of one game session in fields behind properties, together with a public list of
 * tile entries and a concurrent map of packet lists. Most properties just pass values through.
 * Scale also writes into each entry of cells, and Capacity and IsActive derive their results from
 * other properties. The lookup methods scan cells in list order and stop at the first match. Clone
 * is shallow except for the hero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LodeRunner;
using LodeRunner.Tiles;

internal class GameSession : EventArgs
{
    private ConnectionState _currentLevel;
    private bool _isPaused;
    private bool _isMuted;
    private bool _isCompleted;
    private bool _isFalling;
    private string _levelName;
    private string _status;
    private PageSet _hero;
    private Level _difficulty;
    private bool _hasStarted;
    private bool _isFlipped;
    private bool _isVisible;
    private bool _isLocked;
    public ConcurrentDictionary<ushort, List<Packet>> packetQueues;
    private int _attempts;
    private bool _showHints = true;
    private bool _quirksMode = true;
    private int _scale = 5;
    private TimeSpan _elapsed = TimeSpan.FromSeconds(0);
    /// <summary>
    /// Read from the current settings each time a session is constructed; a later settings change
    /// does not reach an existing session, and Clone copies the value without reading settings
    /// again.
    /// </summary>
    private decimal _speed = SettingsStore.CurrentSettings.GameSpeed;
    private int _lives = 1;
    private int _round = 1;
    private int _selectedIndex = -1;
    private string _theme = SettingsStore.AssemblyVersion;

    /// <summary>
    /// Public and mutable; the lookup methods scan it front to back, and the Scale setter
    /// overwrites Lives on each entry.
    /// </summary>
    public List<TileEntry> cells = new List<TileEntry>();

    public GameSession()
    {
    }

    /// <summary>
    /// Returns a copy of the GameSession instance.
    /// </summary>
    /// <returns>A new GameSession instance that holds its own copy of the hero.</returns>
    public GameSession Clone()
    {
        // MemberwiseClone copies every field as it is, so reference fields such as cells and
        // packetQueues point to the same objects in both sessions.
        var copiedSession = (GameSession)MemberwiseClone();
        // A null hero stays null in the copy; only a non-null hero is swapped for its own clone.
        if (Hero != null)
        {
            copiedSession.Hero = Hero.Clone();
        }

        return copiedSession;
    }

    public ConnectionState CurrentLevel
    {
        get => _currentLevel;
        set => _currentLevel = value;
    }

    public bool ShowHints
    {
        get => _showHints;
        set => _showHints = value;
    }

    public bool QuirksMode
    {
        get => _quirksMode;
        set => _quirksMode = value;
    }

    public bool IsPaused
    {
        get => _isPaused;
        set => _isPaused = value;
    }

    public bool IsMuted
    {
        get => _isMuted;
        set => _isMuted = value;
    }

    public int Scale
    {
        get => _scale;
        // Setting the scale also pushes it to every player's lives in cells, so players added
        // afterwards keep their own lives until it is set again.
        set
        {
            // The field is set first because the loop reads Scale through the getter and so pushes
            // the new value; with an empty cells list only the field changes.
            _scale = value;
            foreach (var tile in cells)
            {
                tile.Lives = Scale;
            }
        }
    }

    public TimeSpan Elapsed
    {
        get => _elapsed;
        set => _elapsed = value;
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set => _isCompleted = value;
    }

    public decimal Speed
    {
        get => _speed;
        set => _speed = value;
    }

    public bool IsFalling
    {
        get => _isFalling;
        set
        {
            _isFalling = value;
        }
    }

    public string LevelName
    {
        get => _levelName;
        set => _levelName = value;
    }

    public string Status
    {
        get => _status;
        set => _status = value;
    }

    public PageSet Hero
    {
        get => _hero;
        set => _hero = value;
    }

    public Level Difficulty
    {
        get => _difficulty;
        set => _difficulty = value;
    }

    public int Lives
    {
        get => _lives;
        set => _lives = value;
    }

    public bool HasStarted
    {
        get => _hasStarted;
        set => _hasStarted = value;
    }

    public int Round
    {
        get => _round;
        set => _round = value;
    }

    public bool IsFlipped
    {
        get => _isFlipped;
        set => _isFlipped = value;
    }

    /// <summary>
    /// Checks run in a fixed order and the first true one wins, so falling returns
    /// Difficulty.Revision even when IsVisible is also true. With IsFalling and IsVisible false and
    /// IsFlipped true, a default CurrentLevel gives 187, and any other CurrentLevel falls through
    /// to Hero.PageCount.
    /// </summary>
    public int Capacity
    {
        get
        {
            if (IsFalling)
                return Difficulty.Revision;
            // This branch and the final one both read Hero, so Hero must be non-null whenever
            // neither IsFalling nor the 187 case decides the result.
            if (IsVisible)
                return Hero[1].Revision;
            if (IsFlipped && CurrentLevel == default(ConnectionState))
                return 187;
            return Hero.PageCount;
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => _isVisible = value;
    }

    public bool IsActive
    {
        get
        {
            if (HasStarted)
                return true;
            return IsVisible;
        }
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set => _selectedIndex = value;
    }

    public bool IsLocked
    {
        get => _isLocked;
        set => _isLocked = value;
    }

    public string Theme
    {
        get => _theme;
        set => _theme = value;
    }

    public int Attempts
    {
        get => _attempts;
        set => _attempts = value;
    }

    /// <summary>
    /// Returns the first entry in list order whose TileType matches, so with duplicate types later
    /// entries are never returned; on no match, including an empty list, tile is null and the
    /// result false.
    /// </summary>
    public bool TryFindCell(TileTypes tileType, out TileEntry tile)
    {
        tile = default;

        foreach (var item in cells)
        {
            if (item.TileType == tileType)
            {
                tile = item;
                return true;
            }
        }

        tile = null;
        return false;
    }

    public TileEntry GetCellByType(TileTypes tileType)
    {
        TileEntry result = default, tile = default;

        foreach (var item in cells)
        {
            tile = item;
            if (tile.TileType != tileType)
                continue;

            result = tile;
            return result;
        }

        return null;
    }

    /// <summary>
    /// Same first-match scan by InstanceId, returning null on a miss; ids are not checked for
    /// uniqueness here.
    /// </summary>
    public TileEntry GetCellById(int instanceId)
    {
        TileEntry result = default, tile = default;

        foreach (var item in cells)
        {
            tile = item;
            if (tile.InstanceId != instanceId) continue;
            result = tile;
            return result;
        }

        return null;
    }

    public bool TryFindCellById(int instanceId, out TileEntry tile)
    {
        tile = default;

        foreach (var item in cells)
        {
            if (item.InstanceId != instanceId) continue;
            tile = item;
            return true;
        }

        tile = null;
        return false;
    }
}
