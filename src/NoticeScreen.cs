/*
 * Builds a bar that spans the play-area width and holds a text label and a single-line text box
 * limited to 140 characters. Its size, position, font and background are all set in OnInitialize,
 * which also registers the bar with the scene. Draw paints a translucent black backing before the
 * child controls. The text typed so far can be read through Message and is cleared when the bar is
 * uninitialized.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class NoticeScreen : DraggablePanel
{
    private TextLabel _label;
    private TextBox _input;
    private BitmapFont _font;
    private Texture2D _background;

    public NoticeScreen(Game game)
        : base(game)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnInitialize()
    {
        _font = Content.Load<BitmapFont>(902, null);
        _background = Content.Load<Texture2D>(130, null);
        // The bar takes the play area's width and x offset but fixed y and height values, so it
        // follows horizontal layout changes only.
        Width = GridHelper.PlayArea.Width;
        Height = 19;
        RelativeX = GridHelper.PlayArea.X;
        RelativeY = 386;
        Modality = WindowManager.WindowKind.Regular;
        _label = new TextLabel(Game);
        AddChild(_label);
        _label.SetArea(5, -1, 10, 19);
        _label.Font = _font;
        _label.Text3 = Module.q<string>(-511240548);
        _label.TextColor = Color.White;
        _label.Style = TextLabel.TextStyle.Shadow;
        _input = new TextBox(Game);
        AddChild(_input);
        _input.Font = _font;
        // The text box starts 45 pixels in, to the right of the label, and is 19 pixels tall,
        // matching the bar's height.
        _input.RelativeX = 45;
        _input.RelativeY = -1;
        _input.Width = 550;
        _input.Height2 = 19;
        _input.MaxLength = 140;
        Scene.AddWindow(this);
    }

    public override void Draw(DrawContext drawContext)
    {
        // The backing is drawn first so the children appear on top of it. Multiplying by 0.65
        // gives a 65%-opaque black.
        NoticeScreen.DrawPanel(drawContext, _background, new Rectangle(PositionX, PositionY, Width, Height), Color.Black * 0.65f);
        base.Draw(drawContext);
    }

    public override void Uninitialize()
    {
        base.Uninitialize();
        // Runs after the base teardown, so Message returns an empty string after the bar is
        // closed.
        _input.Text2 = string.Empty;
    }

    public string Message
    {
        get
        {
            return _input.Text2;
        }
    }

    internal static void DrawPanel(SpriteBatch spriteBatch, Texture2D texture, Rectangle destination, Color color)
    {
        spriteBatch.Draw(texture, destination, color);
    }
}
