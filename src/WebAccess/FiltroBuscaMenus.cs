/*
 * Gives open menus type-ahead navigation. An application-wide message filter catches typed
 * characters, finds the innermost visible registered drop-down, and selects the next enabled item
 * whose text starts with what was typed. BuscaDigitada holds one buffer and one timestamp shared
 * by every menu. Keys typed less than a second apart build a prefix, and repeating one letter
 * cycles through the items that start with it. A menu is only searched after it is passed to
 * Registrar, and the first call to Registrar also installs the filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WebAccess
{
    // Menus com submenus: digitar letras pula entre os itens também nos submenus.
    internal static class BuscaDigitada
    {
        /// <summary>
        /// Because this state is static, all menus share one search at a time.
        /// </summary>
        private static string buffer = ""; private static DateTime ultima = DateTime.MinValue;
        /// <summary>
        /// The search counts as active only while the buffer is non-empty and the last key came
        /// under 1000 ms ago, so the first Digitar after a pause discards the old prefix.
        /// </summary>
        public static bool EmAndamento { get { return buffer.Length > 0 && (DateTime.Now - ultima).TotalMilliseconds < 1000; } }
        public static string Texto { get { return buffer.ToUpperInvariant(); } }
        public static void Digitar(char c) { if (!EmAndamento) buffer = ""; buffer += c; ultima = DateTime.Now; }
        public static int Procurar(int total, int atual, Func<int, string> texto)
        {
            if (total <= 0 || buffer.Length == 0) return -1;
            // Example: typing "ss" counts as a repeat and searches "s" starting after the current
            // item, so each S moves to the next S item; "sa" searches from the current item
            // itself, so the selection can stay put while the prefix grows.
            bool repetida = buffer.Length > 1 && buffer.All(ch => char.ToUpperInvariant(ch) == char.ToUpperInvariant(buffer[0]));
            string busca = repetida ? buffer.Substring(0, 1) : buffer;
            int inicio = (buffer.Length == 1 || repetida) ? atual + 1 : Math.Max(atual, 0);
            for (int i = 0; i < total; i++)
            {
                // The double modulo wraps past the end of the list: with total 5 and inicio 4, i=2
                // gives index 1. With no selection (atual -1), the search starts at 0.
                int idx = (((inicio + i) % total) + total) % total;
                // Leading spaces are ignored and case is ignored; returning -1 leaves the caller's
                // selection unchanged.
                if ((texto(idx) ?? "").TrimStart().StartsWith(busca, StringComparison.CurrentCultureIgnoreCase)) return idx;
            }
            return -1;
        }
    }

    internal sealed class FiltroBuscaMenus : IMessageFilter
    {
        private static readonly HashSet<ToolStripDropDown> menus = new HashSet<ToolStripDropDown>();
        private static bool instalado;
        public static void Registrar(ToolStripDropDown menu)
        {
            // The filter is added to the application only once, on the first registration.
            if (!instalado) { instalado = true; System.Windows.Forms.Application.AddMessageFilter(new FiltroBuscaMenus()); }
            // This prunes disposed menus, hidden context menus with no owner item, and submenus
            // whose owner item no longer sits on a strip.
            menus.RemoveWhere(d => d.IsDisposed || (d.OwnerItem == null ? d is ContextMenuStrip && !d.Visible : d.OwnerItem.Owner == null));
            // HashSet.Add returns false for duplicates, so the Disposed handler is attached only
            // once per menu.
            if (menus.Add(menu)) menu.Disposed += (a, b) => menus.Remove(menu);
        }
        public bool PreFilterMessage(ref Message m)
        {
            // Any other message passes on unhandled; for this one, WParam is read as the typed
            // character.
            if (m.Msg != 0x102) return false;
            char c = (char)m.WParam.ToInt64();
            // A space only extends a search that is already running, so multi-word prefixes work,
            // but a space alone never starts one.
            if (!(char.IsLetterOrDigit(c) || (c == ' ' && BuscaDigitada.EmAndamento))) return false;
            // The target is the visible menu that no other visible registered menu hangs from,
            // i.e. the deepest open submenu.
            var ativo = menus.Where(d => !d.IsDisposed && d.Visible)
                             .FirstOrDefault(d => !menus.Any(o => o != d && !o.IsDisposed && o.Visible && o.OwnerItem != null && o.OwnerItem.Owner == d));
            if (ativo == null) return false;
            var itens = ativo.Items.Cast<ToolStripItem>().Where(i => i.Available && i.Enabled && !(i is ToolStripSeparator)).ToList();
            if (itens.Count == 0) return false;
            // If the key matches an item's & access key and no search is running, the menu handles
            // it natively.
            if (!BuscaDigitada.EmAndamento && itens.Any(i => (i.Text ?? "").IndexOf("&" + c, StringComparison.CurrentCultureIgnoreCase) >= 0))
                return false;
            BuscaDigitada.Digitar(c);
            int atual = itens.FindIndex(i => i.Selected);
            int novo = BuscaDigitada.Procurar(itens.Count, atual, i => (itens[i].Text ?? "").Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&"));
            if (novo >= 0) itens[novo].Select();
            // The character is consumed even when nothing matches, so the menu never receives it.
            return true;
        }
    }
}
