/*
 * Starts the game: it routes FNA log output into an in-memory buffer that also echoes to the
 * console, and on Windows it adds a subfolder of the application base directory, chosen by process
 * bitness, to the native library search path. It then constructs MainGame2 and runs it. On macOS,
 * HandleMacLaunchLocation can show a dialog and end the process before Run. Without a debugger, an
 * exception from Run becomes a crash report: a UTF-8 file in SettingsStore.DataDirectory with
 * version, time, platform, language, buffered log, exception, settings text and a Base64
 * screenshot. The many small static members each forward to a single framework or SDL call.
 */
#pragma warning disable

using Microsoft.Xna.Framework;
using SDL2;
using LodeRunner;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

#nullable disable
/// <summary>
/// Entry point plus one-line forwarding helpers; the only state is the LogSink local created in
/// Main.
/// </summary>
internal class Launcher
{
  [MethodImpl(MethodImplOptions.NoInlining)]
  [STAThread]
  private static void Main(string[] args)
  {
    // The sink and its buffer exist before native setup and game construction, so log lines raised
    // during those steps are already captured when a crash report is built later.
    Launcher.LogSink logSink = new Launcher.LogSink();
    logSink.LogBuffer = Launcher.NewStringBuilder();
    // One delegate serves all three FNA log levels, so errors, warnings and info lines land
    // interleaved in the same buffer in the order they arrive.
    Action<string> action = new Action<string>(logSink.Write);
    FNALoggerEXT.LogError = action;
    FNALoggerEXT.LogWarn = action;
    FNALoggerEXT.LogInfo = action;
    if (Launcher.GetPlatformId(Launcher.GetOsVersion()) == PlatformID.Win32NT)
    {
      try
      {
        // If either call throws, the catch falls back to SetDllDirectory, again using a subfolder
        // of the base directory picked by Is64BitProcess.
        Kernel32.SetDefaultDllDirectories(4096);
        Kernel32.AddDllDirectory(Launcher.CombinePath(Launcher.GetBaseDirectory(Launcher.GetAppDomain()), Launcher.Is64BitProcess() ? Module.p<string>(-779527583) : Module.r<string>(-1428448236)));
      }
      catch (Exception)
      {
        Kernel32.SetDllDirectory(Launcher.CombinePath(Launcher.GetBaseDirectory(Launcher.GetAppDomain()), Launcher.Is64BitProcess() ? Module.p<string>(-779527583) : Module.n<string>(1553996644)));
      }
    }
    MainGame2 game = new MainGame2();
    try
    {
      // The window handle of the freshly constructed game parents the macOS dialog; when
      // HandleMacLaunchLocation returns true the game is told to exit and Run is never called.
      if (Launcher.HandleMacLaunchLocation(Launcher.GetWindowHandle(Launcher.GetGameWindow((Game) game))))
      {
        Launcher.ExitGame((Game) game);
        return;
      }
      Launcher.AddExitingHandler((Game) game, new EventHandler<EventArgs>(Launcher.OnGameExiting));
      // Under a debugger Run is called outside any catch, so exceptions reach the debugger
      // unhandled and no report is written.
      if (Launcher.IsDebuggerAttached())
      {
        Launcher.RunGame((Game) game);
        return;
      }
      try
      {
        Launcher.RunGame((Game) game);
      }
      catch (Exception ex)
      {
        DisplayManager.NeedsRefresh = false;
        // SDL_ShowSimpleMessageBox blocks until dismissed, so the report file below is written
        // only after the user closes the error dialog.
        Launcher.ShowSimpleMessageBox(SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR, Module.n<string>(-1306935832), Launcher.ConcatThree(Module.p<string>(-835131217), Launcher.GetNewLine(), Module.p<string>(462553171)), Launcher.GetWindowHandle(Launcher.GetGameWindow((Game) game)));
        // The file name joins DataDirectory, Module strings and the current time formatted with
        // the invariant culture; append is false, so an existing file with the same name is
        // overwritten.
        using (StreamWriter streamWriter = Launcher.CreateStreamWriter(Launcher.ConcatFour(SettingsStore.DataDirectory, Module.n<string>(-1802684703), DateTime.Now.ToString(Module.q<string>(1779101508), (IFormatProvider) Launcher.GetInvariantCulture()), Module.o<string>(-208129018)), false, Launcher.GetUtf8Encoding()))
        {
          StringBuilder stringBuilder = Launcher.NewStringBuilder();
          Launcher.AppendTextLine(stringBuilder, Launcher.ConcatThree(Module.n<string>(-42908745), SettingsStore.AssemblyVersion, Module.p<string>(-102883572)));
          Launcher.AppendEmptyLine(stringBuilder);
          // DateTime.Now is read twice with two formats, so the two parts of this line come from
          // separate clock reads.
          Launcher.AppendTextLine(stringBuilder, Launcher.ConcatFour(Module.p<string>(630460170), DateTime.Now.ToString(Module.n<string>(1738278705), (IFormatProvider) Launcher.GetInvariantCulture()), Module.n<string>(-804700126), DateTime.Now.ToString(Module.r<string>(1569405500), (IFormatProvider) Launcher.GetInvariantCulture())));
          Launcher.AppendTextLine(stringBuilder, Launcher.ConcatThree(Module.n<string>(2115280649), Launcher.FormatWith(Launcher.GetExceptionMessage(ex), Launcher.GetInvariantCulture()), Module.o<string>(1134631054)));
          Launcher.AppendTextLine(stringBuilder, Module.q<string>(2088753319));
          Launcher.AppendEmptyLine(stringBuilder);
          Launcher.AppendTextLine(stringBuilder, Launcher.ConcatAll(new string[6]
          {
            Module.q<string>(784940182),
            Launcher.GetSdlPlatform(),
            Module.o<string>(-2102392942),
            Launcher.GetVersionString(Launcher.GetOsVersion()),
            Module.o<string>(804749878),
            SettingsStore.Architecture
          }));
          Launcher.AppendTextLine(stringBuilder, Launcher.ConcatAll(new string[5]
          {
            Module.o<string>(1582408829),
            Launcher.GetIsoLanguageCode(Launcher.GetCurrentCulture()),
            Module.p<string>(-1182537812),
            SettingsStore.CurrentSettings.Language,
            Module.q<string>(1832003780)
          }));
          // The buffer holds every FNA log line since start-up; the exception's ToString text,
          // which includes its type, message and stack trace, follows it.
          Launcher.AppendTextLine(stringBuilder, Launcher.ToText(logSink.LogBuffer));
          Launcher.AppendTextLine(stringBuilder, Launcher.ToText(ex));
          // The clipboard receives only this StringBuilder text; the settings file contents and
          // screenshot written next go to the file alone.
          Launcher.WriteText((TextWriter) streamWriter, Launcher.ToText(stringBuilder));
          Launcher.SetClipboardText(Launcher.ToText(stringBuilder));
          // When no settings file exists at this path, that section and its two surrounding blank
          // lines are left out.
          if (Launcher.FileExists(Launcher.CombinePath(SettingsStore.DataDirectory, SettingsStore.SettingsFilePath)))
          {
            Launcher.WriteEmptyLine((TextWriter) streamWriter);
            StreamReader streamReader = Launcher.OpenStreamReader(Launcher.CombinePath(SettingsStore.DataDirectory, SettingsStore.SettingsFilePath));
            try
            {
              Launcher.WriteTextLine((TextWriter) streamWriter, Launcher.ReadAllText((TextReader) streamReader));
            }
            finally
            {
              if (streamReader != null)
                Launcher.ReleaseResource((IDisposable) streamReader);
            }
            Launcher.WriteEmptyLine((TextWriter) streamWriter);
          }
          // The screenshot is captured after the crash; if CaptureScreenshotToStream returns false
          // nothing is written, otherwise the PNG-or-other bytes are appended as one Base64 run at
          // the very end of the file, with no trailing newline.
          MemoryStream memoryStream = Launcher.NewMemoryStream();
          try
          {
            if (game.CaptureScreenshotToStream(memoryStream))
            {
              TextWriter textWriter = (TextWriter) streamWriter;
              byte[] numArray = Launcher.ToByteArray(memoryStream);
              string screenshotText = Launcher.ToBase64Text(numArray);
              Launcher.WriteText(textWriter, screenshotText);
            }
          }
          finally
          {
            if (memoryStream != null)
              Launcher.ReleaseResource((IDisposable) memoryStream);
          }
        }
        // Reached only after the report file is closed by the using block; on a normal exit the
        // same method runs through the Exiting handler registered above.
        Launcher.NotifyComponentsExiting((Game) game);
      }
    }
    finally
    {
      // The game is disposed on every way out of Main, including the early returns for the macOS
      // check and the debugger run.
      if (game != null)
        Launcher.ReleaseResource((IDisposable) game);
    }
  }

