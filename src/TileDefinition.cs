/// <summary>
/// Holds the editable settings of one tile: name and label, tile type, grid column and row,
/// animation timing (frame delay, phase, speed), visibility and layer. Its color comes from a fixed
/// per-type table, and any type not listed falls back to GridHelper.HighlightColor. Name and label
/// both start as the current operating-system user name.
/// </summary>
internal class TileDefinition
{
    private string _name;

    private string _label;

    private LodeRunner.Tiles.TileTypes _type;

    private int _column;

    private int _row;

    /// <summary>
    /// Starts at 5; the setter clamps negative values to zero.
    /// </summary>
    private int _frameDelay = 5;

    private int _phase;

    private int _speed;

    private bool _isVisible = true;

    /// <summary>
    /// Starts at -1 until a layer is assigned.
    /// </summary>
    private int _layer = -1;

    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }

    public string Label
    {
        get
        {
            return _label;
        }
        set
        {
            _label = value;
        }
    }

    public LodeRunner.Tiles.TileTypes Type
    {
        get
        {
            return _type;
        }
        set
        {
            _type = value;
        }
    }

    /// <summary>
    /// Taken directly from TileRegistry.IsSolidBasicTile for the current Type, so it changes
    /// whenever Type does.
    /// </summary>
    public bool IsPassable => TileRegistry.IsSolidBasicTile(Type);

    public TileDefinition()
    {
        Label = (Name = System.Environment.UserName);
    }

    public Microsoft.Xna.Framework.Color GetColor()
    {
        return ColorOf(Type);
    }

    /// <summary>
    /// Static so a color can be found for a type without an instance; GetColor just forwards its
    /// own Type here.
    /// </summary>
    public static Microsoft.Xna.Framework.Color ColorOf(LodeRunner.Tiles.TileTypes type)
    {
        switch (type)
        {
        default:
            return GridHelper.HighlightColor;
        case LodeRunner.Tiles.TileTypes.WesReckless:
            return new Microsoft.Xna.Framework.Color(79, 107, 235);
        case LodeRunner.Tiles.TileTypes.JakePeril:
            return Microsoft.Xna.Framework.Color.White;
        case LodeRunner.Tiles.TileTypes.JanePeril:
            return new Microsoft.Xna.Framework.Color(234, 88, 229);
        case LodeRunner.Tiles.TileTypes.Bungler:
            return new Microsoft.Xna.Framework.Color(191, 0, 0);
        case LodeRunner.Tiles.TileTypes.Digmo:
            return new Microsoft.Xna.Framework.Color(31, 199, 31);
        }
    }

    public int Column
    {
        get
        {
            return _column;
        }
        set
        {
            _column = value;
        }
    }

    public int Row
    {
        get
        {
            return _row;
        }
        set
        {
            _row = value;
        }
    }

    public int FrameDelay
    {
        get
        {
            return _frameDelay;
        }
        set
        {
            _frameDelay = value;
            // The value is stored first and then clamped, so setting -3 leaves 0. There is no
            // upper bound.
            if (_frameDelay < 0)
            {
                _frameDelay = 0;
            }
        }
    }

    public int Phase
    {
        get
        {
            return _phase;
        }
        set
        {
            _phase = value;
        }
    }

    public int Speed
    {
        get
        {
            return _speed;
        }
        set
        {
            _speed = value;
        }
    }

    public bool IsVisible
    {
        get
        {
            return _isVisible;
        }
        set
        {
            _isVisible = value;
        }
    }

    public int Layer
    {
        get
        {
            return _layer;
        }
        set
        {
            _layer = value;
        }
    }
}
