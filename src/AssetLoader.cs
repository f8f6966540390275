using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Loads the program's content from the pack in the Content folder next to the program. File N of
/// the pack is "N.dat"; the archives among them end with an index of their entries (see
/// Content/make_content.py). An entry is found by its type key (the C# type's name; Element[] reads
/// the Texture2D entry) and id, and read by the reader of its type; images are decoded here.
/// Results that their reader marks reusable are shared and counted, and Unload releases one use.
/// </summary>
internal class AssetLoader : GameComponent
{
    private static readonly string ContentDirectory = Path.Combine(AppContext.BaseDirectory, "Content");

    /// <summary>
    /// The files that are archives. The others are read whole by their users: 2 is the XOR key,
    /// 9 and 10 are the built-in level sets.
    /// </summary>
    private static readonly int[] Archives = { 0, 13 };

    private readonly Dictionary<Type, ContentReaderBase> _readers;
    private readonly List<TextEntry> _entries = new List<TextEntry>();
    private readonly Dictionary<(string, int), TextEntry> _index = new Dictionary<(string, int), TextEntry>();
    private readonly Dictionary<(Type, int), object> _shared = new Dictionary<(Type, int), object>();
    private readonly Dictionary<object, int> _uses = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);

    public AssetLoader(Game game) : base(game)
    {
        game.Services.AddService(typeof(AssetLoader), this);
        _readers = new Dictionary<Type, ContentReaderBase>
        {
            { typeof(CachedTexture), new ColorTextureReader(this) },
            { typeof(AnimationPlayer), new ResourceBundleReader(this) },
            { typeof(Effect), new EffectReader(this) },
            { typeof(Rectangle[]), new RectangleArrayReader(this) },
            { typeof(SequenceDefinition), new GlyphInfoReader(this) },
            { typeof(Frame[]), new AnimationFrameReader(this) },
            { typeof(BitmapFont), new BitmapFontReader(this) },
            { typeof(StreamingSoundPlayer), new FontFileReader(this) },
            { typeof(Element[]), new RecordArrayReader(this) },
            { typeof(SoundEffect), new SoundEffectReader(this) },
            { typeof(SpriteAnimation), new TextureRegionReader(this) },
        };
        foreach (int file in Archives)
        {
            if (File.Exists(GetPath(file)))
                ReadIndex(GetPath(file));
        }
    }

    /// <summary>
    /// The index sits at the end of the archive, and the archive's last four bytes give its offset.
    /// </summary>
    private void ReadIndex(string path)
    {
        using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
        {
            reader.BaseStream.Seek(-4, SeekOrigin.End);
            reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Begin);
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                TextEntry entry = new TextEntry { Key = reader.ReadString(), Flag = reader.ReadInt16(), Text = reader.ReadString(), End = reader.ReadInt32(), Start = reader.ReadInt32(), Note = path };
                _entries.Add(entry);
                _index[(entry.Key, entry.Flag)] = entry;
            }
        }
    }

    public static string GetPath(int fileIndex)
    {
        return Path.Combine(ContentDirectory, fileIndex + ".dat");
    }

    private static string KeyOf(Type type)
    {
        return type == typeof(Element[]) ? typeof(Texture2D).Name : type.Name;
    }

    public bool TryGetEntry<T>(int id, out TextEntry entry)
    {
        return _index.TryGetValue((KeyOf(typeof(T)), id), out entry);
    }

    public T Load<T>(int id, ReadContext options = null)
    {
        if (!TryGetEntry<T>(id, out TextEntry entry))
            throw new ContentLoadException(string.Format("The content pack has no {0} {1}.", typeof(T).Name, id));
        return LoadEntry<T>(entry, options);
    }

    public T Load<T>(string name, ReadContext options = null)
    {
        string key = KeyOf(typeof(T));
        foreach (TextEntry entry in _entries)
        {
            if (entry.Key == key && entry.Text == name)
                return LoadEntry<T>(entry, options);
        }
        throw new ContentLoadException(string.Format("The content pack has no {0} named {1}.", typeof(T).Name, name));
    }

    /// <summary>
    /// A reusable result is shared when it is loaded without options, or with options that ask for
    /// the shared copy; any other load reads a copy of its own.
    /// </summary>
    private T LoadEntry<T>(TextEntry entry, ReadContext options)
    {
        bool reusable = typeof(T) == typeof(Texture2D) || _readers[typeof(T)].IsOptional;
        bool shared = reusable && (options == null || options is SpriteOptions sprite && (sprite.Cached || sprite.IsShared));
        if (shared && _shared.TryGetValue((typeof(T), entry.Flag), out object asset))
        {
            _uses[asset]++;
            return (T)asset;
        }
        T result;
        // Each load opens its own stream, so a reader may load other entries in the middle of a read.
        using (FileStream stream = File.OpenRead(entry.Note))
            result = ReadEntry<T>(stream, entry, options);
        if (shared)
        {
            // A value-type result is boxed once, so the use count finds the shared copy again.
            object boxed = result;
            _shared[(typeof(T), entry.Flag)] = boxed;
            _uses[boxed] = 1;
        }
        return result;
    }

    /// <summary>
    /// Reads an entry from a stream of the file that holds it; the parts of a bundle or sprite are
    /// read this way from their parent's stream.
    /// </summary>
    public T ReadEntry<T>(Stream stream, TextEntry entry, ReadContext options = null)
    {
        if (typeof(T) == typeof(Texture2D))
            return (T)(object)ReadTexture(stream, entry, options as SpriteOptions);
        return (T)_readers[typeof(T)].Read(stream, entry, options);
    }

    /// <summary>
    /// An image entry is the frame table RecordArrayReader reads, each frame's width and height
    /// followed by its pixels, four bytes (R, G, B, A) each, row by row. The frames are placed in
    /// the texture where the reader arranges them.
    /// </summary>
    private Texture2D ReadTexture(Stream stream, TextEntry entry, SpriteOptions options)
    {
        Element[] frames = ReadEntry<Element[]>(stream, entry);
        int width = frames.Max(frame => frame.X + frame.Width);
        Color[] pixels = new Color[width * frames.Max(frame => frame.Y + frame.Height)];
        BinaryReader reader = new BinaryReader(stream);
        foreach (Element frame in frames)
        {
            stream.Seek(entry.End + frame.Offset + 4, SeekOrigin.Begin);
            for (int y = 0; y < frame.Height; y++)
            {
                for (int x = 0; x < frame.Width; x++)
                {
                    Color color = new Color(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                    pixels[(frame.Y + y) * width + frame.X + x] = options != null && color == options.MaskColor ? Color.Transparent : color;
                }
            }
        }
        Texture2D texture = new Texture2D(Game.GraphicsDevice, width, pixels.Length / width) { Name = entry.Text };
        texture.SetData(pixels);
        return texture;
    }

    /// <summary>
    /// Releases one use of a shared asset, and disposes it when none is left. Anything else the
    /// caller is done with is disposed at once.
    /// </summary>
    public void Unload(object asset)
    {
        if (asset == null)
            return;
        if (_uses.TryGetValue(asset, out int uses))
        {
            if (uses > 1)
            {
                _uses[asset] = uses - 1;
                return;
            }
            _uses.Remove(asset);
            _shared.Remove(_shared.First(pair => pair.Value == asset).Key);
        }
        (asset as IDisposable)?.Dispose();
    }

    /// <summary>
    /// An entry's raw bytes as a stream: position 0 is the entry's first byte.
    /// </summary>
    public Stream OpenRawStream(int id, string typeKey)
    {
        if (!_index.TryGetValue((typeKey, id), out TextEntry entry))
            throw new ContentLoadException(string.Format("The content pack has no {0} {1}.", typeKey, id));
        using (BinaryReader reader = new BinaryReader(File.OpenRead(entry.Note)))
        {
            reader.BaseStream.Seek(entry.End, SeekOrigin.Begin);
            return new MemoryStream(reader.ReadBytes(entry.Start), false);
        }
    }

    public IEnumerable<TextEntry> GetEntries(int fileIndex)
    {
        return _entries.Where(entry => entry.Note == GetPath(fileIndex));
    }

    public IEnumerable<TextEntry> GetEntries<T>()
    {
        return _entries.Where(entry => entry.Key == KeyOf(typeof(T)));
    }

    /// <summary>
    /// An entry can be read while the file that holds it is there.
    /// </summary>
    public bool IsAvailable(TextEntry entry)
    {
        return File.Exists(entry.Note);
    }
}
