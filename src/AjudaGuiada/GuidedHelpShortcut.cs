/*
 * Holds one control's shortcut and turns it into the Portuguese sentence spoken after a hint. Key
 * names come from a table, with digits and enum names as fallback.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace AjudaGuiada
{
    /// <summary>Tecla de atalho de um controle, dita depois da orientação.</summary>
    public sealed class GuidedHelpShortcut
    {
        public GuidedHelpShortcut(string name, Keys keys, bool additive)
        {
            Name = name; Keys = keys; Additive = additive;
        }

        public string Name { get; }
        public Keys Keys { get; }
        /// <summary>Um atalho a mais, além do que o controle já faz com Enter ou Espaço.</summary>
        public bool Additive { get; }

        /// <summary>Ex.: "Atalho para voltar: Alt+Seta para a esquerda."</summary>
        public string Text
        {
            // Additive picks the wording: "Também pode usar, para voltar: Alt+Seta para a
            // esquerda." versus "Atalho para voltar: ...".
            get { return (Additive ? "Também pode usar, para " : "Atalho para ") + Name + ": " + KeyText(Keys) + "."; }
        }

        /// <summary>
        /// Portuguese names for keys whose enum names would read poorly; any other key uses the
        /// fallback in KeyText.
        /// </summary>
        private static readonly Dictionary<Keys, string> Names = new Dictionary<Keys, string>
        {
            { Keys.Left, "Seta para a esquerda" }, { Keys.Right, "Seta para a direita" }, { Keys.Up, "Seta para cima" },
            { Keys.Down, "Seta para baixo" }, { Keys.Return, "Enter" }, { Keys.Escape, "Esc" }, { Keys.Space, "Espaço" },
            { Keys.Tab, "Tab" }, { Keys.Home, "Home" }, { Keys.End, "End" }, { Keys.Delete, "Delete" }, { Keys.Back, "Backspace" },
            { Keys.PageUp, "Page Up" }, { Keys.PageDown, "Page Down" }, { Keys.Insert, "Insert" }
        };

        public static string KeyText(Keys keys)
        {
            // Strips the modifier bits, so the lookup sees the bare key.
            Keys code = keys & Keys.KeyCode;
            string name;
            if (!Names.TryGetValue(code, out name))
                name = code >= Keys.D0 && code <= Keys.D9 ? ((int)(code - Keys.D0)).ToString() : code.ToString();
            // Modifiers always come in the order Ctrl, Alt, Shift. Example: Keys.Shift |
            // Keys.Control | Keys.S gives "Ctrl+Shift+S".
            return ((keys & Keys.Control) != 0 ? "Ctrl+" : "") + ((keys & Keys.Alt) != 0 ? "Alt+" : "") + ((keys & Keys.Shift) != 0 ? "Shift+" : "") + name;
        }
    }
}
