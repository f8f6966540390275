/*
 * Sizes the back buffer, switches between windowed and full screen, and derives the viewport,
 * scale, offset and virtual size relative to a 640x480 base. Initialize must run first, because
 * every other member reads the graphics manager and its device's display mode. Setting
 * NeedsRefresh to a new value is what flips full screen; UseLetterbox only changes the viewport
 * while in full screen. Every path ends in UpdateScale, which recomputes Scale, Offset and
 * VirtualSize from the current Viewport, and a full-screen toggle then raises LayoutChanged.
 */
using System.Linq;
using LodeRunner;

internal static class DisplayManager
{
    private static Microsoft.Xna.Framework.GraphicsDeviceManager graphics;
    private static bool needsRefresh = false;
    private static bool useLetterbox = false;

    public static System.EventHandler<System.EventArgs> LayoutChanged;
    public static System.Collections.ObjectModel.ReadOnlyCollection<Size> SortedSizes;

    // display area for sprites etc
    public static Microsoft.Xna.Framework.Rectangle Viewport;

    private static Microsoft.Xna.Framework.Vector2 scale;
    private static Microsoft.Xna.Framework.Point offset;
    private static Size virtualSize;
    public static readonly Size DefaultSize = new Size(640, 480);
    private static Size preferredSize = DefaultSize;

    public static void Initialize(Microsoft.Xna.Framework.GraphicsDeviceManager graphicsManager)
    {
        graphics = graphicsManager;
        BuildSupportedSizes();
        // needsRefresh already starts false, so this assignment leaves the screen mode unchanged.
        NeedsRefresh = false;
    }

    // Get all standard resolutions
    private static void BuildSupportedSizes()
    {
        // Runs only once; later calls keep the first list and PreferredSize.
        if (SortedSizes == null)
        {
            // Standard 4:3 ratio resolutions.
            var resolutions = new System.Collections.Generic.List<Size>();
            Size best = DefaultSize;

            int hor = DefaultSize.Width;
            // Steps both sides by 2 from 640x480 up to the display size and keeps 4:3 sizes whose
            // width is a multiple of 640. On a 1920x1080 display that leaves 640x480 and 1280x960.
            while (hor <= CurrentDisplayMode.Width)
            {
                int vert = DefaultSize.Height;
                while (vert <= CurrentDisplayMode.Height)
                {
                    bool valid4By3 = (double)hor / (double)vert == 4.0 / 3.0;
                    Size resolution = new Size(hor, vert);

                    if (valid4By3 && IsIntegerScale(resolution))
                    {
                        // Sizes that share the display's width or height are left out of the list
                        // but can still become the best size.
                        if (resolution.Width != CurrentDisplayMode.Width && resolution.Height != CurrentDisplayMode.Height)
                        {
                            resolutions.Add(resolution);
                        }
                        if (resolution.Width >= best.Width && resolution.Height >= best.Height)
                        {
                            best = resolution;
                        }
                    }
                    vert += 2;
                }
                hor += 2;
            }

            // Goes through the private setter; on 1920x1080 this is 1280x960.
            PreferredSize = best;

            // Finalize list
            SortedSizes = new System.Collections.ObjectModel.ReadOnlyCollection<Size>(resolutions);
        }
    }

    public static void AddSupportedSize(Size resolution)
    {
        // Requires SortedSizes to be built already; the new list is re-sorted by width.
        if (!SortedSizes.Contains(resolution))
        {
            SortedSizes = new System.Collections.ObjectModel.ReadOnlyCollection<Size>(
                new System.Collections.Generic.List<Size>(SortedSizes) { resolution }.OrderBy(r => r.Width).ToList()
            );
        }
    }

    public static bool IsIntegerScale(Size resolution) => resolution.Width % DefaultSize.Width == 0;

    public static void ApplyWindowSize(Size resolution)
    {
        // If NeedsRefresh was true, this first runs ToggleFullScreen, and the lines below then set
        // the requested size.
        NeedsRefresh = false;

        graphics.PreferredBackBufferWidth = resolution.Width;
        graphics.PreferredBackBufferHeight = resolution.Height;

        Viewport = new Microsoft.Xna.Framework.Rectangle(0, 0, resolution.Width, resolution.Height);

        // UpdateScale reads the preferred back buffer size set above, so it must come after those
        // lines.
        UpdateScale();

        graphics.ApplyChanges();
    }

