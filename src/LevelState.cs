/*
 * Holds the running state of one level: its phase, flags, title and author, a player record file,
 * an opponent map, score and speed, plus a list of tile definitions searched in order by type or
 * by layer key. SaveRecord turns a record into a 6-byte header (id, marker, size, flags) followed
 * by an optional payload, and parses the same layout back. LevelState and PhaseChangedArgs both
 * derive from EventArgs, so either can be passed as event data. Clone gives a copy that shares the
 * tile list, records and opponent with the original but holds its own cloned player.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using LodeRunner.Tiles;

internal class LevelState:EventArgs
{
    private GameMode _currentPhase;
    private bool _isRunning;
    private bool _isLevelComplete;
    private bool _isHeroAlive;
    private bool _isCustom;
    private bool _isDirty;
    private string _title;
    private string _author;
    private RecordFile _player;
    private TileMap _opponent;
    private bool _isTimed;
    private bool _hasKey;
    private bool _isHidden;
    /// <summary>
    /// Keyed by ushort, with a list of SaveRecord per key; Clone shares this dictionary instead of
    /// copying it.
    /// </summary>
    public ConcurrentDictionary<ushort, List<SaveRecord>> Records;
    private int _score;
    private bool _isEnabled = true;
    private bool _quirksMode = true;
    private int _levelIndex=5;
    /// <summary>
    /// Read from the settings each time a LevelState is constructed, so later changes to GameSpeed
    /// do not reach existing instances.
    /// </summary>
    private decimal _speed=SettingsManager.Settings.GameSpeed;
    private int _multiplier=1;
    private int _step=1;
    private int _selectedIndex=-1;
    private string _defaultName=SettingsManager.AssemblyVersion;

    public List<TileDefinition>  Tiles=new List<TileDefinition>();

    public LevelState Clone()
    {
        // MemberwiseClone is shallow, so Tiles, Records and Opponent still point at the same
        // objects as the original; mutating a tile through either instance is seen by both.
        var copy=(LevelState)this.MemberwiseClone();

        // With no player set, the copy keeps the null reference rather than calling Clone on it.
        if (Player!=null)
        {
            copy.Player= Player.Clone();
        }

        return copy;
    }

    public GameMode CurrentPhase {get=>_currentPhase; set=>_currentPhase=value;}     
    public bool IsEnabled {get=>_isEnabled; set=>_isEnabled=value;}    
    public bool QuirksMode {get=>_quirksMode; set=>_quirksMode=value;}     
    public bool IsRunning {get=>_isRunning; set=>_isRunning = value;}     
    public bool IsLevelComplete {get=>_isLevelComplete; set=>_isLevelComplete=value;}

    /// <summary>
    /// The initial value 5 is set by the field initializer and never passed through the setter, so
    /// tiles keep their own FrameDelay until LevelIndex is assigned.
    /// </summary>
    public int LevelIndex {
        get=>_levelIndex;
        set
        {
            _levelIndex=value;

            // Pushes the new index into every tile already in the list; tiles added afterwards are
            // not updated.
            foreach(var tile in Tiles) tile.FrameDelay=LevelIndex;
        }
    }

    public bool IsHeroAlive {get=>_isHeroAlive; set=>_isHeroAlive=value;}    
    public decimal Speed {get=>_speed; set=>_speed=value;}    
    public bool IsCustom {get=>_isCustom; set=>_isCustom=value;}    
    public bool IsDirty {get=>_isDirty; set=>_isDirty=value;}    
    public string Title {get=>_title; set=>_title=value;}
    public string Author {get=>_author; set=>_author=value;}     
    public RecordFile Player {get=>_player; set=>_player=value;}
    public TileMap Opponent {get=>_opponent; set=>_opponent=value;} 
    public int Multiplier {get=>_multiplier; set=>_multiplier=value;} 
    public bool IsTimed {get=>_isTimed; set=>_isTimed=value;} 
    public int Step {get=>_step; set=>_step=value;} 
    public bool HasKey {get=>_hasKey; set=>_hasKey=value;}
    /// <summary>
    /// Picks a value by precedence: a custom level always yields 187; otherwise HasKey reads Level
    /// from Player[1]; otherwise Versus uses Opponent.Level and every other phase uses
    /// Player.Count. Player must be non-null for the key and non-Versus branches, and Opponent for
    /// Versus.
    /// </summary>
    public int TileCode
    { 
        get
        {
            if (IsCustom)
            {
                return 187;
            }

            if(HasKey)
                return Player[1].Level;

            return CurrentPhase == GameMode.Versus ? Opponent.Level : Player.Count;
        }
    }
    
    public bool IsHidden {get=>_isHidden; set=>_isHidden = value;}
    /// <summary>
    /// A timed level can always exit; an untimed one can exit when IsHidden is true, so IsTimed
    /// false with IsHidden false gives false.
    /// </summary>
    public bool CanExit {get=>IsTimed ? true:IsHidden;}    
    public int SelectedIndex {get=>_selectedIndex; set=>_selectedIndex=value;}   
    public string DefaultName {get=>_defaultName; set=>_defaultName=value;} 
    public int Score {get=>_score; set=>_score=value;}

    /// <summary>
    /// Returns the first tile with a matching Type in list order; later duplicates of the same type
    /// are never reached.
    /// </summary>
    public bool TryFindTile(TileTypes type, out TileDefinition result)
    {
        foreach(var tile in Tiles)
        {
            if (tile.Type == type)
            {
                result=tile;

                return true;
            }
        }

        result=null;

        return false;
    }

    /// <summary>
    /// Same first-match search as TryFindTile, but signals a miss by returning null.
    /// </summary>
    public TileDefinition FindTile(TileTypes type)
    {
        foreach(var tile in Tiles)
        {
            if (tile.Type == type)
            {
                return tile;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches on Layer rather than Type; returns null when no tile has that layer.
    /// </summary>
    public TileDefinition FindTileByKey(int key)
    {
        foreach(var tile in Tiles)
        {
            if (tile.Layer == key)
            {
                return tile;
            }
        }

        return null;
    }

    /// <summary>
    /// Skips non-matching layers and returns the first match, giving the same result as
    /// FindTileByKey in out-parameter form.
    /// </summary>
    public bool TryFindTileByKey(int key, out TileDefinition result)
    {
        foreach(var tile in Tiles)
        {
            if (tile.Layer != key)
            {
                continue;
            }

            result=tile;

            return true;
        }

        result=null;

        return false;
    }
}

/// <summary>
/// Checksum and Version are kept in memory but are not written by ToBytes or read by ReadFrom. A
/// new record starts with Marker 255, so IsEmpty is true until a marker is set.
/// </summary>
internal class SaveRecord
{
    private ushort _id;
    private int _size;
    private byte[] _payload;
    private byte _flags;
    private ushort _checksum;
    private byte _version;
    private byte _marker=255;
           
    public SaveRecord(){}

    public SaveRecord(byte[] data)
    {
        ReadFrom(data);
    }

    public byte[] ToBytes()
    {
        byte[] buffer;

        // The buffer is sized exactly: 2 bytes id, 1 marker, 2 size, 1 flags, plus the payload, so
        // a 10-byte payload gives 16 bytes. The assignment to buffer is evaluated before
        // buffer.Length in the same argument list. The stream wraps this fixed array and cannot
        // grow, and publiclyVisible true is what lets GetBuffer return it.
        using(var writer=CreateBinaryWriter(CreateMemoryStreamWindow(buffer=new byte[6+ (HasPayload?Payload.Length:0)],0,buffer.Length,true,true)))
        {
            WriteUInt16(writer,Id);

            WriteByte(writer,Marker);

            // Size is stored independently of the payload length and is narrowed to 16 bits here,
            // so values outside the short range wrap.
            WriteInt16(writer,(short)Size);

            WriteByte(writer,Flags);

            if(HasPayload)
                WriteBytes(writer,Payload);

            // GetBuffer returns the array allocated above; because the stream covers the whole
            // array, no trailing unused bytes are returned.
            buffer=ExtractBuffer(GetWriterStream(writer) as MemoryStream);
        }

        return buffer;
    }

    /// <summary>
    /// Reads the header fields in the order ToBytes writes them, little-endian as BinaryReader
    /// defines. Input shorter than 6 bytes throws EndOfStreamException.
    /// </summary>
    public void ReadFrom(byte[] data)
    {
        using(var reader=CreateBinaryReader(CreateMemoryStream(data)))
        {
            Id=ReadUInt16Value(reader);

            Marker=ReadByteValue(reader);

            Size=ReadInt16Value(reader);

            Flags=ReadByteValue(reader);

            // Every byte after the header becomes the payload, whatever Size says. With exactly 6
            // bytes of input, Payload is left as it was instead of being cleared.
            if (GetPosition(GetReaderStream(reader))!=GetLength(GetReaderStream(reader)))
                Payload=ReadByteArray(reader,(int)(GetLength(GetReaderStream(reader))-GetPosition(GetReaderStream(reader))));
        }
    }

    public bool HasPayload
    {
        get=>Payload != null;
    }

    public bool IsEmpty
    {
        get=>Marker==255;
    }

    public ushort Id
    {
        get=>_id;
        set=>_id=value;
    }
    
    public byte Marker
    {
        get=>_marker;
        set=>_marker=value;
    }

    public int Size
    {
        get=>_size;
        set=>_size=value;
    }
    public byte[] Payload
    {
        get=>_payload;
        set=>_payload=value;
    }
    public byte Flags
    {
        get=>_flags;
        set=>_flags=value;
    }
    public ushort Checksum
    {
        get=>_checksum;
        set=>_checksum=value;
    }
    public byte Version
    {
        get=>_version;
        set=>_version=value;
    }

    /// <summary>
    /// These static helpers are one-line wrappers over MemoryStream, BinaryWriter and BinaryReader;
    /// ToBytes and ReadFrom do all their stream work through them.
    /// </summary>
    internal static MemoryStream CreateMemoryStreamWindow(byte[] buffer, int index, int count, bool writable, bool publiclyVisible)
    {
        return new MemoryStream(buffer, index, count, writable, publiclyVisible);
    }

    internal static BinaryWriter CreateBinaryWriter(Stream stream)
    {
        return new BinaryWriter(stream);
    }

    internal static void WriteUInt16(BinaryWriter writer, ushort value)
    {
        writer.Write(value);
    }

    internal static void WriteByte(BinaryWriter writer, byte value)
    {
        writer.Write(value);
    }

    internal static void WriteInt16(BinaryWriter writer, short value)
    {
        writer.Write(value);
    }

    internal static void WriteBytes(BinaryWriter writer, byte[] value)
    {
        writer.Write(value);
    }

    internal static Stream GetWriterStream(BinaryWriter writer)
    {
        return writer.BaseStream;
    }

    internal static byte[] ExtractBuffer(MemoryStream stream)
    {
        return stream.GetBuffer();
    }

    internal static void ReleaseResource(IDisposable resource)
    {
        resource.Dispose();
    }

    internal static MemoryStream CreateMemoryStream(byte[] buffer)
    {
        return new MemoryStream(buffer);
    }

    internal static BinaryReader CreateBinaryReader(Stream stream)
    {
        return new BinaryReader(stream);
    }

    internal static ushort ReadUInt16Value(BinaryReader reader)
    {
        return reader.ReadUInt16();
    }

    internal static byte ReadByteValue(BinaryReader reader)
    {
        return reader.ReadByte();
    }

    internal static short ReadInt16Value(BinaryReader reader)
    {
        return reader.ReadInt16();
    }

    internal static Stream GetReaderStream(BinaryReader reader)
    {
        return reader.BaseStream;
    }

    internal static long GetPosition(Stream stream)
    {
        return stream.Position;
    }

    internal static long GetLength(Stream stream)
    {
        return stream.Length;
    }

    internal static byte[] ReadByteArray(BinaryReader reader, int count)
    {
        return reader.ReadBytes(count);
    }
}

/// <summary>
/// Event data for a phase change; the phase and both flags are fixed at construction and exposed
/// read-only.
/// </summary>
internal class PhaseChangedArgs:EventArgs 
{
    private readonly GameMode _phase;
    private readonly bool _isNew;  
    private readonly bool _isForced;
    public PhaseChangedArgs(GameMode phase,bool isNew,bool isForced)
    {
        _phase=phase;

        _isNew=isNew;

        _isForced=isForced;
    }

    public GameMode Phase=>_phase;      

    public bool IsNew=>_isNew;      
    
    public bool IsForced=>_isForced;      
}
