/*
 * Defines the shared read path for typed binary blocks and several readers built on it. A caller
 * passes a stream, a TextEntry header and a ReadContext to Read, which stores the header, wraps
 * the stream in a fresh BinaryReader, seeks to the block and hands off to the subclass's ReadCore.
 * Within a header, End serves as the block's start offset and Start as its byte length, and the
 * readers size their arrays from Start. Some readers pull further entries through the AssetLoader,
 * passing the same underlying stream each time.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Carries two per-read flags, both true until a caller clears them; Read passes the instance
/// straight on to ReadCore.
/// </summary>
internal abstract class ReadContext {
    private bool _isShareable = true;
    private bool _isCacheable = true;

    public ReadContext() { }

    public bool IsShareable {
        get {
            return _isShareable;
        }
        set {
            _isShareable = value;
        }
    }

    public bool IsCacheable {
        get {
            return _isCacheable;
        }
        set {
            _isCacheable = value;
        }
    }
}

internal abstract class ContentReaderBase {
    private TextEntry _header;
    private readonly AssetLoader _services;
    /// <summary>
    /// Replaced by a new BinaryReader on every Read call, so it only reflects the most recent
    /// block; BinaryReader reads little-endian.
    /// </summary>
    public BinaryReader Reader;
    public abstract string TypeTag { get; }
    public abstract bool IsOptional { get; }
    protected abstract object ReadCore(ReadContext p0);

    protected TextEntry Header {
        get {
            return _header;
        }
        private set {
            _header = value;
        }
    }

    protected AssetLoader Services => _services;

    internal ContentReaderBase(AssetLoader @as) {
        _services = @as;
    }

    /// <summary>
    /// Order matters: Header must be set before SeekToBlockStart, which reads Header.End, and the
    /// seek must happen before ReadCore so subclasses begin at the block's first byte.
    /// </summary>
    public object Read(Stream stream, TextEntry fh, ReadContext spot) {
        Header = fh;
        Reader = new BinaryReader(stream);
        SeekToBlockStart();
        return ReadCore(spot);
    }

    /// <summary>
    /// True once the position equals Header.End + Header.Start, for example 100 + 40 = 140; with no
    /// Reader yet it reports true.
    /// </summary>
    protected bool IsAtBlockEnd() {
        if (Reader != null)
            return Reader.BaseStream.Position == Header.End + Header.Start;

        return true;
    }

    /// <summary>
    /// Moves to Header.End measured from the stream's beginning; does nothing when no Reader or
    /// base stream is set.
    /// </summary>
    protected void SeekToBlockStart() {
        if (Reader != null) {
            Stream baseStream = Reader.BaseStream;
            if (baseStream != null)
                baseStream.Seek(Header.End, SeekOrigin.Begin);
        }
    }
}

internal class ColorTextureReader : ContentReaderBase {
    public override string TypeTag {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get {
            return "Texture";
        }
    }

    public override bool IsOptional => true;

    public ColorTextureReader(AssetLoader @as) : base(@as) { }

    protected override object ReadCore(ReadContext spot) {
        uint checksum = ReadUInt32(Reader);
        short width = ReadInt16(Reader);
        // The count is stored byte-swapped relative to BinaryReader's little-endian read and one
        // below the real count: a raw read of 0x0300 swaps to 3, and the increment makes 4
        // entries.
        short count = ConversionExtensions.SwapByteOrder(ReadInt16(Reader));
        count++;

        CachedTexture texture = default(CachedTexture);
        texture.Pixels = new Color[count];
        texture.Checksum = checksum;
        texture.Width = width;
        texture.Height = count;
        texture.Name = Header.Text;

        for (int ind = 0; ind < count; ind++) {
            // Each entry is four 16-bit values; the first is skipped and only the high byte of the
            // other three becomes a channel, e.g. 0xFF40 >> 8 = 255.
            ReadUInt16(Reader);
            ushort red = (ushort)(ReadUInt16(Reader) >> 8);
            ushort green = (ushort)(ReadUInt16(Reader) >> 8);
            ushort blue = (ushort)(ReadUInt16(Reader) >> 8);
            texture.Pixels[ind] = new Color((int)red, (int)green, (int)blue);
        }

        // The texture is count pixels wide and one high, independent of the width read above.
        texture.Texture = CreateTexture(GetGraphicsDevice(GetGame(Services)), count, 1);

        Color[] data = new Color[count];
        Color[] pixels = texture.Pixels;
        for (int i = 0; i < pixels.Length; i++)
            data[i] = pixels[i];

        texture.Texture.SetData<Color>(data);
        SetResourceName(texture.Texture, Header.Text);
        return texture;
    }

    internal static uint ReadUInt32(BinaryReader reader) => reader.ReadUInt32();

    internal static short ReadInt16(BinaryReader binaryReader) => binaryReader.ReadInt16();

    internal static ushort ReadUInt16(BinaryReader binaryReader) => binaryReader.ReadUInt16();
    internal static Game GetGame(GameComponent gameComponent) => gameComponent.Game;

    internal static GraphicsDevice GetGraphicsDevice(Game game) => game.GraphicsDevice;
    internal static Texture2D CreateTexture(GraphicsDevice graphicsDevice, int num, int num2) => new Texture2D(graphicsDevice, num, num2);

    internal static void SetResourceName(GraphicsResource graphicsResource, string text) {
        graphicsResource.Name = text;
    }
}

internal class ResourceBundleReader : ContentReaderBase {
    public override string TypeTag {
        [MethodImpl(MethodImplOptions.NoInlining)] get => "cnt";
    }

    public override bool IsOptional => false;
    public ResourceBundleReader(AssetLoader @as) : base(@as) { }

    /// <summary>
    /// Builds an AnimationPlayer from up to four entries found by ID; any entry the loader doesn't
    /// find leaves that property unset instead of failing.
    /// </summary>
    protected override object ReadCore(ReadContext spot) {
        AnimationPlayer player = new AnimationPlayer(GetGame(Services)) {
            Name = Header.Text
        };
        TextEntry entry;

        // The sprite sheet is looked up under Header.Flag minus 10, e.g. flag 25 finds texture 15;
        // the other three parts use Header.Flag itself.
        if (Services.TryGetEntry<Texture2D>(Header.Flag - 10, out entry))
            player.SpriteSheet = Services.ReadEntry<Texture2D>(GetStream3(Reader), entry);

        if (Services.TryGetEntry<SequenceDefinition>(Header.Flag, out entry))
            player.Definition = Services.ReadEntry<SequenceDefinition>(GetStream3(Reader), entry);

        if (Services.TryGetEntry<Frame[]>(Header.Flag, out entry))
            player.Frames = Services.ReadEntry<Frame[]>(GetStream3(Reader), entry);

        if (Services.TryGetEntry<SpriteAnimation>(Header.Flag, out entry))
            player.Renderer = Services.ReadEntry<SpriteAnimation>(GetStream3(Reader), entry);

        return player;
    }

    internal static Game GetGame(GameComponent gameComponent) => gameComponent.Game;
    internal static Stream GetStream3(BinaryReader stream) => stream.BaseStream;
}

internal class EffectReader : ContentReaderBase {
    public override string TypeTag {
        [MethodImpl(MethodImplOptions.NoInlining)] get => Module.p<string>(524733387);
    }

    public override bool IsOptional => true;
    public EffectReader(AssetLoader @as) : base(@as) { }

    protected override object ReadCore(ReadContext spot) {
        // Header.Start is the block length, so the whole block is taken as compiled effect
        // bytecode.
        Effect effect = CreateEffect(GetGraphicsDevice(GetGame(Services)), ReadBytes(Reader, Header.Start));
        SetResourceName(effect, Header.Text);

        return effect;
    }

    internal static Game GetGame(GameComponent gameComponent) => gameComponent.Game;

    internal static GraphicsDevice GetGraphicsDevice(Game game) => game.GraphicsDevice;
    internal static byte[] ReadBytes(BinaryReader stream, int count) => stream.ReadBytes(count);
    internal static Effect CreateEffect(GraphicsDevice graphicsDevice, byte[] byteCode) => new Effect(graphicsDevice, byteCode);

    internal static void SetResourceName(GraphicsResource graphicsResource, string text) {
        graphicsResource.Name = text;
    }
}

internal class RectangleArrayReader : ContentReaderBase {
    public override string TypeTag {
        [MethodImpl(MethodImplOptions.NoInlining)] get => "SourceRectangleSets.jMF";
    }

    public override bool IsOptional => false;

    public RectangleArrayReader(AssetLoader value) : base(value) { }

    /// <summary>
    /// Each record takes 12 bytes, so the count is the block length divided by 12 with any
    /// remainder ignored: 40 bytes gives 3 rectangles.
    /// </summary>
    protected override object ReadCore(ReadContext spot) {
        Rectangle[] rectangles = new Rectangle[Header.Start / 12];

        for (int index = 0; index < rectangles.Length; index++) {
            int x = Reader.ReadInt16();
            int y = Reader.ReadInt16();
            // Skips the four bytes between position and size in each record.
            Reader.BaseStream.Seek(4L, SeekOrigin.Current);
            rectangles[index] = new Rectangle {
                X = x,
                Y = y,
                Width = Reader.ReadInt16(),
                Height = Reader.ReadInt16()
            };
        }

        return rectangles;
    }
}

internal class GlyphInfoReader : ContentReaderBase {
    public override string TypeTag {
        [MethodImpl(MethodImplOptions.NoInlining)] get => "fl_IMBDG";
    }
    public override bool IsOptional => false;
    public GlyphInfoReader(AssetLoader value) : base(value) { }

    /// <summary>
    /// Reads 26 bytes in a fixed order, nine Int16 fields and two Int32 fields (Hash and Seed);
    /// reordering the assignments changes which bytes land in which field.
    /// </summary>
    protected override object ReadCore(ReadContext spot) {
        SequenceDefinition tok = default(SequenceDefinition);

        tok.Id = Reader.ReadInt16();
        tok.Group = Reader.ReadInt16();
        tok.Priority = Reader.ReadInt16();
        tok.Hash = Reader.ReadInt32();
        tok.Level = Reader.ReadInt16();
        tok.Order = Reader.ReadInt16();
        tok.Seed = Reader.ReadInt32();
        tok.Padding = Reader.ReadInt16();
        tok.Step = Reader.ReadInt16();
        tok.Delay = Reader.ReadInt16();
        tok.Repeat = Reader.ReadInt16();

        tok.Label = Header.Text;
        return tok;
    }
}

internal class AnimationFrameReader : ContentReaderBase {
    public override string TypeTag {
        [MethodImpl(MethodImplOptions.NoInlining)] get => Module.q<string>(1264694070);
    }

    public override bool IsOptional => false;

    public AnimationFrameReader(AssetLoader @as) : base(@as) { }

    protected override object ReadCore(ReadContext spot) {
        Frame tok;

        // Each frame record is 16 bytes (2+2+4+4+2+2), so a 48-byte block yields 3 frames.
        Frame[] rArray = new Frame[Header.Start / 16];
        int num = 0;

        while (num < rArray.Length) {
            tok = default(Frame);
            tok.Type = (Frame.FrameTypes)Reader.ReadInt16();
            tok.ImageIndex = Reader.ReadInt16();
            tok.StartTime = Reader.ReadInt32();
            tok.Duration = Reader.ReadInt32();
            // OffsetY comes before OffsetX in the record.
            tok.OffsetY = Reader.ReadInt16();
            tok.OffsetX = Reader.ReadInt16();

            rArray[num] = tok;
            num++;
        }

        return rArray;
    }
}
