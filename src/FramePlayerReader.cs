/*
 * Reads a chunked sound file and returns an AdpcmStreamPlayer over its sample data. After it
 * checks two four-byte tags, it walks chunks made of a four-byte id and a 32-bit length. It fills
 * format fields from the FMT1 chunk and skips chunks it does not know. At the OK43 chunk it opens
 * a second read stream on the asset's file, set to that chunk's payload, so the player reads
 * samples from the file itself and not through this reader.
 */
using System.IO;
using System.Text;
using Microsoft.Xna.Framework.Content;

class FramePlayerReader : AssetReader
{
    public override string ReaderKey
    {
        get
        {
            return "Loderunn.Game.Misc._1T3, Loderunn.Game";
        }
    }

    public override bool ResetsStreamPosition
    {
        get
        {
            return false;
        }
    }

    public FramePlayerReader(ContentLoader2 loader) : base(loader)
    {
    }

    protected override object ReadContent(ReadOptions options)
    {
        AssetData data = default(AssetData);
        
        if (Encoding.ASCII.GetString(Reader.ReadBytes(4)) != "OK53")
        {
            throw new ContentLoadException("Not a valid Level file: " + Header.Id.ToString());
        }
        
        // Skips a 32-bit field between the two tags without checking it.
        Reader.ReadInt32();
        
        if (Encoding.ASCII.GetString(Reader.ReadBytes(4)) != "GP44")
        {
            throw new ContentLoadException("Not a valid Level file header: " + Header.Id.ToString());
        }
        
        // FMT1 has to come before OK43; if it does not, the player is built with a default
        // AssetData.
        while (!IsAtExpectedEnd())
        {
            string chunkId = Encoding.ASCII.GetString(Reader.ReadBytes(4));
            
            int chunkLength = Reader.ReadInt32();
            
            if (chunkId == "FMT1")
            {
                data._AU = new AssetHeader
                {
                    _yP = Reader.ReadUInt16(),
                    _iB = Reader.ReadUInt16(),
                    _oGA = Reader.ReadUInt32(),
                    _wl = Reader.ReadUInt32(),
                    _Ng = Reader.ReadUInt16(),
                    _nC = Reader.ReadUInt16(),
                    _JGA = Reader.ReadUInt16()
                };
                
                data._tt = Reader.ReadUInt16();
                
                data._CE = Reader.ReadUInt16();
                
                // There is room for seven layers, so a file that gives a count above seven throws
                // IndexOutOfRangeException in the loop below.
                data._PeA = new FrameLayer[7];
                
                for (int j = 0; j < data._CE; j++)
                {
                    data._PeA[j]._fD = Reader.ReadInt16();
                    data._PeA[j]._sz = Reader.ReadInt16();
                }
                
                // These checks run only after the whole FMT1 payload has been read.
                if (data._AU._yP != 2)
                {
                    throw new ContentLoadException("Format is not suited for this version: " + Header.Id.ToString());
                }
                
                if (data._AU._nC != 4)
                {
                    throw new ContentLoadException("Sample size is not suited for this version: " + Header.Id.ToString());
                }
            }
            else if (chunkId == "OK43")
            {
                Stream stream = File.Open(Header.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                
                // The OK43 payload starts right after the chunk length just read, so the new
                // stream begins at the current position of this reader; chunkLength goes to the
                // player as the data size.
                stream.Seek(Reader.BaseStream.Position, SeekOrigin.Begin);
                
                return new AdpcmStreamPlayer(data, stream, chunkLength);
            }
            else
            {
                // Skips the payload of a chunk it does not know, using the declared length.
                Reader.BaseStream.Seek(chunkLength, SeekOrigin.Current);
            }
        }
        
        // Reaching the expected end without an OK43 chunk means there is no sound data to play.
        throw new ContentLoadException("No sound data found: " + Header.Id.ToString());
    }
}
