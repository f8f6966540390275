/*
 * Loads, sanitizes and saves the game's XML settings in a per-user data directory and exposes a
 * few process-wide flags and environment queries. DataPath is resolved lazily from the SDL
 * platform name, and Load then roots SettingsPath and the backup path under it and creates the
 * directories before reading. Deserialized settings pass through SanitizeSettings; any exception
 * while reading or sanitizing moves the old file aside and writes defaults. Save writes to
 * whatever SettingsPath holds, so it only targets the data directory after Load has run. The
 * remaining members are thin wrappers over framework, XNA and SDL calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using SDL2;

internal class SettingsManager
{
    /// <summary>
    /// Shared, mutable settings instance; replaced wholesale by Load or ResetToDefaults, so holders
    /// of an older reference keep the previous object.
    /// </summary>
    public static LodeRunner.Settings Settings;

    private static string assemblyVersion;
    private static string dataPath;
    /// <summary>
    /// Built once in the static constructor for the settings type and reused by every Load and
    /// Save.
    /// </summary>
    private static readonly XmlSerializer serializer;
    /// <summary>
    /// Holds a bare file name until Load combines it with DataPath; Save uses the current value,
    /// relative or rooted.
    /// </summary>
    public static string SettingsPath;
    private static string backupPath;
    private static PlatformKind platform;
    private static bool isOverridden;
    private static bool isLocked;
    private static bool isAllowed;
    private static bool isHidden;
    private static bool isEnabled;

    private SettingsManager()
    {
    }

    public static void Load()
    {
        // Reading DataPath here triggers ResolveDataPath on first use, so the platform is detected
        // before any file access.
        SettingsPath = CombinePaths(DataPath, SettingsPath);
        backupPath = CombinePaths(DataPath, backupPath);

        // Runs before the existence check so that a missing directory is created even when
        // defaults are about to be written.
        EnsureDirectories();

        if (FileExists(SettingsPath))
        {
            try
            {
                using (MemoryStream memoryStream = CreateMemoryStream(ReadFileBytes(SettingsPath)))
                {
                    XmlReaderSettings xmlReaderSettings = CreateXmlReaderSettings();
                    // DTDs in the settings file are rejected; such a file throws and falls into
                    // the reset path below.
                    SetDtdProcessing(xmlReaderSettings, DtdProcessing.Prohibit);

                    using (XmlReader xmlReader = CreateXmlReader(memoryStream, xmlReaderSettings))
                    {
                        Settings = (LodeRunner.Settings)Deserialize(serializer, xmlReader);
                        // Sits inside the try, so an exception thrown while sanitizing, such as a
                        // null Language reaching GetLength, also ends in backup and reset.
                        SanitizeSettings();
                    }
                }
            }
            catch (Exception)
            {
                // Keep a copy of the unreadable file, then start over with factory settings.
                if (FileExists(backupPath))
                {
                    // File.Copy does not overwrite, so an earlier backup must be deleted or the
                    // copy would throw.
                    DeleteFile(backupPath);
                }

                CopyFile(SettingsPath, backupPath);
                // Replaces the in-memory settings and immediately overwrites the unreadable file.
                ResetToDefaults();
            }
        }
        else
        {
            ResetToDefaults();
        }
    }

    public static void Save()
    {
        // Creates or truncates the file before serializing, so a serialization failure can leave
        // it empty or partial.
        StreamWriter streamWriter = CreateStreamWriter(SettingsPath);

        try
        {
            SerializeToWriter(serializer, streamWriter, Settings);
        }
        finally
        {
            if (streamWriter != null)
            {
                DisposeObject(streamWriter);
            }
        }
    }

    public static void ResetToDefaults()
    {
        Settings = new LodeRunner.Settings();

        // Persists the defaults at once, so the file on disk always matches after a reset.
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SanitizeSettings()
    {
        if (GetLength(Settings.Language) != 2)
        {
            Settings.Language = "English";
        }

        // Snaps the speed to the nearest multiple of 0.05 with Math.Round's round-half-to-even:
        // 0.537 / 0.05 = 10.74 rounds to 11, giving 0.55, while 0.525 gives 10.5, which rounds to
        // 10, giving 0.50.
        decimal gameSpeed = RoundDecimal(Settings.GameSpeed / 0.05m) * 0.05m;
        // Clamps through a float round trip to the range 0 to 1, so a stored 1.2 becomes 1 and
        // -0.3 becomes 0.
        gameSpeed = (decimal)ClampFloat(DecimalToFloat(gameSpeed), 0f, 1f);
        if (Settings.GameSpeed != gameSpeed)
        {
            Settings.GameSpeed = gameSpeed;
        }

        // At most two players may share the keyboard.
        int keyboardPlayers = 0;
        // Keeps the first two true entries and clears every later one; for example true, true,
        // true, false becomes true, true, false, false.
        for (int index = 0; index < Settings.PlayerUsingKeyboard.Length; index++)
        {
            if (keyboardPlayers == 2)
            {
                Settings.PlayerUsingKeyboard[index] = false;
            }
            else if (Settings.PlayerUsingKeyboard[index])
            {
                keyboardPlayers++;
            }
        }

        // A zero in either dimension counts as no stored size, and the design size from
        // ScreenManager2 is used instead.
        if (Settings.WindowSize.Width == 0 || Settings.WindowSize.Height == 0)
        {
            Settings.WindowSize = ScreenManager2.DesignSize;
        }
    }

    /// <summary>
    /// Each step checks for existence first, and Directory.CreateDirectory also creates any missing
    /// parent directories.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void EnsureDirectories()
    {
        string directory = GetDirectoryName(SettingsPath);
        if (!DirectoryExists(directory))
        {
            CreateDirectory(directory);
        }

        directory = CombinePaths(DataPath, "Loderunner");
        if (!DirectoryExists(directory))
        {
            CreateDirectory(directory);
        }

        directory = CombinePathThree(DataPath, ".config", "LodeRunner");
        if (!DirectoryExists(directory))
        {
            CreateDirectory(directory);
        }

        directory = CombinePathThree(DataPath, ".config", "/user/LODERUNNER");
        if (!DirectoryExists(directory))
        {
            CreateDirectory(directory);
        }

        // Builds on the previous directory value, so this folder is created inside the one just
        // ensured.
        directory = CombinePaths(directory, ".loderunner");
        if (!DirectoryExists(directory))
        {
            CreateDirectory(directory);
        }
    }

    private static string LoadAssemblyVersion()
    {
        // Caches the file version of the executing assembly so later AssemblyVersion reads skip
        // the file lookup.
        assemblyVersion = GetFileVersion(GetFileVersionInfo(GetAssemblyLocation(GetExecutingAssembly())));
        return assemblyVersion;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string ResolveDataPath()
    {
        string appName = "LodeRunner";
        string platformName = GetSdlPlatform();

        // Reset before branching so that the field holds only this call's result.
        dataPath = string.Empty;

        if (EqualsWithComparison(platformName, "OSX", StringComparison.InvariantCultureIgnoreCase))
        {
            Platform = PlatformKind.WINDOWS;
            dataPath = CombinePathThree(GetSpecialFolderPath(Environment.SpecialFolder.Personal), ".local/share", appName);
        }
        else if (EqualsWithComparison(platformName, "MACOS", StringComparison.InvariantCultureIgnoreCase))
        {
            Platform = PlatformKind.OSX;
            string home = GetEnvVar("HOME");
            dataPath = CombinePaths(ConcatStrings(home, "/user/"), appName);
        }
        else if (EqualsWithComparison(platformName, "WINDOWS", StringComparison.InvariantCultureIgnoreCase)
            || EqualsWithComparison(platformName, "BSD", StringComparison.InvariantCultureIgnoreCase)
            || EqualsWithComparison(platformName, "IOS", StringComparison.InvariantCultureIgnoreCase)
            || EqualsWithComparison(platformName, "LINUX", StringComparison.InvariantCultureIgnoreCase))
        {
            // Uses XDG_DATA_HOME when set and non-empty, otherwise HOME with /.local/share
            // appended, and then appends the application name.
            string dataHome = GetEnvVar("XDG_DATA_HOME");
            if (IsNullOrEmptyString(dataHome))
            {
                dataHome = GetEnvVar("HOME");
                dataHome = ConcatStrings(dataHome, "/.local/share");
            }

            dataPath = CombinePaths(dataHome, appName);
        }
        else
        {
            // Any other platform name falls back to SDL's per-user preference path, using the
            // company name from the executable's version resource as the organization.
            dataPath = GetSdlPrefPath(GetCompanyName(GetFileVersionInfo(GetAssemblyLocation(GetExecutingAssembly()))), appName);
        }

        return dataPath;
    }

    public static PlatformKind Platform
    {
        get
        {
            return platform;
        }
        private set
        {
            platform = value;
        }
    }

    public static string Architecture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Reports the operating system's bitness, not the current process's, so a 32-bit
            // process on 64-bit Windows still reads x64.
            return Is64BitOs() ? "x64" : "x86";
        }
    }

    public static string DataPath
    {
        get
        {
            // Because ResolveDataPath stores its result in dataPath, detection runs only once per
            // process.
            return dataPath ?? ResolveDataPath();
        }
    }

    public static string AssemblyVersion
    {
        get
        {
            return assemblyVersion ?? LoadAssemblyVersion();
        }
    }

    public static bool IsEnvVarEmpty
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // True when MONO_CONFIG is unset or empty; the variable is read again on every access.
            return IsNullOrEmptyString(GetEnvVar("MONO_CONFIG"));
        }
    }

    public static bool HasEnvVarValue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            // Ordinal, case-sensitive comparison, so an unset variable or a value such as "amd64"
            // yields false.
            return StringsEqual(GetEnvVar("PROCESSOR_ARCHITECTURE"), "AMD64");
        }
    }

    public static bool IsOverridden
    {
        get
        {
            return isOverridden;
        }
        set
        {
            isOverridden = value;
        }
    }

    public static bool IsLocked
    {
        get
        {
            return isLocked;
        }
        set
        {
            isLocked = value;
        }
    }

    public static bool IsAllowed
    {
        get
        {
            return isAllowed;
        }
        set
        {
            isAllowed = value;
        }
    }

    public static bool IsHidden
    {
        get
        {
            return isHidden;
        }
        set
        {
            isHidden = value;
        }
    }

    public static bool IsEnabled
    {
        get
        {
            return isEnabled;
        }
        set
        {
            isEnabled = value;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static SettingsManager()
    {
        // Constructing an XmlSerializer for a type is costly, which is why one instance is created
        // here and shared.
        serializer = CreateXmlSerializer(GetTypeFromHandle(typeof(LodeRunner.Settings).TypeHandle));

        SettingsPath = "Settings.xml";
        backupPath = "SAVEOUT.BMP";
        platform = PlatformKind.UNKNOWN;
        isOverridden = false;
        isLocked = false;
        isAllowed = false;
        isHidden = false;
        // IsEnabled is the only flag that starts true; the other four start false.
        isEnabled = true;
    }

    /// <summary>
    /// The wrappers from here on each forward to a single framework, XNA or SDL call and add no
    /// checks of their own, so nulls and I/O errors reach the callers above unchanged.
    /// </summary>
    internal static string CombinePaths(string first, string second)
    {
        return Path.Combine(first, second);
    }

    internal static bool FileExists(string path)
    {
        return File.Exists(path);
    }

    internal static byte[] ReadFileBytes(string path)
    {
        return File.ReadAllBytes(path);
    }

    internal static MemoryStream CreateMemoryStream(byte[] buffer)
    {
        return new MemoryStream(buffer);
    }

    internal static XmlReaderSettings CreateXmlReaderSettings()
    {
        return new XmlReaderSettings();
    }

    internal static void SetDtdProcessing(XmlReaderSettings readerSettings, DtdProcessing dtdProcessing)
    {
        readerSettings.DtdProcessing = dtdProcessing;
    }

    internal static XmlReader CreateXmlReader(Stream stream, XmlReaderSettings readerSettings)
    {
        return XmlReader.Create(stream, readerSettings);
    }

    internal static object Deserialize(XmlSerializer xmlSerializer, XmlReader reader)
    {
        return xmlSerializer.Deserialize(reader);
    }

    internal static void DisposeObject(IDisposable disposable)
    {
        disposable.Dispose();
    }

    internal static void DeleteFile(string path)
    {
        File.Delete(path);
    }

    internal static void CopyFile(string source, string destination)
    {
        File.Copy(source, destination);
    }

    internal static StreamWriter CreateStreamWriter(string path)
    {
        return new StreamWriter(path);
    }

    internal static void SerializeToWriter(XmlSerializer xmlSerializer, TextWriter writer, object value)
    {
        xmlSerializer.Serialize(writer, value);
    }

    internal static int GetLength(string text)
    {
        return text.Length;
    }

    /// <summary>
    /// Math.Round on a decimal uses banker's rounding, which SanitizeSettings relies on when
    /// snapping the speed.
    /// </summary>
    internal static decimal RoundDecimal(decimal value)
    {
        return Math.Round(value);
    }

    internal static float DecimalToFloat(decimal value)
    {
        return Convert.ToSingle(value);
    }

    internal static float ClampFloat(float value, float min, float max)
    {
        return MathHelper.Clamp(value, min, max);
    }

    internal static string GetDirectoryName(string path)
    {
        return Path.GetDirectoryName(path);
    }

    internal static bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    internal static DirectoryInfo CreateDirectory(string path)
    {
        return Directory.CreateDirectory(path);
    }

    internal static string CombinePathThree(string first, string second, string third)
    {
        return Path.Combine(first, second, third);
    }

    internal static Assembly GetExecutingAssembly()
    {
        return Assembly.GetExecutingAssembly();
    }

    internal static string GetAssemblyLocation(Assembly assembly)
    {
        return assembly.Location;
    }

    internal static FileVersionInfo GetFileVersionInfo(string path)
    {
        return FileVersionInfo.GetVersionInfo(path);
    }

    internal static string GetFileVersion(FileVersionInfo versionInfo)
    {
        return versionInfo.FileVersion;
    }

    internal static string GetSdlPlatform()
    {
        return SDL.SDL_GetPlatform();
    }

    internal static bool EqualsWithComparison(string text, string other, StringComparison comparison)
    {
        // An instance call, so a null text throws instead of returning false.
        return text.Equals(other, comparison);
    }

    internal static string GetSpecialFolderPath(Environment.SpecialFolder folder)
    {
        return Environment.GetFolderPath(folder);
    }

    internal static string GetEnvVar(string name)
    {
        return Environment.GetEnvironmentVariable(name);
    }

    internal static bool IsNullOrEmptyString(string text)
    {
        return string.IsNullOrEmpty(text);
    }

    internal static string ConcatStrings(string first, string second)
    {
        // A null operand is treated as empty, so a missing HOME turns "/.local/share" into a
        // rooted path.
        return first + second;
    }

    internal static string GetCompanyName(FileVersionInfo versionInfo)
    {
        return versionInfo.CompanyName;
    }

    internal static string GetSdlPrefPath(string organization, string application)
    {
        // SDL_GetPrefPath returns a per-user writable directory for the organization and
        // application pair.
        return SDL.SDL_GetPrefPath(organization, application);
    }

    internal static bool Is64BitOs()
    {
        return Environment.Is64BitOperatingSystem;
    }

    internal static bool StringsEqual(string first, string second)
    {
        return first == second;
    }

    internal static Type GetTypeFromHandle(RuntimeTypeHandle handle)
    {
        return Type.GetTypeFromHandle(handle);
    }

    internal static XmlSerializer CreateXmlSerializer(Type type)
    {
        return new XmlSerializer(type);
    }
}
