/*
 * A scrolling text list widget that reads its layout from a binary stream, draws its visible rows
 * with an optional selection cursor, and moves a single selection by keyboard, gamepad or pointer.
 * The visible window starts at firstVisibleIndex and spans VisibleCount rows, and every hit test,
 * drawing offset and visibility check is worked out from those two values. An optional
 * SeekBarScreen host shares that window: host events move the list, and the list's scrolling
 * writes back to the host. RefreshLayout must run after the size or item count changes so that
 * VisibleCount and the host range stay current.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class ListMenu : UiComponent
{
	public event EventHandler<EventArgs> ScrollChanged;

	public event EventHandler<EventArgs> SelectionChanged;

	public event EventHandler<EventArgs> ItemActivated;

	public string Caption = string.Empty;

	private SeekBarScreen host;

	private Microsoft.Xna.Framework.Color defaultItemColor = Microsoft.Xna.Framework.Color.White;

	private bool hasHost;

	private int firstVisibleIndex;

	private int cursorWidth;

	private BitmapFont font;

	public List<LabelStyle> Items = new List<LabelStyle>();

	private int rowHeight;

	private Microsoft.Xna.Framework.Point padding;

	private Microsoft.Xna.Framework.Point itemOffset;

	private Texture2D cursorTexture;

	private Rectangle cursorSourceRect;

	private bool showCursor = true;

	private int selectedIndex = -1;

	private LabelStyle selectedItem;

	private int visibleCount;

	public ListMenu(Game game) : base(game)
	{
		// A single click selects or clears the row under the pointer, and a double click raises
		// ItemActivated.
		this.Clicked += this.SelectItemUnderPointer;
		this.DoubleClicked += this.ActivateItemUnderPointer;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	protected internal override void Deserialize(BinaryReader reader)
	{
		// The fields are read in a fixed order, so each read here depends on all the reads before
		// it.
		this.ReadLayout(reader);
		this.RowHeight = reader.ReadInt32();
		this.Font = this.loader.Load<BitmapFont>(reader.ReadInt32(), null);
		this.DefaultItemColor = new Microsoft.Xna.Framework.Color((int)reader.ReadByte(), (int)reader.ReadByte(), (int)reader.ReadByte());
		this.ShowCursor = reader.ReadBoolean();
		this.CursorSourceRect = this.GetItemBounds(reader.ReadInt32());
		this.Caption = GridHelpers.ReadHexString(reader, 18);
		this.Padding = new Microsoft.Xna.Framework.Point(reader.ReadInt32(), reader.ReadInt32());
		this.ItemOffset = new Microsoft.Xna.Framework.Point(reader.ReadInt32(), reader.ReadInt32());
		// Reads a 32-bit byte count and skips that many bytes forward from the current position,
		// so the reader ends up past a block this method does not parse.
		Stream baseStream = reader.BaseStream;
		long offset = (long)reader.ReadInt32();
		baseStream.Seek(offset, SeekOrigin.Current);
		// This must run after Font has been assigned. The width of one underscore is the space
		// held back for the cursor when text is ellipsized in Draw.
		this.cursorWidth = (int)this.Font.MeasureText("_").X;
		this.CursorTexture = this.loader.Load<Texture2D>(this.itemCount, null);
	}

	public void AttachHost(SeekBarScreen screen)
	{
		// A null screen is ignored, and hasHost stays false.
		bool flag = screen == null;
		if (!flag)
		{
			this.host = screen;
			// The wiring goes both ways: host changes set firstVisibleIndex, and this component's
			// ScrolledUp and ScrolledDown events step the host.
			this.host.Committed += this.OnHostScrolled;
			this.host.PositionChanged += this.OnHostScrolled;
			this.ScrolledUp += this.host.StepBackward;
			this.ScrolledDown += this.host.StepForward;
			screen.Configure();
			this.hasHost = true;
		}
	}

	public override void Draw(TextSpriteBatch spriteBatch)
	{
		bool isActive = this.IsActive;
		if (isActive)
		{
			bool flag = this.Items.Count > 0;
			if (flag)
			{
				// The cursor is drawn only when the selection is inside the window and a source
				// rectangle is set. It is drawn before the text, so the text appears on top of it.
				bool flag2 = this.IsIndexVisible(this.SelectedIndex) && !this.CursorSourceRect.IsEmpty;
				if (flag2)
				{
					spriteBatch.Draw(this.CursorTexture, new Microsoft.Xna.Framework.Vector2((float)(this.X + this.Padding.X), (float)(this.Y + this.Padding.Y + (this.SelectedIndex - this.firstVisibleIndex) * this.RowHeight)), new Rectangle?(this.CursorSourceRect), Microsoft.Xna.Framework.Color.White);
				}
				int num = 0;
				foreach (LabelStyle item in this.Items.Skip(this.firstVisibleIndex).Take(this.VisibleCount))
				{
					// An item with empty text draws nothing but still uses up its row, because num
					// is advanced either way.
					bool flag3 = item.Text.Length > 0;
					if (flag3)
					{
						string text;
						if (this.ShowCursor)
						{
							// Text is cut down to the content width minus the cursor width so it
							// does not run into the cursor.
							text = this.Font.Ellipsize(item.Text, this.GetContentWidth() - (this.ShowCursor ? this.cursorWidth : 0), true);
						}
						else
						{
							text = item.Text;
						}
						int x = this.X + this.Padding.X + this.ItemOffset.X;
						int y = this.Y + this.Padding.Y + this.ItemOffset.Y + num * this.RowHeight;
						// Transparent counts as "no colour of its own", so items added without a
						// colour fall back to DefaultItemColor.
						spriteBatch.DrawString(this.Font, text, new Microsoft.Xna.Framework.Vector2((float)x, (float)y), item.TextColor == Microsoft.Xna.Framework.Color.Transparent ? this.DefaultItemColor : item.TextColor);
					}
					num++;
				}
			}
		}
	}

	public override void Update(GameTime gameTime)
	{
		base.Update(gameTime);
		bool flag = false;
		bool flag2 = this.input.WasKeyPressed(Keys.Up) || this.input.WasButtonPressed(Buttons.DPadUp);
		if (flag2)
		{
			flag = true;
			// With no selection (-1), pressing Up gives SelectIndex(-2), which clamps to 0. When
			// the first item is selected, Up wraps to the last one.
			bool flag3 = this.SelectedIndex != 0;
			if (flag3)
			{
				this.SelectIndex(this.SelectedIndex - 1);
			}
			else
			{
				this.SelectIndex(this.Items.Count - 1);
			}
		}
		else
		{
			bool flag4 = this.input.WasKeyPressed(Keys.Down) || this.input.WasButtonPressed(Buttons.DPadDown);
			if (flag4)
			{
				flag = true;
				// Down wraps from the last item to 0. With no selection and a non-empty list, -1 +
				// 1 also selects 0.
				bool flag5 = this.SelectedIndex == this.Items.Count - 1;
				if (flag5)
				{
					this.SelectIndex(0);
				}
				else
				{
					this.SelectIndex(this.SelectedIndex + 1);
				}
			}
		}
		if (flag)
		{
			// The list scrolls only when the new selection is outside the window. ScrollTo then
			// puts that index in the top row.
			bool flag6 = !this.IsIndexVisible(this.SelectedIndex);
			if (flag6)
			{
				this.ScrollToIndex(this.SelectedIndex);
			}
			EventHandler<EventArgs> handler = this.SelectionChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}

	private void ScrollTo(int index)
	{
		// Indices out of range and indices already visible leave the window unchanged.
		bool flag = index < 0 || index >= this.Items.Count || this.IsIndexVisible(index);
		if (!flag)
		{
			this.firstVisibleIndex = index;
			bool flag2 = this.hasHost;
			if (flag2)
			{
				this.host.Value = index;
			}
		}
	}

	public void RefreshLayout()
	{
		// Rows that only partly fit are not counted, so Height 100 and RowHeight 20 give 5, and
		// Height 110 also gives 5.
		this.VisibleCount = (int)Math.Floor((double)this.Height / (double)this.RowHeight);
		bool flag = this.hasHost;
		if (flag)
		{
			// The host range is the number of items beyond one full window. With 12 items and
			// VisibleCount 5, Maximum is 7. If the items fit, it is 0.
			this.host.Maximum = ((this.Items.Count <= this.VisibleCount) ? 0 : (this.Items.Count - this.VisibleCount));
			this.host.Value = this.host.Value;
			this.host.Minimum = 0;
		}
	}

	public void ScrollToTop()
	{
		this.ScrollTo(0);
	}

	public void ScrollToBottom()
	{
		// ScrollTo puts its index in the top row, so the last item ends up first in the window.
		this.ScrollTo(this.Items.Count - 1);
	}

	public void ScrollToIndex(int index)
	{
		this.ScrollTo(index);
	}

	public void SelectIndex(int index)
	{
		if (this.Items.Count == 0)
		{
			return;
		}
		// The index is clamped into 0..Count-1, so requests out of range select the nearest end
		// item instead of failing.
		this.SelectedIndex = (int)MathHelper.Clamp((float)index, 0f, (float)(this.Items.Count - 1));
		this.SelectedItem = this.Items[this.SelectedIndex];
	}

	public int GetSelectedY()
	{
		bool flag = !this.IsIndexVisible(this.SelectedIndex);
		int result;
		if (flag)
		{
			result = -1;
		}
		else
		{
			// Uses LocalY rather than Y, and returns -1 when the selection is scrolled out of
			// view.
			result = this.LocalY + this.Padding.Y + (this.SelectedIndex - this.firstVisibleIndex) * this.RowHeight;
		}
		return result;
	}

	private bool IsIndexVisible(int index)
	{
		return index >= this.firstVisibleIndex && index < this.firstVisibleIndex + this.VisibleCount;
	}

	private void OnHostScrolled(object sender, EventArgs e)
	{
		// Copies the host position without any range check and raises ScrollChanged with a null
		// sender.
		this.firstVisibleIndex = this.host.Value;
		EventHandler<EventArgs> handler = this.ScrollChanged;
		if (handler != null)
		{
			handler(null, EventArgs.Empty);
		}
	}

	private void SelectItemUnderPointer(object sender, EventArgs e)
	{
		int num = this.GetIndexUnderPointer();
		// Clicking the row that is already selected, or clicking outside any row, clears the
		// selection. SelectionChanged is raised in every case.
		bool flag = num != -1 && num != this.SelectedIndex;
		if (flag)
		{
			this.SelectIndex(num);
		}
		else
		{
			this.ClearSelection();
		}
		EventHandler<EventArgs> handler = this.SelectionChanged;
		if (handler != null)
		{
			handler(this, EventArgs.Empty);
		}
	}

	private void ActivateItemUnderPointer(object sender, EventArgs e)
	{
		bool flag = this.GetIndexUnderPointer() != -1;
		if (flag)
		{
			EventHandler<EventArgs> handler = this.ItemActivated;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}

	private int GetIndexUnderPointer()
	{
		// Example: pointer Y 145, Y 100, Padding.Y 5 and RowHeight 20 give floor(40/20) = 2. With
		// firstVisibleIndex 3, the result is item 5.
		int num = (int)Math.Floor((double)(this.input.PointerPosition.Y - this.Y - this.Padding.Y) / (double)this.RowHeight);
		bool flag = num < 0;
		int result;
		if (flag)
		{
			result = -1;
		}
		else
		{
			int num2 = num + this.firstVisibleIndex;
			bool flag2 = num2 > this.Items.Count - 1;
			if (flag2)
			{
				result = -1;
			}
			else
			{
				// Rows below the window are rejected even when an item exists at that index.
				bool flag3 = num > this.VisibleCount - 1;
				if (flag3)
				{
					result = -1;
				}
				else
				{
					result = num2;
				}
			}
		}
		return result;
	}

	public int GetContentWidth()
	{
		// Padding and ItemOffset are both subtracted on each side.
		return this.Width - this.Padding.X * 2 - this.ItemOffset.X * 2;
	}

	public void AddItem(string text, Microsoft.Xna.Framework.Color color)
	{
		this.Items.Add(new LabelStyle
		{
			Text = text,
			TextColor = color
		});
	}

	public void AddItem(string text)
	{
		this.Items.Add(new LabelStyle
		{
			Text = text
		});
	}

	/// <summary>
	/// Only the selection is reset. The items and the scroll position stay as they are.
	/// </summary>
	public void ClearSelection()
	{
		this.SelectedIndex = -1;
		this.SelectedItem = null;
	}

	public void Clear()
	{
		this.ClearSelection();
		this.Items.Clear();
		// The layout is refreshed after clearing so that the host Maximum falls back to 0.
		this.RefreshLayout();
	}

	public int[] GetVisibleIndices()
	{
		bool flag = this.Items.Count > 0;
		if (flag)
		{
			// The range runs from firstVisibleIndex to the window end, cut short at the last
			// existing item. For example, with 7 items, start 5 and VisibleCount 5, the result is
			// {5, 6}.
			int num = this.firstVisibleIndex;
			int num2 = this.firstVisibleIndex + this.VisibleCount;
			for (int i = num; i < this.firstVisibleIndex + this.VisibleCount; i++)
			{
				if (i + 1 > this.Items.Count)
				{
					num2 = i;
					break;
				}
			}
			int[] array = new int[num2 - num];
			for (int j = 0; j < array.Length; j++)
			{
				array[j] = num + j;
			}
			return array;
		}
		return new int[2];
	}

	public Microsoft.Xna.Framework.Color DefaultItemColor
	{
		get
		{
			return this.defaultItemColor;
		}
		set
		{
			this.defaultItemColor = value;
		}
	}

	public BitmapFont Font
	{
		get
		{
			return this.font;
		}
		set
		{
			this.font = value;
		}
	}

	public int RowHeight
	{
		get
		{
			return this.rowHeight;
		}
		set
		{
			this.rowHeight = value;
		}
	}

	public Microsoft.Xna.Framework.Point Padding
	{
		get
		{
			return this.padding;
		}
		set
		{
			this.padding = value;
		}
	}

	public Microsoft.Xna.Framework.Point ItemOffset
	{
		get
		{
			return this.itemOffset;
		}
		set
		{
			this.itemOffset = value;
		}
	}

	public Texture2D CursorTexture
	{
		get
		{
			return this.cursorTexture;
		}
		set
		{
			this.cursorTexture = value;
		}
	}

	public Rectangle CursorSourceRect
	{
		get
		{
			return this.cursorSourceRect;
		}
		set
		{
			this.cursorSourceRect = value;
		}
	}

	public bool ShowCursor
	{
		get
		{
			return this.showCursor;
		}
		set
		{
			this.showCursor = value;
		}
	}

	public int SelectedIndex
	{
		get
		{
			return this.selectedIndex;
		}
		private set
		{
			this.selectedIndex = value;
		}
	}

	public LabelStyle SelectedItem
	{
		get
		{
			return this.selectedItem;
		}
		private set
		{
			this.selectedItem = value;
		}
	}

	public int VisibleCount
	{
		get
		{
			return this.visibleCount;
		}
		private set
		{
			this.visibleCount = value;
		}
	}

	/// <summary>
	/// This is a live count of Items, which is a public list, so direct changes to it show up here.
	/// They do not update the layout until RefreshLayout is called.
	/// </summary>
	public int ItemCount
	{
		get
		{
			return this.Items.Count;
		}
	}
}
