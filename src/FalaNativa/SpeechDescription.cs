/*
 * Builds the spoken description of a control: a name, then its kind, state and value, then
 * "indisponível" when disabled. Everything is joined with commas, with empty and repeated parts
 * left out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace FalaNativa
{
    /// <summary>O que se fala de um controle do Windows Forms: nome, tipo, estado e valor.</summary>
    public static class SpeechDescription
    {
        /// <summary>O nome acessível; sem ele, o texto do botão ou da caixa, ou o rótulo que vem antes do controle.</summary>
        public static string Name(Control control)
        {
            if (control == null) return "";
            // An explicit accessible name always wins over the control's own text and over labels.
            if (!string.IsNullOrWhiteSpace(control.AccessibleName)) return Clean(control.AccessibleName);
            // These controls show their own caption, so that caption is the name.
            if (control is ButtonBase || control is Label || control is GroupBox) return Clean(control.Text);
            var parent = control.Parent;
            if (parent == null) return "";
            // The label just before the control in tab order names it, as a screen reader does.
            var label = parent.Controls.OfType<Label>().Where(l => l.TabIndex < control.TabIndex).OrderByDescending(l => l.TabIndex).FirstOrDefault();
            return label == null ? "" : Clean(label.Text);
        }

        public static string Describe(Control control)
        {
            if (control == null) return "";
            // The name always comes first; it is dropped later if empty.
            var parts = new List<string> { Name(control) };
            switch (control)
            {
                case CheckBox c: parts.Add("caixa de seleção"); parts.Add(c.Checked ? "marcado" : "desmarcado"); break;
                case RadioButton r: parts.Add("botão de opção"); parts.Add(r.Checked ? "marcado" : "desmarcado"); break;
                case Button _: parts.Add("botão"); break;
                case TextBox t:
                    // A password field is announced as such, and the next line keeps its text out
                    // of the description.
                    parts.Add(t.UseSystemPasswordChar || t.PasswordChar != '\0' ? "campo de senha" : t.Multiline ? "campo de edição de várias linhas" : "campo de edição");
                    if (!t.UseSystemPasswordChar && t.PasswordChar == '\0') parts.Add(t.Text);
                    break;
                case RichTextBox rt: parts.Add("campo de edição"); parts.Add(rt.Text); break;
                case ComboBox cb: parts.Add("caixa combinada"); parts.Add(cb.Text); break;
                case ListBox lb:
                    parts.Add("lista");
                    // The position is 1-based: SelectedIndex 2 in five items gives "3 de 5".
                    if (lb.SelectedIndex >= 0) { parts.Add(lb.GetItemText(lb.SelectedItem)); parts.Add((lb.SelectedIndex + 1) + " de " + lb.Items.Count); }
                    else parts.Add(lb.Items.Count == 0 ? "vazia" : "nenhum item selecionado");
                    break;
                case ListView lv:
                    parts.Add("lista");
                    // The focused item comes first; otherwise the first selected item is used.
                    // With neither, only "lista" is said.
                    var item = lv.FocusedItem ?? (lv.SelectedItems.Count > 0 ? lv.SelectedItems[0] : null);
                    if (item != null) { parts.Add(item.Text); parts.Add((item.Index + 1) + " de " + lv.Items.Count); }
                    break;
                case TreeView tv: parts.Add("árvore"); if (tv.SelectedNode != null) parts.Add(tv.SelectedNode.Text); break;
                case NumericUpDown n: parts.Add("caixa de número"); parts.Add(n.Value.ToString()); break;
                case TrackBar tb: parts.Add("controle deslizante"); parts.Add(tb.Value.ToString()); break;
                case TabControl tc: parts.Add("guias"); if (tc.SelectedTab != null) parts.Add(Clean(tc.SelectedTab.Text)); break;
                case LinkLabel _: parts.Add("link"); break;
            }
            if (!control.Enabled) parts.Add("indisponível");
            // Distinct removes repeats, so a combo box whose label matches its text names it once.
            return string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToArray());
        }

        /// <summary>
        /// "&amp;&amp;" survives as a literal "&amp;" while single mnemonic ampersands vanish:
        /// "Salvar &amp;&amp; &amp;Sair" becomes "Salvar &amp; Sair".
        /// </summary>
        private static string Clean(string text) { return (text ?? "").Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&").Trim(); }
    }
}
