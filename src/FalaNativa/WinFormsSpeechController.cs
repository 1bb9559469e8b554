/*
 * Gives the program its own voice when no screen reader runs. A 150 ms poll speaks each newly
 * focused control. A message filter handles the speech keys, with Insert working as a held
 * modifier. Adjustment state picks which setting the Insert+Ctrl+Up and Down keys change. Any
 * change is saved through the save callback, and SettingsChanged is raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace FalaNativa
{
    /// <summary>
    /// A voz própria do programa para quem não usa leitor de telas: fala o controle que recebe o
    /// foco nas janelas do programa e atende às teclas da fala (F2, Ctrl, Insert+Ctrl+setas, Insert+B).
    /// </summary>
    public sealed class WinFormsSpeechController : IDisposable, IMessageFilter
    {
        private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        /// <summary>
        /// Process names checked on every SpeechActive read; a match silences this voice.
        /// </summary>
        private static readonly string[] ScreenReaders = { "nvda", "jfw", "narrator" };
        /// <summary>
        /// Indexed by adjustment: 0 is the voice, 1 the rate, 2 the pitch.
        /// </summary>
        private static readonly string[] Adjustments = { "voz", "velocidade", "tonalidade" };
        private readonly SpeechSettings settings;
        private readonly Action save;
        private readonly Timer focusWatch = new Timer { Interval = 150 };
        /// <summary>
        /// Keys held down; it marks auto-repeats and tracks whether Insert is held.
        /// </summary>
        private readonly HashSet<Keys> down = new HashSet<Keys>();
        private Control lastFocus;
        /// <summary>
        /// Which setting Insert+Ctrl+Up/Down changes; it starts at the voice.
        /// </summary>
        private int adjustment;
        private bool disposed;

        public WinFormsSpeechController(SpeechSettings settings, Action save)
        {
            this.settings = settings ?? new SpeechSettings();
            this.save = save;
            focusWatch.Tick += (a, b) => WatchFocus();
            focusWatch.Start();
            Application.AddMessageFilter(this);
        }

        /// <summary>
        /// Creating the output costs little, since the synthesizer is built only on the first
        /// spoken text.
        /// </summary>
        public SapiSpeechOutput Output { get; } = new SapiSpeechOutput();

        /// <summary>Raised when F2 or the Insert+Ctrl keys changed the settings.</summary>
        public event EventHandler SettingsChanged;

        /// <summary>
        /// Re-checks the running processes each time, so starting a screen reader silences this
        /// voice without a settings change.
        /// </summary>
        public bool SpeechActive => !disposed && settings.Enabled && !ScreenReaderActive();

        /// <summary>Whether a screen reader (NVDA, JAWS or Narrator) is running.</summary>
        public static bool ScreenReaderActive()
        {
            // Any failure while listing processes counts as no screen reader.
            try { return ScreenReaders.Any(n => Process.GetProcessesByName(n).Length > 0); }
            catch (Exception) { return false; }
        }

        public void Say(string text, bool interrupt)
        {
            if (!SpeechActive || string.IsNullOrWhiteSpace(text)) return;
            Output.Speak(text, settings.Voice, settings.Rate, settings.Pitch, interrupt);
        }

        public void StopSpeech() { Output.Stop(); }

        public void ReadFocus(Control control)
        {
            // Focus announcements interrupt whatever is being spoken.
            if (control != null) Say(SpeechDescription.Describe(control), true);
        }

        public void Save() { save?.Invoke(); }

        /// <summary>Handles a speech key; true when the key was used and must not go further.</summary>
        public bool HandleSpeechKey(Keys key, Keys modifiers, bool insert, bool repeated)
        {
            // Ctrl stops speech, but returns false so Ctrl shortcuts still work.
            if (key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey) { StopSpeech(); return false; }
            if (key == Keys.F2 && modifiers == Keys.None && !insert)
            {
                if (repeated) return true;
                // The order matters because Say is silent once Enabled is false. Turning off
                // speaks before disabling; turning on enables first.
                if (settings.Enabled) { Say("Fala nativa desligada.", true); settings.Enabled = false; }
                else { settings.Enabled = true; Say("Fala nativa ligada.", true); }
                Changed();
                return true;
            }
            // All remaining keys need Insert held and speech active; otherwise they pass through.
            if (!insert || !SpeechActive) return false;
            if (modifiers == Keys.Control && (key == Keys.Left || key == Keys.Right))
            {
                // Right adds 1 and Left adds 2, which is minus 1 modulo 3. From 0 (voz), Left
                // gives 2 (tonalidade).
                adjustment = (adjustment + (key == Keys.Right ? 1 : 2)) % 3;
                Say(Adjustments[adjustment] + ": " + Value(), true);
                return true;
            }
            if (modifiers == Keys.Control && (key == Keys.Up || key == Keys.Down))
            {
                int step = key == Keys.Up ? 1 : -1;
                if (adjustment == 1) settings.Rate = Math.Max(-10, Math.Min(10, settings.Rate + step));
                else if (adjustment == 2) settings.Pitch = Math.Max(-5, Math.Min(5, settings.Pitch + step));
                else
                {
                    var voices = Output.Voices();
                    // With no installed voices, the key is still consumed but nothing changes.
                    if (voices.Length == 0) return true;
                    int current = Array.FindIndex(voices, v => v.Id == settings.Voice);
                    // An unknown voice id counts as index 0. Down from there with three voices
                    // gives (0 - 1 + 3) % 3 = 2, the last voice.
                    settings.Voice = voices[((current < 0 ? 0 : current) + step + voices.Length) % voices.Length].Id;
                }
                Say(Adjustments[adjustment] + ": " + Value(), true);
                // Only value changes are saved; cycling the adjustment is not.
                Changed();
                return true;
            }
            if (modifiers == Keys.None && key == Keys.B)
            {
                var form = Form.ActiveForm;
                // With no active window, B goes on to the application.
                if (form == null) return false;
                // Reads the title, then every visible control, joined with ". ".
                Say(string.Join(". ", new[] { form.Text }.Concat(Texts(form)).Where(t => !string.IsNullOrWhiteSpace(t)).ToArray()), true);
                return true;
            }
            return false;
        }

        private string Value()
        {
            if (adjustment == 1) return settings.Rate.ToString();
            if (adjustment == 2) return settings.Pitch.ToString();
            var voice = Output.Voices().FirstOrDefault(v => v.Id == settings.Voice);
            // "padrão" is said when the stored id is empty or matches no installed voice.
            return voice == null ? "padrão" : voice.Name;
        }

        private void Changed()
        {
            Save();
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The visible controls of a window in tab order, described.</summary>
        private static IEnumerable<string> Texts(Control parent)
        {
            // Hidden controls are skipped, and the rest are read in tab order.
            foreach (Control c in parent.Controls.Cast<Control>().Where(c => c.Visible).OrderBy(c => c.TabIndex))
            {
                // Containers are read through their children. UpDownBase controls have children
                // but are described whole.
                if (c.Controls.Count > 0 && !(c is UpDownBase)) foreach (var t in Texts(c)) yield return t;
                else yield return c is Label ? c.Text.Replace("&", "") : SpeechDescription.Describe(c);
            }
        }

        private void WatchFocus()
        {
            var form = Form.ActiveForm ?? Application.OpenForms.Cast<Form>().LastOrDefault(f => f.ContainsFocus);
            Control focused = form;
            while (focused is ContainerControl container && container.ActiveControl != null) focused = container.ActiveControl;
            // Only a change of focus is spoken, so polling an unchanged focus stays silent.
            if (focused == null || focused == lastFocus) return;
            lastFocus = focused;
            // The page speaks for itself through its script.
            if (focused == form || focused.AccessibleRole == AccessibleRole.Client) return;
            ReadFocus(focused);
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN && m.Msg != WM_KEYUP && m.Msg != WM_SYSKEYUP) return false;
            var key = (Keys)(m.WParam.ToInt64() & 0xFFFF);
            // Key-ups only clear the held state and are never consumed.
            if (m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP) { down.Remove(key); return false; }
            bool repeated = !down.Add(key);
            // Insert is only recorded as held, never handled or swallowed, so it still reaches the
            // focused control.
            if (key == Keys.Insert) return false;
            // Control.ModifierKeys gives the Ctrl/Shift/Alt state at the time of the message.
            return HandleSpeechKey(key, Control.ModifierKeys, down.Contains(Keys.Insert), repeated);
        }

        public void Dispose()
        {
            // A second call does nothing; Output.Dispose releases the synthesizer.
            if (disposed) return;
            disposed = true;
            Application.RemoveMessageFilter(this);
            focusWatch.Dispose();
            Output.Dispose();
        }
    }
}
