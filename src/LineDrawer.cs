/*
 * Draws a straight line segment by stretching and rotating a one-pixel white texture through a
 * sprite batch, and can list the integer pixels the segment covers. Setting Start or End
 * recomputes the cached destination rectangle and Angle, which Draw reuses. The texture is made on
 * the first Draw and released by Dispose.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

class LineDrawer : IDisposable
{
	bool isTextureCreated;
	Texture2D pixelTexture;
	Rectangle destination;

	Vector2 direction;

	public LineDrawer()
	{
	}

	public void Dispose()
	{
		Dispose2(true);
		GC.SuppressFinalize(this);
	}

	~LineDrawer ()
	{
		Dispose2(false);
	}

	/// <summary>
	/// Only an explicit Dispose releases the texture; the finalizer path just marks the object
	/// disposed.
	/// </summary>
	protected virtual void Dispose2(bool disposing)
	{
		if (IsDisposed)
			return;

		if (disposing)
		{
			if (pixelTexture != null)
				pixelTexture.Dispose();
		}

		isTextureCreated = false;
		IsDisposed = true;
	}

	// Whether the "Dispose" method has been called
	bool isDisposed;
	public bool IsDisposed
	{
		get
		{
			return isDisposed;
		}

		private set
		{
			isDisposed = value;
		}
	}

	public void Draw(TextSpriteBatch spriteBatch, Color color)
	{
		if (Start == End)
			return;

		// Created lazily because the graphics device is reachable only through the sprite batch
		// passed in.
		if (!isTextureCreated)
		{
			pixelTexture = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
			pixelTexture.SetData(new Color[] { Color.White });
			isTextureCreated = true;
		}

		// The texture is stretched to the rectangle and rotated about its top-left corner, which
		// is Start. Thickness multiplies the tint color rather than widening the line.
		spriteBatch.Draw(pixelTexture, destination, new Rectangle(0, 0, 1, 1), color * Thickness,
			Angle, Vector2.Zero, SpriteEffects.None, 0);
	}

	void UpdateGeometry()
	{
		destination = new Rectangle()
		{
			X = (int)Start.X,
			Y = (int)Start.Y,
			Width = (int)(End - Start).Length(),
			Height = Height
		};

		direction = Vector2.Normalize(End - Start);

		// Acos yields only 0 to pi, so for lines going up the screen the angle is mirrored. For
		// example, Start (0,10) to End (0,0) gives pi/2, which becomes 3pi/2.
		Angle = (float)Math.Acos(Vector2.Dot(direction, Vector2.UnitX));

		if (Start.Y > End.Y)
			Angle = MathHelper.TwoPi - Angle;
	}

	public IEnumerable<Point> GetLinePoints()
	{
		return GetLinePoints((int)Start.X, (int)Start.Y, (int)End.X, (int)End.Y);
	}

	public static IEnumerable<Point> GetLinePoints(int x0, int y0, int x1, int y1)
	{
		// Steep lines swap axes and endpoints are swapped so x increases. For (0,0)-(4,2) this
		// yields (0,0), (1,0), (2,1), (3,1), (4,2).
		bool isSteep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);

		int buffer;

		if (isSteep)
		{
			buffer = x0;
			x0 = y0;
			y0 = buffer;

			buffer = x1;
			x1 = y1;
			y1 = buffer;
		}

		if (x0 > x1)
		{
			buffer = x0;
			x0 = x1;
			x1 = buffer;

			buffer = y0;
			y0 = y1;
			y1 = buffer;
		}

		int dx = x1 - x0;
		int dy = Math.Abs(y1 - y0);
		int deriv = dx / 2;
		int sign = y0 < y1 ? 1 : -1;

		int y = y0;

		for (int x = x0; x <= x1; x++)
		{
			yield return new Point(isSteep ? y : x, isSteep ? x : y);

			deriv -= dy;

			if (deriv < 0)
			{
				y += sign;
				deriv += dx;
			}
		}
	}

	float thickness = 1;
	public float Thickness
	{
		get
		{
			return thickness;
		}
		set
		{
			thickness = value;
		}
	}

	Vector2 start;
	public Vector2 Start
	{
		get
		{
			return start;
		}
		set
		{
			start = value;
			// Geometry is recomputed when Start or End is set; Height also updates it.
			UpdateGeometry();
		}
	}

	Vector2 end;
	public Vector2 End
	{
		get
		{
			return end;
		}
		set
		{
			end = value;
			UpdateGeometry();
		}
	}

	float angle;
	public float Angle
	{
		get
		{
			return angle;
		}
		private set
		{
			angle = value;
		}
	}

	public float Length2
	{
		get
		{
			return (End - Start).Length();
		}
	}

	int height = 1;
	public int Height
	{
		get
		{
			return height;
		}
		set
		{
			height = value;
			// Only the cached rectangle's height changes; its width and Angle keep their values.
			destination.Height = value;
		}
	}
}
