/*
 * Turns Keys values into readable Portuguese names for display and speech. Nome emits the modifier
 * flags as Ctrl, Alt and Shift, always in that order, then appends the main key named by Tecla,
 * all joined with "+". Tecla names ranges (digits, keypad digits, letters, function keys) and a
 * fixed table of keys. It returns "" for the modifier keys themselves and falls back to
 * KeysConverter for anything else. SomenteModificador relies on that empty result to detect a lone
 * modifier.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace WebAccess
{
    internal static class NomesTeclas
    {
        // Nome legível de uma combinação: "Ctrl+Shift+F12".
        public static string Nome(Keys teclas)
        {
            var partes = new List<string>();
            // The order is fixed no matter which key was pressed first: Shift|Control|F12 gives
            // "Ctrl+Shift+F12".
            if ((teclas & Keys.Control) != 0) partes.Add("Ctrl");
            if ((teclas & Keys.Alt) != 0) partes.Add("Alt");
            if ((teclas & Keys.Shift) != 0) partes.Add("Shift");
            // The KeyCode mask strips the modifier flags. Control|ControlKey yields an empty main
            // name, so the result is just "Ctrl".
            string principal = Tecla(teclas & Keys.KeyCode);
            if (principal.Length > 0) partes.Add(principal);
            return string.Join("+", partes.ToArray());
        }

        public static string Tecla(Keys codigo)
        {
            // D5 gives "5"; NumPad3 gives "3 do teclado numérico".
            if (codigo >= Keys.D0 && codigo <= Keys.D9) return ((int)(codigo - Keys.D0)).ToString();
            if (codigo >= Keys.NumPad0 && codigo <= Keys.NumPad9) return ((int)(codigo - Keys.NumPad0)) + " do teclado numérico";
            // Letters and F1–F24 use the enum name as is: Keys.Q gives "Q", F12 gives "F12".
            if (codigo >= Keys.A && codigo <= Keys.Z) return codigo.ToString();
            if (codigo >= Keys.F1 && codigo <= Keys.F24) return codigo.ToString();
            switch (codigo)
            {
                // Modifier keys and None map to "". Nome then omits the main part, and
                // SomenteModificador detects the lone modifier from this.
                case Keys.None: case Keys.ShiftKey: case Keys.ControlKey: case Keys.Menu:
                case Keys.LShiftKey: case Keys.RShiftKey: case Keys.LControlKey:
                case Keys.RControlKey: case Keys.LMenu: case Keys.RMenu: return "";
                case Keys.Left: return "Seta esquerda";
                case Keys.Right: return "Seta direita";
                case Keys.Up: return "Seta para cima";
                case Keys.Down: return "Seta para baixo";
                case Keys.Return: return "Enter";
                case Keys.Escape: return "Esc";
                case Keys.Space: return "Espaço";
                case Keys.Tab: return "Tab";
                case Keys.Back: return "Backspace";
                case Keys.Delete: return "Delete";
                case Keys.Insert: return "Insert";
                case Keys.Home: return "Home";
                case Keys.End: return "End";
                case Keys.Prior: return "Page Up";
                case Keys.Next: return "Page Down";
                case Keys.Oemplus: return "Mais";
                case Keys.OemMinus: return "Menos";
                case Keys.Add: return "Mais do teclado numérico";
                case Keys.Subtract: return "Menos do teclado numérico";
                case Keys.Multiply: return "Asterisco do teclado numérico";
                case Keys.Divide: return "Barra do teclado numérico";
                case Keys.Oemcomma: return "Vírgula";
                case Keys.OemPeriod: return "Ponto";
                case Keys.Apps: return "Aplicativos";
                case Keys.LWin: case Keys.RWin: return "Windows";
                case Keys.BrowserBack: return "Voltar do teclado";
                case Keys.BrowserForward: return "Avançar do teclado";
                case Keys.BrowserRefresh: return "Atualizar do teclado";
                case Keys.BrowserHome: return "Página inicial do teclado";
                case Keys.Capital: return "Caps Lock";
                case Keys.NumLock: return "Num Lock";
                case Keys.Snapshot: return "Print Screen";
                // Any key not listed falls back to KeysConverter's text, or to the enum name if
                // the converter returns null.
                default: return new KeysConverter().ConvertToString(codigo) ?? codigo.ToString();
            }
        }

        // Teclas de modificador sozinhas não formam combinação.
        public static bool SomenteModificador(Keys codigo) { return Tecla(codigo).Length == 0 && codigo != Keys.None; }
    }
}
