/*
 * Returns a generic hint chosen by the control's type. The empty default means no hint, so TextFor
 * then speaks only a shortcut, if one is registered.
 */
using System.Windows.Forms;

namespace AjudaGuiada
{
    /// <summary>Orientações genéricas, pelo tipo do controle, para os controles sem orientação própria.</summary>
    public static class GuidedHelpHints
    {
        public static string Default(Control control)
        {
            // The first matching case wins. The read-only check is made only for TextBox; other
            // TextBoxBase kinds, such as RichTextBox, always take the next case.
            switch (control)
            {
                case CheckBox _: return "Espaço marca ou desmarca.";
                case RadioButton _: return "Setas escolhem a opção.";
                case Button _: return "Enter ou Espaço aciona.";
                case LinkLabel _: return "Enter abre o link.";
                case TextBox t when t.ReadOnly: return "Texto somente para leitura. Setas percorrem o texto.";
                case TextBoxBase _: return "Digite o texto.";
                case ComboBox _: return "Setas escolhem um item.";
                case ListBox _: case ListView _: return "Setas percorrem a lista.";
                case TreeView _: return "Setas percorrem a árvore; seta para a direita abre e para a esquerda fecha um ramo.";
                case NumericUpDown _: return "Digite um número ou ajuste com as setas.";
                case TrackBar _: return "Setas ajustam o valor.";
                case TabControl _: return "Setas ou Ctrl+Tab trocam de guia.";
                // An empty string is treated by TextFor's IsNullOrEmpty check the same as no hint.
                default: return "";
            }
        }
    }
}