    private static void ToggleFullScreen()
    {
        // The branch follows the device's current state, not needsRefresh; leaving full screen
        // restores the saved window size.
        if (graphics.IsFullScreen)
        {
            Size windowSize = SettingsStore.CurrentSettings.WindowSize;
            graphics.PreferredBackBufferWidth = windowSize.Width;
            graphics.PreferredBackBufferHeight = windowSize.Height;
            graphics.IsFullScreen = false;

            Viewport = new Microsoft.Xna.Framework.Rectangle(0, 0, windowSize.Width, windowSize.Height);
        }
        else
        {
            graphics.PreferredBackBufferWidth = CurrentDisplayMode.Width;
            graphics.PreferredBackBufferHeight = CurrentDisplayMode.Height;
            graphics.IsFullScreen = true;

            if (UseLetterbox)
            {
                Viewport = new Microsoft.Xna.Framework.Rectangle(0, 0, CurrentDisplayMode.Width, CurrentDisplayMode.Height);
            }
            else
            {
                // The unscaled preferred size is centred: on 1920x1080 with 1280x960 the viewport
                // starts at (320, 60).
                int x = (CurrentDisplayMode.Width - PreferredSize.Width) / 2;
                int y = (CurrentDisplayMode.Height - PreferredSize.Height) / 2;
                Viewport = new Microsoft.Xna.Framework.Rectangle(x, y, PreferredSize.Width, PreferredSize.Height);
            }
        }

        graphics.ApplyChanges();
        UpdateScale();

        System.EventHandler<System.EventArgs> layoutChanged = LayoutChanged;
        // The sender is NeedsRefresh boxed as a bool, not this class.
        if (layoutChanged != null) layoutChanged(NeedsRefresh, System.EventArgs.Empty);
    }

    private static void UpdateLetterbox()
    {
        // In a window the flag is only stored; it takes effect on the next switch to full screen.
        if (graphics.IsFullScreen)
        {
            if (UseLetterbox)
            {
                Viewport = new Microsoft.Xna.Framework.Rectangle(0, 0, CurrentDisplayMode.Width, CurrentDisplayMode.Height);
            }
            else
            {
                int x = (CurrentDisplayMode.Width - PreferredSize.Width) / 2;
                int y = (CurrentDisplayMode.Height - PreferredSize.Height) / 2;
                Viewport = new Microsoft.Xna.Framework.Rectangle(x, y, PreferredSize.Width, PreferredSize.Height);
            }
            UpdateScale();
        }
    }

    private static void UpdateScale()
    {
        Microsoft.Xna.Framework.Vector2 newScale = new Microsoft.Xna.Framework.Vector2();
        // Scale is the viewport relative to 640x480, so a 1280x960 viewport gives (2, 2).
        newScale.X = (float)Viewport.Width / DefaultSize.Width;
        newScale.Y = (float)Viewport.Height / DefaultSize.Height;
        Scale = newScale;

        Microsoft.Xna.Framework.Point newOffset = new Microsoft.Xna.Framework.Point();
        // Offset is the margin beyond the base size, in base units. The centred 1920x1080 case
        // gives X = 1920/2 - 320/2 - 640 = 160 and Y = 1080/2 - 60/2 - 480 = 30; a viewport
        // filling the buffer gives 0.
        newOffset.X = (int)(graphics.PreferredBackBufferWidth / Scale.X - Viewport.X / Scale.X) - DefaultSize.Width;
        newOffset.Y = (int)(graphics.PreferredBackBufferHeight / Scale.Y - Viewport.Y / Scale.Y) - DefaultSize.Height;
        Offset = newOffset;

        // size for camera viewspace
        if (NeedsRefresh)
        {
            // With full-screen scale (2, 2) on 1920x1080 this is 960x540; a letterbox viewport
            // filling the display gives back 640x480.
            VirtualSize = new Size(
                (int)(CurrentDisplayMode.Width / Scale.X),
                (int)(CurrentDisplayMode.Height / Scale.Y)
            );
        }
        else
        {
            VirtualSize = DefaultSize;
        }
    }

    public static bool NeedsRefresh
    {
        get => needsRefresh;
        set
        {
            if (needsRefresh != value)
            {
                // The field is set before ToggleFullScreen, so UpdateScale and the LayoutChanged
                // sender already see the new value.
                needsRefresh = value;
                ToggleFullScreen();
            }
        }
    }

    public static bool UseLetterbox
    {
        get => useLetterbox;
        set
        {
            if (useLetterbox != value)
            {
                useLetterbox = value;
                UpdateLetterbox();
            }
        }
    }

    public static Microsoft.Xna.Framework.Vector2 Scale
    {
        get => scale;
        private set { scale = value; }
    }

    public static Microsoft.Xna.Framework.Point Offset
    {
        get => offset;
        private set { offset = value; }
    }

    public static Microsoft.Xna.Framework.Graphics.DisplayMode CurrentDisplayMode => graphics.GraphicsDevice.DisplayMode;

    public static Size VirtualSize { get => virtualSize; private set => virtualSize = value; }
    public static Size PreferredSize { get => preferredSize; private set => preferredSize = value; }
}
