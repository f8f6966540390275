/*
 * Plain record of an asset's fields; its text form is the label, or an empty string when the label
 * is null.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Content;

struct AssetReference
{
    public string TypeName;
    public short Id;
    public string Label;
    public int Size;
    public int Version;
    public string FilePath;

    public override string ToString()
    {
        string a = Label;
        if (a == null)
        {
            return "";
        }
        
        return a;
    }
}
