/*
 * Shows modal message boxes for information, errors, yes/no questions and OK/Cancel warnings with
 * "WebAccess" as the default title, and asks for a single line of text through a small themed form
 * built on FormularioBase.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WebAccess
{
    // Caixas de mensagem explícitas, com identificação sonora leve.
    internal static class Dialogos
    {
        public static void Informar(IWin32Window dono, string mensagem, string titulo = "WebAccess")
        {
            MessageBox.Show(dono, mensagem, titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Erro(IWin32Window dono, string mensagem, string titulo = "WebAccess")
        {
            MessageBox.Show(dono, mensagem, titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static DialogResult Perguntar(IWin32Window dono, string mensagem, string titulo = "WebAccess")
        {
            return MessageBox.Show(dono, mensagem, titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        public static bool Confirmar(IWin32Window dono, string mensagem, string titulo = "WebAccess")
        {
            // Returns true only for OK; Cancel or closing the box gives false.
            return MessageBox.Show(dono, mensagem, titulo, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
        }

        // Pede um texto curto.
        public static string PedirTexto(IWin32Window dono, string pergunta, string titulo, string inicial)
        {
            using (JanelaPedirTexto janela = new JanelaPedirTexto(pergunta, titulo, inicial))
            {
                // Returns null when the dialog is cancelled or closed; OK with a blank field
                // returns an empty string, because Texto trims.
                return janela.ShowDialog(dono) == DialogResult.OK ? janela.Texto : null;
            }
        }
    }

    internal sealed class JanelaPedirTexto : FormularioBase
    {
        private readonly TextBox campo = new TextBox { Width = 540 };
        /// <summary>
        /// Leading and trailing spaces are removed, so "  abc " is returned as "abc".
        /// </summary>
        public string Texto { get { return campo.Text.Trim(); } }

        public JanelaPedirTexto(string pergunta, string titulo, string inicial)
        {
            Text = titulo;
            ClientSize = new Size(580, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            Label lbl = new Label { Text = pergunta, AutoSize = true, MaximumSize = new Size(540, 0), Location = new Point(18, 14) };
            campo.Text = inicial ?? "";
            // Uses the question as the field's accessible name, so screen readers announce it on
            // focus.
            campo.AccessibleName = pergunta;
            campo.Location = new Point(18, 0);
            CorretorPaginas.Anexar(campo);

            FlowLayoutPanel miolo = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
            miolo.Controls.Add(lbl);
            miolo.Controls.Add(campo);

            Button ok = Botao("OK");
            ok.DialogResult = DialogResult.OK;
            ok.Tag = "primaria";
            Button cancelar = Botao("Cancelar");
            cancelar.DialogResult = DialogResult.Cancel;

            Controls.Add(miolo);
            // The footer docks at the bottom and the fill panel takes the remaining space above
            // it.
            Controls.Add(Rodape(ok, cancelar));
            AcceptButton = ok;
            // With CancelButton set, Esc is handled by the form itself, not by FormularioBase's
            // own Escape branch.
            CancelButton = cancelar;

            // On display, focus and selection go to the field, so typing replaces the initial
            // text.
            Shown += delegate { campo.Focus(); campo.SelectAll(); };
        }
    }
}
