/*
 * A panel that exposes six events, each raised when a matching child Button ticks. OnInitialize
 * looks up six buttons by key and wires each button's Ticked event to its own handler. Each
 * handler passes its backing delegate to RaiseAndClose, which invokes it between two calls on
 * SoundPlayer and ScreenManager. The event accessors change the backing delegates with lock-free
 * compare-exchange loops. SetActive switches a sprite, a label colour and a button's visibility
 * between two states, using the label colour captured in OnInitialize.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;

internal class InteractiveButton : DraggablePanel
{
	/// <summary>
	/// Backing delegates for the six events, where null means there are no subscribers. Each is
	/// changed only by its event's accessors and read by its matching Ticked handler.
	/// </summary>
	private EventHandler<EventArgs> clickedHandler;

	private EventHandler<EventArgs> hoveredHandler;

	private EventHandler<EventArgs> pressedHandler;

	private EventHandler<EventArgs> releasedHandler;

	private EventHandler<EventArgs> enteredHandler;

	private EventHandler<EventArgs> exitedHandler;

	/// <summary>
	/// Captured from the label in OnInitialize. Until then it is the zero Color, so
	/// SetActive(false) called before initialization would give the label that colour.
	/// </summary>
	private Color defaultTextColor;

	/// <summary>
	/// Add reads the current delegate, builds the combined one and installs it with CompareExchange
	/// only if the field still holds the snapshot. If another thread changed it first, the loop
	/// retries from the new value, so concurrent subscriptions are not lost.
	/// </summary>
	public event EventHandler<EventArgs> Clicked2
	{
		add
		{
			EventHandler<EventArgs> eventHandler = clickedHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineHandlers4(eventHandler2, value);
				// CompareExchange returns what was in the field. When that equals the snapshot,
				// the swap took effect and the loop ends.
				eventHandler = Interlocked.CompareExchange(ref clickedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		// Mirrors add. Removing a handler that was never subscribed returns the same delegate, so
		// the loop still exits after one successful exchange.
		remove
		{
			EventHandler<EventArgs> eventHandler = clickedHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveHandler4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref clickedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Same compare-exchange pattern as Clicked2, applied to hoveredHandler.
	/// </summary>
	public event EventHandler<EventArgs> Hovered2
	{
		add
		{
			EventHandler<EventArgs> eventHandler = hoveredHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineHandlers4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref hoveredHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = hoveredHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveHandler4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref hoveredHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Same pattern, applied to pressedHandler.
	/// </summary>
	public event EventHandler<EventArgs> Pressed
	{
		add
		{
			EventHandler<EventArgs> eventHandler = pressedHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineHandlers4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref pressedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = pressedHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveHandler4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref pressedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Released2
	{
		add
		{
			EventHandler<EventArgs> eventHandler = releasedHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineHandlers4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref releasedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = releasedHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveHandler4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref releasedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Entered2
	{
		add
		{
			EventHandler<EventArgs> eventHandler = enteredHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineHandlers4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref enteredHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = enteredHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveHandler4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref enteredHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Exited2
	{
		add
		{
			EventHandler<EventArgs> eventHandler = exitedHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)CombineHandlers4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref exitedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = exitedHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)RemoveHandler4(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref exitedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// Colour used for the label in the active state. The three-argument constructor leaves alpha
	/// fully opaque.
	/// </summary>
	private Color activeTextColor = new Color(123, 107, 83);

	public InteractiveButton(Game game)
		: base(game)
	{
	}

	/// <summary>
	/// Wires each of the six child buttons to exactly one handler, so a tick on a given button
	/// raises only its matching event.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void OnInitialize()
	{
		LoadResource(942);
		_MGA<Button>($"{'͙' ^ 0x9_FC59_70a4_f514uL}{'͙'}").Ticked += OnClickedButtonTicked;
		_MGA<Button>($"{3661 ^ 0x9_6EE3_84b4_0632uL}{3661}").Ticked += OnHoveredButtonTicked;
		_MGA<Button>($"{'X' ^ 0x8_2897_646b_62b7uL}{'X'}").Ticked += OnPressedButtonTicked;
		_MGA<Button>($"{'{' ^ 0x9_C107_c8ae_0714uL}{'{'}").Ticked += OnReleasedButtonTicked;
		_MGA<Button>($"{'G' ^ 0x8_cbda_c090_b87auL}{'G'}").Ticked += OnEnteredButtonTicked;
		_MGA<Button>($"{'G' ^ 0x9_8617_dc23_8fd4uL}{'G'}").Ticked += OnExitedButtonTicked;
		// Stores the label's colour as loaded so SetActive(false) can restore it.
		defaultTextColor = _MGA<TextLabel>($"{'乫' ^ 0x136BF8_0be2afuL}{'乫'}").TextColor;
	}

	/// <summary>
	/// Example: SetActive(true) enables the sprite, sets the label to (123, 107, 83) and hides the
	/// button. SetActive(false) disables the sprite, restores the captured default colour and shows
	/// the button again.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SetActive(bool active)
	{
		base.Uninitialize();
		_MGA<ImageSprite>($"{'͌' ^ 0x3_6FC1_babb_57ffuL}{'͌'}").IsEnabled = active;
		_MGA<TextLabel>($"{'͝' ^ 0x7_9E54_7Fa9_16f6uL}{'͝'}").TextColor = ((active) ? activeTextColor : defaultTextColor);
		_MGA<Button>($"{'̨' ^ 0x1A7_F0BE_afff75uL}{'̨'}").IsVisible = !active;
	}

	/// <summary>
	/// Invokes the handler with a null sender and EventArgs.Empty. The null check means a tick with
	/// no subscribers still makes both surrounding calls. ScreenManager._0s receives this panel
	/// only after all handlers return, and an exception from a handler skips that call.
	/// </summary>
	private void RaiseAndClose(EventHandler<EventArgs> handler)
	{
		SoundPlayer._ZI(7000);
		if (handler != null)
		{
			handler(null, EventArgs.Empty);
		}
		ScreenManager._0s(this);
	}

	/// <summary>
	/// Each Ticked handler ignores its sender and args and passes the field's value at tick time.
	/// Because delegates are immutable, subscriptions changed during the invocation only affect
	/// later ticks.
	/// </summary>
	private void OnClickedButtonTicked(object sender, EventArgs e)
	{
		RaiseAndClose(clickedHandler);
	}

	private void OnHoveredButtonTicked(object sender, EventArgs e)
	{
		RaiseAndClose(hoveredHandler);
	}

	private void OnPressedButtonTicked(object sender, EventArgs e)
	{
		RaiseAndClose(pressedHandler);
	}

	private void OnReleasedButtonTicked(object sender, EventArgs e)
	{
		RaiseAndClose(releasedHandler);
	}

	private void OnEnteredButtonTicked(object sender, EventArgs e)
	{
		RaiseAndClose(enteredHandler);
	}

	private void OnExitedButtonTicked(object sender, EventArgs e)
	{
		RaiseAndClose(exitedHandler);
	}

	/// <summary>
	/// Delegate.Combine with a null source returns the value itself, so the first subscription is
	/// stored as is. Delegate.Remove returns null once the last handler is removed, which resets
	/// the event to having no subscribers.
	/// </summary>
	internal static Delegate CombineHandlers4(Delegate source, Delegate value)
	{
		return Delegate.Combine(source, value);
	}

	internal static Delegate RemoveHandler4(Delegate source, Delegate value)
	{
		return Delegate.Remove(source, value);
	}
}
