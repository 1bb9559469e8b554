/*
 * Runs a first-use setup wizard that holds a fixed list of steps and shows one at a time.
 * MontarEtapas builds every step once in the constructor, as a hidden column of controls inside
 * the scrolling area. Mostrar switches steps and runs the leaving step's apply action, but only
 * when moving forward. Those actions write to App.Atual.Config, save it and record a line in the
 * shared feito list, which the last step turns into a summary. Concluir, reached only through the
 * Concluir button, marks the wizard as offered and closes the form with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WebAccess
{
    /// <summary>Assistente passo a passo para quem entra no navegador pela primeira vez: importar de outro navegador, escolher a pasta de downloads e configurar a voz e a ajuda guiada.</summary>
    internal sealed class JanelaAssistenteInicial : FormularioBase
    {
        /// <summary>
        /// Holds the content of every step; Mostrar keeps only the current one visible, and
        /// AutoScroll lets a tall step scroll.
        /// </summary>
        private readonly Panel area = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 8, 16, 8), AutoScroll = true };
        private readonly Label titulo = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 44, Padding = new Padding(16, 12, 16, 0) };
        private readonly Button voltar = Botao("&Voltar", null), avancar = Botao("&Avançar", null), concluir = Botao("&Concluir", null), cancelar = Botao("Cancelar", null);
        /// <summary>
        /// Used by Falar to announce text when native speech is off, so a screen reader can read
        /// it.
        /// </summary>
        private readonly AjudaGuiada.HelpNotificationControl notificador = new AjudaGuiada.HelpNotificationControl();
        /// <summary>
        /// Steps in display order; a step's position in this list plus one is the number shown in
        /// the title.
        /// </summary>
        private readonly System.Collections.Generic.List<Etapa> etapas = new System.Collections.Generic.List<Etapa>();
        /// <summary>
        /// Lines for the final summary, in order of first occurrence; Feito skips exact duplicates.
        /// </summary>
        private readonly System.Collections.Generic.List<string> feito = new System.Collections.Generic.List<string>();
        /// <summary>
        /// -1 means no step is shown yet, which SairDaEtapa and Mostrar both check before indexing
        /// etapas.
        /// </summary>
        private int atual = -1;

        public JanelaAssistenteInicial()
        {
            Text = "Assistente inicial do WebAccess";
            ClientSize = new Size(780, 560);
            MinimumSize = new Size(600, 460);
            titulo.Font = Tema.Fonte(1.4f, FontStyle.Bold);
            // Back and forward only change the index; Mostrar ignores indices out of range and
            // applies the current step only when going forward.
            voltar.Click += delegate { Mostrar(atual - 1); };
            avancar.Click += delegate { Mostrar(atual + 1); };
            // Concluir does not pass through Mostrar, so the current step's exit action, if it has
            // one, is run here first.
            concluir.Click += delegate { SairDaEtapa(); Concluir(); };
            // Cancel closes without running the current step's action, but steps already passed
            // stay applied.
            cancelar.DialogResult = DialogResult.Cancel;
            // The Fill panel is added before the top-docked title, so it takes only the space the
            // title leaves.
            Controls.Add(area); Controls.Add(titulo);
            Controls.Add(Rodape(voltar, avancar, concluir, cancelar));
            Controls.Add(notificador);
            CancelButton = cancelar;
            MontarEtapas();
            // The first step is shown on Shown rather than here, so focus and the spoken notice
            // happen once the window is visible.
            Shown += delegate { Mostrar(0); };
        }

        private void MontarEtapas()
        {
            Configuracoes cfg = App.Atual.Config;
            // Checked once; it decides whether the native speech box can be changed and which
            // control gets first focus on the voice step.
            bool leitor = FalaNativa.WinFormsSpeechController.ScreenReaderActive();

            // 1) Boas-vindas
            TextBox intro = Explicacao("O WebAccess é um navegador simples, leve e 100% acessível, feito especialmente para pessoas cegas (e que qualquer pessoa pode usar). Ele funciona com o NVDA, com o JAWS ou com a própria fala nativa, e a ajuda guiada explica, a cada controle, como usar e quais teclas valem ali.\r\n\r\nEste assistente vai, em poucas etapas:\r\n- importar favoritos, histórico, página inicial e pasta de downloads do navegador que você usa;\r\n- trazer senhas e cookies a partir de arquivos exportados;\r\n- definir a pasta de downloads;\r\n- configurar a voz da fala nativa (mesmo que você use um leitor de telas) e a ajuda guiada.\r\n\r\nCada etapa vale assim que você avança; pode parar quando quiser. O assistente fica no menu Ferramentas, para usar de novo.");
            Adicionar("Boas-vindas", "Bem-vindo ao WebAccess. Avançar passa à próxima etapa; Esc fecha o assistente.", Coluna(intro), intro, null);

            // 2) Importar favoritos e histórico
            foreach (PerfilNavegador p in Importador.Detectar()) perfis.Items.Add(p);
            // The placeholder is a plain string, so Importar's cast to PerfilNavegador yields null
            // and it returns; the button is also disabled.
            if (perfis.Items.Count == 0) { perfis.Items.Add("Nenhum Chrome, Edge ou Firefox foi encontrado neste usuário do Windows."); importar.Enabled = false; }
            // Index 0 always exists here, because at least the placeholder was added.
            perfis.SelectedIndex = 0;
            // The handler awaits the import; Importar disables the button itself while it runs.
            importar.Click += async delegate { await Importar(); };
            Adicionar("Importar do outro navegador", "Escolha o navegador e o perfil, marque o que trazer e ative Importar agora. Não é preciso fechar o outro navegador. Os favoritos vão para os mesmos lugares (barra e Outros favoritos), sem repetir os que você já tem.",
                Coluna(Rotulo("&Navegador e perfil:"), perfis, impFavoritos, impHistorico, impPreferencias, importar, resultadoImportacao), perfis, null);

            // 3) Senhas e cookies
            string guiaSenhas = "Como exportar as senhas do outro navegador (arquivo CSV):\r\n" +
                "- Chrome: abra chrome://password-manager/settings e escolha Exportar senhas, no item Exportar senhas. Confirme com a senha do Windows.\r\n" +
                "- Edge: abra edge://wallet/passwords, depois Configurações (ou Mais ações) e Exportar senhas.\r\n" +
                "- Firefox: abra about:logins, o menu Mais opções (três pontos) e Exportar senhas.\r\n" +
                "- Brave, Opera e Vivaldi seguem o Chrome; Bitwarden, 1Password e KeePass também exportam CSV.";
            // Replace removes the heading line from guiaSenhas, so only the per-browser
            // instructions appear after "SENHAS: ".
            TextBox guia = Explicacao("Senhas e cookies não podem ser importados direto: os navegadores os guardam criptografados, só para eles. Dá para trazê-los por arquivos exportados.\r\n\r\nSENHAS: " + guiaSenhas.Replace("Como exportar as senhas do outro navegador (arquivo CSV):\r\n", "") +
                "\r\nDepois de importar, o WebAccess oferece apagar o arquivo, que guarda as senhas sem proteção. As senhas ficam no cofre protegido do WebAccess e são preenchidas com Ctrl+Alt+Shift+S." +
                "\r\n\r\nCOOKIES (para continuar conectado nos sites): Os navegadores não exportam cookies sozinhos e os guardam criptografados. Para trazê-los, instale no outro navegador uma extensão de cookies, como a Cookie-Editor, e use nela Exportar, no formato JSON ou Netscape (cookies.txt). Se preferir não importar, basta entrar de novo nos sites no WebAccess.");
            // A summary line is added only when the vault import reports success.
            importarSenhas.Click += delegate { if (CofreSenhas.ImportarComDialogo(this)) Feito("senhas importadas"); };
            importarCookies.Click += delegate { ImportarCookies(); };
            Adicionar("Senhas e cookies", "Leia a explicação com as setas e use os botões para escolher os arquivos exportados. Se não quiser, apenas avance.", Coluna(guia, LinhaBotoes(importarSenhas, importarCookies)), importarSenhas, null);

            // 4) Pasta de downloads
            pastaDownloads.Text = cfg.PastaDeDownloads;
            perguntarSalvar.Checked = cfg.PerguntarOndeSalvar;
            // The dialog starts at the typed path; choosing a folder only updates the text box,
            // and nothing is saved until AplicarDownloads runs on leaving the step forward.
            procurarPasta.Click += delegate {
                using (FolderBrowserDialog dialogo = new FolderBrowserDialog { Description = "Pasta para salvar os downloads", SelectedPath = pastaDownloads.Text })
                    if (dialogo.ShowDialog(this) == DialogResult.OK) { pastaDownloads.Text = dialogo.SelectedPath; App.Atual.Anunciar("Pasta escolhida: " + dialogo.SelectedPath, true); }
            };
            Adicionar("Pasta de downloads", "Os arquivos baixados vão para esta pasta. Digite o caminho ou use Procurar.",
                Coluna(Rotulo("Pasta de do&wnloads:"), LinhaBotoes(pastaDownloads, procurarPasta), perguntarSalvar), pastaDownloads, AplicarDownloads);

            // 5) Voz e ajuda guiada
            try { vozes = App.Atual.Fala != null ? App.Atual.Fala.Output.Voices() : new FalaNativa.SpeechVoice[0]; }
            catch (Exception) { vozes = new FalaNativa.SpeechVoice[0]; }
            // Set while the controls are filled, so AplicarVoz returns early instead of saving
            // partial values.
            carregandoVoz = true;
            voz.Items.Add("Voz padrão do Windows");
            foreach (FalaNativa.SpeechVoice item in vozes) voz.Items.Add(item.Name);
            // Entry 0 is the Windows default, so vozes[i] sits at combo index i+1; for example a
            // stored Id matching vozes[2] selects index 3, and no match (-1) selects 0.
            int indice = Array.FindIndex(vozes, v => string.Equals(v.Id, cfg.Fala.Voice, StringComparison.OrdinalIgnoreCase));
            voz.SelectedIndex = indice < 0 ? 0 : indice + 1;
            // Clamped to the control ranges, because setting Value outside Minimum and Maximum
            // throws; a stored rate of 15 becomes 10.
            velocidade.Value = Math.Max(-10, Math.Min(10, cfg.Fala.Rate));
            tonalidade.Value = Math.Max(-5, Math.Min(5, cfg.Fala.Pitch));
            usarFala.Checked = cfg.Fala.Enabled;
            // With a screen reader active the box is disabled, and AplicarFalaLigada then only
            // saves the voice settings.
            usarFala.Enabled = !leitor;
            carregandoVoz = false;
            // Changes apply immediately; only a new voice selection passes true, so the speech
            // output is reset just in that case.
            voz.SelectedIndexChanged += delegate { AplicarVoz(true); };
            velocidade.ValueChanged += delegate { AplicarVoz(false); };
            tonalidade.ValueChanged += delegate { AplicarVoz(false); };
            testarVoz.Click += delegate { TestarVoz(); };
            string avisoLeitor = leitor ? " Um leitor de telas está ativo, então a fala nativa fica desligada para não falar junto com ele; a voz escolhida aqui vale quando você usar o WebAccess sem o leitor." : "";
            // A disabled checkbox cannot take focus, so with a screen reader the voice list gets
            // first focus instead.
            Adicionar("Fala nativa", "A fala nativa é a voz do próprio WebAccess, para usar sem leitor de telas. Escolha a voz, a velocidade e a tonalidade e use Testar a voz para ouvir." + avisoLeitor,
                Coluna(usarFala, Rotulo("&Voz:"), voz, Rotulo("Vel&ocidade (-10 a 10):"), velocidade, Rotulo("To&nalidade (-5 a 5):"), tonalidade, testarVoz), leitor ? (Control)voz : usarFala, AplicarFalaLigada);
            usarAjuda.Checked = cfg.Ajuda.Enabled;
            Adicionar("Ajuda guiada", "A ajuda guiada acompanha o foco e explica, em cada controle, como interagir e quais teclas de atalho valem ali. Funciona com a fala nativa e com o NVDA ou o JAWS. F12 abre o treinamento de teclas.",
                Coluna(usarAjuda), usarAjuda, AplicarAjuda);
            TextBox fim = Explicacao("");
            Adicionar("Tudo pronto", "Confira o resumo e ative Concluir.", Coluna(fim), fim, null);
            // The summary is rebuilt each time the last step becomes visible, so it reflects steps
            // redone after going back.
            etapas[etapas.Count - 1].Conteudo.VisibleChanged += delegate { if (etapas[etapas.Count - 1].Conteudo.Visible) fim.Text = Resumo(); };
            // Hints are registered only when the guided help object exists.
            if (App.Atual.Ajuda != null)
            {
                App.Atual.Ajuda.SetHint(perfis, "Escolha com as setas o navegador e o perfil. Tab vai às opções e ao botão Importar agora.");
                App.Atual.Ajuda.SetHint(importar, "Enter ou Espaço importa o que estiver marcado. Ao terminar, você ouve o resumo.");
                App.Atual.Ajuda.SetHint(voz, "Setas escolhem a voz; a mudança vale na hora. Tab vai à velocidade, à tonalidade e ao botão Testar a voz.");
                App.Atual.Ajuda.SetHint(avancar, "Enter ou Espaço aplica esta etapa e vai à próxima.");
                App.Atual.Ajuda.SetHint(voltar, "Volta à etapa anterior.");
            }
        }

        private readonly ListBox perfis = new ListBox { Height = 120, IntegralHeight = false, AccessibleName = "Navegador e perfil de onde importar" };
        private readonly CheckBox impFavoritos = Caixa("&Favoritos", true), impHistorico = Caixa("&Histórico de navegação", true), impPreferencias = Caixa("&Página inicial e pasta de downloads do navegador", true);
        private readonly Button importar = Botao("&Importar agora", null);
        private readonly Label resultadoImportacao = new Label { AutoSize = true, MaximumSize = new Size(700, 0) };
        private readonly Button importarSenhas = Botao("Importar &senhas de um arquivo CSV...", null), importarCookies = Botao("Importar c&ookies de um arquivo...", null);

        private readonly TextBox pastaDownloads = new TextBox { Width = 460, AccessibleName = "Pasta de downloads" };
        private readonly Button procurarPasta = Botao("&Procurar...", null);
        private readonly CheckBox perguntarSalvar = Caixa("Perguntar &onde salvar cada arquivo", false);

        private readonly CheckBox usarFala = Caixa("&Usar a fala nativa (F2 liga e desliga a qualquer momento)", false);
        private readonly ComboBox voz = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, AccessibleName = "Voz" };
        private readonly NumericUpDown velocidade = new NumericUpDown { Minimum = -10, Maximum = 10, Width = 100, AccessibleName = "Velocidade, de menos 10 a 10" };
        private readonly NumericUpDown tonalidade = new NumericUpDown { Minimum = -5, Maximum = 5, Width = 100, AccessibleName = "Tonalidade, de menos 5 a 5" };
        private readonly Button testarVoz = Botao("&Testar a voz", null);
        private readonly CheckBox usarAjuda = Caixa("Ligar a a&juda guiada (F4 liga e desliga a qualquer momento)", false);
        private FalaNativa.SpeechVoice[] vozes = new FalaNativa.SpeechVoice[0];
        private FalaNativa.SapiSpeechOutput vozDeTeste;
        private bool carregandoVoz;

        /// <summary>
        /// The accessible name drops the mnemonic marker, so "&amp;Favoritos" is read as
        /// "Favoritos".
        /// </summary>
        private static CheckBox Caixa(string texto, bool marcada) { return new CheckBox { Text = texto, AutoSize = true, Checked = marcada, AccessibleName = texto.Replace("&", "") }; }

        private static TextBox Explicacao(string texto)
        {
            // Read-only, but TabStop keeps it reachable with Tab so the text can be read line by
            // line with the arrows.
            return new TextBox { Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Text = texto, Width = 700, Height = 230, AccessibleName = "Explicação", TabStop = true };
        }

        private static Control Coluna(params Control[] controles)
        {
            // A top-down column without wrapping, docked to the top, so its height grows with its
            // content and the area scrolls.
            FlowLayoutPanel coluna = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top };
            // Each child gets the same margin; a control passed here is moved into this panel.
            foreach (Control controle in controles) { controle.Margin = new Padding(3, 4, 3, 4); coluna.Controls.Add(controle); }
            return coluna;
        }

        private static Control LinhaBotoes(params Control[] controles)
        {
            FlowLayoutPanel linha = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true };
            foreach (Control controle in controles) linha.Controls.Add(controle);
            return linha;
        }

        /// <summary>
        /// The content is hidden and added to the area once; Mostrar only toggles Visible. aoSair
        /// may be null for steps that apply nothing.
        /// </summary>
        private void Adicionar(string nome, string explicacao, Control conteudo, Control primeiroFoco, Action aoSair)
        {
            conteudo.Visible = false;
            area.Controls.Add(conteudo);
            etapas.Add(new Etapa { Titulo = nome, Explicacao = explicacao, Conteudo = conteudo, PrimeiroFoco = primeiroFoco, AoSair = aoSair });
        }

        private void SairDaEtapa()
        {
            if (atual < 0 || atual >= etapas.Count) return;
            // A failing apply action is logged instead of thrown, so navigation continues.
            if (etapas[atual].AoSair != null) try { etapas[atual].AoSair(); } catch (Exception ex) { App.RegistrarErro(ex); }
        }

        private void Mostrar(int indice)
        {
            // Out-of-range requests, such as going back from the first step, do nothing.
            if (indice < 0 || indice >= etapas.Count) return;
            // Only forward moves apply the current step; going back leaves whatever was already
            // applied.
            if (indice > atual) SairDaEtapa();
            if (atual >= 0) etapas[atual].Conteudo.Visible = false;
            atual = indice;
            Etapa etapa = etapas[atual];
            etapa.Conteudo.Visible = true;
            // With the seven steps built here, the third reads "Etapa 3 de 7: Senhas e cookies".
            titulo.Text = "Etapa " + (atual + 1) + " de " + etapas.Count + ": " + etapa.Titulo;
            titulo.AccessibleName = titulo.Text;
            voltar.Enabled = atual > 0;
            // Only the last step shows Concluir and makes it the AcceptButton, so there Enter
            // finishes; on other steps Enter acts on the focused control.
            avancar.Visible = atual < etapas.Count - 1;
            concluir.Visible = atual == etapas.Count - 1;
            AcceptButton = atual == etapas.Count - 1 ? (IButtonControl)concluir : null;
            (etapa.PrimeiroFoco ?? avancar).Focus();
            string aviso = titulo.Text + ". " + etapa.Explicacao;
            // Foco e atualização podem chegar juntos à fala; a pequena espera garante que este aviso saia por último.
            Timer espera = new Timer { Interval = 350 };
            // Each call uses its own WinForms timer, run on the UI thread, which stops and
            // disposes itself on the first tick; IsDisposed prevents speaking after the form is
            // gone.
            espera.Tick += delegate { espera.Stop(); espera.Dispose(); if (!IsDisposed) Falar(aviso, false); };
            espera.Start();
        }

        private void Falar(string texto, bool interromper)
        {
            // Native speech is used when active; otherwise the notifier is tried, and its errors
            // are ignored.
            if (App.Atual.FalaAtiva) App.Atual.Fala.Say(texto, interromper);
            else try { notificador.Notify(texto, interromper, "WebAccess.Assistente"); } catch (Exception) { }
        }

        /// <summary>
        /// Exact duplicates are skipped, so repeating an action adds no new summary line.
        /// </summary>
        private void Feito(string item) { if (!feito.Contains(item)) feito.Add(item); }

        private async Task Importar()
        {
            // Null for the placeholder string, which ends the import here.
            PerfilNavegador perfil = perfis.SelectedItem as PerfilNavegador;
            if (perfil == null) return;
            // Nothing checked: the message is spoken and the button stays enabled.
            if (!impFavoritos.Checked && !impHistorico.Checked && !impPreferencias.Checked) { Falar("Marque o que deseja importar.", true); return; }
            importar.Enabled = false;
            Falar("Importando de " + perfil + ". Aguarde...", true);
            System.Collections.Generic.List<string> partes = new System.Collections.Generic.List<string>();
            try
            {
                if (impFavoritos.Checked)
                {
                    // UltimosRepetidos is read right after this call; 12 imported with 3 already
                    // present gives "12 favoritos (3 já existiam)".
                    int total = Importador.ImportarFavoritos(perfil);
                    partes.Add(total + " favoritos" + (Importador.UltimosRepetidos > 0 ? " (" + Importador.UltimosRepetidos + " já existiam)" : ""));
                    Feito("favoritos importados de " + perfil);
                }
                if (impHistorico.Checked)
                { System.Collections.Generic.List<ItemHistorico> lidos = null; int total = await Task.Run(() => JanelaImportar.ContarHistorico(perfil, out lidos)); if (lidos != null) App.Atual.Dados.ImportarHistorico(lidos); partes.Add(total + " páginas do histórico"); Feito("histórico importado de " + perfil); }
                if (impPreferencias.Checked)
                {
                    PreferenciasNavegador.Preferencias pref = PreferenciasNavegador.Ler(perfil);
                    // The home page goes straight into the config, while the downloads folder only
                    // fills the text box and is saved when the downloads step is left forward.
                    if (!string.IsNullOrEmpty(pref.PaginaInicial)) { App.Atual.Config.PaginaInicial = pref.PaginaInicial; partes.Add("página inicial " + pref.PaginaInicial); Feito("página inicial: " + pref.PaginaInicial); }
                    if (!string.IsNullOrEmpty(pref.PastaDownloads)) { pastaDownloads.Text = pref.PastaDownloads; partes.Add("pasta de downloads " + pref.PastaDownloads); }
                    if (string.IsNullOrEmpty(pref.PaginaInicial) && string.IsNullOrEmpty(pref.PastaDownloads)) partes.Add("o navegador usa a página inicial e a pasta de downloads padrão");
                    // Called whenever preferences were requested, even when nothing was found.
                    App.Atual.ConfiguracoesAlteradas(false);
                }
                // Example result: "Importado: 12 favoritos; 340 páginas do histórico."
                resultadoImportacao.Text = "Importado: " + string.Join("; ", partes.ToArray()) + ".";
            }
            catch (Exception ex) { resultadoImportacao.Text = "A importação falhou: " + ex.Message; }
            resultadoImportacao.AccessibleName = resultadoImportacao.Text;
            // Re-enabled after both success and failure, so the import can be repeated.
            importar.Enabled = true;
            Falar(resultadoImportacao.Text + " Avançar vai à próxima etapa.", true);
        }

        private void ImportarCookies()
        {
            // Cookies go through the CookieManager of the first non-anonymous window whose current
            // tab has a Nucleo.
            Guia guia = App.Atual.Janelas.Where(j => !j.Anonima).Select(j => j.GuiaAtual).FirstOrDefault(g => g != null && g.Nucleo != null);
            if (guia == null) { Dialogos.Erro(this, "Abra uma janela normal (não anônima) do WebAccess para importar os cookies.", "Importar cookies"); return; }
            using (OpenFileDialog dialogo = new OpenFileDialog { Title = "Importar cookies exportados", Filter = "Cookies exportados (*.json;*.txt;*.csv)|*.json;*.txt;*.csv|Todos os arquivos (*.*)|*.*" })
                if (dialogo.ShowDialog(this) == DialogResult.OK)
                    try
                    {
                        // InvalidDataException is shown with its own message; any other exception
                        // is also logged.
                        int total = ImportadorCookies.Importar(dialogo.FileName, guia.Nucleo.CookieManager);
                        // Singular or plural by count: 1 gives "1 cookie importado.", 5 gives "5
                        // cookies importados."
                        string msg = total + (total == 1 ? " cookie importado." : " cookies importados.") + " Recarregue os sites abertos para entrar com eles.";
                        Falar(msg, true); Feito(total + " cookies importados");
                        // The file is deleted only if the user answers Yes; a failed delete is
                        // reported and the import still counts.
                        if (Dialogos.Perguntar(this, msg + "\r\n\r\nO arquivo exportado dá acesso às suas contas nos sites, sem proteção. Deseja apagá-lo agora?\r\n" + dialogo.FileName, "Importar cookies") == DialogResult.Yes)
                            try { System.IO.File.Delete(dialogo.FileName); Falar("Arquivo apagado.", true); } catch (Exception ex) { Dialogos.Erro(this, "Não foi possível apagar o arquivo: " + ex.Message, "Importar cookies"); }
                    }
                    catch (System.IO.InvalidDataException ex) { Dialogos.Erro(this, ex.Message, "Importar cookies"); }
                    catch (Exception ex) { App.RegistrarErro(ex); Dialogos.Erro(this, "Não foi possível importar os cookies: " + ex.Message, "Importar cookies"); }
        }

        private void AplicarDownloads()
        {
            Configuracoes cfg = App.Atual.Config;
            string pasta = pastaDownloads.Text.Trim();
            // A missing folder is created; if that fails the path is cleared.
            if (pasta.Length > 0 && !System.IO.Directory.Exists(pasta)) try { System.IO.Directory.CreateDirectory(pasta); } catch (Exception) { pasta = ""; }
            // An empty path, a failed creation, or the default folder (compared ignoring case) are
            // all stored as an empty string.
            cfg.PastaDownloads = pasta.Length == 0 || string.Equals(pasta, Pastas.DownloadsPadrao, StringComparison.OrdinalIgnoreCase) ? "" : pasta;
            cfg.PerguntarOndeSalvar = perguntarSalvar.Checked;
            App.Atual.ConfiguracoesAlteradas(false);
            // The summary reads PastaDeDownloads after the write above.
            Feito("downloads em " + cfg.PastaDeDownloads);
        }

        private string VozEscolhida()
        {
            // Combo index minus one gives the voice position; the default entry, or a position
            // outside vozes, returns an empty Id.
            int posicao = voz.SelectedIndex - 1;
            return posicao < 0 || posicao >= vozes.Length ? "" : vozes[posicao].Id;
        }

        private void AplicarVoz(bool trocouVoz)
        {
            if (carregandoVoz) return;
            Configuracoes cfg = App.Atual.Config;
            // The config is updated first, so both save paths below write the new values.
            cfg.Fala.Voice = VozEscolhida(); cfg.Fala.Rate = (int)velocidade.Value; cfg.Fala.Pitch = (int)tonalidade.Value;
            // With a speech controller whose activation was already asked, saving goes through it,
            // and the output is reset only on a voice change; otherwise the general settings are
            // saved.
            if (App.Atual.Fala != null && cfg.Fala.ActivationAsked) { if (trocouVoz) App.Atual.Fala.Output.Reset(); App.Atual.Fala.Save(); }
            else App.Atual.SalvarConfiguracoes();
            // Each distinct combination of voice, rate and pitch produces a different string and
            // so its own summary line.
            Feito("voz: " + (voz.SelectedIndex > 0 ? voz.Text : "padrão do Windows") + ", velocidade " + velocidade.Value + ", tonalidade " + tonalidade.Value);
        }

        private void TestarVoz()
        {
            // The test is refused while a screen reader runs, matching the disabled native speech
            // option.
            if (FalaNativa.WinFormsSpeechController.ScreenReaderActive()) { Falar("Há um leitor de telas ativo; feche-o para ouvir a fala nativa.", true); return; }
            if (App.Atual.Fala != null) App.Atual.Fala.StopSpeech();
            // A separate SAPI output, created on first test, reused afterwards and disposed in
            // OnFormClosed.
            if (vozDeTeste == null) vozDeTeste = new FalaNativa.SapiSpeechOutput();
            string nome = voz.SelectedIndex > 0 ? "voz " + voz.Text : "voz padrão do Windows";
            // When Speak returns false the test output is reset and an error is shown.
            if (!vozDeTeste.Speak("Olá! Esta é a " + nome + ", na velocidade " + velocidade.Value + " e tonalidade " + tonalidade.Value + ".", VozEscolhida(), (int)velocidade.Value, (int)tonalidade.Value, true))
            { vozDeTeste.Reset(); Dialogos.Erro(this, "Não foi possível usar essa voz. Escolha outra.", "WebAccess"); }
        }

        private void AplicarFalaLigada()
        {
            // Voice settings are saved first, even when the checkbox below cannot be applied.
            AplicarVoz(false);
            Configuracoes cfg = App.Atual.Config;
            // With a screen reader active (box disabled) or no speech controller, the step ends
            // after saving the voice.
            if (!usarFala.Enabled || App.Atual.Fala == null) return;
            cfg.Fala.ActivationAsked = true;
            // AlternarFala is called only when the checkbox differs from the current state.
            if (usarFala.Checked != cfg.Fala.Enabled) App.Atual.AlternarFala();
            App.Atual.Fala.Save();
            Feito(usarFala.Checked ? "fala nativa ligada" : "fala nativa desligada");
        }

        private void AplicarAjuda()
        {
            Configuracoes cfg = App.Atual.Config;
            // Both flags are set whatever the choice, recording that the question was answered.
            cfg.AjudaPerguntada = true; cfg.Ajuda.Initialized = true;
            // The help object changes the state itself when it exists and the choice differs;
            // otherwise only the config value is written.
            if (App.Atual.Ajuda != null && usarAjuda.Checked != cfg.Ajuda.Enabled) App.Atual.Ajuda.SetEnabled(usarAjuda.Checked);
            else cfg.Ajuda.Enabled = usarAjuda.Checked;
            App.Atual.SalvarConfiguracoes();
            Feito(usarAjuda.Checked ? "ajuda guiada ligada" : "ajuda guiada desligada");
        }

        private string Resumo()
        {
            // With nothing recorded, the summary explains how to return instead of listing
            // changes.
            if (feito.Count == 0) return "Nada foi alterado. Você pode voltar às etapas anteriores ou usar o assistente depois, no menu Ferramentas.";
            return "O que foi feito:\r\n- " + string.Join("\r\n- ", feito.ToArray()) + "\r\n\r\nTudo pode ser mudado depois em Ferramentas, Configurações. F1 abre a documentação e F12 o treinamento de teclas.";
        }

        private void Concluir()
        {
            // Marked only here; closing with Cancel leaves the flag unchanged.
            App.Atual.Config.AssistenteOferecido = true;
            App.Atual.SalvarConfiguracoes();
            App.Atual.Anunciar("Assistente concluído. Bom uso do WebAccess!", true);
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the test voice created by TestarVoz, if one was made.
            if (vozDeTeste != null) { vozDeTeste.Dispose(); vozDeTeste = null; }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// One wizard step: its title, spoken explanation, content panel, first control to focus,
        /// and optional action run when leaving it forward.
        /// </summary>
        private sealed class Etapa
        {
            public string Titulo;
            public string Explicacao;
            public Control Conteudo;
            public Control PrimeiroFoco;
            public Action AoSair;
        }
    }
}