  /// <summary>
  /// Calls SaveReport on each component implementing IRenderable; it does nothing under a debugger,
  /// and any exception stops the remaining components and only prints a console line.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private static void NotifyComponentsExiting(Game game)
  {
    if (Launcher.IsDebuggerAttached())
      return;
    try
    {
      // Components is fetched again on every iteration, so Count reflects the collection as it
      // stands at each step.
      for (int index = 0; index < Launcher.GetComponents(game).Count; ++index)
      {
        if (Launcher.GetComponents(game)[index] is IRenderable)
          ((IRenderable) Launcher.GetComponents(game)[index]).SaveReport();
      }
    }
    catch (Exception)
    {
      Launcher.WriteConsoleLine(Module.p<string>(465841462));
    }
  }

  /// <summary>
  /// Exiting handler registered in Main; a sender that is not a Game arrives as null.
  /// </summary>
  private static void OnGameExiting(object sender, EventArgs e) => Launcher.NotifyComponentsExiting(sender as Game);

  /// <summary>
  /// Returns false unless the platform is OSX and the base directory contains a Module string;
  /// otherwise it shows a two-button dialog and returns true whichever button is chosen, which
  /// makes Main exit the game before running it.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private static bool HandleMacLaunchLocation(IntPtr windowHandle)
  {
    if (SettingsStore.CurrentPlatform != PlatformKind.OSX || !Launcher.ContainsText(Launcher.GetBaseDirectory(Launcher.GetAppDomain()), Module.n<string>(-1691725269)))
      return false;
    SDL.SDL_MessageBoxData messageBoxData = new SDL.SDL_MessageBoxData()
    {
      title = Module.p<string>(-2111358135),
      message = Launcher.ConcatThree(Module.n<string>(437265140), Launcher.GetNewLine(), Module.n<string>(851253562)),
      window = windowHandle
    };
    messageBoxData.numbuttons = 2;
    messageBoxData.buttons = new SDL.SDL_MessageBoxButtonData[2]
    {
      new SDL.SDL_MessageBoxButtonData()
      {
        buttonid = 0,
        flags = SDL.SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_ESCAPEKEY_DEFAULT,
        text = Module.o<string>(-1546356667)
      },
      new SDL.SDL_MessageBoxButtonData()
      {
        buttonid = 1,
        flags = SDL.SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_RETURNKEY_DEFAULT,
        text = Module.n<string>(-1181702070)
      }
    };
    // SDL_ShowMessageBox overwrites buttonId; button 0 is the Escape default, so Escape or that
    // button opens the URL, while button 1, the Return default, only leads to exit.
    int buttonId = 0;
    Launcher.ShowNativeMessageBox(ref messageBoxData, ref buttonId);
    if (buttonId == 0)
      Launcher.OpenUrl(Module.o<string>(717747161));
    return true;
  }

