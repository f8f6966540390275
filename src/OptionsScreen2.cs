/*
 * A two-option dialog whose values live in the focus state of two image widgets, not in fields.
 * Configure activates the screen and seeds both values, and each click on either widget flips its
 * own value. Confirm raises StateChanged when the modified flag is set and then closes; Cancel
 * only closes. Configure clears the flag and then calls both property setters, and each setter
 * sets the flag again.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

internal class OptionsScreen2 : ScreenBase
{
	/// <summary>
	/// Set only by the property setters, not by clicks on the toggles; read only in
	/// OnConfirmClicked.
	/// </summary>
	private bool isModified;

	public event EventHandler<EventArgs> StateChanged;

	public bool IsActive
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return this.GetControl<ImageWidget>(Module.r<string>(633215513)).IsFocused;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private set
		{
			this.isModified = true;
			this.GetControl<ImageWidget>(Module.r<string>(633215513)).IsFocused = value;
		}
	}

	public bool IsLocked
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return this.GetControl<ImageWidget>(Module.q<string>(628517853)).IsFocused;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private set
		{
			this.isModified = true;
			this.GetControl<ImageWidget>(Module.q<string>(628517853)).IsFocused = value;
		}
	}

	public OptionsScreen2(Game g) : base(g)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		this.LoadLayout(951);
		this.GetControl<ImageWidget>(Module.r<string>(633215513)).Activated2 += this.OnToggleClicked;
		this.GetControl<ImageWidget>(Module.r<string>(-638110696)).Activated2 += this.OnCancelClicked;
		this.GetControl<ImageWidget>(Module.o<string>(74708169)).Activated2 += this.OnConfirmClicked;
		this.GetControl<ImageWidget>(Module.q<string>(628517853)).Activated2 += this.OnToggleClicked;
	}

	private void OnConfirmClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7001);
		if (this.isModified)
		{
			EventHandler<EventArgs> eventHandler = this.StateChanged;
			if (eventHandler != null)
			{
				eventHandler(this, EventArgs.Empty);
			}
		}
		manager.Remove(this);
	}

	private void OnCancelClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7002);
		manager.Remove(this);
	}

	/// <summary>
	/// Both toggles share this handler: it flips the focus of whichever widget was clicked and does
	/// not go through the property setters.
	/// </summary>
	private void OnToggleClicked(object sender, EventArgs e)
	{
		((ImageWidget)sender).IsFocused ^= true;
	}

	/// <summary>
	/// Left empty so that the screen activates only through Configure, which calls the base
	/// version.
	/// </summary>
	public override void Activate()
	{
	}

	public void Configure(bool isActive, bool isLocked)
	{
		base.Activate();
		this.isModified = false;
		this.IsActive = isActive;
		this.IsLocked = isLocked;
	}
}
