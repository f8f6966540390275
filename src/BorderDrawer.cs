/*
 * Draws filled rectangles and solid or dotted rectangle outlines through a DrawContext, using two
 * small textures created on first use from the context's GraphicsDevice. Fills and solid borders
 * stretch a single white pixel, while dotted borders tile a 2x2 checker texture across each edge
 * strip via DrawPattern. Opacity scales the colour of borders but not of fills. Dispose releases
 * both textures.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

class BorderDrawer : IDisposable
{
	#region Variablen

	/// <summary>
	/// Set once the 1x1 white texture exists, so EnsurePixelTexture builds it only once.
	/// </summary>
	private bool _pixelCreated;

	private Texture2D _pixelTexture;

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

	private bool _isDisposed;

	private bool _patternCreated;

	private Texture2D _patternTexture;

	/// <summary>
	/// Multiplier applied to the border colour; the default of 1 leaves it unchanged.
	/// </summary>
	private float _opacity = 1f;

	/// <summary>
	/// Border thickness used by the DrawBorder overloads that take no size.
	/// </summary>
	private int _cornerSize = 1;

	#endregion

	#region Konstruktor

	public BorderDrawer()
	{
	}

	~BorderDrawer()
	{
		Dispose(false);
	}

	#endregion

	#region dispose

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!IsDisposed)
		{
			// Textures are released only on the explicit Dispose path, not from the finalizer.
			if (disposing)
			{
				if (_pixelTexture != null)
					_pixelTexture.Dispose();

				if (_patternTexture != null)
					_patternTexture.Dispose();
			}

			_pixelCreated = false;
			IsDisposed = true;
		}
	}

	#endregion

	#region drawRect

	public void FillRectangle(DrawContext spriteBatch, Rectangle bounds, Color color)
	{
		if (bounds.IsEmpty)
			return;

		EnsurePixelTexture(spriteBatch);

		spriteBatch.Draw(_pixelTexture, bounds, color);
	}

	#endregion

	#region drawBorder

	public void DrawBorder(DrawContext spriteBatch, Rectangle bounds, Color color)
	{
		// Solid border with the thickness taken from CornerSize.
		DrawBorder(spriteBatch, bounds, false, CornerSize, color);
	}

	public void DrawBorder(DrawContext spriteBatch, Rectangle bounds, bool dotted, Color color)
	{
		DrawBorder(spriteBatch, bounds, dotted, CornerSize, color);
	}

	public void DrawBorder(DrawContext spriteBatch, Rectangle bounds, bool dotted, int size, Color color)
	{
		if (bounds.IsEmpty)
			return;

		EnsurePixelTexture(spriteBatch);
		if (!dotted)
		{
			// Four strips of thickness size that overlap at the corners, e.g. bounds 10x6 with
			// size 2 give 10x2 top and bottom strips and 2x6 side strips.
			spriteBatch.Draw(_pixelTexture, new Rectangle(bounds.Left, bounds.Top, bounds.Width, size), color * Opacity);
			spriteBatch.Draw(_pixelTexture, new Rectangle(bounds.Left, bounds.Bottom - size, bounds.Width, size), color * Opacity);
			spriteBatch.Draw(_pixelTexture, new Rectangle(bounds.Left, bounds.Top, size, bounds.Height), color * Opacity);
			spriteBatch.Draw(_pixelTexture, new Rectangle(bounds.Right - size, bounds.Top, size, bounds.Height), color * Opacity);
			return;
		}

		if (!_patternCreated)
		{
			_patternTexture = new Texture2D(spriteBatch.GraphicsDevice, 2, 2);
			// White cells on one diagonal and transparent cells on the other, so tiling the
			// texture gives a checker of dots in the tint colour.
			_patternTexture.SetData(new Color[] { Color.White, Color.Transparent, Color.Transparent, Color.White });

			_patternCreated = true;
		}

		// A bounds whose area equals size*size, e.g. 3x3 with size 3, is drawn as one size-by-size
		// block.
		if (bounds.Width * bounds.Height == size * size)
		{
			DrawPattern(spriteBatch, bounds.X, bounds.Y, size, size, color);
		}
		else if (bounds.Width == size && bounds.Height > size)
		{
			DrawPattern(spriteBatch, bounds.X, bounds.Y, size, bounds.Height, color);
		}
		else if (bounds.Width > size && bounds.Height == size)
		{
			DrawPattern(spriteBatch, bounds.X, bounds.Y, bounds.Width, size, color);
		}
		else
		{
			// The top and bottom strips span the full width, and the side strips start at Y+size
			// with height minus two sizes, so the corners are not tiled twice, e.g. 10x6 with size
			// 2 gives 2x2 side strips at Y+2.
			DrawPattern(spriteBatch, bounds.X, bounds.Y, bounds.Width, size, color);
			DrawPattern(spriteBatch, bounds.X, bounds.Bottom - size, bounds.Width, size, color);
			DrawPattern(spriteBatch, bounds.X, bounds.Y + size, size, bounds.Height - size * 2, color);
			DrawPattern(spriteBatch, bounds.Right - size, bounds.Y + size, size, bounds.Height - size * 2, color);
		}
	}

	#endregion

	#region checkTexture

	private void EnsurePixelTexture(DrawContext spriteBatch)
	{
		if (!_pixelCreated)
		{
			_pixelTexture = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
			_pixelTexture.SetData(new Color[] { Color.White });

			_pixelCreated = true;
		}
	}

	#endregion

	#region pixel

	private void DrawPattern(DrawContext spriteBatch, int x, int y, int width, int height, Color color)
	{
		Vector2 origin = new Vector2(x, y);
		int row;
		int column;

		// Steps by 2 to place one 2x2 tile per cell, and GridHelper.ResolveOverlap can adjust each
		// tile's position and source rectangle against the strip bounds before drawing.
		for (row = 0; row < height; row += 2)
		{
			for (column = 0; column < width; column += 2)
			{
				Vector2 position = new Vector2(origin.X + column, origin.Y + row);
				Rectangle source = GridHelper.ResolveOverlap(ref position, new Rectangle(0, 0, 2, 2), new Rectangle(x, y, width, height));

				spriteBatch.Draw(_patternTexture, position, source, color * Opacity);
			}
		}
	}

	#endregion

	#region fields

	public float Opacity
	{
		get { return _opacity; }
		set { _opacity = value; }
	}

	public int CornerSize
	{
		get { return _cornerSize; }
		set { _cornerSize = value; }
	}

    #endregion
}