  internal static StringBuilder NewStringBuilder() => new StringBuilder();

  internal static OperatingSystem GetOsVersion() => Environment.OSVersion;

  internal static PlatformID GetPlatformId(OperatingSystem os) => os.Platform;

  internal static AppDomain GetAppDomain() => AppDomain.CurrentDomain;

  internal static string GetBaseDirectory(AppDomain domain) => domain.BaseDirectory;

  internal static bool Is64BitProcess() => Environment.Is64BitProcess;

  internal static string CombinePath(string first, string second) => Path.Combine(first, second);

  internal static GameWindow GetGameWindow(Game game) => game.Window;

  internal static IntPtr GetWindowHandle(GameWindow window) => window.Handle;

  internal static void ExitGame(Game game) => game.Exit();

  internal static void AddExitingHandler(Game game, EventHandler<EventArgs> handler) => game.Exiting += handler;

  internal static bool IsDebuggerAttached() => Debugger.IsAttached;

  internal static void RunGame(Game game) => game.Run();

  internal static string GetNewLine() => Environment.NewLine;

  internal static string ConcatThree(string first, string second, string third) => first + second + third;

  internal static int ShowSimpleMessageBox(SDL.SDL_MessageBoxFlags flags, string title, string message, IntPtr window) => SDL.SDL_ShowSimpleMessageBox(flags, title, message, window);

