/*
 * Supplies the application's theme colours to menu and status strips and a base form that every
 * dialog derives from. CoresMenu maps each ToolStrip colour slot to a colour from Tema, using
 * equal begin and end values so gradients render flat. FormularioBase sets scaling, font and icon
 * in its constructor, applies the theme, accessible names and tab announcements on load, and adds
 * Esc and F1 handling. Its static helpers build labels, buttons and a right-aligned button footer
 * for subclasses.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WebAccess
{
    // Renderiza a tira de menus com as cores da janela, sem o contorno azul nem o
    // cinza que o tema do Windows impõe aos itens abertos.
    internal sealed class CoresMenu : ProfessionalColorTable
    {
        /// <summary>
        /// Begin and end share one colour, so the menu bar has no visible gradient.
        /// </summary>
        public override Color MenuStripGradientBegin { get { return Tema.Fundo; } }
        public override Color MenuStripGradientEnd { get { return Tema.Fundo; } }
        public override Color ToolStripDropDownBackground { get { return Tema.Superficie; } }
        public override Color ImageMarginGradientBegin { get { return Tema.Superficie; } }
        public override Color ImageMarginGradientMiddle { get { return Tema.Superficie; } }
        public override Color ImageMarginGradientEnd { get { return Tema.Superficie; } }
        /// <summary>
        /// Hovered and pressed items both use the primary colour, with Tema.Foco as their border.
        /// </summary>
        public override Color MenuItemSelected { get { return Tema.Primaria; } }
        public override Color MenuItemSelectedGradientBegin { get { return Tema.Primaria; } }
        public override Color MenuItemSelectedGradientEnd { get { return Tema.Primaria; } }
        public override Color MenuItemPressedGradientBegin { get { return Tema.Primaria; } }
        public override Color MenuItemPressedGradientEnd { get { return Tema.Primaria; } }
        public override Color MenuItemBorder { get { return Tema.Foco; } }
        public override Color MenuBorder { get { return Tema.Borda; } }
        public override Color SeparatorDark { get { return Tema.Borda; } }
        public override Color SeparatorLight { get { return Tema.Borda; } }
        public override Color StatusStripGradientBegin { get { return Tema.Fundo; } }
        public override Color StatusStripGradientEnd { get { return Tema.Fundo; } }

        /// <summary>
        /// The check area uses the surface colour normally and the primary colour when selected or
        /// pressed.
        /// </summary>
        public override Color CheckBackground { get { return Tema.Superficie; } }
        public override Color CheckSelectedBackground { get { return Tema.Primaria; } }
        public override Color CheckPressedBackground { get { return Tema.Primaria; } }
    }

    // Formulário que aceita Esc, aplica o tema e padroniza botões e rodapés.
    internal class FormularioBase : Form
    {
        public FormularioBase()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Tema.Fonte(0f, FontStyle.Regular);
            Icon = Tema.Icone;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            // KeyPreview lets the form see keys before the focused control; Esc and F1 are handled
            // in ProcessCmdKey.
            KeyPreview = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            // The theme calls run before base.OnLoad raises Load, so Load handlers in subclasses
            // see themed, named controls.
            Tema.Aplicar(this);
            Tema.CompletarNomes(this);
            Tema.AnunciarAbas(this);
            base.OnLoad(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc closes with Cancel only when no CancelButton is set; otherwise the base handling
            // lets the CancelButton act.
            if (keyData == Keys.Escape && CancelButton == null)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            if (keyData == Keys.F1)
            {
                // Returning true consumes F1, so no control also receives it.
                App.Atual.AbrirDocumentacao();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected static Label Rotulo(string texto)
        {
            return new Label { Text = texto, AutoSize = true, Margin = new Padding(3, 8, 3, 2) };
        }

        protected static Button Botao(string texto, string nomeAcessivel = null)
        {
            // Without an explicit name, "&" and "..." are removed for screen readers: "&Salvar..."
            // gives "Salvar".
            return new Button
            {
                Text = texto,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                Margin = new Padding(4),
                AccessibleName = nomeAcessivel ?? texto.Replace("&", "").Replace("...", "")
            };
        }

        // Rodapé padrão: botões alinhados à direita, com a ordem de Tab definida.
        protected static FlowLayoutPanel Rodape(params Button[] botoes)
        {
            FlowLayoutPanel painel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(8),
                WrapContents = false
            };
            // Buttons are added in reverse into a right-to-left flow, so they appear left to right
            // in argument order, e.g. OK then Cancelar, with the last one at the right edge.
            for (int i = botoes.Length - 1; i >= 0; i--)
            {
                painel.Controls.Add(botoes[i]);
            }
            // Tab order follows argument order, starting with the first button passed.
            for (int i = 0; i < botoes.Length; i++)
            {
                botoes[i].TabIndex = i;
            }
            return painel;
        }
    }
}
