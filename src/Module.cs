// Stand-in for the obfuscator's string table. The program's own strings are hidden behind
// numeric ids; this file does not decode them. Every accessor returns the id itself as text,
// eight hex digits (the id's 32 bits), which is non-null and safe inside file paths. Eight
// digits keep a widget name joined from two hidden strings within the 18 characters a layout
// holds.
internal static class Module
{
    private static T Text<T>(int id) => (T)(object)id.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);

    internal static T n<T>(int id) => Text<T>(id);
    internal static T o<T>(int id) => Text<T>(id);
    internal static T p<T>(int id) => Text<T>(id);
    internal static T q<T>(int id) => Text<T>(id);
    internal static T r<T>(int id) => Text<T>(id);
    internal static T s<T>(int id) => Text<T>(id);
    internal static T t<T>(int id) => Text<T>(id);
}

// The second table (_bn._Bk[id]) is stood in for the same way.
internal static class _bn
{
    internal static readonly Table _Bk = new Table();

    internal sealed class Table
    {
        public string this[int id] => id.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
    }
}