  internal static CultureInfo GetInvariantCulture() => CultureInfo.InvariantCulture;

  internal static string ConcatFour(string first, string second, string third, string fourth) => first + second + third + fourth;

  internal static Encoding GetUtf8Encoding() => Encoding.UTF8;

  internal static StreamWriter CreateStreamWriter(string path, bool append, Encoding encoding) => new StreamWriter(path, append, encoding);

  internal static StringBuilder AppendTextLine(StringBuilder builder, string text) => builder.AppendLine(text);

  internal static StringBuilder AppendEmptyLine(StringBuilder builder) => builder.AppendLine();

  internal static string GetExceptionMessage(Exception exception) => exception.Message;

  /// <summary>
  /// string.ToString(IFormatProvider) returns the same string, so the message text passes through
  /// unchanged.
  /// </summary>
  internal static string FormatWith(string text, IFormatProvider provider) => text.ToString(provider);

  internal static string GetSdlPlatform() => SDL.SDL_GetPlatform();

  internal static string GetVersionString(OperatingSystem os) => os.VersionString;

  internal static string ConcatAll(string[] parts) => string.Concat(parts);

  internal static CultureInfo GetCurrentCulture() => CultureInfo.CurrentCulture;

  internal static string GetIsoLanguageCode(CultureInfo culture) => culture.TwoLetterISOLanguageName;

  /// <summary>
  /// Throws NullReferenceException when value is null.
  /// </summary>
  internal static string ToText(object value) => value.ToString();

  internal static void WriteText(TextWriter writer, string text) => writer.Write(text);

  internal static int SetClipboardText(string text) => SDL.SDL_SetClipboardText(text);

  internal static bool FileExists(string path) => File.Exists(path);

  internal static void WriteEmptyLine(TextWriter writer) => writer.WriteLine();

  internal static StreamReader OpenStreamReader(string path) => new StreamReader(path);

  internal static string ReadAllText(TextReader reader) => reader.ReadToEnd();

  internal static void WriteTextLine(TextWriter writer, string text) => writer.WriteLine(text);

  internal static void ReleaseResource(IDisposable resource) => resource.Dispose();

  internal static MemoryStream NewMemoryStream() => new MemoryStream();

  /// <summary>
  /// ToArray copies the whole stream content regardless of the current Position.
  /// </summary>
  internal static byte[] ToByteArray(MemoryStream stream) => stream.ToArray();

  internal static string ToBase64Text(byte[] data) => Convert.ToBase64String(data);

  internal static GameComponentCollection GetComponents(Game game) => game.Components;

  internal static void WriteConsoleLine(string text) => Console.WriteLine(text);

  internal static bool ContainsText(string text, string value) => text.Contains(value);

  /// <summary>
  /// Exposes SDL's out parameter as ref, so callers must initialise buttonId before the call.
  /// </summary>
  internal static int ShowNativeMessageBox(ref SDL.SDL_MessageBoxData data, ref int buttonId) => SDL.SDL_ShowMessageBox(ref data, out buttonId);

  internal static int OpenUrl(string url) => SDL.SDL_OpenURL(url);

  /// <summary>
  /// Echoes each log line to the console and appends it to LogBuffer; LogBuffer must be assigned
  /// before the first Write, as Main does straight after construction.
  /// </summary>
  private sealed class LogSink
  {
    public StringBuilder LogBuffer;

    internal void Write(string text)
    {
      Launcher.LogSink.WriteConsole(text);
      Launcher.LogSink.AppendLine(this.LogBuffer, text);
    }

    internal static void WriteConsole(string text) => Console.WriteLine(text);

    internal static StringBuilder AppendLine(StringBuilder builder, string text) => builder.AppendLine(text);
  }
}
