using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Builds a SpriteAnimation from four sibling entries sharing Header.Flag: elements, texture,
/// rectangle set and sequence definition.
/// </summary>
internal class TextureRegionReader : ContentReaderBase {
    public override string TypeTag {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get {
            return "Texture2D";
        }
    }

    public override bool IsOptional => true;

    public TextureRegionReader(AssetLoader @as) : base(@as) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override object ReadCore(ReadContext spot) {
        Element[] elements;
        TextEntry regionEntry;

        // The rectangle entry must exist; without a sequence definition the sprite gets the default
        // one.
        if (!Services.TryGetEntry<Rectangle[]>(Header.Flag, out regionEntry)) {
            throw CreateLoadError(FormatMessage(
                "Failed to load {0} resource with ID of '{1}'.",
                Header.Text,
                (object)Header.Flag));
        }

        // Every ReadEntry call is given the same base stream, so each one has to seek to its own entry
        // rather than read on from here.
        elements = Services.ReadEntry<Element[]>(GetStream4(Reader), Header);

        Texture2D texture = Services.ReadEntry<Texture2D>(GetStream4(Reader), Header, spot);
        Rectangle[] regions = Services.ReadEntry<Rectangle[]>(GetStream4(Reader), regionEntry);
        SequenceDefinition definition = Services.TryGetEntry<SequenceDefinition>(Header.Flag, out TextEntry definitionEntry)
            ? Services.ReadEntry<SequenceDefinition>(GetStream4(Reader), definitionEntry) : default(SequenceDefinition);

        return new SpriteAnimation(texture, elements, regions, definition) {
            Name = definition.Label
        };
    }

    internal static string FormatMessage(string format, object first, object second) => string.Format(format, first, second);

    internal static ContentLoadException CreateLoadError(string message) => new ContentLoadException(message);

    internal static Stream GetStream4(BinaryReader binaryReader) => binaryReader.BaseStream;
}
