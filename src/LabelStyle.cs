/*
 * Holds a label's text, color and a free-form tag; text starts as an empty string rather than
 * null, and the color starts as GridHelpers.HighlightColor.
 */
using Microsoft.Xna.Framework;


internal class LabelStyle
{
    public object Tag;

    private string _text = string.Empty;

    private Color _textColor = GridHelpers.HighlightColor;


    public string Text
    {
        get
        {
            return _text;
        }

        set
        {
            _text = value;
        }
    }

    public Color TextColor
    {
        get
        {
            return _textColor;
        }

        set
        {
            _textColor = value;
        }
    }
}
