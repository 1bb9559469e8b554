/*
 * Applies the program's colour theme and accessibility helpers to Windows Forms controls. The
 * palette depends on the configured Tema value: 3 or the system high-contrast setting uses system
 * colours, 2 is dark, and 0 follows the Windows app theme in the registry. Aplicar, CompletarNomes
 * and AnunciarAbas each walk the control tree recursively: Aplicar paints controls by type or Tag
 * string, CompletarNomes copies accessible names into unnamed fields, and AnunciarAbas hooks
 * TabControls so the active tab is spoken through App.Atual.Fala. The shared decorados set makes
 * sure each button or TabControl gets its handlers only once. RenderizadorMenu applies the same
 * palette to menus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WebAccess
{
    internal static class Tema
    {
        /// <summary>
        /// Holds controls that already have event handlers attached. HashSet.Add returns false on a
        /// repeat, so running Aplicar or AnunciarAbas again does not stack handlers. Each control
        /// removes itself on Disposed.
        /// </summary>
        private static readonly HashSet<Control> decorados = new HashSet<Control>();

        // Todo campo de quantidade (NumericUpDown) com nome passa esse nome ao campo de texto interno.
        public static void CompletarNomes(Control raiz)
        {
            // Each child is checked and then recursed into, except named up-down controls.
            foreach (Control c in raiz.Controls)
            {
                if (c is UpDownBase && !string.IsNullOrWhiteSpace(c.AccessibleName))
                {
                    // The inner parts of the up-down only take the name when they have none, so an
                    // explicit inner name is kept.
                    foreach (Control f in c.Controls)
                        if (string.IsNullOrWhiteSpace(f.AccessibleName))
                            f.AccessibleName = c.AccessibleName;
                    // Skips recursion, so the up-down's inner controls are never treated as
                    // panels.
                    continue;
                }
                else if ((c is Panel || c is FlowLayoutPanel) && !(c is TableLayoutPanel) && !(c is TabPage)
                      && !string.IsNullOrWhiteSpace(c.AccessibleName))
                {
                    // Item em painel com nome: o primeiro campo sem nome herda o nome do painel. Mas apenas
                    // o primeiro.
                    foreach (Control f in c.Controls)
                        if ((f is TextBoxBase || f is ComboBox || f is UpDownBase || f is ListBox)
                            && string.IsNullOrWhiteSpace(f.AccessibleName))
                        {
                            // The panel test above excludes TableLayoutPanel and TabPage because
                            // both derive from Panel. Without that exclusion, a named tab page or
                            // layout table would hand its name to its first field.
                            f.AccessibleName = c.AccessibleName;
                            break;
                        }
                }
                // Recursion reaches nested panels, so a named panel inside another gets the same
                // rule.
                CompletarNomes(c);
            }
        }

        // Todo TabControl anuncia a aba ativa ao mudar de aba e ao receber o foco.
        public static void AnunciarAbas(Control raiz)
        {
            foreach (Control c in raiz.Controls)
            {
                // Add returns true only the first time, so a TabControl is hooked once even if
                // AnunciarAbas runs again.
                if (c is TabControl abas && decorados.Add(abas))
                {
                    abas.Disposed += delegate { decorados.Remove(abas); };
                    // A tab change announces only the tab, while Enter (entrando true) also
                    // prefixes the control's own name.
                    abas.SelectedIndexChanged += delegate { AgendarAnuncioDaAba(abas, false); };
                    abas.Enter += delegate { AgendarAnuncioDaAba(abas, true); };
                }
                AnunciarAbas(c);
            }
        }

        // Agenda o anúncio um instante depois do evento: a troca de aba roda antes, e se a janela perdeu o
        // foco no meio da espera o anúncio não cabe mais no foco atual e é descartado; o estado ativo só
        // valida no Tick.
        private static void AgendarAnuncioDaAba(TabControl abas, bool entrando)
        {
            // Nothing is scheduled when speech is off, there is no App, or no tab is selected.
            if (App.Atual == null || !App.Atual.FalaAtiva || abas.SelectedTab == null) return;
            // The 80 ms Windows Forms timer ticks on the UI thread, so the focus checks inside it
            // are made against the form's state after the wait.
            var espera = new System.Windows.Forms.Timer { Interval = 80 };
            espera.Tick += delegate
            {
                // The timer is one-shot: it is stopped and disposed on its first tick.
                espera.Stop();
                espera.Dispose();
                // State is checked again because the control may have been disposed, or speech
                // turned off, during the wait.
                if (abas.IsDisposed || abas.SelectedTab == null || !App.Atual.FalaAtiva) return;
                var janela = abas.FindForm();
                // The announcement is dropped if focus has left the TabControl or it is no longer
                // on a form.
                if (janela == null || !(abas.ContainsFocus || entrando && abas.Focused)) return;
                // Follows ActiveControl through nested ContainerControls to reach the innermost
                // focused control.
                Control ativo = janela.ActiveControl;
                ContainerControl c = ativo as ContainerControl;
                while (c != null && c.ActiveControl != null)
                {
                    ativo = c.ActiveControl;
                    c = ativo as ContainerControl;
                }
                // For example, tab text "&Geral" at index 1 of 3 becomes "Geral, aba 2 de 3".
                string aba = abas.SelectedTab.Text.Replace("&", "").Trim()
                    + ", aba " + (abas.SelectedIndex + 1) + " de " + abas.TabCount;
                // When focus is on the tab strip itself, only the tab info is spoken. Otherwise
                // the tab info is followed by a description of the focused control inside the
                // page.
                string fala = ativo == null || ativo == abas
                    ? (entrando ? FalaNativa.SpeechDescription.Name(abas) + ", " : "") + aba
                    : aba + ". " + FalaNativa.SpeechDescription.Describe(ativo);
                App.Atual.Fala.Say(fala, true);
            };
            espera.Start();
        }

        // Cores aplicadas a partir da configuração.
        public static bool AltoContraste => SystemInformation.HighContrast
            || (App.Atual != null && App.Atual.Config.Tema == 3);

        /// <summary>
        /// High contrast always wins and gives false. Tema 2 forces dark, 0 follows Windows, and
        /// any other value gives light.
        /// </summary>
        public static bool Escuro
        {
            get
            {
                if (AltoContraste || App.Atual == null) return false;
                int t = App.Atual.Config.Tema;
                return t == 2 || (t == 0 && WindowsEscuro());
            }
        }

        private static bool WindowsEscuro()
        {
            try
            {
                // AppsUseLightTheme equal to 0 means Windows apps use dark. A missing value falls
                // back to 1 (light), a non-int result counts as light, and any exception gives
                // light.
                var v = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                    "AppsUseLightTheme", 1);
                return v is int && (int)v == 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Every colour property is recomputed on each read, so the current configuration is
        /// reflected after Aplicar runs again. Under high contrast each one maps to a SystemColors
        /// entry.
        /// </summary>
        public static Color Fundo => AltoContraste ? SystemColors.Control : (Escuro ? Hex("#15181D") : Hex("#F3F6FA"));
        public static Color Superficie => AltoContraste ? SystemColors.Window : (Escuro ? Hex("#1F242B") : Color.White);
        public static Color Texto => AltoContraste ? SystemColors.ControlText : (Escuro ? Hex("#EEF1F5") : Hex("#1B1F24"));
        public static Color TextoSecundario => AltoContraste ? SystemColors.ControlText : (Escuro ? Hex("#B9C1CC") : Hex("#4A5361"));
        public static Color Primaria => AltoContraste ? SystemColors.Highlight : (Escuro ? Hex("#5AA9FF") : Hex("#0B57B8"));
        public static Color TextoSobrePrimaria => AltoContraste ? SystemColors.HighlightText : (Escuro ? Hex("#0B0F14") : Color.White);
        public static Color Foco => AltoContraste ? SystemColors.HotTrack : (Escuro ? Hex("#FFC94D") : Hex("#C2410C"));
        public static Color Borda => AltoContraste ? SystemColors.WindowFrame : (Escuro ? Hex("#3A424D") : Hex("#C5CDD8"));
        /// <summary>
        /// The anonymous-strip colours are the same in light and dark themes.
        /// </summary>
        public static Color FaixaAnonima => AltoContraste ? SystemColors.Highlight : Hex("#3D1F66");
        public static Color TextoFaixaAnonima => AltoContraste ? SystemColors.HighlightText : Color.White;
        public static Color Alerta => AltoContraste ? SystemColors.ControlText : (Escuro ? Hex("#FF9C8A") : Hex("#B42318"));

        public static Color Hex(string valor) => ColorTranslator.FromHtml(valor);

        // Fonte da interface, no tamanho configurado, opcionalmente ajustada (rótulos menores, títulos maiores).
        public static Font Fonte(float ajuste = 0, FontStyle estilo = FontStyle.Regular)
        {
            // The size is 11 pt when there is no App, plus ajuste, with a floor of 7 pt. For
            // example, size 9 with ajuste -3 gives 6, which is raised to 7. Each call creates a
            // new Font.
            float tamanho = (App.Atual == null ? 11 : App.Atual.Config.TamanhoFonte) + ajuste;
            return new Font("Segoe UI", Math.Max(7f, tamanho), estilo, GraphicsUnit.Point);
        }

        // Fonte dos símbolos: Segoe Fluent Icons (Win11) com fallback para Segoe MDL2 Assets (Win10).
        private static string fonteIcones;
        /// <summary>
        /// The installed font list is enumerated only on the first read and the chosen name is
        /// cached. Segoe UI Symbol is used when neither preferred family exists.
        /// </summary>
        public static string FamiliaIcones
        {
            get
            {
                if (fonteIcones != null) return fonteIcones;
                using (var colecao = new InstalledFontCollection())
                {
                    var nomes = colecao.Families.Select(f => f.Name).ToArray();
                    fonteIcones = nomes.Contains("Segoe Fluent Icons") ? "Segoe Fluent Icons"
                                : nomes.Contains("Segoe MDL2 Assets") ? "Segoe MDL2 Assets"
                                : "Segoe UI Symbol";
                }
                return fonteIcones;
            }
        }

        /// <summary>
        /// Returns a new Font on every call.
        /// </summary>
        public static Font FonteIcones(float tamanho)
            => new Font(FamiliaIcones, tamanho, FontStyle.Regular, GraphicsUnit.Point);

        private static Icon icone;
        /// <summary>
        /// Extracted from the executable on first use and cached; if extraction throws, the generic
        /// application icon is used instead.
        /// </summary>
        public static Icon Icone
        {
            get
            {
                if (icone == null)
                {
                    try { icone = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                    catch (Exception) { icone = SystemIcons.Application; }
                }
                return icone;
            }
        }

        // Aplica as cores a um formulário e, recursivamente, a todos os controles. O visor da página
        // (WebView2) usa as cores próprias do site e fica de fora.
        public static void Aplicar(Control raiz)
        {
            if (raiz == null || raiz.IsDisposed) return;
            // The parent is painted before its children.
            AplicarUm(raiz);
            foreach (Control c in raiz.Controls) Aplicar(c);
        }

        private static void AplicarUm(Control c)
        {
            // Only the VisorWeb itself is skipped; Aplicar still visits its child controls.
            if (c is VisorWeb) return;

            // The faixa-anonima and moldura tags return early, so no button or link styling
            // applies to them.
            if ((c.Tag as string) == "faixa-anonima") { c.BackColor = FaixaAnonima; c.ForeColor = TextoFaixaAnonima; return; }
            // A frame reapplied while its field has focus keeps the focus colour.
            if ((c.Tag as string) == "moldura") { c.BackColor = c.ContainsFocus ? Foco : Borda; return; }
            // Primaria does not return, so button styling below still runs while keeping these
            // colours.
            if ((c.Tag as string) == "primaria") { c.BackColor = Primaria; c.ForeColor = TextoSobrePrimaria; }
            else if (c is Form || c is Panel || c is TableLayoutPanel || c is FlowLayoutPanel || c is GroupBox
                || c is Label || c is CheckBox || c is RadioButton || c is TabPage)
            {
                // Tab pages use the surface colour; other containers and labels use the
                // background.
                c.BackColor = c is TabPage ? Superficie : Fundo;
                c.ForeColor = Texto;
            }
            else if (c is TextBoxBase || c is ListBox || c is ListView || c is TreeView || c is ComboBox || (c is NumericUpDown))
            {
                c.BackColor = Superficie;
                c.ForeColor = Texto;
            }

            // FlatStyle.System under high contrast leaves drawing to Windows.
            if (c is Button b)
            {
                b.UseVisualStyleBackColor = false;
                b.FlatStyle = AltoContraste ? FlatStyle.System : FlatStyle.Flat;
                if ((c.Tag as string) != "primaria")
                {
                    b.BackColor = Superficie;
                    b.ForeColor = Texto;
                }
                b.FlatAppearance.BorderColor = Borda;
                b.FlatAppearance.BorderSize = 1;
                // The focus handlers are attached once per button. On Enter the border becomes 3
                // px in the focus colour, except in high contrast, and Leave restores it to 1 px.
                if (decorados.Add(b))
                {
                    b.Enter += delegate { if (!AltoContraste) { b.FlatAppearance.BorderColor = Foco; b.FlatAppearance.BorderSize = 3; } };
                    b.Leave += delegate { b.FlatAppearance.BorderColor = Borda; b.FlatAppearance.BorderSize = 1; };
                    b.Disposed += delegate { decorados.Remove(b); };
                }
            }
            // Visited links keep the primary colour, so visited and unvisited links look the same.
            if (c is LinkLabel l)
            {
                l.LinkColor = Primaria;
                l.ActiveLinkColor = Foco;
                l.VisitedLinkColor = Primaria;
            }
        }

        // Envolve um campo numa moldura de cor, que vira Foco quando o campo tem o foco. A moldura herda o
        // Dock do campo; o campo preenche a moldura por dentro.
        public static Panel Moldura(Control campo)
        {
            // The panel is 4 px taller than the field to fit 2 px of padding on each side. The
            // panel takes the field's Dock, and the field is then set to Fill inside it.
            var m = new Panel { Padding = new Padding(2), Dock = campo.Dock, Height = campo.Height + 4, Tag = "moldura" };
            campo.Dock = DockStyle.Fill;
            m.Controls.Add(campo);
            // Starts in the border colour; the tag lets AplicarUm recompute the colour on a theme
            // change.
            m.BackColor = Borda;
            campo.Enter += delegate { m.BackColor = Foco; };
            campo.Leave += delegate { m.BackColor = Borda; };
            return m;
        }
    }

    // Menus na mesma paleta do programa, para que o tema claro, escuro e de alto contraste também
    // valham para a barra de menus e os menus de contexto.
    internal sealed class RenderizadorMenu : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// RoundedEdges is turned off so menu corners are drawn square.
        /// </summary>
        public RenderizadorMenu() : base(new CoresMenu()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Together the two tests give every selected item, in the bar or in a dropdown,
            // TextoSobrePrimaria, and every other item Texto. Under high contrast the colour is
            // left as passed in.
            if (!Tema.AltoContraste)
                e.TextColor = e.Item.Selected && e.Item.Owner is MenuStrip ? Tema.TextoSobrePrimaria : Tema.Texto;
            if (!Tema.AltoContraste && e.Item.Selected && !(e.Item.Owner is MenuStrip))
                e.TextColor = Tema.TextoSobrePrimaria;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // Submenu arrows follow the same colour rule as the item text.
            if (!Tema.AltoContraste) e.ArrowColor = e.Item.Selected ? Tema.TextoSobrePrimaria : Tema.Texto;
            base.OnRenderArrow(e);
        }
    }

}
