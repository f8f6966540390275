/*
 * Loads, checks and saves the game's settings as XML in a per-user data folder, and creates that
 * folder tree on first use. The data folder is resolved lazily from the SDL platform name and
 * cached; Load then turns the bare file names set in the static constructor into full paths under
 * it. Load must run before Save, because until then SettingsFilePath is only a bare file name. A
 * file that fails to load is copied aside and replaced by defaults.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;

using SDL2;
using Microsoft.Xna.Framework;
using LodeRunner;

internal static class SettingsStore
{
	/// <summary>
	/// Stays null until Load or ResetToDefaults assigns it.
	/// </summary>
	public static Settings CurrentSettings;
	/// <summary>
	/// Starts as a bare file name. Load makes it a full path, and it then holds a copy of a
	/// settings file that failed to load.
	/// </summary>
	private static string                    _tempCache;
	/// <summary>
	/// Null means not yet resolved. DataDirectory uses null as the signal to call
	/// ResolveDataDirectory, so once set, even to an empty string, the value is reused.
	/// </summary>
	private static string _documentsDirectoryName;
	private static string _assemblyVersion;
	private static readonly XmlSerializer    _serializer;
	public static string SettingsFilePath;
	/// <summary>
	/// Stays UNKNOWN on platforms that take the XDG or SDL_GetPrefPath branch of
	/// ResolveDataDirectory.
	/// </summary>
	private static PlatformKind _pPlatform = PlatformKind.UNKNOWN;
	private static bool _useStartupFlag = false;
	private static bool _useSavingFlag = false;
	private static bool _useLoadingFlag = false;
	private static bool _useDirtyFlag = false;
	private static bool _useReadyFlag = true;

	[MethodImpl(MethodImplOptions.NoInlining)]
	static SettingsStore()
	{
		_serializer = new XmlSerializer(typeof(Settings));
		SettingsFilePath = "settings.xml";
		_tempCache = "lrtempstuff";
	}

	/// <summary>
	/// The order matters: the paths are resolved first, then the folders are created, then the file
	/// is read. Any exception while reading, deserializing or checking the file leads to
	/// ResetToDefaults.
	/// </summary>
	public static void Load()
	{
		SettingsFilePath = Path.Combine(DataDirectory, SettingsFilePath);
		_tempCache = Path.Combine(DataDirectory, _tempCache);
		CreateDirectories();

		if (File.Exists(SettingsFilePath))
		{
			try
			{
				// The whole file is read into memory, so no handle stays open on it when the catch
				// block copies it and ResetToDefaults overwrites it.
				using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(SettingsFilePath)))
				{
					XmlReaderSettings settings = new XmlReaderSettings();
					// A document that contains a DTD throws an XmlException here, and the settings
					// then fall back to defaults.
					settings.DtdProcessing = DtdProcessing.Prohibit;
					using (XmlReader reader = XmlReader.Create(stream, settings))
					{
						CurrentSettings = (Settings)_serializer.Deserialize(reader);
					}
				}

				_checkBadSettings();
			}
			catch (Exception)
			{
				// File.Copy throws if the target already exists, so an earlier backup is deleted
				// first.
				if (File.Exists(_tempCache)) File.Delete(_tempCache);
				File.Copy(SettingsFilePath, _tempCache);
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
		// StreamWriter creates or truncates the file, so the previous contents are replaced.
		using (StreamWriter writer = new StreamWriter(SettingsFilePath))
			_serializer.Serialize(writer, CurrentSettings);
	}

	public static void ResetToDefaults()
	{
		CurrentSettings = new Settings();
		Save();
	}

	/// <summary>
	/// Repairs values that deserialized but are out of range, changing the loaded object in place.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void _checkBadSettings()
	{
		if (CurrentSettings.Language.Length != 2)
		{
			CurrentSettings.Language = "EN";
		}

		// Snaps the speed to steps of 0.05. Decimal Math.Round rounds halves to even: 0.53 becomes
		// 10.6, rounds to 11 and gives 0.55, while 0.525 becomes 10.5, rounds to 10 and gives
		// 0.50. A value of 1.2 gives 1.20, and the next line clamps it to 1.
		decimal actualGameSpeed = Math.Round(CurrentSettings.GameSpeed / 0.05m) * 0.05m;
		actualGameSpeed = (decimal)MathHelper.Clamp(Convert.ToSingle(actualGameSpeed), 0f, 1f);

		if (actualGameSpeed != CurrentSettings.GameSpeed)
		{
			CurrentSettings.GameSpeed = actualGameSpeed;
		}

		// Keeps at most two players on the keyboard, counting in index order. For example, [true,
		// true, true] becomes [true, true, false].
		int keyboardPlayers = 0;
		for (int i = 0; i < CurrentSettings.PlayerUsingKeyboard.Length; i++)
		{
			if (keyboardPlayers == 2)
			{
				CurrentSettings.PlayerUsingKeyboard[i] = false;
			}
			else if (CurrentSettings.PlayerUsingKeyboard[i])
			{
				keyboardPlayers++;
			}
		}

		if (CurrentSettings.WindowSize.Width == 0 || CurrentSettings.WindowSize.Height == 0)
		{
			CurrentSettings.WindowSize = DisplayManager.DefaultSize;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void CreateDirectories()
	{
		// This depends on Load having already made SettingsFilePath a full path.
		string directory = Path.GetDirectoryName(SettingsFilePath);
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}

		directory = Path.Combine(DataDirectory, "saves");
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}

		directory = Path.Combine(DataDirectory, Module.n<string>(-1912993808), Module.p<string>(-834035120));
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}

		directory = Path.Combine(DataDirectory, "saves", Module.o<string>(976775727));
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}

		// This folder is nested inside the one created just above.
		directory = Path.Combine(directory, Module.o<string>(352439680));
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}
	}

	private static string ReadAssemblyVersion()
	{
		_assemblyVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
		return _assemblyVersion;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static string ResolveDataDirectory()
	{
		// SDL reports the platform name, and the matching branch below picks the data folder. A
		// platform that matches no branch falls through to SDL_GetPrefPath, using the company name
		// from the assembly's version info.
		string platform = SDL.SDL_GetPlatform();
		string gameName = "Brarorix" + "LodeRunner";
		_documentsDirectoryName = string.Empty;

		if (string.Equals(platform, "Windows", StringComparison.InvariantCultureIgnoreCase))
		{
			CurrentPlatform = PlatformKind.WINDOWS;
			_documentsDirectoryName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games", gameName);
		}
		else if (string.Equals(platform, "Mac OS X", StringComparison.InvariantCultureIgnoreCase))
		{
			CurrentPlatform = PlatformKind.OSX;
			string homeFolder = Environment.GetEnvironmentVariable(Module.n<string>(1213981178));
			if (string.IsNullOrEmpty(homeFolder))
			{
				_documentsDirectoryName = Module.r<string>(1754617588);
			}
			else
			{
				_documentsDirectoryName = Path.Combine(homeFolder + Module.n<string>(763006278), gameName);
			}
		}
		else if (string.Equals(platform, Module.o<string>(1909737167), StringComparison.InvariantCultureIgnoreCase)
			|| string.Equals(platform, Module.q<string>(968722007), StringComparison.InvariantCultureIgnoreCase)
			|| string.Equals(platform, Module.q<string>(391833756), StringComparison.InvariantCultureIgnoreCase)
			|| string.Equals(platform, Module.q<string>(1695646893), StringComparison.InvariantCultureIgnoreCase))
		{
			// The XDG data folder comes first. If it is unset, the code falls back to
			// HOME/.local/share.
			string userFolder = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			if (string.IsNullOrEmpty(userFolder))
			{
				userFolder = Environment.GetEnvironmentVariable("HOME");
				if (string.IsNullOrEmpty(userFolder))
				{
					_documentsDirectoryName = Module.p<string>(-651247233);
					return _documentsDirectoryName;
				}
				userFolder = userFolder + "/.local/share";
			}
			_documentsDirectoryName = Path.Combine(userFolder, gameName);
		}
		else
		{
			string info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).CompanyName;
			_documentsDirectoryName = SDL.SDL_GetPrefPath(info, gameName);
		}
		return _documentsDirectoryName;
	}

	public static PlatformKind CurrentPlatform
	{
		get { return _pPlatform; }
		private set { _pPlatform = value; }
	}

	public static string Architecture
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			// This checks whether the operating system is 64-bit, not whether the process is.
			if (!Environment.Is64BitOperatingSystem)
			{
				return Module.p<string>(1614884127);
			}
			return Module.o<string>(-1219028329);
		}
	}

	/// <summary>
	/// Gets the user settings folder.
	/// </summary>
	public static string DataDirectory
	{
		get
		{
			// The folder is resolved on first access and cached after that.
			return _documentsDirectoryName ?? ResolveDataDirectory();
		}
	}

	public static string AssemblyVersion
	{
		// The version is read from the executing assembly's file version on first access and
		// cached after that.
		get { return _assemblyVersion ?? ReadAssemblyVersion(); }
	}

	public static bool HasEnvironmentOverride
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			// Returns true when the variable is unset or empty.
			return string.IsNullOrEmpty(Environment.GetEnvironmentVariable(Module.o<string>(-203596595)));
		}
	}

	public static bool EnvironmentMatches
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return Environment.GetEnvironmentVariable(Module.n<string>(1701942556)) == Module.r<string>(1122347556);
		}
	}

	public static bool UseStartupFlag
	{
		get { return _useStartupFlag; }
		set { _useStartupFlag = value; }
	}

	public static bool UseSavingFlag
	{
		get { return _useSavingFlag; }
		set { _useSavingFlag = value; }
	}

	public static bool UseLoadingFlag
	{
		get { return _useLoadingFlag; }
		set { _useLoadingFlag = value; }
	}

	public static bool UseDirtyFlag
	{
		get { return _useDirtyFlag; }
		set { _useDirtyFlag = value; }
	}

	public static bool UseReadyFlag
	{
		get { return _useReadyFlag; }
		set { _useReadyFlag = value; }
	}
}
