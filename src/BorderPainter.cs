using System;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Draws filled rectangles and solid or dotted borders through a TextSpriteBatch. It creates a 1x1
/// white texture and a 2x2 dot texture on first use from the batch's graphics device, so no device
/// is needed at construction.
/// </summary>
internal class BorderPainter : IDisposable
{
	/// <summary>
	/// Set once the solid texture exists, so later draws reuse it instead of creating a new one.
	/// </summary>
	private bool _solidTextureCreated;

	private bool _dotTextureCreated;

	private Texture2D _solidTexture;

	/// <summary>
	/// A 2x2 pattern with white at the top-left and bottom-right and transparent elsewhere; tiling
	/// it gives a checkerboard of dots.
	/// </summary>
	private Texture2D _dotTexture;

	private bool _isDisposed;

	private float _opacity = 1f;

	private int _borderThickness = 1;

	public BorderPainter()
	{
	}

	public void Dispose()
	{
		Dispose3(disposing: true);
		GC.SuppressFinalize(this);
	}

	~BorderPainter()
	{
		Dispose3(disposing: false);
	}

	/// <summary>
	/// Textures are disposed only on the explicit Dispose path. The finalizer path only updates the
	/// flags.
	/// </summary>
	protected virtual void Dispose3(bool disposing)
	{
		if (!IsDisposed)
		{
			if (disposing)
			{
				_solidTexture?.Dispose();
				_dotTexture?.Dispose();
			}
			_solidTextureCreated = false;
			IsDisposed = true;
		}
	}

	public bool IsDisposed
	{
		get
		{
			return _isDisposed;
		}
		private set
		{
			_isDisposed = value;
		}
	}

	/// <summary>
	/// Stretches the white pixel over the bounds, tinted by color. Unlike the border methods, it
	/// does not apply Opacity.
	/// </summary>
	public void FillRectangle(TextSpriteBatch spriteBatch, Rectangle bounds, Color color)
	{
		if (!bounds.IsEmpty)
		{
			EnsureSolidTexture(spriteBatch);
			spriteBatch.Draw(_solidTexture, bounds, color);
		}
	}

	public void DrawBorder(TextSpriteBatch spriteBatch, Rectangle bounds, Color color)
	{
		DrawBorder(spriteBatch, bounds, false, BorderThickness, color);
	}

	public void DrawBorder(TextSpriteBatch spriteBatch, Rectangle bounds, bool dotted, Color color)
	{
		DrawBorder(spriteBatch, bounds, dotted, BorderThickness, color);
	}

	/// <summary>
	/// A solid border is four strips that overlap at the corners. For bounds (0,0,10,4) with
	/// thickness 1, the strips are (0,0,10,1), (0,3,10,1), (0,0,1,4) and (9,0,1,4).
	/// </summary>
	public void DrawBorder(TextSpriteBatch spriteBatch, Rectangle bounds, bool dotted, int thickness, Color color)
	{
		if (bounds.IsEmpty)
		{
			return;
		}
		EnsureSolidTexture(spriteBatch);
		if (dotted && !_dotTextureCreated)
		{
			_dotTexture = new Texture2D(spriteBatch.GraphicsDevice, 2, 2);
			_dotTexture.SetData(new Microsoft.Xna.Framework.Color[4]
			{
				Microsoft.Xna.Framework.Color.White,
				Microsoft.Xna.Framework.Color.Transparent,
				Microsoft.Xna.Framework.Color.Transparent,
				Microsoft.Xna.Framework.Color.White
			});
			_dotTextureCreated = true;
		}
		if (!dotted)
		{
			spriteBatch.Draw(_solidTexture, new Rectangle(bounds.Left, bounds.Top, bounds.Width, thickness), color * Opacity);
			spriteBatch.Draw(_solidTexture, new Rectangle(bounds.Left, bounds.Bottom - thickness, bounds.Width, thickness), color * Opacity);
			spriteBatch.Draw(_solidTexture, new Rectangle(bounds.Left, bounds.Top, thickness, bounds.Height), color * Opacity);
			spriteBatch.Draw(_solidTexture, new Rectangle(bounds.Right - thickness, bounds.Top, thickness, bounds.Height), color * Opacity);
			return;
		}
		// Bounds whose area equals thickness squared, such as 2x2 with thickness 2, are drawn as
		// one dotted block.
		if (bounds.Width * bounds.Height == thickness * thickness)
		{
			DrawDottedRectangle(spriteBatch, bounds.X, bounds.Y, thickness, thickness, color);
			return;
		}
		if (bounds.Width == thickness && bounds.Height > thickness)
		{
			DrawDottedRectangle(spriteBatch, bounds.X, bounds.Y, thickness, bounds.Height, color);
			return;
		}
		if (bounds.Width > thickness && bounds.Height == thickness)
		{
			DrawDottedRectangle(spriteBatch, bounds.X, bounds.Y, bounds.Width, thickness, color);
			return;
		}
		// The side strips start below the top strip and are shortened by two thicknesses, so no
		// corner is drawn twice. With height 10 and thickness 2, each side runs from Y+2 with
		// height 6.
		DrawDottedRectangle(spriteBatch, bounds.X, bounds.Y, bounds.Width, thickness, color);
		DrawDottedRectangle(spriteBatch, bounds.X, bounds.Bottom - thickness, bounds.Width, thickness, color);
		DrawDottedRectangle(spriteBatch, bounds.X, bounds.Y + thickness, thickness, bounds.Height - thickness * 2, color);
		DrawDottedRectangle(spriteBatch, bounds.Right - thickness, bounds.Y + thickness, thickness, bounds.Height - thickness * 2, color);
	}

	private void EnsureSolidTexture(TextSpriteBatch spriteBatch)
	{
		if (!_solidTextureCreated)
		{
			_solidTexture = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
			_solidTexture.SetData(new Microsoft.Xna.Framework.Color[1] { Microsoft.Xna.Framework.Color.White });
			_solidTextureCreated = true;
		}
	}

	/// <summary>
	/// Tiles the dot texture every 2 pixels. For a width of 5, the columns are 0, 2 and 4. Each
	/// tile's source rectangle comes from GridHelpers.ClipRectangle, which is given the tile, its
	/// position by ref, and the strip's own bounds.
	/// </summary>
	private void DrawDottedRectangle(TextSpriteBatch spriteBatch, int x, int y, int width, int height, Color color)
	{
		Vector2 origin = new Vector2(x, y);
		Vector2 position = Vector2.Zero;
		for (int column = 0; column < width; column += 2)
		{
			for (int row = 0; row < height; row += 2)
			{
				position = new Vector2(origin.X + column, origin.Y + row);
				Rectangle rectangle = GridHelpers.ClipRectangle(ref position, new Rectangle(0, 0, 2, 2), new Rectangle(x, y, width, height));
				spriteBatch.Draw(_dotTexture, position, (Rectangle?)rectangle, color * Opacity);
			}
		}
	}

	/// <summary>
	/// Multiplies the color in every border draw.
	/// </summary>
	public float Opacity
	{
		get
		{
			return _opacity;
		}
		set
		{
			_opacity = value;
		}
	}

	/// <summary>
	/// Used by the DrawBorder overloads that take no thickness.
	/// </summary>
	public int BorderThickness
	{
		get
		{
			return _borderThickness;
		}
		set
		{
			_borderThickness = value;
		}
	}
}
