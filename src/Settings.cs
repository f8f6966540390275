using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace LodeRunner
{
    public enum PlatformKind { UNKNOWN, WINDOWS, OSX }

    /// <summary>A width and height pair, as stored in settings.xml.</summary>
    public struct Size : System.IEquatable<Size>
    {
        public int Width;
        public int Height;

        public Size(int width, int height) { Width = width; Height = height; }

        public bool Equals(Size other) => Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is Size other && Equals(other);
        public override int GetHashCode() => (Width * 397) ^ Height;
        public static bool operator ==(Size a, Size b) => a.Equals(b);
        public static bool operator !=(Size a, Size b) => !a.Equals(b);
        public override string ToString() => Width + "x" + Height;
    }

    /// <summary>The user's settings, saved by SettingsStore as settings.xml.</summary>
    public class Settings
    {
        public bool FirstRun = true;
        public string Language = "EN";
        public bool EnableBalloonHelp = true;
        public decimal GameSpeed = 0.5m;
        public decimal DefaultGameSpeed = 0.5m;
        // Second keys for the game speed, beside F6 and F5.
        public Keys IncreaseSpeed = Keys.Add;
        public Keys DecreaseSpeed = Keys.Subtract;
        public bool DisableCheatPrompts;
        public bool OnlineBeta;
        public string PreferredRegion = "";
        public bool EnableOnlineLogging;

        public bool FullScreen;
        public Size WindowSize = new Size(640, 480);
        public bool StretchFullScreen;
        public bool PillarBoxing;
        public bool BilinearFiltering;

        public bool PlayMusic = true;
        public bool PlaySfx = true;
        public bool PlayMidi;
        public float MusicVolume = 1f;
        public float SfxVolume = 1f;

        public bool UseTlrBlasting;
        public bool RemoveFKey;
        public bool HorizontalToolbox;
        public Point ToolboxPosition;
        public bool PressToOpenPartsBin;

        public bool EnableForceFeedback = true;
        public float DeadZoneThreshold = 0.25f;
        public float GamepadCursorSpeed = 8f;
        public bool[] PlayerUsingKeyboard = { true, true, false, false };
        public bool[] PlayerUsingGamepad = { true, true, true, true };

        // Ten actions per player, in ActorAction order: give up, collect tool, use tool, use bomb,
        // left, down, right, dig left, up, dig right.
        public Keys[] KeyboardBindings =
        {
            Keys.Back, Keys.C, Keys.V, Keys.B, Keys.Left, Keys.Down, Keys.Right, Keys.Z, Keys.Up, Keys.X,
            Keys.Tab, Keys.R, Keys.T, Keys.Y, Keys.A, Keys.S, Keys.D, Keys.Q, Keys.W, Keys.E,
            Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None,
            Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None, Keys.None,
        };

        public Buttons[] GamepadBindings =
        {
            Buttons.Back, Buttons.Y, Buttons.A, Buttons.RightShoulder, Buttons.DPadLeft, Buttons.DPadDown, Buttons.DPadRight, Buttons.X, Buttons.DPadUp, Buttons.B,
            Buttons.Back, Buttons.Y, Buttons.A, Buttons.RightShoulder, Buttons.DPadLeft, Buttons.DPadDown, Buttons.DPadRight, Buttons.X, Buttons.DPadUp, Buttons.B,
            Buttons.Back, Buttons.Y, Buttons.A, Buttons.RightShoulder, Buttons.DPadLeft, Buttons.DPadDown, Buttons.DPadRight, Buttons.X, Buttons.DPadUp, Buttons.B,
            Buttons.Back, Buttons.Y, Buttons.A, Buttons.RightShoulder, Buttons.DPadLeft, Buttons.DPadDown, Buttons.DPadRight, Buttons.X, Buttons.DPadUp, Buttons.B,
        };
    }
}
