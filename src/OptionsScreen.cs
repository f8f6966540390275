/// <summary>
/// Shows an options dialog that copies a GameSession's settings into three toggle widgets and two
/// seek bars, lets the user change them, and writes them back only on OK. LoadContent must run
/// first: it loads layout 992, looks up the controls by name and wires their events. Show then
/// fills the controls from the session and keeps that session for OnOkClicked. While the session is
/// active, the bars are hidden, their labels dimmed and the rows locked through UpdateRow. Cancel
/// removes the screen without touching the session.
/// </summary>
internal class OptionsScreen : ScreenBase
{
	private ImageWidget _quirksModeToggle;

	private ImageWidget _pauseToggle;

	private ImageWidget _muteToggle;

	private SeekBarScreen _scaleBar;

	private TextLabel _scaleLabel;

	private SeekBarScreen _timeBar;

	private TextLabel _timeLabel;

	private GameSession _session;

	private Microsoft.Xna.Framework.Color _defaultLabelColor;

	public OptionsScreen(Microsoft.Xna.Framework.Game game)
		: base(game)
	{
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		LoadLayout(992);
		this.GetControl<ImageWidget>(Module.o<string>(2105571637)).Activated2 += OnCancelClicked;
		this.GetControl<ImageWidget>(Module.q<string>(-1955850132)).Activated2 += OnOkClicked;
		_quirksModeToggle = this.GetControl<ImageWidget>(Module.r<string>(633215513));
		_quirksModeToggle.Activated2 += OnToggleClicked;
		_muteToggle = this.GetControl<ImageWidget>(Module.p<string>(-81426102));
		_muteToggle.Activated2 += OnToggleClicked;
		_pauseToggle = this.GetControl<ImageWidget>(Module.p<string>(410237828));
		_pauseToggle.Activated2 += OnToggleClicked;
		_scaleLabel = this.GetControl<TextLabel>(Module.o<string>(899411109));
		_timeLabel = this.GetControl<TextLabel>(Module.o<string>(508315422));
		// Captured before any recolouring, so Show can restore the labels' normal colour after
		// dimming them for an active session.
		_defaultLabelColor = _timeLabel.Color;
		_scaleBar = this.GetControl<SeekBarScreen>(Module.q<string>(2091946166));
		_scaleBar.Committed += OnScaleChanged;
		// Both events feed the same handler, so the label follows the thumb while dragging as well
		// as on release.
		_scaleBar.PositionChanged += OnScaleChanged;
		_timeBar = this.GetControl<SeekBarScreen>(Module.o<string>(-40635592));
		_timeBar.Committed += OnTimeChanged;
		_timeBar.PositionChanged += OnTimeChanged;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	public void Show(GameSession session)
	{
		base.Activate();
		_scaleLabel.Color = (session.IsActive ? new Microsoft.Xna.Framework.Color(123, 107, 83) : _defaultLabelColor);
		// Elapsed is truncated to whole minutes: 90.7 minutes gives 90, so seconds are dropped
		// when OnOkClicked writes the value back.
		_timeBar.Value = (int)session.Elapsed.TotalMinutes;
		_timeBar.IsVisible = !session.IsActive;
		// The toggles are set before the rows, which read them.
		_pauseToggle.IsFocused = session.IsPaused;
		_quirksModeToggle.IsFocused = session.QuirksMode;
		_muteToggle.IsFocused = session.IsMuted;
		UpdateRow(Module.o<string>(1365891829), session.IsActive);
		UpdateRow(Module.o<string>(1050181175), session.IsActive);
		_scaleBar.Value = session.Scale;
		_scaleBar.IsVisible = !session.IsActive;
		UpdateRow(Module.n<string>(1244480821), session.IsActive);
		_timeLabel.Color = (session.IsActive ? new Microsoft.Xna.Framework.Color(123, 107, 83) : _defaultLabelColor);
		// OnOkClicked writes into this session, so Show must run before OK can be pressed.
		_session = session;
		ImageWidget obj = this.GetControl<ImageWidget>(Module.p<string>(-2075019777));
		ImageBox obj2 = this.GetControl<ImageBox>(Module.p<string>(466937559));
		obj.IsVisible = !session.IsVisible;
		// The widget and the image box appear in opposite cases of session.IsVisible, and the box
		// is active only while it is shown.
		obj2.IsActive = (obj2.IsVisible = session.IsVisible);
	}

	private void OnOkClicked(object sender, System.EventArgs e)
	{
		audio.PlaySound(7001);
		_session.QuirksMode = _quirksModeToggle.IsFocused;
		_session.IsPaused = _pauseToggle.IsFocused;
		// The bar value is read as minutes, so a value of 45 becomes a 45-minute TimeSpan.
		_session.Elapsed = new System.TimeSpan(0, _timeBar.Value, 0);
		_session.IsMuted = _muteToggle.IsFocused;
		_session.Scale = _scaleBar.Value;
		manager.Remove(this);
	}

	private void OnCancelClicked(object sender, System.EventArgs e)
	{
		audio.PlaySound(7002);
		manager.Remove(this);
	}

	/// <summary>
	/// Uses the sender, so this one handler serves all three toggles, and each click flips that
	/// toggle's IsFocused.
	/// </summary>
	private void OnToggleClicked(object sender, System.EventArgs e)
	{
		(sender as ImageWidget).IsFocused = !(sender as ImageWidget).IsFocused;
	}

	private void OnScaleChanged(object sender, System.EventArgs e)
	{
		// Formats with the current culture through GetCulture, the same formatting the time label
		// uses.
		_scaleLabel.Text = _scaleBar.Value.ToString((System.IFormatProvider)GetCulture());
	}

	private void OnTimeChanged(object sender, System.EventArgs e)
	{
		// A zero value shows a fixed text string instead of the digit 0.
		if (_timeBar.Value == 0)
		{
			_timeLabel.Text = Strings.Get(99213);
			return;
		}
		TextLabel obj = _timeLabel;
		int value = _timeBar.Value;
		obj.Text = value.ToString((System.IFormatProvider)GetCulture());
	}

	/// <summary>
	/// Unlocking a row shows the widget and hides its image box. Locking hides the widget and shows
	/// the box only when the widget is focused.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private void UpdateRow(string name, bool locked)
	{
		// Controls are found by joining a fixed prefix with the row name, so the layout must hold
		// a widget and an image box named this way for each row.
		ImageWidget obj = this.GetControl<ImageWidget>(Concat(Module.r<string>(-575678162), name));
		ImageBox obj2 = this.GetControl<ImageBox>(Concat(Module.n<string>(-374486389), name));
		ImageBox obj3 = obj2;
		// The box starts hidden and inactive, so the unlocked path leaves it that way without
		// further work.
		bool flag3 = (obj2.IsActive = false);
		obj3.IsVisible = flag3;
		if (!locked)
		{
			ImageWidget obj4 = obj;
			bool flag4 = (obj.IsActive = true);
			obj4.IsVisible = flag4;
			return;
		}
		ImageWidget obj5 = obj;
		bool flag5 = (obj.IsActive = false);
		obj5.IsVisible = flag5;
		ImageBox obj6 = obj2;
		flag5 = (obj2.IsActive = obj.IsFocused);
		obj6.IsVisible = flag5;
	}

	internal static System.Globalization.CultureInfo GetCulture()
	{
		return System.Globalization.CultureInfo.CurrentCulture;
	}

	internal static string Concat(string first, string second)
	{
		return first + second;
	}
}
