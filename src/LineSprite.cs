/// <summary>
/// Draws a straight line segment by stretching and rotating a 1×1 white texture, and can also list
/// the integer pixels along it. Setting Start or End recomputes the destination rectangle and
/// rotation angle, while Thickness changes only the rectangle height. Draw passes those to the
/// context with the color multiplied by Scale. The texture is created lazily on the first Draw with
/// distinct endpoints, and Dispose disposes it; the finalizer only marks the object disposed.
/// </summary>
internal class LineSprite : System.IDisposable
{
    /// <summary>
    /// Set by Draw once _texture exists and cleared by ReleaseResources, so the texture is built at
    /// most once between releases.
    /// </summary>
    private bool _textureCreated;

    private Microsoft.Xna.Framework.Graphics.Texture2D _texture;

    private Microsoft.Xna.Framework.Rectangle _bounds;

    private Microsoft.Xna.Framework.Vector2 _direction;

    private bool _isDisposed;

    private Microsoft.Xna.Framework.Vector2 _start;

    private Microsoft.Xna.Framework.Vector2 _end;

    private float _angle;

    private float _scale = 1f;

    private int _thickness = 1;

    public void Dispose()
    {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    ~LineSprite()
    {
        ReleaseResources(false);
    }

    /// <summary>
    /// The disposing flag is true from Dispose and false from the finalizer, in which case the
    /// managed texture is left alone. The IsDisposed check makes repeated calls do nothing.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing)
    {
        if (IsDisposed)
        {
            return;
        }
        if (disposing && _texture != null)
        {
            _texture.Dispose();
        }
        _textureCreated = false;
        IsDisposed = true;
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

    public void Draw(DrawContext context, Microsoft.Xna.Framework.Color color)
    {
        // Equal endpoints give nothing to draw, and returning here means no texture is created for
        // them.
        if (Start == End)
        {
            return;
        }
        if (!_textureCreated)
        {
            _texture = new Microsoft.Xna.Framework.Graphics.Texture2D(context.GraphicsDevice, 1, 1);
            _texture.SetData(new Microsoft.Xna.Framework.Color[1]
            {
                    Microsoft.Xna.Framework.Color.White
            });
            _textureCreated = true;
        }
        // The 1×1 source is stretched to _bounds and rotated by Angle about its top-left corner,
        // because the origin is zero, so the strip begins at Start. Color * Scale multiplies every
        // channel, alpha included.
        context.Draw(_texture, _bounds, new Microsoft.Xna.Framework.Rectangle?(new Microsoft.Xna.Framework.Rectangle(0, 0, 1, 1)), color * Scale, Angle, Microsoft.Xna.Framework.Vector2.Zero, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0f);
    }

    private void UpdateBounds()
    {
        _bounds = new Microsoft.Xna.Framework.Rectangle
        {
            X = (int)Start.X,
            Y = (int)Start.Y,
            Width = System.Convert.ToInt32((int)(End - Start).Length()) - 1,
            Height = Thickness
        };
        _direction = Microsoft.Xna.Framework.Vector2.Normalize(End - Start);
        // Acos of the dot with +X only yields 0 to π, so it cannot tell upward from downward
        // lines; the Y test picks the other half. Example: Start (0,10), End (0,0) gives direction
        // (0,−1) and acos 0 = π/2, which becomes 2π − π/2 = 3π/2 and points +X up the screen.
        Angle = (float)System.Math.Acos(Microsoft.Xna.Framework.Vector2.Dot(_direction, Microsoft.Xna.Framework.Vector2.UnitX));
        if (Start.Y > End.Y)
        {
            Angle = 6.2831855f - Angle;
        }
    }

    public System.Collections.Generic.IEnumerable<Microsoft.Xna.Framework.Point> GetLinePoints()
    {
        return BresenhamPoints((int)Start.X, (int)Start.Y, (int)End.X, (int)End.Y);
    }

    public static System.Collections.Generic.IEnumerable<Microsoft.Xna.Framework.Point> BresenhamPoints(int originX, int originY, int destinationX, int destinationY)
    {
        int swap;
        // Steep lines swap x and y so the loop steps one unit along the longer axis; the swap is
        // undone when each point is yielded.
        bool steep = System.Math.Abs(destinationY - originY) > System.Math.Abs(destinationX - originX);
        if (steep)
        {
            swap = originX;
            originX = originY;
            originY = swap;
            swap = destinationX;
            destinationX = destinationY;
            destinationY = swap;
        }
        // Makes x increase. When the ends are swapped, points come out from the destination back
        // to the origin.
        if (originX > destinationX)
        {
            swap = originX;
            originX = destinationX;
            destinationX = swap;
            swap = originY;
            originY = destinationY;
            destinationY = swap;
        }
        int deltaX = destinationX - originX;
        int deltaY = System.Math.Abs(destinationY - originY);
        // Trace for (0,0)→(4,2): deltaX 4, deltaY 2, error starts at 2, and the yields are
        // (0,0),(1,0),(2,1),(3,1),(4,2). Whenever error drops below zero, y steps and deltaX is
        // added back. Both endpoints are included, and points are computed lazily on enumeration.
        int error = deltaX / 2;
        int stepY = originY < destinationY ? 1 : -1;
        int y = originY;
        for (int x = originX; x <= destinationX; x++)
        {
            yield return new Microsoft.Xna.Framework.Point(steep ? y : x, steep ? x : y);
            error -= deltaY;
            if (error < 0)
            {
                y += stepY;
                error += deltaX;
            }
        }
    }

    public float Scale
    {
        get
        {
            return _scale;
        }
        set
        {
            _scale = value;
        }
    }

    public Microsoft.Xna.Framework.Vector2 Start
    {
        get
        {
            return _start;
        }
        set
        {
            _start = value;
            // Each of Start and End triggers a full recompute, so bounds and angle follow the
            // latest pair.
            UpdateBounds();
        }
    }

    public Microsoft.Xna.Framework.Vector2 End
    {
        get
        {
            return _end;
        }
        set
        {
            _end = value;
            UpdateBounds();
        }
    }

    public float Angle
    {
        get
        {
            return _angle;
        }
        private set
        {
            _angle = value;
        }
    }

    public float LineLength => (End - Start).Length();

    public int Thickness
    {
        get
        {
            return _thickness;
        }
        set
        {
            _thickness = value;
            // Only the height depends on thickness, so the rectangle is patched instead of
            // recomputed.
            _bounds.Height = value;
        }
    }
}
