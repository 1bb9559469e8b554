/*
 * Speaks the element that receives UI Automation focus, as long as it lies inside one tracked
 * native window. Ligar drops any earlier handler, stores the window handle and a form to marshal
 * onto, and registers a global focus-changed handler. Desligar unregisters it. The handler climbs
 * from the focused element to the nearest ancestor that has a native handle. If that handle is not
 * the tracked window, tracking stops. Otherwise the handler builds "name, type, state" text and
 * speaks it on the form's thread.
 */
using System;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Forms;

namespace WebAccess
{
    // UI Automation da bolha web: acompanha o foco dentro da página e fala o elemento focado
    // (nome, tipo e estado). A bolha é uma janela nativa real; sem isto só se ouviria a janela.
    internal static class LeitorDaBolha
    {
        /// <summary>
        /// These are static so Desligar removes the same delegate that was added; only one window
        /// is tracked at a time.
        /// </summary>
        private static AutomationFocusChangedEventHandler manipulador; private static IntPtr bolha;
        private static Control marshal;
        public static void Ligar(IntPtr h)
        {
            Desligar(); bolha = h;
            // If no form is open, marshal is null and the handler returns without doing anything.
            marshal = App.Atual.JanelaAtiva ?? System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault();
            manipulador = (s, e) =>
            {
                var el = s as AutomationElement; if (el == null || marshal == null || marshal.IsDisposed)
                    return;
                string txt;
                try
                {
                    var escape = el; var tw = TreeWalker.ControlViewWalker;
                    // Elements inside the page report handle 0, so the walker climbs the control
                    // view until it reaches one that owns a window.
                    while (escape != null && escape.Current.NativeWindowHandle == 0)
                        escape = tw.GetParent(escape);
                    if (escape == null || new IntPtr(escape.Current.NativeWindowHandle) != bolha)
                    { marshal.BeginInvoke(new Action(Desligar)); return; }
                    txt = (el.Current.Name ?? "").Trim();
                    string tp = Tipo(el.Current.ControlType);
                    // Example: a Button named "Enviar" gives "Enviar, botão"; a checked CheckBox
                    // named "Aceito" gives "Aceito, caixa de seleção, marcado".
                    if (tp.Length > 0)
                        txt += (txt.Length > 0 ? ", " : "") + tp;
                    if (el.TryGetCurrentPattern(TogglePattern.Pattern, out var pr) && pr is TogglePattern t)
                        txt += t.Current.ToggleState == ToggleState.On ? ", marcado" : ", desmarcado";
                }
                catch (Exception) { return; }
                if (txt.Length > 0)
                    marshal.BeginInvoke(new Action(() => { if (App.Atual.FalaAtiva) App.Atual.Fala.Say(txt, true); }));
            };
            // If registration throws, manipulador stays null, so a later Desligar returns early.
            try { Automation.AddAutomationFocusChangedEventHandler(manipulador); } catch (Exception) { manipulador = null; }
        }
        public static void Desligar()
        {
            if (manipulador == null) return;
            // The fields are cleared before the removal call, so a repeat or re-entrant Desligar
            // exits at the null check.
            var m = manipulador; manipulador = null; bolha = IntPtr.Zero;
            try { Automation.RemoveAutomationFocusChangedEventHandler(m); } catch (Exception) { }
        }
        private static string Tipo(ControlType t)
        {
            if (t == ControlType.Button) return "botão";
            if (t == ControlType.CheckBox) return "caixa de seleção";
            if (t == ControlType.RadioButton) return "botão de opção";
            if (t == ControlType.Hyperlink) return "link";
            if (t == ControlType.ComboBox) return "caixa combinada";
            if (t == ControlType.Edit) return "campo de edição";
            if (t == ControlType.ListItem) return "item de lista";
            // Any control type not listed adds no type word, and the comma before it is skipped.
            return "";
        }
    }
}
