// Janela para instalar ou complementar o motor de IA local (Ollama + modelos).
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WebAccess {
    // Instala o Ollama e baixa os modelos em segundo plano, sem bloquear o resto do programa.
    internal sealed class JanelaInstalarIa : FormularioBase {
        /// <summary>
        /// One shared instance. Mostrar reuses it until it is disposed, so an installation that
        /// keeps running while the window is hidden stays attached to this form.
        /// </summary>
        private static JanelaInstalarIa aberta;

        /// <summary>
        /// Lets other code know an installation is running even while the window is hidden.
        /// </summary>
        public static bool Instalando { get { return aberta != null && !aberta.IsDisposed && aberta.EmAndamento; } }
        /// <summary>
        /// Work is in progress exactly while cancelamento is non-null. Iniciar creates it, and
        /// Iniciar's finally block disposes it and clears it.
        /// </summary>
        public bool EmAndamento { get { return cancelamento != null; } }

        /// <summary>
        /// Creates the window if needed, shows it owned by dono when one is given, and brings it
        /// forward. The list is refreshed only when idle, so reopening during an installation or a
        /// query does not start another one. With iniciarAgora set, Atualizar starts installing
        /// once the check finds something missing.
        /// </summary>
        public static void Mostrar(IWin32Window dono, bool iniciarAgora) {
            if (aberta == null || aberta.IsDisposed) aberta = new JanelaInstalarIa();
            if (!aberta.Visible) { if (dono != null) aberta.Show(dono); else aberta.Show(); }
            aberta.Activate();
            if (!aberta.EmAndamento && !aberta.consultando) aberta.Atualizar(iniciarAgora);
        }

        private readonly Button instalar, cancelar, atualizar, fechar;
        private readonly CheckBox principal = new CheckBox { AutoSize = true, TabIndex = 2, TabStop = true };
        private readonly CheckBox reserva = new CheckBox { AutoSize = true, TabIndex = 3, TabStop = true };
        private readonly TextBox servico = new TextBox {
            Multiline = true, ReadOnly = true, TabStop = true, TabIndex = 1, Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical, AccessibleName = "Estado dos complementos instalados"
        };
        private readonly TextBox situacao = new TextBox {
            Multiline = true, ReadOnly = true, TabStop = true, TabIndex = 5, Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical, AccessibleName = "Situação da instalação", Text = "Conferindo os complementos..."
        };
        private readonly ProgressBar barra = new ProgressBar { Width = 640, Height = 24, AccessibleName = "Progresso da instalação" };
        /// <summary>
        /// Also acts as the "installing" flag that blocks Atualizar, Iniciar and closing.
        /// </summary>
        private CancellationTokenSource cancelamento;
        /// <summary>
        /// True while the installed models are being queried. Like EmAndamento, it blocks new
        /// queries, installs and real closing.
        /// </summary>
        private bool consultando;
        /// <summary>
        /// Snapshots of the configured names, taken in Atualizar. Iniciar and AtualizarDepoisAsync
        /// use these, not the current configuration.
        /// </summary>
        private string modeloPrincipal;
        private string modeloReserva;
        /// <summary>
        /// Text before the first colon of the last progress message. A change of phase is announced
        /// once.
        /// </summary>
        private string fase = "";
        /// <summary>
        /// Last announced percentage milestone. It starts at -10 so that the first report of 0% or
        /// more sets a baseline of 0, which is never spoken.
        /// </summary>
        private int ultimoAnuncio = -10;

        private JanelaInstalarIa() {
            Text = "Instalar complementos";
            ClientSize = new Size(760, 510);
            MinimumSize = new Size(700, 500);
            ShowInTaskbar = true;

            // Six rows: instructions, summary, the two checkboxes, the progress bar, and the
            // status text, which takes the remaining height.
            TableLayoutPanel corpo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(14), AutoScroll = true, TabIndex = 0 };
            corpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            corpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            corpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            corpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            corpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            corpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            corpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            corpo.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Marque os modelos que deseja instalar. Os já instalados aparecem com seu estado e são mantidos. Reserve cerca de 8 GB para um modelo ou 12 GB para os dois (estimativa). Complementar a versão completa pode exigir espaço adicional. Fechar durante a instalação mantém o trabalho em segundo plano." }, 0, 0);
            corpo.Controls.Add(servico, 0, 1);
            corpo.Controls.Add(principal, 0, 2);
            corpo.Controls.Add(reserva, 0, 3);
            barra.Dock = DockStyle.Fill;
            barra.TabStop = false;
            corpo.Controls.Add(barra, 0, 4);
            corpo.Controls.Add(situacao, 0, 5);

            instalar = Botao("&Instalar selecionados", null);
            instalar.Enabled = false;
            cancelar = Botao("&Cancelar instalação", null);
            cancelar.Enabled = false;
            atualizar = Botao("&Atualizar lista", null);
            fechar = Botao("&Fechar", null);
            // Ignored while work is in progress, so a query never overlaps an installation.
            atualizar.Click += delegate { if (!EmAndamento && !consultando) Atualizar(false); };
            principal.CheckedChanged += delegate { AtualizarBotao(); };
            reserva.CheckedChanged += delegate { AtualizarBotao(); };
            instalar.Click += delegate { Iniciar(); };
            cancelar.Click += delegate {
                // Only requests cancellation. The final text and the cleanup come from the catch
                // and finally blocks in Iniciar.
                if (cancelamento != null) { cancelamento.Cancel(); situacao.Text = "Cancelando..."; }
            };
            fechar.Click += delegate { Close(); };
            FlowLayoutPanel rodape = Rodape(new Button[] { instalar, atualizar, cancelar, fechar });
            rodape.TabIndex = 1;

            Controls.Add(corpo);
            Controls.Add(rodape);
            // Enter starts the installation and Esc closes the window.
            AcceptButton = instalar;
            CancelButton = fechar;
            servico.Text = "Ollama: verificando.";
            Shown += delegate { servico.Focus(); };
            // While work is running, a user close only hides the window. This keeps the form
            // undisposed so the pending async code can still update its controls. Other close
            // reasons, such as application shutdown, go through.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if ((EmAndamento || consultando) && e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    Hide();
                    App.Atual.Anunciar("A operação dos complementos continua em segundo plano.", true);
                }
            };
            if (App.Atual.Ajuda != null) {
                App.Atual.Ajuda.SetHint(principal, "Espaço marca ou desmarca o modelo principal. O nome informa se já está instalado.");
                App.Atual.Ajuda.SetHint(reserva, "Espaço marca ou desmarca o modelo de reserva. Pode ser instalado agora ou depois, independentemente do principal.");
                App.Atual.Ajuda.SetHint(servico, "Resumo dos complementos: use as setas para ler o estado do serviço e dos modelos. Tab vai às opções.");
                App.Atual.Ajuda.SetHint(atualizar, "Confere novamente os modelos instalados. As opções já instaladas continuam acessíveis pelo Tab.");
                App.Atual.Ajuda.SetHint(instalar, "Instala somente os modelos marcados que ainda faltam e o serviço necessário. Você pode continuar navegando.");
            }
        }

        /// <summary>
        /// Because this method is async void, every failure is caught here. IsDisposed is checked
        /// after the await because the window may be gone by then.
        /// </summary>
        private async void Atualizar(bool iniciarAgora) {
            if (EmAndamento || consultando || IsDisposed) return;
            consultando = true;
            instalar.Enabled = principal.Enabled = reserva.Enabled = atualizar.Enabled = false;
            try {
                modeloPrincipal = App.Atual.Config.ModeloPrincipal;
                modeloReserva = App.Atual.Config.ModeloReserva;
                situacao.Text = "Conferindo modelos instalados...";
                // Without Ollama, no model counts as installed, so each configured model ends up
                // checked.
                string[] instalados = App.Atual.Ia.Instalada ? await App.Atual.Ia.ModelosInstaladosAsync() : new string[0];
                if (IsDisposed) return;
                PrepararEscolha(principal, modeloPrincipal, "Modelo &principal", instalados);
                PrepararEscolha(reserva, modeloReserva, "Modelo de &reserva", instalados);
                AtualizarResumo();
                situacao.Text = (principal.Checked || reserva.Checked)
                    ? "Marque os complementos desejados. Os já instalados são mantidos."
                    : "Os modelos configurados já estão instalados. Você pode consultar seus nomes e estados com Tab.";
            } catch (Exception e) {
                App.RegistrarErro(e);
                situacao.Text = "Não foi possível consultar os complementos: " + e.Message;
            } finally {
                consultando = false;
                atualizar.Enabled = true;
                AtualizarBotao();
            }
            // This runs after the finally block because Iniciar returns at once while consultando
            // is still true.
            if (iniciarAgora && instalar.Enabled && (principal.Checked || reserva.Checked)) {
                Iniciar();
            } else if (Visible) {
                servico.Focus();
                servico.SelectAll();
            }
        }

        /// <summary>
        /// A configured model found among the installed ones gets " — instalado" and is enabled but
        /// unchecked. A missing one is enabled and checked. A blank name shows "não configurado"
        /// and is disabled. The ampersand marks the access key, and it is removed for the
        /// accessible name.
        /// </summary>
        private static void PrepararEscolha(CheckBox caixa, string modelo, string papel, string[] instalados) {
            bool configurado = !string.IsNullOrWhiteSpace(modelo);
            bool presente = configurado && IaLocal.ContemModelo(instalados, modelo);
            caixa.Text = papel + ": " + (configurado ? modelo : "não configurado") + (presente ? " — instalado" : configurado ? " — não instalado" : "");
            caixa.AccessibleName = caixa.Text.Replace("&", "");
            caixa.Enabled = configurado;
            caixa.Checked = configurado && !presente;
        }

        private void AtualizarBotao() {
            // Enabled only when idle and at least one enabled checkbox is checked.
            instalar.Enabled = !consultando && !EmAndamento && ((principal.Enabled && principal.Checked) || (reserva.Enabled && reserva.Checked));
        }
        private void AtualizarResumo() {
            // Built from the checkbox texts, so PrepararEscolha must run before this.
            servico.Text = "Serviço Ollama: " + (App.Atual.Ia.Instalada ? "instalado; será reaproveitado." : "não instalado; será baixado quando necessário.")
                + Environment.NewLine + principal.Text.Replace("&", "")
                + Environment.NewLine + reserva.Text.Replace("&", "");
        }

        /// <summary>
        /// Collects the checked models, marks IaOferecida and saves it before installing, and
        /// passes Progresso as the progress callback.
        /// </summary>
        private async void Iniciar() {
            if (EmAndamento || consultando) return;
            System.Collections.Generic.List<string> selecionados = new System.Collections.Generic.List<string>();
            if (principal.Checked && principal.Enabled) selecionados.Add(modeloPrincipal);
            if (reserva.Checked && reserva.Enabled) selecionados.Add(modeloReserva);
            if (selecionados.Count == 0) { App.Atual.Anunciar("Marque pelo menos um complemento para instalar.", true); return; }
            // From this point EmAndamento is true, so closing hides the window and refresh
            // requests are ignored.
            cancelamento = new CancellationTokenSource();
            instalar.Enabled = principal.Enabled = reserva.Enabled = atualizar.Enabled = false;
            cancelar.Enabled = true;
            cancelar.Focus();
            fase = "";
            ultimoAnuncio = -10;
            App.Atual.Config.IaOferecida = true;
            App.Atual.SalvarConfiguracoes();
            try {
                await App.Atual.Ia.InstalarComponentesAsync(selecionados,
                    new Action<string, int>(Progresso), cancelamento.Token);
                barra.Style = ProgressBarStyle.Continuous;
                barra.Value = 100;
                situacao.Text = "Complementos selecionados instalados. A lista foi atualizada.";
                App.Atual.Anunciar("Complementos selecionados instalados. Ctrl+Alt+Shift+D descreve imagens.", true);
                if (!Visible) Show();
            } catch (Exception e) {
                // Counts as cancelled when the exception is an OperationCanceledException or when
                // cancellation was requested, whatever exception actually came out.
                bool cancelado = e is OperationCanceledException || cancelamento.IsCancellationRequested;
                situacao.Text = cancelado
                    ? "Instalação cancelada. Os downloads dos modelos podem ser retomados."
                    : "Falha na instalação: " + e.Message + ". Você pode tentar novamente.";
                App.Atual.Anunciar(situacao.Text, true);
                if (!Visible) Show();
            } finally {
                // Cleared before AtualizarDepoisAsync, because AtualizarBotao keeps Instalar
                // disabled while EmAndamento is true.
                cancelamento.Dispose();
                cancelamento = null;
                cancelar.Enabled = false;
                // The outcome text is saved and then restored after the await, which overrides any
                // progress text that arrived meanwhile. A saved text starting with "Baixando" is
                // replaced by a completion message.
                string resultado = situacao.Text;
                await AtualizarDepoisAsync();
                if (!IsDisposed) {
                    situacao.Text = resultado.StartsWith("Baixando", StringComparison.Ordinal) ? "Instalação concluída. A lista foi atualizada." : resultado;
                    fechar.Focus();
                }
            }
        }
        /// <summary>
        /// Refreshes the checkboxes after an installation. If the query fails, the boxes are
        /// re-enabled so the user can retry.
        /// </summary>
        private async Task AtualizarDepoisAsync() {
            if (IsDisposed) return;
            consultando = true;
            try {
                string[] instalados = App.Atual.Ia.Instalada ? await App.Atual.Ia.ModelosInstaladosAsync() : new string[0];
                if (IsDisposed) return;
                PrepararEscolha(principal, modeloPrincipal, "Modelo &principal", instalados);
                PrepararEscolha(reserva, modeloReserva, "Modelo de &reserva", instalados);
                AtualizarResumo();
            } catch (Exception e) {
                App.RegistrarErro(e);
                instalar.Enabled = principal.Enabled = reserva.Enabled = true;
            } finally {
                consultando = false;
                atualizar.Enabled = true;
                AtualizarBotao();
            }
        }

        /// <summary>
        /// May be called from a worker thread, in which case it re-posts itself to the UI thread.
        /// For a text "A: b" the phase is "A", and a text without a colon is its own phase. A
        /// negative pct switches the bar to marquee.
        /// </summary>
        private void Progresso(string texto, int pct) {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke((Action)delegate { Progresso(texto, pct); }); return; }
            situacao.Text = texto;
            string nomeFase = texto.Split(':')[0];
            if (nomeFase != fase) {
                fase = nomeFase;
                ultimoAnuncio = -10;
                App.Atual.Anunciar(nomeFase + ".", false);
            }
            if (pct < 0) {
                barra.Style = ProgressBarStyle.Marquee;
            } else {
                barra.Style = ProgressBarStyle.Continuous;
                barra.Value = Math.Max(0, Math.Min(100, pct));
                // Anuncia marcos de 10 em 10% sem inundar o leitor de tela.
                if (pct >= ultimoAnuncio + 10 && pct < 100) {
                    // Rounds down to the milestone. Starting from a baseline of 0: pct 12
                    // announces 10, pct 17 says nothing, and pct 47 announces 40. Reaching 100 is
                    // never announced here.
                    ultimoAnuncio = pct - (pct % 10);
                    if (ultimoAnuncio > 0) App.Atual.Anunciar(ultimoAnuncio + " por cento.", false);
                }
            }
        }
    }
}
