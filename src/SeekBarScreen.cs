/*
 * Implements a slider whose integer value stays within Minimum and Maximum, rounded by Step, and
 * is shown by a child thumb widget moved along the bar. Orientation is worked out from the bar's
 * size. The value changes through the Value property, scrolling, Up/Down keys or D-pad, a click on
 * the bar, or dragging the thumb. Clicks and Value assignments move the thumb through UpdateThumb,
 * which raises Committed. A drag places the thumb under the pointer, raises PositionChanged as it
 * moves, and raises Committed on release only if the value changed.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using Microsoft.Xna.Framework.Graphics;

class SeekBarScreen : CompositeComponent
{
    /// <summary>
    /// Raised by UpdateThumb after every Value assignment or click, even when the value is
    /// unchanged, and on thumb release when a drag changed the value.
    /// </summary>
    public event EventHandler<EventArgs> Committed;

    /// <summary>
    /// Raised only while dragging, on each pointer move whose coordinate on the bar's axis differs
    /// from where the press started.
    /// </summary>
    public event EventHandler<EventArgs> PositionChanged;

    private int minimum = 1;
    public int Minimum
    {
        get { return minimum; }
        set { this.minimum = value; }
    }

    private int maximum = 10;
    public int Maximum
    {
        get { return maximum; }
        set { maximum = value; }
    }

    private int step = 1;
    public int Step
    {
        get { return step; }
        set { step = value; }
    }

    /// <summary>
    /// The thumb's size along the axis sets how long the usable track is.
    /// </summary>
    private readonly ImageWidget thumb;


    /// <summary>
    /// Local pixel range for the thumb's offset along the axis; Configure sets trackEnd to the bar
    /// length minus the thumb length.
    /// </summary>
    private int trackStart;
    private int trackEnd;

    /// <summary>
    /// Set only when Maximum is greater than Minimum, so a range with a single value ignores drags.
    /// </summary>
    private bool dragging;
    private int dragStartValue;

    private bool interactive = true;
    /// <summary>
    /// Every stored value passes through Snap first.
    /// </summary>
    private int currentValue;

    private Texture2D thumbnail;

    public SeekBarScreen(Game game)
        : base(game)
    {
        this.Clicked += new EventHandler<EventArgs>(OnClicked);
        // Both the bar and its thumb step backward on ScrolledUp and forward on ScrolledDown.
        this.ScrolledUp += new EventHandler<EventArgs>(this.StepBackward);
        this.ScrolledDown += new EventHandler<EventArgs>(this.StepForward);

        this.thumb = new ImageWidget(game);
        this.thumb.Parent = this;
        this.thumb.Activated += new EventHandler<EventArgs>(this.OnThumbActivated);
        this.thumb.PressReleased += new EventHandler<EventArgs>(this.OnThumbReleased);
        this.thumb.PointerMoved += new EventHandler<EventArgs>(this.OnThumbMoved);
        this.thumb.ScrolledUp += new EventHandler<EventArgs>(this.StepBackward);
        this.thumb.ScrolledDown += new EventHandler<EventArgs>(this.StepForward);

        this.AddChild(this.thumb);
    }



    /// <summary>
    /// Reads layout, then Minimum, Maximum and Step, then skips maxNameLength bytes, then reads the
    /// thumb. Configure runs last because the track length depends on the thumb's size.
    /// </summary>
    protected internal override void Deserialize(BinaryReader reader)
    {
        this.ReadLayout(reader);
        this.Minimum = reader.ReadInt32();
        this.Maximum = reader.ReadInt32();
        this.Step = reader.ReadInt32();

        reader.BaseStream.Seek(this.maxNameLength, SeekOrigin.Current);

        this.thumb.Deserialize(reader);

        this.Configure();
    }

    /// <summary>
    /// Puts the thumb at the local origin in both orientations. If the thumb is longer than the
    /// bar, trackEnd comes out negative.
    /// </summary>
    public override void Configure()
    {
        if (IsHorizontal)
        {
            this.trackStart = 0;
            this.trackEnd = this.Width - this.thumb.Width;

            this.thumb.LocalY = this.trackStart;
            this.thumb.LocalX = 0;
        }
        else
        {
            this.trackStart = 0;
            this.trackEnd = this.Height - this.thumb.Height;

            this.thumb.LocalY = this.trackStart;
            this.thumb.LocalX = 0;
        }
    }



    /// <summary>
    /// Only for a horizontal bar with the pointer over the thumb. After a key or D-pad step, the
    /// pointer is moved to the thumb's centre so it stays over the moved thumb for the next press.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);

        if (this.IsHorizontal && this.input.IsPointerInside(this.thumb.Bounds))
        {
            bool moved = false;
            if (this.input.WasButtonPressed(Buttons.DPadUp) || this.input.WasKeyPressed(Keys.Up))
            {
                this.StepBackward(this, EventArgs.Empty);
                moved = true;
            }

            if (this.input.WasButtonPressed(Buttons.DPadDown) || this.input.WasKeyPressed(Keys.Down))
            {
                this.StepForward(this, EventArgs.Empty);
                moved = true;
            }

            if (moved)
            {
                this.input.PointerPosition = new Point(this.thumb.X + this.thumb.Width / 2, this.thumb.Y + this.thumb.Height / 2);
            }
        }
    }

    /// <summary>
    /// The Value setter snaps and clamps, so comparing before and after shows whether the value
    /// could still move. The sound plays only on a real change and only when Interactive is set.
    /// </summary>
    public void StepBackward(object sender, EventArgs e)
    {
        if (this.IsVisible)
        {
            int previous = this.Value;
            this.Value -= this.Step;

            if (previous != this.Value && this.Interactive)
            {
                this.audio.PlaySound(7000, true, 1.0f);
            }
        }
    }

    public void StepForward(object sender, EventArgs e)
    {
        if (this.IsVisible)
        {
            int previous = this.Value;
            this.Value += this.Step;

            if (previous != this.Value && this.Interactive)
            {
                this.audio.PlaySound(7000, true, 1.0f);
            }
        }
    }

    /// <summary>
    /// Endpoints are pinned to trackStart and trackEnd exactly, and values in between are
    /// interpolated linearly. Committed is raised at the end regardless of movement.
    /// </summary>
    private void UpdateThumb(int position)
    {
        if (position == this.Minimum)
        {
            if (IsHorizontal)
            {
                this.thumb.LocalX = this.trackStart;
            }
            else
            {
                this.thumb.LocalY = this.trackStart;
            }
        }
        else if (position == this.Maximum)
        {
            if (IsHorizontal)
            {
                this.thumb.LocalX = this.trackEnd;
            }
            else
            {
                this.thumb.LocalY = this.trackEnd;
            }
        }
        else
        {
            if (IsHorizontal)
            {
                // Example: Width 200, thumb 20, range 1 to 10, position 6 gives 180 / 9 * 5 = 100.
                this.thumb.LocalX = (int)(this.trackStart + (float)(this.Width - this.thumb.Width) / (this.Maximum - this.Minimum) * (position - this.Minimum));
            }
            else
            {
                this.thumb.LocalY = (int)(this.trackStart + (float)(this.Height - this.thumb.Height) / (this.Maximum - this.Minimum) * (position - this.Minimum));
            }
        }

        EventHandler<EventArgs> committed = this.Committed;
        if (committed != null) committed(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes the remainder of division by Step, counted from zero rather than from Minimum, then
    /// clamps. Step 3 turns 8 into 6. With Minimum 1 and Step 2, 5 becomes 4. C# % keeps the sign,
    /// so negatives round toward zero. A Step of zero or less skips the rounding.
    /// </summary>
    private int Snap(int candidate)
    {
        if (this.Step > 0)
        {
            candidate -= candidate % this.Step;
        }

        if (candidate < this.Minimum)
        {
            candidate = this.Minimum;
        }
        else if (candidate > this.Maximum)
        {
            candidate = this.Maximum;
        }

        return candidate;
    }

    /// <summary>
    /// Assigning a value snaps it, repositions the thumb and raises Committed.
    /// </summary>
    public int Value
    {
        get { return this.currentValue; }
        set
        {
            this.currentValue = this.Snap(value);
            this.UpdateThumb(this.currentValue);
        }
    }

    public override bool IsVisible
    {
        get { return base.IsVisible; }
        set
        {
            base.IsVisible = value;
            // A hidden bar also deactivates its thumb.
            this.thumb.IsActive = value;
        }
    }


    private void OnThumbMoved(object sender, EventArgs e)
    {
        // Checks against the press position, not the last move, so nothing happens until the
        // pointer leaves the coordinate where the press began.
        if (this.dragging)
        {
            int current;
            int previous;
            if (IsHorizontal)
            {
                current = this.input.PointerPosition.X;
                previous = this.input.PressPosition.X;
            }
            else
            {
                current = this.input.PointerPosition.Y;
                previous = this.input.PressPosition.Y;
            }

            if (current != previous)
            {
                // Centres the thumb on the pointer, relative to the bar's origin, then clamps it
                // to the track.
                int position = this.input.PointerPosition.Y - this.Y - this.thumb.Height / 2;
                if (IsHorizontal)
                {
                    position = this.input.PointerPosition.X - this.X - this.thumb.Width / 2;
                }

                if (position < this.trackStart)
                {
                    position = this.trackStart;
                }
                else if (position > this.trackEnd)
                {
                    position = this.trackEnd;
                }

                if (IsHorizontal)
                {
                    this.thumb.LocalX = position;
                }
                else
                {
                    this.thumb.LocalY = position;
                }

                // The value is taken as a percentage of the track scaled by the range plus one and
                // offset by Minimum. On a 180-pixel track, a pointer 90 pixels in gives 50%, so
                // 1 + (10 - 1 + 1) * 50 / 100 = 6 before snapping.
                int target;
                if (IsHorizontal)
                {
                    int range = this.Width - this.thumb.Width;
                    // The horizontal branch measures from the raw pointer, so the percentage can
                    // fall outside 0 to 100. The vertical branch uses the clamped position. Snap
                    // clamps the result either way. Convert.ToInt32 rounds to the nearest whole
                    // number.
                    int percent = Convert.ToInt32((double)(this.input.PointerPosition.X - (this.X + this.thumb.Width / 2)) / range * 100);
                    target = this.Minimum + (this.Maximum - this.Minimum + 1) * percent / 100;
                }
                else
                {
                    int range = this.Height - this.thumb.Height;
                    int percent = Convert.ToInt32((double)(position - this.trackStart) / range * 100);
                    target = this.Minimum + (this.Maximum - this.Minimum + 1) * percent / 100;
                }

                // Stores the value directly instead of using the Value setter, so the thumb stays
                // under the pointer rather than jumping to the snapped spot, and Committed is not
                // raised mid-drag.
                this.currentValue = this.Snap(target);
                if (this.PositionChanged != null) this.PositionChanged(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Example: Width 200 with range 1 to 10 gives ten 20-pixel cells. A press 45 pixels in gives 1
    /// + 2 = 3. A press at the far edge gives 11, which Snap clamps to 10. UpdateThumb then raises
    /// Committed.
    /// </summary>
    private void OnClicked(object sender, EventArgs e)
    {
        if (IsHorizontal)
        {
            // The starting value comes from the pointer position, dividing the bar into one equal
            // cell per value from Minimum to Maximum.
            this.currentValue = this.Snap(this.Minimum + (int)((this.input.PressPosition.X - this.X) / ((float)this.Width / (this.Maximum - this.Minimum + 1))));
        }
        else
        {
            this.currentValue = this.Snap(this.Minimum + (int)((this.input.PressPosition.Y - this.Y) / ((float)this.Height / (this.Maximum - this.Minimum + 1))));
        }

        this.UpdateThumb(this.currentValue);
    }



    /// <summary>
    /// Records the value at press time even when dragging stays off, so the release check compares
    /// against it.
    /// </summary>
    private void OnThumbActivated(object sender, EventArgs e)
    {
        if (this.Maximum > this.Minimum)
        {
            this.dragging = true;
        }
        this.dragStartValue = this.currentValue;
    }

    /// <summary>
    /// Committed fires only if the drag changed the value. The start value is then reset to 0.
    /// </summary>
    private void OnThumbReleased(object sender, EventArgs e)
    {
        this.dragging = false;

        if (this.currentValue != this.dragStartValue)
        {
            if (this.Committed != null) this.Committed(this, EventArgs.Empty);
        }

        this.dragStartValue = 0;
    }



    /// <summary>
    /// A square bar counts as vertical.
    /// </summary>
    public bool IsHorizontal
    {
        get { return this.Width > this.Height; }
    }

    public Texture2D Thumbnail
    {
        get { return this.thumbnail; }
        set { this.thumbnail = value; }
    }

    /// <summary>
    /// Only controls whether stepping plays a sound.
    /// </summary>
    public bool Interactive
    {
        get { return interactive; }
        set { interactive = value; }
    }
}
