/*
 * Builds a panel, hidden and disabled at start, on top of DraggablePanel. It holds named child
 * buttons and a tile map, and it turns each button tick into one of its own public events.
 * OnInitialize loads the children, wires each button's Ticked handler and caches the tile map, so
 * it has to run before Update or SetHudValue touch them. Every tick goes through RaiseWithSound,
 * which plays a sound, raises Changed and then raises the matching specific event. Update and
 * SetMenuVisible use SwapButtons to show and enable some buttons while hiding and disabling
 * others. In Update the choice depends on whether the pointer is held down inside the panel's
 * bottom strip.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// Every event below keeps its handlers in a private delegate field and uses the same
/// compare-exchange accessors, so concurrent subscribe and unsubscribe calls cannot overwrite each
/// other's changes.
/// </summary>
internal class MainGame3 : DraggablePanel
{
	/// <summary>
	/// Set once in OnInitialize and read only by SetHudValue. Before initialization it is null, so
	/// SetHudValue would throw a NullReferenceException.
	/// </summary>
	private TileMapRenderer tileMap;

	/// <summary>
	/// Recomputed on every Update and never carried between frames. It is true only while the mouse
	/// or a touch is down and the pointer lies in the panel's bottom 32-pixel strip.
	/// </summary>
	private bool isHoveringBar;

	/// <summary>
	/// Backing list for Pressed, raised by OnPressedTicked. It is null while nobody is subscribed,
	/// and RaiseWithSound checks for that before invoking.
	/// </summary>
	private EventHandler<EventArgs> pressed;

	public event EventHandler<EventArgs> Pressed
	{
		add
		{
			// Take a snapshot of the current list. The loop retries until no other thread has
			// replaced the field between this read and the exchange below.
			EventHandler<EventArgs> eventHandler = pressed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				// Delegate.Combine builds a new invocation list instead of changing the old one.
				// When the current list is null, it returns just the added handler.
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				// CompareExchange stores value2 only if the field still holds eventHandler2, and
				// it always returns the value it found. A different return value means another
				// thread changed the field first, so the loop repeats with that newer list.
				eventHandler = Interlocked.CompareExchange(ref pressed, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = pressed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				// Delegate.Remove drops the last matching occurrence of the handler. It returns
				// the list unchanged if the handler is absent, and returns null once the final
				// handler is removed, so the event then reads as having no subscribers.
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref pressed, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Released3, raised by OnReleasedTicked. The button wired to that handler is
	/// also the one Update hides while the bar is held.
	/// </summary>
	private EventHandler<EventArgs> released3;

	public event EventHandler<EventArgs> Released3
	{
		add
		{
			EventHandler<EventArgs> eventHandler = released3;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref released3, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = released3;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref released3, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Hovered3, raised only through OnHoveredTicked. Despite its name, no
	/// pointer-hover test feeds it.
	/// </summary>
	private EventHandler<EventArgs> hovered3;

	public event EventHandler<EventArgs> Hovered3
	{
		add
		{
			EventHandler<EventArgs> eventHandler = hovered3;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref hovered3, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = hovered3;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref hovered3, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Unhovered, raised by OnUnhoveredTicked from its own button.
	/// </summary>
	private EventHandler<EventArgs> unhovered;

	public event EventHandler<EventArgs> Unhovered
	{
		add
		{
			EventHandler<EventArgs> eventHandler = unhovered;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref unhovered, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = unhovered;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref unhovered, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Focused, raised by OnFocusedTicked. Update shows and enables that same
	/// button while the bar is held.
	/// </summary>
	private EventHandler<EventArgs> focused;

	public event EventHandler<EventArgs> Focused
	{
		add
		{
			EventHandler<EventArgs> eventHandler = focused;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref focused, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = focused;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref focused, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Blurred, raised by OnBlurredTicked.
	/// </summary>
	private EventHandler<EventArgs> blurred;

	public event EventHandler<EventArgs> Blurred
	{
		add
		{
			EventHandler<EventArgs> eventHandler = blurred;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref blurred, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = blurred;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref blurred, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Dragged. It is raised only by a button tick through OnDraggedTicked, not by
	/// the panel's own dragging.
	/// </summary>
	private EventHandler<EventArgs> dragged;

	public event EventHandler<EventArgs> Dragged
	{
		add
		{
			EventHandler<EventArgs> eventHandler = dragged;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref dragged, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = dragged;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref dragged, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Dropped, raised by OnDroppedTicked.
	/// </summary>
	private EventHandler<EventArgs> dropped;

	public event EventHandler<EventArgs> Dropped
	{
		add
		{
			EventHandler<EventArgs> eventHandler = dropped;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref dropped, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = dropped;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref dropped, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Selected2, raised by OnSelectedTicked.
	/// </summary>
	private EventHandler<EventArgs> selected2;

	public event EventHandler<EventArgs> Selected2
	{
		add
		{
			EventHandler<EventArgs> eventHandler = selected2;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref selected2, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = selected2;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref selected2, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Deselected2, raised by OnDeselectedTicked.
	/// </summary>
	private EventHandler<EventArgs> deselected2;

	public event EventHandler<EventArgs> Deselected2
	{
		add
		{
			EventHandler<EventArgs> eventHandler = deselected2;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref deselected2, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = deselected2;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref deselected2, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Expanded, raised by OnExpandedTicked.
	/// </summary>
	private EventHandler<EventArgs> expanded;

	public event EventHandler<EventArgs> Expanded
	{
		add
		{
			EventHandler<EventArgs> eventHandler = expanded;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref expanded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = expanded;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref expanded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Collapsed, raised by OnCollapsedTicked.
	/// </summary>
	private EventHandler<EventArgs> collapsed;

	public event EventHandler<EventArgs> Collapsed
	{
		add
		{
			EventHandler<EventArgs> eventHandler = collapsed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref collapsed, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = collapsed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref collapsed, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Opened. Two separate buttons, wired to OnOpenedTicked and
	/// OnOpenedAltTicked, both raise it with this panel as sender and empty args, so subscribers
	/// cannot tell which button fired.
	/// </summary>
	private EventHandler<EventArgs> opened;

	public event EventHandler<EventArgs> Opened
	{
		add
		{
			EventHandler<EventArgs> eventHandler = opened;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref opened, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = opened;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref opened, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Closed, raised by OnClosedTicked.
	/// </summary>
	private EventHandler<EventArgs> closed;

	public event EventHandler<EventArgs> Closed
	{
		add
		{
			EventHandler<EventArgs> eventHandler = closed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref closed, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = closed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref closed, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Loaded. It is raised by a button tick through OnLoadedTicked, not by
	/// OnInitialize or LoadResource.
	/// </summary>
	private EventHandler<EventArgs> loaded;

	public event EventHandler<EventArgs> Loaded
	{
		add
		{
			EventHandler<EventArgs> eventHandler = loaded;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref loaded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = loaded;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref loaded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Unloaded, raised by OnUnloadedTicked.
	/// </summary>
	private EventHandler<EventArgs> unloaded;

	public event EventHandler<EventArgs> Unloaded
	{
		add
		{
			EventHandler<EventArgs> eventHandler = unloaded;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref unloaded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = unloaded;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref unloaded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Resized, raised by a button tick through OnResizedTicked rather than by any
	/// size change of the panel.
	/// </summary>
	private EventHandler<EventArgs> resized;

	public event EventHandler<EventArgs> Resized
	{
		add
		{
			EventHandler<EventArgs> eventHandler = resized;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref resized, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = resized;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref resized, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Moved2. It is raised by OnMovedTicked, and Update hides that button while
	/// the bar is held.
	/// </summary>
	private EventHandler<EventArgs> moved2;

	public event EventHandler<EventArgs> Moved2
	{
		add
		{
			EventHandler<EventArgs> eventHandler = moved2;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref moved2, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = moved2;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref moved2, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Backing list for Changed. RaiseWithSound invokes it before every specific event, so a
	/// Changed subscriber sees each button tick of this panel first.
	/// </summary>
	private EventHandler<EventArgs> changed;

	public event EventHandler<EventArgs> Changed
	{
		add
		{
			EventHandler<EventArgs> eventHandler = changed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineDelegates(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref changed, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = changed;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveDelegate(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref changed, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Starts true. Update clears it and then sets it again in both branches, so it is true after
	/// every Update call.
	/// </summary>
	private bool resetPending = true;

	/// <summary>
	/// Only forwards the Game to DraggablePanel. Children, handlers and the tile map are set up
	/// later in OnInitialize.
	/// </summary>
	public MainGame3(Game b)
		: base(b)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void OnInitialize()
	{
		// Runs before every FindChild lookup below, which all search this panel's children by
		// names produced by the Module helpers.
		LoadResource(950);
		// Each button gets exactly one handler. The handlers differ only in which backing list
		// they pass to RaiseWithSound.
		FindChild<Button>(Module.p<string>(-1203935945)).Ticked += OnPressedTicked;
		FindChild<Button>(Module.s<string>(-653471889)).Ticked += OnReleasedTicked;
		FindChild<Button>(Module.s<string>(1537547222)).Ticked += OnHoveredTicked;
		FindChild<Button>(Module.r<string>(1510453771)).Ticked += OnUnhoveredTicked;
		FindChild<Button>(Module.r<string>(1317753092)).Ticked += OnFocusedTicked;
		FindChild<Button>(Module.p<string>(1334127288)).Ticked += OnBlurredTicked;
		FindChild<Button>(Module.q<string>(-1138802010)).Ticked += OnDraggedTicked;
		FindChild<Button>(Module.p<string>(-1720134262)).Ticked += OnSelectedTicked;
		FindChild<Button>(Module.q<string>(-1387370307)).Ticked += OnDroppedTicked;
		FindChild<Button>(Module.s<string>(-1524181149)).Ticked += OnDeselectedTicked;
		FindChild<Button>(Module.r<string>(-1089979102)).Ticked += OnExpandedTicked;
		FindChild<Button>(Module.s<string>(144412406)).Ticked += OnCollapsedTicked;
		// The name looked up here is also the one SetMenuVisible(true) shows. This button and the
		// next one both end up raising Opened.
		FindChild<Button>(Module.t<string>(555695869)).Ticked += OnOpenedTicked;
		FindChild<Button>(Module.p<string>(-474854053)).Ticked += OnOpenedAltTicked;
		FindChild<Button>(Module.p<string>(197576098)).Ticked += OnClosedTicked;
		FindChild<Button>(Module.s<string>(-29729446)).Ticked += OnLoadedTicked;
		// The tile map is looked up between the button hookups and kept for SetHudValue.
		tileMap = FindChild<TileMapRenderer>(Module.t<string>(-353428377));
		FindChild<Button>(Module.q<string>(-1697057225)).Ticked += OnUnloadedTicked;
		FindChild<Button>(Module.q<string>(-327884685)).Ticked += OnResizedTicked;
		FindChild<Button>(Module.r<string>(-1918386763)).Ticked += OnMovedTicked;
		// The panel itself starts hidden and disabled. This class never makes the panel visible
		// again; it only changes its child buttons.
		IsVisible = false;
		IsEnabled = false;
		// This button gets no Ticked handler here; only its PressedKey is assigned, to Keys.None.
		FindChild<Button>(Module.q<string>(-1008377142)).PressedKey = Keys.None;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public override void Update(GameTime b)
	{
		// The base update runs first, so any position or size change it makes is already in place
		// when the strip rectangle below is built.
		base.Update(b);
		if (Input.IsMouseDown() || Input.IsTouchDown())
		{
			// The strip spans the full panel width and its bottom 32 pixels. For example, with
			// PositionY 100 and Height 200 it covers y from 268 up to but not including 300, since
			// Rectangle.Contains excludes the right and bottom edges.
			isHoveringBar = new Rectangle(PositionX, PositionY + Height - 32, Width, 32).Contains(Input.PointerPosition);
		}
		else
		{
			isHoveringBar = false;
		}
		// Because both branches below set the flag back to true, clearing it here has no effect
		// that outlasts this call.
		if (resetPending)
		{
			resetPending = false;
		}
		// These swaps run on every frame the bar is held, not just once when holding starts. Their
		// order matters: a name shown by one call and hidden by a later one ends hidden.
		if (isHoveringBar)
		{
			// Hides the button wired to OnReleasedTicked, whose name is shared with the lookup in
			// OnInitialize.
			SwapButtons(Module.r<string>(-511877065), Module.s<string>(-653471889));
			SwapButtons(Module.r<string>(-2091201598), Module.p<string>(-839394999));
			SwapButtons(Module.p<string>(557542581), Module.p<string>(-62810292));
			// The name shown here is hidden again two calls later, so after this frame it ends
			// hidden and disabled.
			SwapButtons(Module.r<string>(1125052413), Module.p<string>(-1615979706));
			// Shows the same button OnInitialize wired to OnFocusedTicked.
			SwapButtons(Module.r<string>(1317753092), Module.q<string>(-1635938604));
			SwapButtons(Module.p<string>(-1615979706), Module.s<string>(753908888));
			// Shows the button that the else branch hides, and hides the button wired to
			// OnMovedTicked.
			SwapButtons(Module.p<string>(-1459747872), Module.r<string>(-1918386763));
			resetPending = true;
		}
		else
		{
			// When the bar is not held, this one swap repeats every frame and hides the button
			// that the held branch shows.
			resetPending = true;
			SwapButtons(Module.p<string>(817928971), Module.p<string>(-1459747872));
		}
	}

	/// <summary>
	/// Sets the tile map's StartIndex directly, with no range check here. OnInitialize must have
	/// run first so that tileMap is set.
	/// </summary>
	public void SetHudValue(int b)
	{
		tileMap.StartIndex = b;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetMenuVisible(bool b)
	{
		if (!b)
		{
			SwapButtons(Module.t<string>(217111564), Module.r<string>(-203966496));
			return;
		}
		SwapButtons(Module.t<string>(555695869), Module.t<string>(217111564));
	}

	/// <summary>
	/// Shared path for every button tick. It plays sound 7000, then raises Changed, then raises the
	/// specific event, all with this panel as sender and EventArgs.Empty.
	/// </summary>
	private void RaiseWithSound(EventHandler<EventArgs> handler)
	{
		Audio.Play(7000);
		// Copying the field into a local first means a concurrent removal between the null check
		// and the call cannot turn the invoked value into null.
		EventHandler<EventArgs> eventHandler = changed;
		if (eventHandler != null)
		{
			eventHandler.Invoke(this, EventArgs.Empty);
		}
		// The handler argument is already a copy of the field taken by the caller, so a null check
		// on it is enough here.
		if (handler != null)
		{
			handler(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Assumes both names resolve to Button children of this panel. The first button ends visible
	/// and enabled, and the second ends hidden and disabled.
	/// </summary>
	private void SwapButtons(string shownName, string hiddenName)
	{
		Button shown = FindChild<Button>(shownName);
		// The chained assignment sets IsEnabled to true and then uses that same value for
		// IsVisible.
		shown.IsVisible = (shown.IsEnabled = true);
		Button hidden = FindChild<Button>(hiddenName);
		hidden.IsEnabled = (hidden.IsVisible = false);
	}

	/// <summary>
	/// Each tick handler below ignores sender and e, and forwards one backing list to
	/// RaiseWithSound.
	/// </summary>
	private void OnPressedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(pressed);
	}

	private void OnReleasedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(released3);
	}

	private void OnHoveredTicked(object sender, EventArgs e)
	{
		RaiseWithSound(hovered3);
	}

	private void OnUnhoveredTicked(object sender, EventArgs e)
	{
		RaiseWithSound(unhovered);
	}

	private void OnFocusedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(focused);
	}

	private void OnBlurredTicked(object sender, EventArgs e)
	{
		RaiseWithSound(blurred);
	}

	private void OnDraggedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(dragged);
	}

	private void OnSelectedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(selected2);
	}

	private void OnDroppedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(dropped);
	}

	private void OnDeselectedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(deselected2);
	}

	private void OnExpandedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(expanded);
	}

	private void OnCollapsedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(collapsed);
	}

	private void OnOpenedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(opened);
	}

	/// <summary>
	/// This raises Opened, the same event OnOpenedTicked raises, from a second button.
	/// </summary>
	private void OnOpenedAltTicked(object sender, EventArgs e)
	{
		RaiseWithSound(opened);
	}

	private void OnClosedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(closed);
	}

	private void OnLoadedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(loaded);
	}

	private void OnUnloadedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(unloaded);
	}

	private void OnResizedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(resized);
	}

	/// <summary>
	/// The last tick handler; the button it belongs to is hidden by Update while the bar is held.
	/// </summary>
	private void OnMovedTicked(object sender, EventArgs e)
	{
		RaiseWithSound(moved2);
	}

	/// <summary>
	/// Used by every event add accessor. Combine appends a to b's invocation list and returns a new
	/// delegate; if either argument is null, it returns the other one.
	/// </summary>
	internal static Delegate CombineDelegates(Delegate b, Delegate a)
	{
		return Delegate.Combine(b, a);
	}

	/// <summary>
	/// Used by every event remove accessor. Remove returns b without the last occurrence of a,
	/// returns b unchanged if a is absent, and returns null when nothing is left.
	/// </summary>
	internal static Delegate RemoveDelegate(Delegate b, Delegate a)
	{
		return Delegate.Remove(b, a);
	}
}
