/*
 * Builds a one-line text entry bar at a fixed height, spanning the board's width and starting at
 * its left edge. It has a shadowed title on the left and an input box that takes up to 140
 * characters, and it registers itself as a dialog. Draw lays a 65% black overlay behind its
 * children. Activate empties the input each time the bar is activated, and LabelText returns what
 * was typed.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class ScoreBannerScreen : ScreenBase
{
	private TextLabel titleLabel;

	private TextBox inputBox;

	private BitmapFont font;

	private Texture2D overlayTexture;

	public ScoreBannerScreen(Game game) : base(game)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		font = loader.Load<BitmapFont>(902, null);
		Mode = WindowManager.WindowMode.Regular;
		titleLabel = new TextLabel(GameInstance);
		inputBox = new TextBox(GameInstance);
		AddChild(inputBox);
		overlayTexture = loader.Load<Texture2D>(130, null);
		inputBox.Font = font;
		AddChild(titleLabel);
		titleLabel.Font = font;
		titleLabel.Color = Color.White;
		titleLabel.Style = TextLabel.TextStyle.Shadow;
		titleLabel.Text = Module.q<string>(608452411);
		titleLabel.SetBounds(5, -1, 10, 19);
		Width = GridHelpers.BoardBounds.Width;
		Height = 19;
		LocalX = GridHelpers.BoardBounds.X;
		LocalY = 386;
		inputBox.LocalX = 45;
		inputBox.LocalY = -1;
		inputBox.Width = 550;
		inputBox.Height = 19;
		inputBox.MaxLength = 140;
		manager.AddDialog(this);
	}

	public override void Draw(TextSpriteBatch spriteBatch)
	{
		// The overlay is stretched over the bar's bounds before the base draws, so the label and
		// input appear over it.
		DrawOverlay(spriteBatch, overlayTexture, new Rectangle(X, Y, Width, Height), Color.Black * 0.65f);
		base.Draw(spriteBatch);
	}

	public override void Activate()
	{
		base.Activate();
		inputBox.Text = string.Empty;
	}

	/// <summary>
	/// Returns the input box's text, not the title label's.
	/// </summary>
	public string LabelText
	{
		get
		{
			return inputBox.Text;
		}
	}

	internal static void DrawOverlay(SpriteBatch spriteBatch, Texture2D texture, Rectangle destination, Color color)
	{
		spriteBatch.Draw(texture, destination, color);
	}
}
