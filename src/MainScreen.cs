/*
 * Presents a screen whose six image widgets each play a sound, raise a matching public event and
 * then remove the screen from its manager when activated. LoadContent loads layout 942, wires the
 * widgets to their click handlers and records a label's starting color. ApplyEditMode later
 * switches three controls between a normal look and an edit look, and it relies on that recorded
 * color. Each event is stored in a private delegate field that is updated by a compare-and-swap
 * loop, so handlers subscribed from several threads are not lost.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;

internal class MainScreen : ScreenBase {
    /// <summary>
    /// Backing fields for the six events. Each holds a combined invocation list, or null when
    /// nobody has subscribed.
    /// </summary>
    private EventHandler<EventArgs> reloadRequested;
    private EventHandler<EventArgs> saveRequested;
    private EventHandler<EventArgs> clearRequested;
    private EventHandler<EventArgs> pageChanged;
    private EventHandler<EventArgs> refreshRequested;
    private EventHandler<EventArgs> closeRequested;
    public event EventHandler<EventArgs> ReloadRequested {
        // Lock-free subscribe. The code combines the last-seen list with the new handler and
        // publishes the result only if the field still holds that list. If another thread swapped
        // the list in the meantime, CompareExchange returns the newer list and the loop retries
        // from it. The other five events repeat this pattern.
        add {
            EventHandler<EventArgs> a, a2;
            a = reloadRequested;
            do {
                a2 = a;
                System.Delegate value2 = CombineHandlers(a2, value);
                a = Interlocked.CompareExchange(ref reloadRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
        // Unsubscribe uses the same retry loop. Delegate.Remove leaves the list unchanged if the
        // handler is absent, and yields null once the last handler is gone.
        remove {
            EventHandler<EventArgs> a, a2;
            a = reloadRequested;
            do {
                a2 = a;
                System.Delegate value2 = RemoveHandler(a2, value);
                a = Interlocked.CompareExchange(ref reloadRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
    }
    public event EventHandler<EventArgs> SaveRequested {
        add {
            EventHandler<EventArgs> a, a2;
            a = saveRequested;
            do {
                a2 = a;
                System.Delegate value2 = CombineHandlers(a2, value);
                a = Interlocked.CompareExchange(ref saveRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
        remove {
            EventHandler<EventArgs> a, a2;
            a = saveRequested;
            do {
                a2 = a;
                System.Delegate value2 = RemoveHandler(a2, value);
                a = Interlocked.CompareExchange(ref saveRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
    }
    public event EventHandler<EventArgs> ClearRequested {
        add {
            EventHandler<EventArgs> a, a2;
            a = clearRequested;
            do {
                a2 = a;
                System.Delegate value2 = CombineHandlers(a2, value);
                a = Interlocked.CompareExchange(ref clearRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
        remove {
            EventHandler<EventArgs> a, a2;
            a = clearRequested;
            do {
                a2 = a;
                System.Delegate value2 = RemoveHandler(a2, value);
                a = Interlocked.CompareExchange(ref clearRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
    }
    public event EventHandler<EventArgs> PageChanged {
        add {
            EventHandler<EventArgs> a, a2;
            a = pageChanged;
            do {
                a2 = a;
                System.Delegate value2 = CombineHandlers(a2, value);
                a = Interlocked.CompareExchange(ref pageChanged, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
        remove {
            EventHandler<EventArgs> a, a2;
            a = pageChanged;
            do {
                a2 = a;
                System.Delegate value2 = RemoveHandler(a2, value);
                a = Interlocked.CompareExchange(ref pageChanged, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
    }
    public event EventHandler<EventArgs> RefreshRequested {
        add {
            EventHandler<EventArgs> a, a2;
            a = refreshRequested;
            do {
                a2 = a;
                System.Delegate value2 = CombineHandlers(a2, value);
                a = Interlocked.CompareExchange(ref refreshRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
        remove {
            EventHandler<EventArgs> a, a2;
            a = refreshRequested;
            do {
                a2 = a;
                System.Delegate value2 = RemoveHandler(a2, value);
                a = Interlocked.CompareExchange(ref refreshRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
    }
    public event EventHandler<EventArgs> CloseRequested {
        add {
            EventHandler<EventArgs> a, a2;
            a = closeRequested;
            do {
                a2 = a;
                System.Delegate value2 = CombineHandlers(a2, value);
                a = Interlocked.CompareExchange(ref closeRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
        remove {
            EventHandler<EventArgs> a, a2;
            a = closeRequested;
            do {
                a2 = a;
                System.Delegate value2 = RemoveHandler(a2, value);
                a = Interlocked.CompareExchange(ref closeRequested, (EventHandler<EventArgs>)value2, a2);
            }
            while ((object)a != a2);
        }
    }
    /// <summary>
    /// Set in LoadContent. Until then it holds the default Color, so calling ApplyEditMode(false)
    /// before content loads would apply that default instead.
    /// </summary>
    private Color defaultLabelColor;

    /// <summary>
    /// Opaque RGB color shown on the label while edit mode is on.
    /// </summary>
    private Color editLabelColor = new Color(123, 107, 83);

    public MainScreen(Game game)
        : base(game) {
    }

    protected override void LoadContent() {
        LoadLayout(942);
        ((ImageWidget)this.GetControl<ImageWidget>(Module.n<string>(-745651827))).Activated2 += this.OnReloadClicked;
        ((ImageWidget)this.GetControl<ImageWidget>(Module.n<string>(520326247))).Activated2 += this.OnSaveClicked;
        ((ImageWidget)this.GetControl<ImageWidget>(Module.q<string>(407797991))).Activated2 += this.OnClearClicked;
        ((ImageWidget)this.GetControl<ImageWidget>(Module.q<string>(1782294355))).Activated2 += this.OnPageClicked;
        ((ImageWidget)this.GetControl<ImageWidget>(Module.o<string>(863984804))).Activated2 += this.OnRefreshClicked;
        ((ImageWidget)this.GetControl<ImageWidget>(Module.q<string>(941362511))).Activated2 += this.OnCloseClicked;
        // Read after the layout has loaded, so that leaving edit mode can put the label's original
        // color back.
        defaultLabelColor = ((TextLabel)this.GetControl<TextLabel>(Module.o<string>(-1091493631))).Color;
    }

    /// <summary>
    /// With value true, the image box becomes active, the widget is disabled and the label turns
    /// editLabelColor. With false, all three are reversed and the color saved in LoadContent is
    /// restored. base.Activate runs first on every call, whichever mode is chosen.
    /// </summary>
    public void ApplyEditMode(bool value) {
        base.Activate();
        ((ImageBox)this.GetControl<ImageBox>(Module.q<string>(2095139013))).IsActive = value;
        ((ImageWidget)this.GetControl<ImageWidget>(Module.o<string>(-1400119024))).IsEnabled = !value;
        ((TextLabel)this.GetControl<TextLabel>(Module.o<string>(315033790))).Color = (!value) ? defaultLabelColor : editLabelColor;
    }

    /// <summary>
    /// The handler arrives as an argument, so the null check and the call use the same snapshot
    /// even if another thread unsubscribes meanwhile. Subscribers run before the screen is removed
    /// and receive a null sender and empty arguments. An exception from a handler would skip the
    /// removal.
    /// </summary>
    private void RaiseAndClose(EventHandler<EventArgs> eventHandler) {
        audio.PlaySound(7000);
        if (eventHandler != null) {
            eventHandler(null, EventArgs.Empty);
        }
        manager.Remove(this);
    }

    /// <summary>
    /// Each click handler forwards its own event's field to RaiseAndClose, so every button closes
    /// the screen after notifying its subscribers.
    /// </summary>
    private void OnReloadClicked(object sender, EventArgs e) {
        RaiseAndClose(reloadRequested);
    }

    private void OnSaveClicked(object sender, EventArgs e) {
        RaiseAndClose(saveRequested);
    }

    private void OnClearClicked(object sender, EventArgs e) {
        RaiseAndClose(clearRequested);
    }

    private void OnPageClicked(object sender, EventArgs e) {
        RaiseAndClose(pageChanged);
    }

    private void OnRefreshClicked(object sender, EventArgs e) {
        RaiseAndClose(refreshRequested);
    }

    private void OnCloseClicked(object sender, EventArgs e) {
        RaiseAndClose(closeRequested);
    }

    /// <summary>
    /// Delegate.Combine returns the other argument when one is null, so the first subscriber's
    /// handler becomes the whole list.
    /// </summary>
    internal static Delegate CombineHandlers(Delegate first, Delegate second) {
        return Delegate.Combine(first, second);
    }

    /// <summary>
    /// Delegate.Remove drops the last matching occurrence, so a handler added twice must be removed
    /// twice.
    /// </summary>
    internal static Delegate RemoveHandler(Delegate source, Delegate value) {
        return Delegate.Remove(source, value);
    }
}
