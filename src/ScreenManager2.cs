/*
 * Tracks windowed and fullscreen modes for a fixed 640x480 design resolution and derives the scale
 * and offset that map design coordinates onto the back buffer. Initialize stores the
 * GraphicsDeviceManager and must run first, because every other member reaches the device through
 * the wrapper methods at the end. ToggleFullScreen, ApplyWindowSize and UpdateScaling each set
 * RenderArea and then call UpdateRenderTransform to recompute RenderScale, RenderOffset and
 * VirtualSize. ScreenChanged is raised only when fullscreen mode toggles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LodeRunner;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal static class ScreenManager2 {

    private static GraphicsDeviceManager graphicsManager;
    public static readonly Size DesignSize = new Size(640, 480);
    private static bool scaleToWindow = false;
    public static EventHandler<EventArgs> ScreenChanged;
    /// <summary>
    /// Null until BuildAvailableSizes runs; AddAvailableSize replaces it with a new collection
    /// instead of changing it.
    /// </summary>
    public static System.Collections.ObjectModel.ReadOnlyCollection<Size> AvailableSizes;
    public static Rectangle RenderArea;

    public static void Initialize(GraphicsDeviceManager b) {
        graphicsManager = b;

        // Build and cache the supported window sizes
        BuildAvailableSizes();

        // Start in windowed mode
        FullScreen = false;
    }
    private static void BuildAvailableSizes() {

        // Build list of supported resolutions
        if (AvailableSizes == null) {
            var d = new List<Size>();
            var s = DesignSize;
            // Candidates step by 2 from 640x480 up to the display size. A size is kept only if its
            // ratio is exactly 4:3 and its width is a multiple of 640, so only 640x480, 1280x960,
            // 1920x1440 and so on qualify.
            for (int width = DesignSize.Width; width <= DisplayWidth(CurrentDisplayMode); width += 2) {
                for (int height = DesignSize.Height; height <= DisplayHeight(CurrentDisplayMode); height += 2) {
                    bool flag2 = (double)width / height == 4.0 / 3.0;
                    var res = new Size(width, height);
                    if (!flag2 || !IsMultipleOfDesignWidth(res)) {
                        continue;
                    }
                    // Sizes sharing the display's width or height stay out of the list but can
                    // still become the largest size s. On a 1280x1024 display the list holds only
                    // 640x480, while ActualWindowSize becomes 1280x960.
                    if (res.Width != DisplayWidth(CurrentDisplayMode) && res.Height != DisplayHeight(CurrentDisplayMode)) {
                        d.Add(res);
                    }
                    if (res.Width >= s.Width && res.Height >= s.Height) {
                        s = res;
                    }
                }
            }
            // On a 1920x1080 display 1920x1440 is too tall, so 640x480 and 1280x960 are both
            // listed and 1280x960 becomes ActualWindowSize.
            ActualWindowSize = s;
            AvailableSizes = new ReadOnlyCollection<Size>(d);
        }
    }

    public static void AddAvailableSize(Size alsoInclude) {
        // Needs Initialize to have run, since AvailableSizes is null before that. The new list is
        // re-sorted by width.
        if (!AvailableSizes.Contains(alsoInclude)) {
            AvailableSizes = new ReadOnlyCollection<Size>(
                new List<Size>(AvailableSizes) { alsoInclude }
                .OrderBy(s => s.Width)
                .ToList()
            );
        }
    }

    public static bool IsMultipleOfDesignWidth(Size b) {
        return b.Width % DesignSize.Width == 0;
    }

    public static void ApplyWindowSize(Size size) {
        // Leaving fullscreen first may run ToggleFullScreen, which applies the saved settings size
        // and raises ScreenChanged before the requested size is applied.
        FullScreen = false;
        SetBackBufferWidth(graphicsManager, size.Width);
        SetBackBufferHeight(graphicsManager, size.Height);
        ApplyDeviceChanges(graphicsManager);
        RenderArea = new Rectangle(0, 0, size.Width, size.Height);
        UpdateRenderTransform();
    }

    public static bool FullScreen {
        get {
            return GetIsFullScreen(graphicsManager);
        }
        set {
            if (GetIsFullScreen(graphicsManager) != value) {
                ToggleFullScreen();
            }
        }
    }
    public static bool ScaleToWindow {
        get {
            return scaleToWindow;
        }
        set {
            if (scaleToWindow != value) {
                scaleToWindow = value;
                UpdateScaling();
            }
        }
    }
    public static Vector2 RenderScale { get; private set; }
    public static Point RenderOffset { get; private set; }
    public static DisplayMode CurrentDisplayMode {
        get {
            return GetDisplayMode(GetGraphicsDevice(graphicsManager));
        }
    }

    private static void ToggleFullScreen() {
        Size windowSize;
        bool fullscreenChanged = false;
        if (!GetIsFullScreen(graphicsManager)) {
            // Going FROM windowed mode TO fullscreen mode at the display resolution ====
            SetBackBufferWidth(graphicsManager, DisplayWidth(CurrentDisplayMode));
            SetBackBufferHeight(graphicsManager, DisplayHeight(CurrentDisplayMode));
            SetIsFullScreen(graphicsManager, true);
            if (!ScaleToWindow) {
                // Without scaling, the render area keeps ActualWindowSize and is centered, so
                // 1280x960 on a 1920x1080 display starts at (320, 60).
                var resolutionOffset = new {
                    X = (DisplayWidth(CurrentDisplayMode) - ActualWindowSize.Width) / 2,
                    Y = (DisplayHeight(CurrentDisplayMode) - ActualWindowSize.Height) / 2,
                };
                RenderArea = new Rectangle(resolutionOffset.X, resolutionOffset.Y, ActualWindowSize.Width, ActualWindowSize.Height);
            } else {
                RenderArea = new Rectangle(0, 0, DisplayWidth(CurrentDisplayMode), DisplayHeight(CurrentDisplayMode));
            }
            fullscreenChanged = true;
        } else {
            // Coming FROM fullscreen mode TO windowed mode ====
            // Restore the stored window size
            windowSize = SettingsManager.Settings.WindowSize;
            SetBackBufferWidth(graphicsManager, windowSize.Width);
            SetBackBufferHeight(graphicsManager, windowSize.Height);
            SetIsFullScreen(graphicsManager, false);
            RenderArea = new Rectangle(0, 0, windowSize.Width, windowSize.Height);
            fullscreenChanged = true;
        }
        if (fullscreenChanged) {
            ApplyDeviceChanges(graphicsManager);
            UpdateRenderTransform();
            // The event's sender is the boxed new FullScreen value.
            ScreenChanged?.Invoke(FullScreen, EventArgs.Empty);
        }
    }

    private static void UpdateScaling() {
        bool gameSizeChanged = false;
        // In windowed mode nothing is recomputed here; the new flag takes effect on the next
        // switch to fullscreen.
        if (GetIsFullScreen(graphicsManager)) {
            if (!ScaleToWindow) {
                // Center the render area at the window size ====
                RenderArea = new Rectangle(
                    (DisplayWidth(CurrentDisplayMode) - ActualWindowSize.Width) / 2,
                    (DisplayHeight(CurrentDisplayMode) - ActualWindowSize.Height) / 2,
                    ActualWindowSize.Width,
                    ActualWindowSize.Height
                );
                gameSizeChanged = true;
            }
            else {
                // Stretch the render area over the whole display
                RenderArea = new Rectangle(0, 0, DisplayWidth(CurrentDisplayMode), DisplayHeight(CurrentDisplayMode));
                gameSizeChanged = true;
            }
            if (gameSizeChanged) {
                UpdateRenderTransform();
            }
        }
    }

    private static void UpdateRenderTransform() {
        // Scale is the render area divided by the design size on each axis, so stretching over a
        // 1920x1080 display gives (3, 2.25).
        var scale = new Vector2() {
            X = RenderArea.Width / (float)DesignSize.Width,
            Y = RenderArea.Height / (float)DesignSize.Height
        };
        RenderScale = scale;
        // For a centered area this yields the left and top margin in design units. For 1280x960 on
        // 1920x1080 the scale is 2, X = (int)(960 - 160) - 640 = 160 and Y = (int)(540 - 30) - 480
        // = 30, which are the 320 and 60 pixel margins divided by 2.
        var offset = new Point() {
            X = (int)(GetBackBufferWidth(graphicsManager) / RenderScale.X - RenderArea.X / RenderScale.X) - DesignSize.Width,
            Y = (int)(GetBackBufferHeight(graphicsManager) / RenderScale.Y - RenderArea.Y / RenderScale.Y) - DesignSize.Height,
        };
        RenderOffset = offset;
        // In fullscreen the virtual size is the display measured in design units, 960x540 in that
        // example; windowed mode always uses 640x480.
        if (GetIsFullScreen(graphicsManager)) {
            VirtualSize = new Size(
                (int)(DisplayWidth(CurrentDisplayMode) / RenderScale.X),
                (int)(DisplayHeight(CurrentDisplayMode) / RenderScale.Y)
            );
        } else {
            VirtualSize = DesignSize;
        }
    }
    public static Size VirtualSize { get; private set; }
    /// <summary>
    /// Static initializers run in textual order, so DesignSize is already set when this default is
    /// assigned.
    /// </summary>
    public static Size ActualWindowSize { get; private set; } = DesignSize;
    public static Size DefaultSize { get; set; } = DesignSize;

    /// <summary>
    /// The back buffer getters below return the preferred values last written by SetBackBufferWidth
    /// and SetBackBufferHeight.
    /// </summary>
    internal static int DisplayWidth(DisplayMode _this) {
        return _this.Width;
    }
    internal static int DisplayHeight(DisplayMode _this) {
        return _this.Height;
    }
    internal static void SetBackBufferWidth(GraphicsDeviceManager _this, int value) {
        _this.PreferredBackBufferWidth = value;
    }
    internal static void SetBackBufferHeight(GraphicsDeviceManager _this, int value) {
        _this.PreferredBackBufferHeight = value;
    }
    internal static void ApplyDeviceChanges(GraphicsDeviceManager _this) {
        _this.ApplyChanges();
    }
    internal static bool GetIsFullScreen(GraphicsDeviceManager _this) {
        return _this.IsFullScreen;
    }
    internal static void SetIsFullScreen(GraphicsDeviceManager _this, bool value) {
        _this.IsFullScreen = value;
    }
    internal static int GetBackBufferWidth(GraphicsDeviceManager _this) {
        return _this.PreferredBackBufferWidth;
    }
    internal static int GetBackBufferHeight(GraphicsDeviceManager _this) {
        return _this.PreferredBackBufferHeight;
    }
    internal static GraphicsDevice GetGraphicsDevice(GraphicsDeviceManager _this) {
        return _this.GraphicsDevice;
    }
    internal static DisplayMode GetDisplayMode(GraphicsDevice _this) {
        return _this.DisplayMode;
    }
}
