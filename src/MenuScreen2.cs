/*
 * A dialog panel whose Enabled and Looping properties are read from and written to the IsBusy
 * state of toggle buttons. Callers call Configure to seed both toggles and then listen on
 * Activated2. Clicking a toggle flips its IsBusy. OK plays a sound, raises Activated2 when
 * settingsChanged is set, and closes the panel. Cancel plays a sound and closes without raising
 * anything.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

internal class MenuScreen2 : DraggablePanel
{
	/// <summary>
	/// Set by the Enabled and Looping setters and cleared at the start of Configure. OnOkTicked
	/// raises Activated2 only while it is true, and clicking a toggle does not set it.
	/// </summary>
	private bool settingsChanged;

	public bool Enabled
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return GetControl<Button>(Module.t<string>(278042232)).IsBusy;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private set
		{
			settingsChanged = true;
			GetControl<Button>(Module.r<string>(1856083441)).IsBusy = value;
		}
	}

	public bool Looping
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return GetControl<Button>(Module.p<string>(1694093771)).IsBusy;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private set
		{
			settingsChanged = true;
			GetControl<Button>(Module.r<string>(84058229)).IsBusy = value;
		}
	}

	private event EventHandler<EventArgs> activated;

	public event EventHandler<EventArgs> Activated2
	{
		// Adds the handler without a lock: the loop retries the combine whenever another thread
		// has swapped the delegate between the read and the CompareExchange.
		add
		{
			EventHandler<EventArgs> eventHandler = this.activated;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> obj = (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = System.Threading.Interlocked.CompareExchange(ref this.activated, obj, eventHandler2);
			} while (eventHandler != eventHandler2);
		}
		// Same retry loop as add, using Delegate.Remove.
		remove
		{
			EventHandler<EventArgs> eventHandler = this.activated;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> obj = (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = System.Threading.Interlocked.CompareExchange(ref this.activated, obj, eventHandler2);
			} while (eventHandler != eventHandler2);
		}
	}

	public MenuScreen2(Game game)
		: base(game)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void OnInitialize()
	{
		LoadResource(951);
		GetControl<Button>(Module.p<string>(605045396)).Ticked += OnCancelTicked;
		GetControl<Button>(Module.r<string>(1297867248)).Ticked += OnOkTicked;
		// Both toggles share one handler, which flips the IsBusy of whichever button was clicked.
		GetControl<Button>(Module.t<string>(278042232)).Ticked += OnToggleTicked;
		GetControl<Button>(Module.t<string>(1925265756)).Ticked += OnToggleTicked;
	}

	private void OnOkTicked(object sender, EventArgs e)
	{
		Audio.Play(7001);
		// The null check skips raising the event when no handler is attached.
		if (settingsChanged && this.activated != null)
		{
			this.activated(this, EventArgs.Empty);
		}
		Scene.Close(this);
	}

	private void OnCancelTicked(object sender, EventArgs e)
	{
		Audio.Play(7002);
		Scene.Close(this);
	}

	private void OnToggleTicked(object sender, EventArgs e)
	{
		(sender as Button).IsBusy = !(sender as Button).IsBusy;
	}

	public override void Uninitialize()
	{
	}

	/// <summary>
	/// Resets the change flag, then seeds both toggles through the property setters.
	/// </summary>
	public void Configure(bool enabled, bool looping)
	{
		// Calls the base Uninitialize directly, because this class's own override is empty.
		base.Uninitialize();
		settingsChanged = false;
		Enabled = enabled;
		Looping = looping;
	}
}
