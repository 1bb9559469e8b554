/*
 * Speaks a hint for whichever control keeps the focus long enough. A 100 ms timer polls for the
 * focused control. Each change restarts a one-shot delay timer. When the delay elapses, the hint
 * and shortcut registered nearest that control are passed to the speak callback. A message filter
 * sees every key first: F4 toggles the feature and Ctrl cancels a waiting hint. lastFocus and
 * pending are shared between the two timer handlers. Startup should run once the first window is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AjudaGuiada
{
    /// <summary>
    /// Quando o foco para num controle pelo tempo definido, diz o que o controle faz e a tecla de
    /// atalho dele. F4 liga e desliga; Ctrl cancela a orientação pendente.
    /// </summary>
    public sealed class GuidedHelpController : IDisposable, IMessageFilter
    {
        /// <summary>
        /// Standard Windows keyboard message ids; the SYS variants carry keys pressed together with
        /// Alt or F10.
        /// </summary>
        private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        /// <summary>
        /// Receives the text and whether it should cut off speech already playing; Say skips it
        /// when null.
        /// </summary>
        private readonly Action<string, bool> speak;
        private readonly Action save;
        /// <summary>
        /// Keyed by the control a hint was registered on. TextFor walks up the parent chain, so a
        /// container's entry also covers its children.
        /// </summary>
        private readonly Dictionary<Control, Func<Control, string>> hints = new Dictionary<Control, Func<Control, string>>();
        private readonly Dictionary<Control, Func<Control, GuidedHelpShortcut>> shortcuts = new Dictionary<Control, Func<Control, GuidedHelpShortcut>>();
        /// <summary>
        /// Keys currently held down, used to tell an auto-repeated key-down from the first press.
        /// </summary>
        private readonly HashSet<Keys> down = new HashSet<Keys>();
        private readonly Timer focusWatch = new Timer { Interval = 100 };
        /// <summary>
        /// One-shot timer whose interval is reloaded from Options on every focus change.
        /// </summary>
        private readonly Timer delay = new Timer();
        /// <summary>
        /// lastFocus is the control seen on the last poll; pending is the control the running delay
        /// will speak for.
        /// </summary>
        private Control lastFocus, pending;
        private bool disposed;

        public GuidedHelpController(GuidedHelpOptions options, Action<string, bool> speak, Action save)
        {
            Options = options ?? new GuidedHelpOptions();
            this.speak = speak;
            this.save = save;
            focusWatch.Tick += (a, b) => WatchFocus();
            delay.Tick += (a, b) => Hint();
            focusWatch.Start();
            // Lets PreFilterMessage see keys before any form does; Dispose removes the filter
            // again.
            Application.AddMessageFilter(this);
        }

        public GuidedHelpOptions Options { get; }
        /// <summary>Controls with no hint of their own get the generic hint of their kind.</summary>
        public bool UseDefaultHints { get; set; }
        /// <summary>Raised when F4 or SetEnabled changes Options.Enabled.</summary>
        public event EventHandler EnabledChanged;

        /// <summary>
        /// Wraps fixed text in a factory so both overloads share one table.
        /// </summary>
        public void SetHint(Control control, string text) { SetHint(control, c => text); }
        public void SetHint(Control control, Func<Control, string> text) { Register(hints, control, text); }
        public void SetShortcut(Control control, Keys keys, bool additive, string name) { SetShortcut(control, c => new GuidedHelpShortcut(name, keys, additive)); }
        public void SetShortcut(Control control, Func<Control, GuidedHelpShortcut> shortcut) { Register(shortcuts, control, shortcut); }

        private static void Register<T>(Dictionary<Control, T> table, Control control, T value)
        {
            if (control == null) return;
            // The Disposed handler is attached only on the first registration for a control, so
            // re-registering does not stack handlers, and disposed controls drop out of the table.
            if (!table.ContainsKey(control)) control.Disposed += (a, b) => table.Remove(control);
            // A later registration for the same control replaces the earlier one.
            table[control] = value;
        }

        /// <summary>The hint and the shortcut said for a control: the nearest registered one, from the control up.</summary>
        private string TextFor(Control control)
        {
            string hint = null;
            GuidedHelpShortcut shortcut = null;
            bool hasShortcut = false;
            // The hint and the shortcut are searched independently, and the closest ancestor wins
            // for each. A form-level shortcut can therefore join a control-level hint.
            for (var c = control; c != null; c = c.Parent)
            {
                Func<Control, string> h;
                Func<Control, GuidedHelpShortcut> s;
                // The factory gets the focused control, not the ancestor it was registered on. A
                // null result becomes "", which stops the search but still lets the default hint
                // apply below.
                if (hint == null && hints.TryGetValue(c, out h)) hint = h(control) ?? "";
                // hasShortcut is needed because a factory may return null, and that still ends the
                // search for a shortcut.
                if (!hasShortcut && shortcuts.TryGetValue(c, out s)) { shortcut = s(control); hasShortcut = true; }
            }
            if (string.IsNullOrEmpty(hint) && UseDefaultHints) hint = GuidedHelpHints.Default(control);
            // Example: hint "Digite o texto." plus a shortcut gives "Digite o texto. Atalho para
            // salvar: Ctrl+S.". Trim drops the joining space when either part is empty.
            string text = ((hint ?? "") + " " + (shortcut == null ? "" : shortcut.Text)).Trim();
            return text;
        }

        /// <summary>Gives the hint of the focused control again, after the delay.</summary>
        public void RefreshHint()
        {
            // With lastFocus cleared, the current focus counts as new, so the delay restarts and
            // the hint is spoken again.
            lastFocus = null;
            WatchFocus();
        }

        public void SetEnabled(bool enabled)
        {
            Options.Enabled = enabled;
            Options.Initialized = true;
            // Cancels any waiting hint so it cannot speak over the on/off announcement.
            delay.Stop();
            Say(enabled ? "Ajuda guiada ligada. F4 desliga." : "Ajuda guiada desligada. F4 liga.", true);
            save?.Invoke();
            EnabledChanged?.Invoke(this, EventArgs.Empty);
            // Only enabling queues a hint for the current focus; after disabling, WatchFocus would
            // not start the delay anyway.
            if (enabled) RefreshHint();
        }

        public void Toggle() { SetEnabled(!Options.Enabled); }

        /// <summary>At the program's start, once the first window shows: the hint of the first focus.</summary>
        public void Startup()
        {
            // Clamps the delay before the first use.
            Options.Normalize();
            if (Options.Enabled) RefreshHint();
        }

        /// <summary>F4 turns the help on and off; Ctrl cancels the pending hint. True when the key was used.</summary>
        public bool HandleKey(Keys key, bool repeated)
        {
            // Ctrl only cancels the waiting hint; returning false lets Ctrl shortcuts reach the
            // application.
            if (key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey) { delay.Stop(); return false; }
            // Only a bare F4 is taken, so combinations such as Alt+F4 pass through.
            if (key == Keys.F4 && Control.ModifierKeys == Keys.None)
            {
                // A held F4 is still swallowed, but it toggles only once.
                if (!repeated) Toggle();
                return true;
            }
            return false;
        }

        private void WatchFocus()
        {
            // ActiveForm is null when the program is not in the foreground; the last open form
            // holding the focus is used then.
            Control focused = Form.ActiveForm ?? Application.OpenForms.Cast<Form>().LastOrDefault(f => f.ContainsFocus);
            while (focused is ContainerControl container && container.ActiveControl != null) focused = container.ActiveControl;
            // The same control as the last poll leaves the running delay alone, so the wait counts
            // from the moment the focus moved.
            if (focused == lastFocus) return;
            lastFocus = focused;
            // Stopped before the checks, so turning the help off or losing the focus cancels the
            // waiting hint.
            delay.Stop();
            if (!Options.Enabled || focused == null) return;
            pending = focused;
            Options.Normalize();
            // After Normalize, a stored 50 becomes 100 and 9000 becomes 5000.
            delay.Interval = Options.DelayMilliseconds;
            delay.Start();
        }

        private void Hint()
        {
            // Stopping here makes the timer fire once per focus change.
            delay.Stop();
            // Drops the tick if the focus has moved on or the control is gone.
            if (!Options.Enabled || pending == null || pending.IsDisposed || pending != lastFocus) return;
            Say(TextFor(pending), false);
        }

        private void Say(string text, bool interrupt)
        {
            if (!string.IsNullOrWhiteSpace(text) && speak != null) speak(text, interrupt);
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN && m.Msg != WM_KEYUP && m.Msg != WM_SYSKEYUP) return false;
            // The low 16 bits of WParam hold the virtual-key code.
            var key = (Keys)(m.WParam.ToInt64() & 0xFFFF);
            // Key-ups only clear the held state and are never consumed.
            if (m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP) { down.Remove(key); return false; }
            // Add returns false when the key was already held, which marks an auto-repeat. A true
            // result from HandleKey swallows the message.
            return HandleKey(key, !down.Add(key));
        }

        public void Dispose()
        {
            // Repeated calls do nothing; the first call removes the filter and frees both timers.
            if (disposed) return;
            disposed = true;
            Application.RemoveMessageFilter(this);
            focusWatch.Dispose();
            delay.Dispose();
        }
    }
}
