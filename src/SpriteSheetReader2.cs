/*
 * Reads sprite-sheet frames. A leading Int16 of 2 starts frame reading; any other value requires a
 * four-byte signature at Header.Version and then returns no frames. Each frame gets _h, _VgA and
 * _Eh from the stream. With several frames, PackFrames lays them out row by row to set _ie and
 * _sM.
 */
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Content;

internal class SpriteSheetReader2 : AssetReader {
	private readonly byte[] _magic;

	private readonly int _sizeStep;

	public override string ReaderKey => "BMFont.xnb";

	public override bool ResetsStreamPosition => true;

	protected override object ReadContent(ReadOptions b) {
		if (Reader.ReadInt16() != 2)
		{
			Reader.BaseStream.Seek(Header.Version, SeekOrigin.Begin);
			if (!_magic.SequenceEqual(Reader.ReadBytes(4)))
			{
				throw new ContentLoadException(string.Format("Unsupported sprite sheet {0} ({1}).", Header.Label, Header.Id));
			}
			return new Frame[0];
		}
		return ReadFrames();
	}

	private Frame[] ReadFrames() {
		int count = Reader.ReadInt16();
		Reader.ReadInt16();
		Frame[] frames = new Frame[count];
		if (count == 1)
		{
			frames[0]._hAA = 0;
			frames[0]._h = Reader.ReadInt32();
			frames[0]._VgA = GraphicsExtensions.SwapBytes(Reader.ReadInt16());
			frames[0]._Eh = GraphicsExtensions.SwapBytes(Reader.ReadInt16());
		}
		else
		{
			for (int i = 0; i < count; i++)
			{
				frames[i]._h = Reader.ReadInt32();
			}
			for (int i = 0; i < count; i++)
			{
				// Each _h read above is an offset from Header.Version, so the reader seeks there
				// before reading that frame's two values.
				Reader.BaseStream.Seek(Header.Version + frames[i]._h, SeekOrigin.Begin);
				frames[i]._hAA = (short)i;
				frames[i]._VgA = GraphicsExtensions.SwapBytes(Reader.ReadInt16());
				frames[i]._Eh = GraphicsExtensions.SwapBytes(Reader.ReadInt16());
			}
		}
		if (count > 1)
		{
			PackFrames(ref frames);
		}
		return frames;
	}

	private void PackFrames(ref Frame[] frames) {
		int width = 0;
		int height = 0;
		Frame[] source = frames;
		for (int i = 0; i < source.Length; i++)
		{
			Frame frame = source[i];
			if (frame._VgA > width)
			{
				width = frame._VgA;
			}
			if (frame._Eh > height)
			{
				height = frame._Eh;
			}
		}
		// Bounds start at the largest _VgA and the largest _Eh. Frames are placed in order, left
		// to right, and wrap under the tallest frame of the row. Any overflow restarts the pass
		// with both bounds grown by _sizeStep.
		while (true)
		{
			int y = 0;
			int rowHeight = 0;
			int x = 0;
			int index = 0;
			for (; index < frames.Length; index++)
			{
				if (frames[index]._VgA > width || frames[index]._Eh > height)
				{
					break;
				}
				if (x + frames[index]._VgA > width)
				{
					y += rowHeight;
					rowHeight = 0;
					x = 0;
				}
				// For frames (4,2) then (3,3), the bounds start at 4 by 3. The second frame wraps
				// to y 2, and 2 + 3 exceeds 3, so this pass fails.
				if (y + frames[index]._Eh > height)
				{
					break;
				}
				frames[index]._ie = (short)x;
				frames[index]._sM = (short)y;
				x += frames[index]._VgA;
				if (frames[index]._Eh > rowHeight)
				{
					rowHeight = frames[index]._Eh;
				}
			}
			// Returning only after a full pass means every frame has _ie and _sM from a single
			// layout.
			if (index >= frames.Length)
			{
				return;
			}
			width += _sizeStep;
			height += _sizeStep;
		}
	}
}
