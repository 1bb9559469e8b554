/*
 * Builds a tabbed settings dialog over the shared Configuracoes object taken from
 * App.Atual.Config. The constructor has the five Montar methods lay out controls through the
 * private Grade table, and then Carregar copies every stored value into those controls. OK and
 * Aplicar both call Aplicar, which copies the values back, notifies App.Atual through
 * ConfiguracoesAlteradas and re-themes the window. Some buttons act at once instead of waiting for
 * Aplicar: password import and export, removing site permissions, forgetting never-save sites,
 * removing the local AI, and Restaurar, which resets the shared object in place by reflection and
 * closes the dialog. Local model names load asynchronously once the window is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WebAccess
{
    // Janela de configurações com guias: Geral, Acessibilidade, Privacidade,
    // Segurança e Avançado.
    internal sealed class JanelaConfiguracoes : FormularioBase
    {
        /// <summary>
        /// This is the shared settings instance, not a copy. Carregar reads it, Aplicar and several
        /// button handlers write to it directly, and Restaurar overwrites its properties in place,
        /// so every other holder of the same reference sees each change.
        /// </summary>
        private readonly Configuracoes cfg = App.Atual.Config;
        private readonly TabControl guias = new TabControl { Dock = DockStyle.Fill, AccessibleName = "Grupos de configurações" };

        // Geral
        private readonly TextBox paginaInicial = new TextBox();
        /// <summary>
        /// The three radio buttons share one panel inside the GroupBox built in MontarGeral, so
        /// checking one unchecks the others. Carregar and Aplicar map them, in this order, to
        /// cfg.AoAbrir values 0, 1 and 2.
        /// </summary>
        private readonly RadioButton abrirInicial = new RadioButton { Text = "Abrir a página &inicial", AutoSize = true };
        private readonly RadioButton abrirSessao = new RadioButton { Text = "&Restaurar as guias da última sessão", AutoSize = true };
        private readonly RadioButton abrirBranco = new RadioButton { Text = "Abrir uma página em &branco", AutoSize = true };
        /// <summary>
        /// Filled from Buscadores.Nomes. Carregar and Aplicar use its index against the parallel
        /// array Buscadores.Modelos, so both arrays must keep the same order.
        /// </summary>
        private readonly ComboBox buscador = Lista();
        private readonly TextBox pastaDownloads = new TextBox();
        private readonly CheckBox perguntarSalvar = Caixa("Perguntar onde salvar cada &download");
        /// <summary>
        /// MontarGeral adds the items in a fixed order, and the selected index is stored as
        /// cfg.FrequenciaAtualizacoes. Index 0, "Nunca", also turns cfg.VerificarAtualizacoes off.
        /// </summary>
        private readonly ComboBox frequenciaAtualizacoes = Lista();

        // Aparência
        private readonly ComboBox tema = Lista();
        /// <summary>
        /// Font size in points, from 9 to 20. Aplicar converts the decimal value to float for
        /// cfg.TamanhoFonte, and Carregar needs the stored size to lie within this range because
        /// NumericUpDown.Value rejects values outside Minimum and Maximum.
        /// </summary>
        private readonly NumericUpDown fonte = Numero(9, 20, 1);
        private readonly NumericUpDown zoomPadrao = Numero(25, 500, 10);
        private readonly CheckBox barraFavoritos = Caixa("Mostrar a barra de &favoritos");
        private readonly CheckBox confirmarFechar = Caixa("Confirmar antes de fechar uma janela com várias &guias");

        // Acessibilidade
        private readonly CheckBox falaLigada = Caixa("&Fala nativa ligada (F2)");
        /// <summary>
        /// The first item is always the Windows default voice, so combo item i + 1 matches
        /// vozes[i]; see Carregar and VozEscolhida.
        /// </summary>
        private readonly ComboBox voz = Lista();
        /// <summary>
        /// Ranges from -10 to 10, matching the hint in RegistrarDicas, where zero is the voice's
        /// normal rate.
        /// </summary>
        private readonly NumericUpDown velocidade = Numero(-10, 10, 1);
        private readonly NumericUpDown tonalidade = Numero(-5, 5, 1);
        /// <summary>
        /// Holds the voices reported by the running speech output and is filled once in Carregar.
        /// It stays empty when there is no speech object or listing fails, which leaves only the
        /// default entry in the combo.
        /// </summary>
        private FalaNativa.SpeechVoice[] vozes = new FalaNativa.SpeechVoice[0];
        private readonly CheckBox ecoPalavras = Caixa("Falar a &palavra completa ao digitar espaço");
        private readonly CheckBox perguntarFala = Caixa("Ao abrir, pe&rguntar se deseja ligar a fala nativa (quando estiver desligada e sem leitor de telas)");
        private readonly CheckBox corretor = Caixa("Usar o corretor ortográfico nos campos das páginas: som quando uma palavra está errada; sugestões com Shift+F10 ou a tecla Aplicações");
        private readonly CheckBox corretorNvda = Caixa("Com o NVDA aberto, usar também o corretor do WebAccess (o NVDA tem complemento próprio)");
        private readonly CheckBox perguntarCorretorNvda = Caixa("Com o NVDA aberto e o corretor do WebAccess desligado para ele, perguntar ao abrir");
        private readonly CheckBox perguntarAjuda = Caixa("Ao abrir, perguntar se deseja ligar a aj&uda guiada (quando estiver desligada e sem leitor de telas)");
        private readonly CheckBox ecoPaginas = Caixa("Falar os &caracteres digitados nas páginas");
        private readonly CheckBox ajudaLigada = Caixa("A&juda guiada ligada (F4)");
        /// <summary>
        /// Milliseconds from 100 to 5000 in steps of 50, copied to cfg.Ajuda.DelayMilliseconds by
        /// Aplicar.
        /// </summary>
        private readonly NumericUpDown esperaAjuda = Numero(100, 5000, 50);
        private readonly CheckBox dicasGenericas = Caixa("Orientações &genéricas para controles comuns");
        private readonly CheckBox navegacaoRapida = Caixa("Usar o modo de &navegação nas páginas: letras navegam como no NVDA; Insert+Espaço alterna com o modo de edição");
        private readonly CheckBox anunciarCarregamento = Caixa("&Anunciar quando a página terminar de carregar");
        private readonly CheckBox lerAoCarregar = Caixa("&Ler a página automaticamente ao carregar");
        /// <summary>
        /// Uses DropDown rather than DropDownList so a model name can be typed even when it is not
        /// in the list loaded by CarregarModelosAsync. Aplicar stores the trimmed text.
        /// </summary>
        private readonly ComboBox modeloPrincipal = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        private readonly ComboBox modeloReserva = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        /// <summary>
        /// Seconds allowed per model, from 30 to 900, stored as cfg.TempoLimiteIa.
        /// </summary>
        private readonly NumericUpDown tempoIa = Numero(30, 900, 10);
        private readonly ComboBox nivelDescricao = Lista();
        private readonly CheckBox lerDescricaoInteira = Caixa("Ler a descrição inteira assim que ela aparecer");
        private readonly CheckBox lerRespostasIa = Caixa("Ler sozinho as respostas das IAs de chat: ChatGPT, Claude, Gemini e Copilot (Ctrl+Alt+Shift+R)");
        private readonly CheckBox falarLegendas = Caixa("Falar as legendas dos vídeos, com a voz nativa ou o leitor de telas (Ctrl+F6)");
        private readonly CheckBox prepararIa = Caixa("Preparar a IA ao abrir o WebAccess (primeira descrição mais rápida)");
        /// <summary>
        /// A zero height in MaximumSize makes the auto-sized label wrap at 560 pixels wide while
        /// growing in height as needed.
        /// </summary>
        private readonly Label situacaoIa = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0) };

        // IA para descrição de imagens
        private readonly ComboBox modoDescricao = Lista();
        /// <summary>
        /// Masked with the system password character. The key is read and written through
        /// ChaveGemini rather than through a cfg property.
        /// </summary>
        private readonly TextBox chaveGemini = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox modeloOnline = new TextBox();
        private readonly CheckBox consentimentoOnline = Caixa("Autorizo enviar as imagens ao Google para descrição (necessário para a IA on-line)");
        private readonly Label estadoIaLocal = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0) };
        private readonly Button instalarIa = Botao("&Baixar e instalar a IA local...");
        /// <summary>
        /// Enabled only when AtualizarEstadoIa finds files installed by the user.
        /// </summary>
        private readonly Button removerIa = Botao("E&xcluir a IA local");

        // Privacidade
        private readonly ComboBox rastreamento = Lista();
        private readonly CheckBox naoRastrear = Caixa("Enviar os sinais \"não rastrear\" e \"controle global de privacidade\" (pode deixar as páginas um pouco mais lentas)");
        private readonly CheckBox salvarHistorico = Caixa("Guardar o &histórico de navegação");
        private readonly CheckBox limparAoSair = Caixa("&Limpar cookies, cache e histórico ao fechar o WebAccess");
        /// <summary>
        /// Each permission combo lists Perguntar, Permitir and Bloquear, and its index is stored
        /// unchanged in the matching cfg.Perm property.
        /// </summary>
        private readonly ComboBox permCamera = ListaPermissao();
        private readonly ComboBox permMicrofone = ListaPermissao();
        private readonly ComboBox permLocalizacao = ListaPermissao();
        private readonly ComboBox permNotificacoes = ListaPermissao();
        private readonly ComboBox permArea = ListaPermissao();
        /// <summary>
        /// Holds ItemPermissao wrappers around the entries of cfg.PermissoesSites, or a single
        /// plain string when that list is empty; see PreencherPermissoes.
        /// </summary>
        private readonly ListBox permissoesSites = new ListBox { Height = 140, IntegralHeight = false };
        private readonly CheckBox preencherSenhas = Caixa("Preencher nos sites o &usuário e a senha importados (Ctrl+Alt+Shift+S)");
        private readonly Label estadoSenhas = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(760, 0) };
        private readonly Button importarSenhas = Botao("&Importar senhas de um arquivo CSV...");
        private readonly Button gerenciarSenhas = Botao("&Gerenciar senhas salvas...");
        private readonly Button exportarSenhas = Botao("E&xportar senhas para CSV...");
        /// <summary>
        /// Turning this off first requires confirming the Windows identity; see the CheckedChanged
        /// handler in MontarPrivacidade.
        /// </summary>
        private readonly CheckBox exigirVerificacao = Caixa("Pedir o PIN, a &digital ou a senha do Windows antes de preencher, copiar ou exportar senhas");

        // Segurança
        private readonly CheckBox smartScreen = Caixa("Proteger contra sites e downloads perigosos (Microsoft Defender SmartScreen)");
        private readonly CheckBox avisarHttp = Caixa("Avisar ao abrir páginas com &conexão não segura (HTTP)");
        private readonly CheckBox bloquearPopups = Caixa("&Bloquear janelas pop-up não solicitadas");
        private readonly CheckBox salvarSenhas = Caixa("Oferecer para &salvar senhas (pergunta numa janela do WebAccess)");
        /// <summary>
        /// Acts as soon as it is clicked, clearing cfg.SitesSemSalvarSenha without waiting for OK
        /// or Aplicar.
        /// </summary>
        private readonly Button esquecerNunca = Botao("Esquecer os sites marcados como \"&Nunca salvar\"");
        private readonly CheckBox preenchimento = Caixa("&Preenchimento automático de formulários");
        private readonly CheckBox confirmarExecutaveis = Caixa("Confirmar antes de baixar &programas e scripts");

        // Avançado
        private readonly CheckBox devtools = Caixa("Permitir as &ferramentas do desenvolvedor (Ctrl+Shift+I)");
        /// <summary>
        /// Aplicar compares this box, proxy and argumentos against cfg before writing them, to
        /// decide the flag it passes to ConfiguracoesAlteradas.
        /// </summary>
        private readonly CheckBox aceleracao = Caixa("Usar &aceleração de hardware (exige reiniciar)");
        private readonly TextBox agente = new TextBox();
        private readonly TextBox proxy = new TextBox();
        private readonly TextBox argumentos = new TextBox();
        /// <summary>
        /// A separate speech output used only by TestarVoz. It is created on the first test and
        /// disposed in OnFormClosed.
        /// </summary>
        private FalaNativa.SapiSpeechOutput? vozDeTeste;

        /// <summary>
        /// abaInicial picks the tab shown first. The pages are built before Carregar so every
        /// control exists when it is filled, and hints are registered last for the same reason.
        /// </summary>
        public JanelaConfiguracoes(int abaInicial)
        {
            Text = "Configurações do WebAccess";
            ClientSize = new System.Drawing.Size(880, 640);
            MinimumSize = new System.Drawing.Size(640, 480);
            MaximizeBox = true;

            // The order of the pages here fixes the indexes that abaInicial refers to: 0 Geral, 1
            // Acessibilidade, 2 Privacidade, 3 Segurança, 4 Avançado.
            guias.TabPages.Add(Pagina("Geral", MontarGeral()));
            guias.TabPages.Add(Pagina("Acessibilidade", MontarAcessibilidade()));
            guias.TabPages.Add(Pagina("Privacidade", MontarPrivacidade()));
            guias.TabPages.Add(Pagina("Segurança", MontarSeguranca()));
            guias.TabPages.Add(Pagina("Avançado", MontarAvancado()));

            Button ok = Botao("OK"); ok.Tag = "primaria";
            // Cancel closes through its DialogResult without calling Aplicar. Actions already
            // taken by the immediate buttons in the pages stay done.
            Button cancelar = Botao("Cancelar"); cancelar.DialogResult = DialogResult.Cancel;
            Button aplicar = Botao("&Aplicar");

            Controls.Add(guias);
            Controls.Add(Rodape(ok, cancelar, aplicar));
            AcceptButton = ok;
            CancelButton = cancelar;

            // OK applies first and then sets DialogResult, which closes a modal dialog. Aplicar
            // only applies and announces, leaving the window open.
            ok.Click += (_, _) => { Aplicar(); DialogResult = DialogResult.OK; };
            aplicar.Click += (_, _) => { Aplicar(); App.Atual.Anunciar("Configurações aplicadas.", true); };

            // Carregar runs after every Montar method has attached its handlers. Setting
            // exigirVerificacao.Checked here can therefore raise its CheckedChanged handler, which
            // returns at once because the box ends up checked or unchanged.
            Carregar();
            // Clamped into 0..4 so an out-of-range request still opens a valid tab: 7 opens
            // Avançado and -3 opens Geral.
            guias.SelectedIndex = Math.Max(0, Math.Min(abaInicial, guias.TabCount - 1));
            // Model loading waits until the window is shown, so the dialog opens without waiting
            // on the local AI. CarregarModelosAsync fills the model combos when its query returns.
            Shown += (_, _) =>
            {
                guias.Focus();
                CarregarModelosAsync();
            };
            RegistrarDicas();
        }

        /// <summary>
        /// DropDownList limits the combo to its items, so SelectedIndex is the only value read from
        /// it, and -1 means nothing is selected.
        /// </summary>
        private static ComboBox Lista()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        }

        /// <summary>
        /// AccessibleName drops every ampersand, so "&amp;Fala nativa ligada (F2)" is read as "Fala
        /// nativa ligada (F2)" without the mnemonic marker.
        /// </summary>
        private static CheckBox Caixa(string texto)
        {
            return new CheckBox { Text = texto, AutoSize = true, AccessibleName = texto.Replace("&", "") };
        }

        /// <summary>
        /// Returns a spinner 120 pixels wide, limited to min..max and stepping by passo.
        /// </summary>
        private static NumericUpDown Numero(int min, int max, int passo)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Increment = passo, Width = 120 };
        }

        /// <summary>
        /// Item order is the value stored for each permission: 0 Perguntar, 1 Permitir, 2 Bloquear.
        /// </summary>
        private static ComboBox ListaPermissao()
        {
            ComboBox c = Lista();
            c.Items.AddRange(new object[] { "Perguntar", "Permitir", "Bloquear" });
            return c;
        }

        /// <summary>
        /// AutoScroll lets a page whose content is taller than the window scroll instead of being
        /// clipped.
        /// </summary>
        private static TabPage Pagina(string titulo, Control conteudo)
        {
            return new TabPage(titulo) { AutoScroll = true, Padding = new Padding(10), Controls = { conteudo } };
        }

        /// <summary>
        /// Places controls side by side in one non-wrapping row, used to put a button next to its
        /// field or to group several buttons.
        /// </summary>
        private static FlowLayoutPanel Linha(params Control[] controles)
        {
            FlowLayoutPanel f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0) };
            foreach (Control c in controles) f.Controls.Add(c);
            return f;
        }

        /// <summary>
        /// Lays out the Geral page. Its handlers only change the form's own controls, so nothing
        /// reaches cfg until Aplicar; the one exception is Verificar agora, which starts an update
        /// check at once.
        /// </summary>
        private Control MontarGeral()
        {
            Grade g = new Grade();
            g.Titulo("Início");
            Button usarAtual = Botao("Usar a página &atual");
            usarAtual.Click += (_, _) =>
            {
                // Copies the active tab's address only when the owner is the main window and that
                // tab has a non-empty address; otherwise the click does nothing.
                if (Owner is JanelaPrincipal j && j.GuiaAtual is not null && !string.IsNullOrEmpty(j.GuiaAtual.Endereco))
                    paginaInicial.Text = Enderecos.ParaExibir(j.GuiaAtual.Endereco);
            };
            paginaInicial.Width = 420;
            g.Linha("&Página inicial:", Linha(paginaInicial, usarAtual));
            paginaInicial.AccessibleName = "Página inicial";
            GroupBox opcoes = new GroupBox { Text = "Ao abrir o WebAccess", AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(10) };
            FlowLayoutPanel painel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
            painel.Controls.AddRange(new Control[] { abrirInicial, abrirSessao, abrirBranco });
            opcoes.Controls.Add(painel);
            g.Inteira(opcoes);

            buscador.Items.AddRange(Buscadores.Nomes);
            g.Linha("&Mecanismo de pesquisa:", buscador);

            g.Titulo("Downloads");
            Button procurar = Botao("Pro&curar...");
            procurar.Click += (_, _) =>
            {
                using FolderBrowserDialog dialogo = new FolderBrowserDialog { Description = "Pasta para salvar os downloads", SelectedPath = pastaDownloads.Text };
                if (dialogo.ShowDialog(this) == DialogResult.OK) pastaDownloads.Text = dialogo.SelectedPath;
            };
            pastaDownloads.Width = 420;
            pastaDownloads.AccessibleName = "Pasta de downloads";
            g.Linha("Pasta de do&wnloads:", Linha(pastaDownloads, procurar));
            g.Inteira(perguntarSalvar);

            g.Titulo("Atualizações");
            Button verificar = Botao("&Verificar agora");
            verificar.Click += async (_, _) =>
            {
                // The check targets the owning main window or, failing that,
                // App.Atual.JanelaAtiva. When neither window exists, the click is ignored.
                if ((Owner as JanelaPrincipal ?? App.Atual.JanelaAtiva) is { } j) await Atualizador.Verificar(j, true);
            };
            frequenciaAtualizacoes.Items.AddRange(new object[]
            {
                "Nunca",
                "Sempre ao abrir o WebAccess",
                "Uma vez por dia",
                "Uma vez por semana",
                "Uma vez por mês"
            });
            frequenciaAtualizacoes.AccessibleName = "Procurar atualizações";
            g.Linha("Procurar at&ualizações:", Linha(frequenciaAtualizacoes, verificar));
            // The text is fixed when the page is built and is chosen by the value of
            // Atualizador.Configurado at that moment.
            g.Texto(Atualizador.Configurado
                ? "Versão instalada: " + Atualizador.VersaoAtual + ". As atualizações são baixadas do endereço oficial e conferidas pelo código SHA-256 antes de instalar."
                : "Versão instalada: " + Atualizador.VersaoAtual + ". Esta cópia não tem um endereço de atualização configurado.");

            g.Titulo("Aparência");
            // Item order is the index stored in cfg.Tema.
            tema.Items.AddRange(new object[] { "Igual ao Windows", "Claro", "Escuro", "Alto contraste" });
            g.Linha("&Tema:", tema);
            g.Linha("Tamanho da f&onte (pontos):", fonte);
            g.Linha("&Zoom padrão das páginas (%):", zoomPadrao);
            g.Inteira(barraFavoritos);
            g.Inteira(confirmarFechar);
            return g;
        }

        /// <summary>
        /// Builds the Acessibilidade page, which also holds both image-description AIs. Several of
        /// its buttons act at once rather than on Aplicar: testing the voice, installing or
        /// removing the local AI, checking the models and opening the key page.
        /// </summary>
        private Control MontarAcessibilidade()
        {
            Grade g = new Grade();
            g.Titulo("Fala nativa");
            // Checked only once, when the page is built, so the notice stays shown or absent for
            // the life of the dialog even if a screen reader starts or stops later.
            if (FalaNativa.WinFormsSpeechController.ScreenReaderActive())
                g.Texto("Um leitor de telas está ativo. Enquanto ele estiver aberto, a fala nativa fica suspensa para não sobrepor a voz dele.");
            g.Inteira(falaLigada);
            g.Linha("&Voz:", voz);
            g.Linha("Vel&ocidade (-10 a 10):", velocidade);
            g.Linha("&Tonalidade (-5 a 5):", tonalidade);
            Button testar = Botao("Testar a vo&z");
            testar.Click += (_, _) => TestarVoz();
            g.Inteira(testar);
            g.Inteira(ecoPalavras);
            g.Inteira(ecoPaginas);
            g.Inteira(perguntarFala);
            g.Texto("Durante o uso: Insert+Ctrl+Seta esquerda ou direita escolhe voz, velocidade ou tonalidade; Insert+Ctrl+Seta para cima ou para baixo muda o valor.");

            g.Titulo("Ajuda guiada");
            g.Inteira(ajudaLigada);
            g.Linha("&Espera antes da orientação (milissegundos):", esperaAjuda);
            g.Inteira(dicasGenericas);
            g.Inteira(perguntarAjuda);

            g.Titulo("Corretor ortográfico");
            g.Inteira(corretor);
            g.Inteira(corretorNvda);
            g.Inteira(perguntarCorretorNvda);
            g.Texto(CorretorPaginas.Disponivel
                ? "Usa o dicionário de ortografia do Windows. As palavras adicionadas ficam no dicionário do WebAccess. Com o JAWS, outros leitores e a fala nativa, o corretor funciona direto."
                : "O Windows não tem um dicionário de ortografia instalado. Para revisar em português, instale o recurso de digitação de Português (Brasil) em Configurações do Windows, Hora e idioma, Idioma e região.");

            g.Titulo("Páginas");
            g.Inteira(navegacaoRapida);
            g.Inteira(anunciarCarregamento);
            g.Inteira(lerAoCarregar);
            g.Inteira(falarLegendas);
            g.Inteira(lerRespostasIa);

            g.Titulo("Descrição de imagens (Ctrl+Alt+Shift+D)");
            modoDescricao.Items.AddRange(new object[]
            {
                "Automático: IA local; se não houver ou falhar, IA on-line",
                "Somente a IA local (nada é enviado para a internet)",
                "Somente a IA on-line (Google Gemini)",
                "IA on-line primeiro; IA local como reserva"
            });
            g.Linha("&Qual IA usar:", modoDescricao);
            nivelDescricao.Items.AddRange(new object[] { "Detalhadas", "Breves (até quatro frases)" });
            g.Linha("Tipo de &descrição:", nivelDescricao);
            g.Inteira(lerDescricaoInteira);

            g.Titulo("IA local (funciona sem internet)");
            g.Texto("Roda no seu computador, sem enviar nada para fora. Ocupa até 10 GB e, sem placa de vídeo dedicada, cada descrição pode levar um ou dois minutos. Se o modelo principal falhar, o de reserva é usado automaticamente.");
            g.Inteira(estadoIaLocal);
            // Opens the install window over App.Atual.JanelaAtiva rather than over this dialog.
            instalarIa.Click += (_, _) => JanelaInstalarIa.Mostrar(App.Atual.JanelaAtiva, false);
            removerIa.Click += async (_, _) =>
            {
                // Removal is refused while an install is running, and the refusal is announced
                // rather than shown in a dialog.
                if (JanelaInstalarIa.Instalando)
                {
                    App.Atual.Anunciar("Cancele ou aguarde a instalação dos complementos antes de excluir a IA local.", true);
                    return;
                }
                // Any answer other than Yes cancels the removal.
                if (Dialogos.Perguntar(
                        this,
                        "Excluir a IA local baixada pelo WebAccess? Os arquivos da pasta do usuário (vários gigabytes) serão apagados. Os arquivos do instalador completo são mantidos. Você pode instalar os complementos de novo depois.",
                        "IA local") != DialogResult.Yes)
                    return;
                // The button is disabled during the await so it cannot be clicked again.
                // AtualizarEstadoIa then re-enables it according to whether user-installed files
                // remain.
                removerIa.Enabled = false;
                await App.Atual.Ia.RemoverAsync();
                App.Atual.Anunciar("IA local excluída.", true);
                AtualizarEstadoIa();
            };
            g.Inteira(Linha(instalarIa, removerIa));
            g.Linha("Modelo p&rincipal:", modeloPrincipal);
            g.Linha("Modelo de re&serva:", modeloReserva);
            g.Linha("Te&mpo limite por modelo (segundos):", tempoIa);
            g.Inteira(prepararIa);
            Button verificarIa = Botao("Verificar a &IA local");
            // Passing true makes CarregarModelosAsync announce the result as well as show it in
            // situacaoIa.
            verificarIa.Click += (_, _) => CarregarModelosAsync(true);
            g.Inteira(Linha(verificarIa, situacaoIa));

            g.Titulo("IA on-line (Google Gemini)");
            g.Texto("Gratuita, com limite diário de uso, e bem mais rápida que a local em computadores comuns. Precisa de internet e de uma chave pessoal, criada de graça com uma conta Google. As imagens são enviadas ao Google: evite usá-la em páginas com dados pessoais ou sigilosos.");
            g.Linha("C&have do Google Gemini:", chaveGemini);
            Button criarChave = Botao("Criar uma chave grat&uita (abre o site do Google)");
            criarChave.Click += (_, _) =>
            {
                // Looks for a main window in three places: the owner, the active window, then the
                // first open window. Without one the click does nothing, and nothing is applied.
                if ((Owner as JanelaPrincipal ?? App.Atual.JanelaAtiva
                        ?? App.Atual.Janelas.FirstOrDefault()) is not { } janela) return;
                // The settings are applied and DialogResult is set, which closes a modal dialog,
                // so every edit is kept before the browser page opens.
                Aplicar();
                DialogResult = DialogResult.OK;
                // BeginInvoke queues the tab creation on the main window's message loop, so it
                // runs after this handler has returned.
                janela.BeginInvoke(new Action(() =>
                {
                    Guia guia = janela.NovaGuia("https://aistudio.google.com/apikey");
                    guia.FocarAoCarregar = true;
                    guia.Visor.Focus();
                    App.Atual.Anunciar("Configurações gravadas. A página do Google para criar a chave foi aberta. Depois de criar e copiar a chave, volte em Ferramentas, Configurações, aba Acessibilidade, e cole no campo Chave do Google Gemini.", true);
                }));
            };
            // The hint is registered only when guided help exists, because App.Atual.Ajuda may be
            // null.
            if (App.Atual.Ajuda is not null)
                App.Atual.Ajuda.SetHint(criarChave, "Enter ou Espaço grava as configurações, fecha esta janela e abre a página do Google para criar a chave numa nova guia. Depois, volte aqui e cole a chave.");
            Button passoAPasso = Botao("Como obter a chave (passo a passo, sem custo)");
            passoAPasso.Click += (_, _) => JanelaTextoLongo.AbrirArquivo(this, "chave-gemini.txt", "Como obter a chave gratuita do Google Gemini");
            g.Inteira(Linha(criarChave, passoAPasso));
            g.Linha("Modelos on-line (separados por vírgula):", modeloOnline);
            g.Inteira(consentimentoOnline);
            return g;
        }

        /// <summary>
        /// Builds the Privacidade page. Password import, export and management, and removal of
        /// remembered site permissions, act on their stores immediately; only the check boxes and
        /// combos wait for Aplicar.
        /// </summary>
        private Control MontarPrivacidade()
        {
            Grade g = new Grade();
            g.Titulo("Rastreamento");
            rastreamento.Items.AddRange(new object[] { "Desligada", "Básica", "Equilibrada (recomendada)", "Estrita" });
            g.Linha("&Prevenção de rastreamento:", rastreamento);
            g.Inteira(naoRastrear);
            g.Titulo("Histórico e dados");
            g.Inteira(salvarHistorico);
            g.Inteira(limparAoSair);
            Button limpar = Botao("Limpar dados de navegação &agora...");
            limpar.Click += (_, _) =>
            {
                if (Owner is JanelaPrincipal j)
                    using (JanelaLimparDados dialogo = new JanelaLimparDados(j)) dialogo.ShowDialog(this);
            };
            g.Inteira(limpar);

            g.Titulo("Senhas importadas");
            g.Texto("Traga as senhas de outro navegador ou gerenciador de senhas: exporte-as lá como arquivo CSV e importe aqui. Elas ficam guardadas de forma protegida, só para o seu usuário do Windows, e são preenchidas no mesmo site.");
            g.Texto(
                "Como exportar as senhas do outro navegador (arquivo CSV):" + Environment.NewLine +
                "- Chrome: abra chrome://password-manager/settings e escolha Exportar senhas, no item Exportar senhas. Confirme com a senha do Windows." + Environment.NewLine +
                "- Edge: abra edge://wallet/passwords, depois Configurações (ou Mais ações) e Exportar senhas." + Environment.NewLine +
                "- Firefox: abra about:logins, o menu Mais opções (três pontos) e Exportar senhas." + Environment.NewLine +
                "- Brave, Opera e Vivaldi seguem o Chrome; Bitwarden, 1Password e KeePass também exportam CSV.");
            g.Inteira(estadoSenhas);
            g.Inteira(Linha(importarSenhas, exportarSenhas, gerenciarSenhas));
            g.Inteira(preencherSenhas);
            g.Inteira(exigirVerificacao);
            exportarSenhas.Click += async (_, _) => await CofreSenhas.ExportarComDialogo(this);
            // Only one change is guarded: unchecking the box while cfg still requires
            // verification. Checking it, or unchecking a box that was never saved as required,
            // passes straight through.
            exigirVerificacao.CheckedChanged += async (_, _) =>
            {
                // Desligar a proteção precisa da identidade do dono ainda com ela ligada.
                if (exigirVerificacao.Checked || !cfg.ExigirVerificacaoSenhas) return;
                // If VerificarAsync returns false, the box is checked again. That raises
                // CheckedChanged a second time, and the handler returns at once because Checked is
                // now true.
                if (!await VerificacaoWindows.VerificarAsync(this, "WebAccess: desligar a confirmação de identidade das senhas")) exigirVerificacao.Checked = true;
            };
            // The count label is refreshed after importing or managing passwords, since both can
            // change how many are stored.
            importarSenhas.Click += (_, _) =>
            {
                CofreSenhas.ImportarComDialogo(this);
                AtualizarEstadoSenhas();
            };
            gerenciarSenhas.Click += (_, _) =>
            {
                using (JanelaSenhas dialogo = new JanelaSenhas()) dialogo.ShowDialog(this);
                AtualizarEstadoSenhas();
            };
            // Sets the count label once while building; later refreshes follow each import or
            // manage action.
            AtualizarEstadoSenhas();

            g.Titulo("Permissões padrão dos sites");
            g.Linha("&Câmera:", permCamera);
            g.Linha("&Microfone:", permMicrofone);
            g.Linha("&Localização:", permLocalizacao);
            g.Linha("&Notificações:", permNotificacoes);
            g.Linha("Leitura da área de &transferência:", permArea);

            g.Titulo("Permissões lembradas por site");
            permissoesSites.AccessibleName = "Permissões lembradas por site";
            g.Inteira(permissoesSites);
            // Docked after Inteira has spanned it across both columns, so it fills that full
            // width.
            permissoesSites.Dock = DockStyle.Fill;
            Button remover = Botao("&Remover a selecionada");
            Button limparPerm = Botao("Remover &todas");
            remover.Click += (_, _) =>
            {
                // The placeholder string shown for an empty list is not an ItemPermissao, so
                // selecting it yields null and the click does nothing.
                PermissaoSite? alvo = permissoesSites.SelectedItem is ItemPermissao item ? item.Valor : null;
                // Removal edits cfg.PermissoesSites immediately, and the list is rebuilt from it
                // so the display matches what is stored.
                if (alvo is not null) { cfg.PermissoesSites.Remove(alvo); PreencherPermissoes(); App.Atual.Anunciar("Permissão removida.", true); }
            };
            // Clears every remembered permission and rebuilds the list, which then shows only the
            // placeholder.
            limparPerm.Click += (_, _) => { cfg.PermissoesSites.Clear(); PreencherPermissoes(); App.Atual.Anunciar("Todas as permissões lembradas foram removidas.", true); };
            g.Inteira(Linha(remover, limparPerm));
            return g;
        }

        /// <summary>
        /// Picks the wording by count: 0 gives "Nenhuma senha importada.", 1 gives "Uma senha
        /// importada." and 12 gives "12 senhas importadas.". The text is copied to AccessibleName
        /// so assistive tools read the current count.
        /// </summary>
        private void AtualizarEstadoSenhas()
        {
            int quantidade = CofreSenhas.Quantidade;
            estadoSenhas.Text = quantidade switch
            {
                0 => "Nenhuma senha importada.",
                1 => "Uma senha importada.",
                _ => quantidade + " senhas importadas."
            };
            estadoSenhas.AccessibleName = estadoSenhas.Text;
        }

        /// <summary>
        /// Builds the Segurança page. Only the forget-never-save button changes cfg before Aplicar.
        /// </summary>
        private Control MontarSeguranca()
        {
            Grade g = new Grade();
            g.Titulo("Proteção");
            g.Inteira(smartScreen);
            g.Inteira(avisarHttp);
            g.Inteira(bloquearPopups);
            g.Inteira(confirmarExecutaveis);
            g.Titulo("Senhas e formulários");
            g.Inteira(salvarSenhas);
            g.Inteira(esquecerNunca);
            esquecerNunca.Click += (_, _) =>
            {
                // The count is taken before clearing so the announcement can report it. With 0 the
                // nothing-marked message is used; 1 gives "1 site esquecido" and 3 gives "3 sites
                // esquecidos", each followed by the explanation.
                int total = cfg.SitesSemSalvarSenha.Count;
                cfg.SitesSemSalvarSenha.Clear();
                App.Atual.Anunciar(
                    total == 0 ? "Nenhum site estava marcado."
                    : total + (total == 1 ? " site esquecido" : " sites esquecidos") + ": o WebAccess voltará a perguntar se deve salvar a senha neles.",
                    true);
            };
            g.Inteira(preenchimento);
            g.Texto("Na navegação anônima, senhas e dados de formulários nunca são salvos.");
            return g;
        }

        /// <summary>
        /// Builds the Avançado page, with the engine options and a read-only box of technical
        /// details that are computed once, when the page is built.
        /// </summary>
        private Control MontarAvancado()
        {
            Grade g = new Grade();
            g.Titulo("Motor Chromium");
            g.Inteira(devtools);
            g.Inteira(aceleracao);
            g.Linha("A&gente do usuário personalizado:", agente);
            g.Linha("Servidor &proxy (ex.: 127.0.0.1:8080):", proxy);
            g.Linha("Argumentos e&xtras do Chromium:", argumentos);
            g.Texto("Deixe em branco para usar os padrões. Proxy e argumentos valem depois de reiniciar o WebAccess.");

            g.Titulo("Informações");
            // Lists the product version and the WebView2 runtime version, or "não encontrado" when
            // Motor.VersaoRuntime returns null. It also lists the data folder and the bundled
            // local AI path, with "(não encontrada)" appended when that file does not exist.
            TextBox info = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Height = 130,
                ScrollBars = ScrollBars.Vertical,
                AccessibleName = "Informações técnicas",
                Text = "WebAccess " + Application.ProductVersion + "\r\n" +
                       "Microsoft Edge WebView2: " + (Motor.VersaoRuntime() ?? "não encontrado") + "\r\n" +
                       "Pasta de dados: " + Pastas.Dados + "\r\n" +
                       "IA local: " + App.Atual.Ia.ExecutavelEmpacotado + (System.IO.File.Exists(App.Atual.Ia.ExecutavelEmpacotado) ? "" : " (não encontrada)")
            };
            info.Dock = DockStyle.Fill;
            g.Inteira(info);
            Button abrir = Botao("Abrir a pasta de &dados");
            Button restaurar = Botao("&Restaurar configurações padrão...");
            abrir.Click += (_, _) =>
            {
                // The path is wrapped in quotes so a folder name with spaces reaches Explorer as a
                // single argument. Any exception from starting the process is swallowed.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Pastas.Dados + "\""); }
                catch { /* o Explorador pode estar indisponível */ }
            };
            restaurar.Click += (_, _) => Restaurar();
            g.Inteira(Linha(abrir, restaurar));
            return g;
        }

        /// <summary>
        /// Copies every stored setting into its control and runs once, from the constructor, after
        /// all pages exist. Index-based controls take the stored number directly, so those values
        /// must lie within their item lists and the spinners' ranges, or the WinForms setters throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void Carregar()
        {
            paginaInicial.Text = Enderecos.ParaExibir(cfg.PaginaInicial);
            abrirInicial.Checked = cfg.AoAbrir == 0;
            abrirSessao.Checked = cfg.AoAbrir == 1;
            abrirBranco.Checked = cfg.AoAbrir == 2;
            // A search engine missing from Buscadores.Modelos falls back to the first entry, so an
            // unknown stored value shows engine 0.
            int iBuscador = Array.IndexOf(Buscadores.Modelos, cfg.Buscador);
            buscador.SelectedIndex = iBuscador < 0 ? 0 : iBuscador;
            pastaDownloads.Text = cfg.PastaDeDownloads;
            perguntarSalvar.Checked = cfg.PerguntarOndeSalvar;
            // Uses FrequenciaAtualizacoesEfetiva rather than the raw field, and the result must be
            // the index of one of the five items.
            frequenciaAtualizacoes.SelectedIndex = cfg.FrequenciaAtualizacoesEfetiva();
            tema.SelectedIndex = cfg.Tema;
            fonte.Value = (decimal)cfg.TamanhoFonte;
            zoomPadrao.Value = cfg.ZoomPadrao;
            barraFavoritos.Checked = cfg.BarraFavoritos;
            confirmarFechar.Checked = cfg.ConfirmarFecharGuias;

            falaLigada.Checked = cfg.Fala.Enabled;
            // Listing voices can throw. Any failure, like a missing speech object, leaves an empty
            // list, so only the default voice can be chosen.
            try { vozes = App.Atual.Fala?.Output.Voices() ?? new FalaNativa.SpeechVoice[0]; }
            catch { vozes = new FalaNativa.SpeechVoice[0]; }
            voz.Items.Add("Voz padrão do Windows");
            foreach (FalaNativa.SpeechVoice v in vozes) voz.Items.Add(v.Name);
            // Voice ids are matched without regard to case, and the + 1 skips the default entry.
            // With three voices and a stored id equal to vozes[1].Id, the combo selects index 2;
            // an empty or unknown id selects 0.
            int iVoz = Array.FindIndex(vozes, v => string.Equals(v.Id, cfg.Fala.Voice, StringComparison.OrdinalIgnoreCase));
            voz.SelectedIndex = iVoz < 0 ? 0 : iVoz + 1;
            velocidade.Value = cfg.Fala.Rate;
            tonalidade.Value = cfg.Fala.Pitch;
            ecoPalavras.Checked = cfg.Fala.EchoWords;
            ecoPaginas.Checked = cfg.EcoDigitacaoPaginas;
            perguntarFala.Checked = cfg.PerguntarFalaAoAbrir;
            perguntarAjuda.Checked = cfg.PerguntarAjudaAoAbrir;
            corretor.Checked = cfg.CorretorOrtografico;
            corretorNvda.Checked = cfg.CorretorComNvda;
            perguntarCorretorNvda.Checked = cfg.PerguntarCorretorNvda;

            ajudaLigada.Checked = cfg.Ajuda.Enabled;
            esperaAjuda.Value = cfg.Ajuda.DelayMilliseconds;
            dicasGenericas.Checked = cfg.DicasGenericas;
            navegacaoRapida.Checked = cfg.NavegacaoRapida;
            anunciarCarregamento.Checked = cfg.AnunciarCarregamento;
            lerAoCarregar.Checked = cfg.LerPaginaAoCarregar;
            modeloPrincipal.Text = cfg.ModeloPrincipal;
            modeloReserva.Text = cfg.ModeloReserva;
            modoDescricao.SelectedIndex = cfg.ModoDescricao;
            modeloOnline.Text = cfg.ModeloOnline;
            // The key comes from ChaveGemini, not from cfg, and Aplicar writes it back through
            // ChaveGemini.Gravar.
            chaveGemini.Text = ChaveGemini.Ler();
            consentimentoOnline.Checked = cfg.ConsentimentoOnline;
            // Sets the local AI status label and the remove button before the model names arrive.
            AtualizarEstadoIa();
            tempoIa.Value = cfg.TempoLimiteIa;
            // DescricaoDetalhada true selects index 0, Detalhadas; false selects index 1, Breves.
            nivelDescricao.SelectedIndex = cfg.DescricaoDetalhada ? 0 : 1;
            lerDescricaoInteira.Checked = cfg.LerDescricaoInteira;
            falarLegendas.Checked = cfg.FalarLegendas;
            lerRespostasIa.Checked = cfg.LerRespostasIa;
            prepararIa.Checked = cfg.PrepararIaAoAbrir;

            rastreamento.SelectedIndex = cfg.PrevencaoRastreamento;
            naoRastrear.Checked = cfg.EnviarNaoRastrear;
            salvarHistorico.Checked = cfg.SalvarHistorico;
            limparAoSair.Checked = cfg.LimparAoSair;
            permCamera.SelectedIndex = cfg.PermCamera;
            permMicrofone.SelectedIndex = cfg.PermMicrofone;
            permLocalizacao.SelectedIndex = cfg.PermLocalizacao;
            permNotificacoes.SelectedIndex = cfg.PermNotificacoes;
            permArea.SelectedIndex = cfg.PermAreaTransferencia;
            PreencherPermissoes();

            smartScreen.Checked = cfg.SmartScreen;
            avisarHttp.Checked = cfg.AvisarHttp;
            bloquearPopups.Checked = cfg.BloquearPopups;
            salvarSenhas.Checked = cfg.SalvarSenhas;
            preenchimento.Checked = cfg.PreenchimentoAutomatico;
            preencherSenhas.Checked = cfg.PreencherSenhasImportadas;
            exigirVerificacao.Checked = cfg.ExigirVerificacaoSenhas;
            confirmarExecutaveis.Checked = cfg.ConfirmarExecutaveis;

            devtools.Checked = cfg.FerramentasDesenvolvedor;
            aceleracao.Checked = cfg.AceleracaoHardware;
            agente.Text = cfg.AgenteUsuario;
            proxy.Text = cfg.Proxy;
            argumentos.Text = cfg.ArgumentosExtras;
        }

        /// <summary>
        /// Rebuilds the list from scratch on each call so it mirrors cfg.PermissoesSites after any
        /// removal. When that list is empty, a single placeholder string keeps the box from looking
        /// blank.
        /// </summary>
        private void PreencherPermissoes()
        {
            permissoesSites.Items.Clear();
            foreach (PermissaoSite p in cfg.PermissoesSites)
                permissoesSites.Items.Add(new ItemPermissao { Valor = p });
            if (permissoesSites.Items.Count == 0) permissoesSites.Items.Add("Nenhuma permissão lembrada.");
        }

        /// <summary>
        /// Reverses the offset used in Carregar. Index 0 gives i = -1 and an empty id, which means
        /// the Windows default, while index 3 gives vozes[2].Id. The bounds check also covers an
        /// empty selection, where i becomes -2.
        /// </summary>
        private string VozEscolhida()
        {
            int i = voz.SelectedIndex - 1;
            return i >= 0 && i < vozes.Length ? vozes[i].Id : "";
        }

        /// <summary>
        /// Speaks a sample using the values currently on screen, not the saved ones, through
        /// vozDeTeste rather than the app's own speech output.
        /// </summary>
        private void TestarVoz()
        {
            // Refuses to test while a screen reader is active, in line with the suspension
            // described on the page.
            if (FalaNativa.WinFormsSpeechController.ScreenReaderActive())
            {
                App.Atual.Anunciar("Há um leitor de telas ativo; a fala nativa fica desligada enquanto ele estiver aberto. Feche o leitor de telas para testar a voz.", true);
                return;
            }
            // Stops the app's native speech first so the sample is not spoken over it.
            App.Atual.Fala?.StopSpeech();
            // Created on the first test and reused for later ones.
            vozDeTeste ??= new FalaNativa.SapiSpeechOutput();
            string escolhida = voz.SelectedIndex > 0 ? "voz " + voz.Text : "voz padrão do Windows";
            string texto = "Olá! Esta é a " + escolhida + ", na velocidade " + velocidade.Value + " e tonalidade " + tonalidade.Value + ". Assim a fala nativa vai soar no WebAccess.";
            // A false result resets the test output before the user is asked to choose another
            // voice.
            if (!vozDeTeste.Speak(texto, VozEscolhida(), (int)velocidade.Value, (int)tonalidade.Value, true))
            {
                vozDeTeste.Reset();
                Dialogos.Erro(this, "Não foi possível usar essa voz. Escolha outra.", "WebAccess");
            }
        }

        /// <summary>
        /// Disposes the test voice, if one was created, however the window was closed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (vozDeTeste is not null) { vozDeTeste.Dispose(); vozDeTeste = null; }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Chooses one of three status texts: installed by the full installer (installed, but not
        /// by the user), installed in the user folder, or not installed. Only a user-installed AI
        /// can be removed here, so removerIa follows InstaladaPeloUsuario, while the install button
        /// is always re-enabled.
        /// </summary>
        private void AtualizarEstadoIa()
        {
            IaLocal ia = App.Atual.Ia;
            if (ia.Instalada && !ia.InstaladaPeloUsuario)
                estadoIaLocal.Text = "IA local instalada junto com o WebAccess (instalador completo).";
            else if (ia.Instalada)
                estadoIaLocal.Text = "IA local com arquivos na pasta do usuário: " + Pastas.IaUsuario + ".";
            else
                estadoIaLocal.Text = "A IA local não está instalada. Use o botão Baixar e instalar para obtê-la (download de cerca de 5 a 9 GB).";
            instalarIa.Enabled = true;
            removerIa.Enabled = ia.InstaladaPeloUsuario;
        }

        /// <summary>
        /// Queries the installed models and rebuilds both model combos. It is async void because it
        /// is started from event handlers. informar, true only from the Verificar button, also
        /// announces the result.
        /// </summary>
        private async void CarregarModelosAsync(bool informar = false)
        {
            situacaoIa.Text = "Verificando a IA local...";
            string[] modelos = await App.Atual.Ia.ModelosInstaladosAsync();
            // The window may have been closed during the await, and its controls would then be
            // disposed, so the method stops here.
            if (IsDisposed) return;
            foreach (ComboBox combo in new[] { modeloPrincipal, modeloReserva })
            {
                // The current text is saved before Items.Clear and restored after it, so a name
                // typed or loaded from cfg stays in the box even when it is not among the
                // installed models.
                string texto = combo.Text;
                combo.Items.Clear();
                combo.Items.AddRange(modelos);
                combo.Text = texto;
            }
            // With no models, the reason comes from UltimoProblema, or falls back to "nenhum
            // modelo encontrado". Otherwise the names are joined with commas, so two models a and
            // b give "IA local pronta. Modelos instalados: a, b.".
            string descricao = modelos.Length == 0
                ? "IA local indisponível: " + (App.Atual.Ia.UltimoProblema ?? "nenhum modelo encontrado") + "."
                : "IA local pronta. Modelos instalados: " + string.Join(", ", modelos) + ".";
            situacaoIa.Text = descricao;
            if (informar) App.Atual.Anunciar(descricao, true);
        }

        /// <summary>
        /// Copies every control back into cfg and switches speech and guided help through their
        /// live objects. It then calls ConfiguracoesAlteradas and re-themes this window. It runs
        /// for OK, Aplicar and the key-creation button, so it can run several times during one
        /// dialog.
        /// </summary>
        private void Aplicar()
        {
            // Computed before any assignment because it compares the old cfg values with the form;
            // after the assignments below they would always match. The form text is trimmed
            // exactly as it is stored below, so added spaces alone do not count as a change.
            bool reiniciaMotorNecessario = cfg.AceleracaoHardware != aceleracao.Checked
                                        || cfg.Proxy != proxy.Text.Trim()
                                        || cfg.ArgumentosExtras != argumentos.Text.Trim();
            // Resolved with cfg.Buscador as it stood before this call, because the new search
            // engine is only assigned on the next line.
            cfg.PaginaInicial = Enderecos.Resolver(paginaInicial.Text, cfg.Buscador);
            // Maps the radio buttons to 1 for the session and 2 for a blank page, with 0
            // otherwise, so the home-page choice is also the fallback.
            cfg.AoAbrir = abrirSessao.Checked ? 1 : abrirBranco.Checked ? 2 : 0;
            // Math.Max turns an empty selection (-1) into engine 0.
            cfg.Buscador = Buscadores.Modelos[Math.Max(0, buscador.SelectedIndex)];
            // A folder equal to Pastas.DownloadsPadrao, ignoring case and surrounding spaces, is
            // stored as an empty string, so only a different folder is saved as a path.
            cfg.PastaDownloads = string.Equals(pastaDownloads.Text.Trim(), Pastas.DownloadsPadrao, StringComparison.OrdinalIgnoreCase)
                ? ""
                : pastaDownloads.Text.Trim();
            cfg.PerguntarOndeSalvar = perguntarSalvar.Checked;
            // Uses the same -1 to 0 clamp. Choosing "Nunca" (0) sets VerificarAtualizacoes to
            // false, and any other choice sets it to true.
            cfg.FrequenciaAtualizacoes = Math.Max(0, frequenciaAtualizacoes.SelectedIndex);
            cfg.VerificarAtualizacoes = cfg.FrequenciaAtualizacoes != 0;
            cfg.Tema = Math.Max(0, tema.SelectedIndex);
            cfg.TamanhoFonte = (float)fonte.Value;
            cfg.ZoomPadrao = (int)zoomPadrao.Value;
            cfg.BarraFavoritos = barraFavoritos.Checked;
            cfg.ConfirmarFecharGuias = confirmarFechar.Checked;

            // The voice change is detected before cfg.Fala.Voice is overwritten, and an id that
            // differs only in case does not count as a change.
            string novaVoz = VozEscolhida();
            bool mudouVoz = !string.Equals(novaVoz, cfg.Fala.Voice, StringComparison.OrdinalIgnoreCase);
            cfg.Fala.Voice = novaVoz;
            cfg.Fala.Rate = (int)velocidade.Value;
            cfg.Fala.Pitch = (int)tonalidade.Value;
            cfg.Fala.EchoWords = ecoPalavras.Checked;
            cfg.EcoDigitacaoPaginas = ecoPaginas.Checked;
            cfg.PerguntarFalaAoAbrir = perguntarFala.Checked;
            cfg.PerguntarAjudaAoAbrir = perguntarAjuda.Checked;
            cfg.CorretorOrtografico = corretor.Checked;
            cfg.CorretorComNvda = corretorNvda.Checked;
            cfg.PerguntarCorretorNvda = perguntarCorretorNvda.Checked;
            // These switches need the live speech object. When App.Atual.Fala is null, the values
            // above still land in cfg.Fala, but no reset, toggle or Save happens.
            if (App.Atual.Fala is { } fala)
            {
                if (mudouVoz) fala.Output.Reset();
                // Enabled is not copied here. AlternarFala is called only when the box differs
                // from the stored state.
                if (falaLigada.Checked != cfg.Fala.Enabled) App.Atual.AlternarFala();
                fala.Save();
            }

            cfg.Ajuda.DelayMilliseconds = (int)esperaAjuda.Value;
            cfg.DicasGenericas = dicasGenericas.Checked;
            // Guided help is switched through SetEnabled only when it exists and the box differs
            // from cfg.Ajuda.Enabled.
            if (App.Atual.Ajuda is not null && ajudaLigada.Checked != cfg.Ajuda.Enabled) App.Atual.Ajuda.SetEnabled(ajudaLigada.Checked);
            cfg.NavegacaoRapida = navegacaoRapida.Checked;
            cfg.AnunciarCarregamento = anunciarCarregamento.Checked;
            cfg.LerPaginaAoCarregar = lerAoCarregar.Checked;
            cfg.ModeloPrincipal = modeloPrincipal.Text.Trim();
            cfg.ModeloReserva = modeloReserva.Text.Trim();
            cfg.ModoDescricao = Math.Max(0, modoDescricao.SelectedIndex);
            cfg.ModeloOnline = modeloOnline.Text.Trim();
            // Written on every apply, whether or not the key text changed.
            ChaveGemini.Gravar(chaveGemini.Text);
            cfg.ConsentimentoOnline = consentimentoOnline.Checked;
            cfg.TempoLimiteIa = (int)tempoIa.Value;
            // Any index other than 1 (Breves), including -1, means detailed descriptions.
            cfg.DescricaoDetalhada = nivelDescricao.SelectedIndex != 1;
            cfg.LerDescricaoInteira = lerDescricaoInteira.Checked;
            cfg.FalarLegendas = falarLegendas.Checked;
            cfg.LerRespostasIa = lerRespostasIa.Checked;
            cfg.PrepararIaAoAbrir = prepararIa.Checked;

            cfg.PrevencaoRastreamento = Math.Max(0, rastreamento.SelectedIndex);
            cfg.EnviarNaoRastrear = naoRastrear.Checked;
            cfg.SalvarHistorico = salvarHistorico.Checked;
            cfg.LimparAoSair = limparAoSair.Checked;
            // These store the raw indexes, which Carregar sets from the stored values, so each
            // combo already holds a selection.
            cfg.PermCamera = permCamera.SelectedIndex;
            cfg.PermMicrofone = permMicrofone.SelectedIndex;
            cfg.PermLocalizacao = permLocalizacao.SelectedIndex;
            cfg.PermNotificacoes = permNotificacoes.SelectedIndex;
            cfg.PermAreaTransferencia = permArea.SelectedIndex;

            cfg.SmartScreen = smartScreen.Checked;
            cfg.AvisarHttp = avisarHttp.Checked;
            cfg.BloquearPopups = bloquearPopups.Checked;
            cfg.SalvarSenhas = salvarSenhas.Checked;
            cfg.PreenchimentoAutomatico = preenchimento.Checked;
            cfg.PreencherSenhasImportadas = preencherSenhas.Checked;
            cfg.ExigirVerificacaoSenhas = exigirVerificacao.Checked;
            cfg.ConfirmarExecutaveis = confirmarExecutaveis.Checked;

            cfg.FerramentasDesenvolvedor = devtools.Checked;
            cfg.AceleracaoHardware = aceleracao.Checked;
            cfg.AgenteUsuario = agente.Text.Trim();
            cfg.Proxy = proxy.Text.Trim();
            cfg.ArgumentosExtras = argumentos.Text.Trim();
            // Notifies the app only after every property has been written, passing the restart
            // flag computed at the start.
            App.Atual.ConfiguracoesAlteradas(reiniciaMotorNecessario);
            // The dialog itself gets the new font and theme so the change shows here at once.
            Font = Tema.Fonte();
            Tema.Aplicar(this);
        }

        /// <summary>
        /// Resets settings to the defaults of a new Configuracoes, but first carries over speech
        /// and help settings, the AI model names, the protected Gemini key and consent, the
        /// update-check state and several prompts. It writes into the shared cfg and closes without
        /// calling Aplicar, so edits not yet applied in this dialog are dropped.
        /// </summary>
        private void Restaurar()
        {
            if (Dialogos.Perguntar(this, "Restaurar todas as configurações padrão? Favoritos, histórico e as escolhas de fala nativa e ajuda guiada são mantidos.",
                "Restaurar padrões") != DialogResult.Yes) return;
            Configuracoes novo = new Configuracoes();
            // Fala and Ajuda are assigned by reference, so the new object shares the current
            // speech and help settings objects.
            novo.Fala = cfg.Fala;
            novo.Ajuda = cfg.Ajuda;
            novo.AjudaPerguntada = cfg.AjudaPerguntada;
            novo.ModeloPrincipal = cfg.ModeloPrincipal;
            novo.ModeloReserva = cfg.ModeloReserva;
            novo.ChaveGeminiProtegida = cfg.ChaveGeminiProtegida;
            novo.ConsentimentoOnline = cfg.ConsentimentoOnline;
            novo.IaOferecida = cfg.IaOferecida;
            novo.UltimaVerificacaoAtualizacao = cfg.UltimaVerificacaoAtualizacao;
            novo.VersaoIgnorada = cfg.VersaoIgnorada;
            novo.PerguntarFalaAoAbrir = cfg.PerguntarFalaAoAbrir;
            novo.PerguntarAjudaAoAbrir = cfg.PerguntarAjudaAoAbrir;
            novo.CorretorComNvda = cfg.CorretorComNvda;
            novo.PerguntarCorretorNvda = cfg.PerguntarCorretorNvda;
            // Copies each public readable and writable property from the default object into cfg.
            // Callers holding cfg see the reset without replacing their reference, while fields
            // and read-only properties are left as they were.
            foreach (System.Reflection.PropertyInfo propriedade in typeof(Configuracoes).GetProperties().Where(p => p.CanWrite && p.CanRead))
                propriedade.SetValue(cfg, propriedade.GetValue(novo, null), null);
            // Passes false, so no engine restart is flagged after a reset.
            App.Atual.ConfiguracoesAlteradas(false);
            // Closes without setting DialogResult to OK, and the announcement is made after the
            // close.
            Close();
            App.Atual.Anunciar("Configurações padrão restauradas.", true);
        }

        /// <summary>
        /// Registers guided-help texts for controls that need more than their label, and does
        /// nothing when guided help is unavailable.
        /// </summary>
        private void RegistrarDicas()
        {
            AjudaGuiada.GuidedHelpController? ajuda = App.Atual.Ajuda;
            if (ajuda is null) return;
            // The tab control gets a function instead of fixed text. For the tab control itself it
            // returns the group explanation; for any other control it returns the generic default
            // while cfg.DicasGenericas is on, read each time the function runs, and an empty
            // string otherwise.
            ajuda.SetHint(guias, c => c == guias
                ? "Grupos de configurações. Setas ou Ctrl+Tab escolhem o grupo: Geral, Acessibilidade, Privacidade, Segurança e Avançado. Tab entra nas opções do grupo."
                : (cfg.DicasGenericas ? AjudaGuiada.GuidedHelpHints.Default(c) : ""));
            ajuda.SetHint(voz, "Escolha a voz com as setas. Use o botão Testar a voz para ouvir antes de confirmar. A mudança vale ao pressionar OK ou Aplicar.");
            ajuda.SetHint(velocidade, "Digite ou ajuste com as setas a velocidade da fala, de menos 10 a 10. Zero é a velocidade normal da voz.");
            ajuda.SetHint(tonalidade, "Digite ou ajuste com as setas a tonalidade, de menos 5 a 5. Zero é a tonalidade normal.");
            ajuda.SetHint(esperaAjuda, "Tempo que a ajuda guiada espera o foco parar antes de falar a orientação. Valores maiores evitam orientações durante a navegação rápida com Tab.");
            ajuda.SetHint(lerDescricaoInteira, "Espaço marca ou desmarca. Marcado, a descrição é lida do começo ao fim assim que a janela dela abre, pela voz nativa ou pelo leitor de telas; Ctrl interrompe. Desmarcado, leia com as setas ou com Insert+Seta para baixo.");
            ajuda.SetHint(nivelDescricao, "Setas escolhem o tipo de descrição: detalhadas, mais completas, ou breves, com no máximo quatro frases.");
            ajuda.SetHint(lerRespostasIa, "Espaço marca ou desmarca. Marcado, no ChatGPT, no Claude, no Gemini e no Copilot, cada resposta é lida conforme chega, frase a frase. Ctrl interrompe; Ctrl+Alt+Shift+L lê a última resposta do começo.");
            ajuda.SetHint(falarLegendas, "Espaço marca ou desmarca. Marcado, as legendas dos vídeos são faladas junto com o vídeo, no YouTube e em outros sites com legenda. Ctrl+F6 liga e desliga em qualquer lugar.");
            ajuda.SetHint(modoDescricao, "Setas escolhem qual inteligência artificial descreve as imagens: a local, que não usa internet, a on-line do Google, ou as duas, uma como reserva da outra.");
            ajuda.SetHint(chaveGemini, "Cole aqui a chave do Google Gemini, criada no site do Google com o botão abaixo. Ela fica guardada de forma protegida, só para o seu usuário do Windows.");
            ajuda.SetHint(modeloOnline, "Modelos on-line do Google, separados por vírgula. O WebAccess usa o primeiro e, se ele chegar ao limite gratuito ou falhar, o seguinte. O padrão é gemini-flash-latest, gemini-flash-lite-latest: apelidos que o Google mantém apontando para o modelo mais novo. Se um modelo for aposentado, o WebAccess procura sozinho um disponível e atualiza este campo.");
            ajuda.SetHint(instalarIa, "Abre a janela que baixa e instala a IA local. Você pode continuar navegando durante o download.");
            ajuda.SetHint(modeloPrincipal, "Nome do modelo de visão usado primeiro. Setas mostram os modelos instalados; também é possível digitar o nome.");
            ajuda.SetHint(modeloReserva, "Modelo usado automaticamente se o principal falhar ou demorar além do tempo limite. Deixe em branco para não usar reserva.");
            ajuda.SetHint(tempoIa, "Segundos que cada modelo tem para descrever antes de o WebAccess passar ao modelo de reserva.");
            ajuda.SetHint(paginaInicial, "Endereço aberto pelo botão Página inicial, por Alt+Home e nas novas guias. webaccess://inicio é a página inicial do WebAccess.");
            ajuda.SetHint(importarSenhas, "Enter escolhe o arquivo CSV com as senhas exportadas do Chrome, Edge, Firefox ou outro gerenciador. Depois, o WebAccess oferece apagar o arquivo, que guarda as senhas sem proteção.");
            ajuda.SetHint(gerenciarSenhas, "Enter abre a lista das senhas importadas, para copiar ou remover.");
            ajuda.SetHint(preencherSenhas, "Espaço marca ou desmarca. Marcado, Ctrl+Alt+Shift+S preenche usuário e senha no site; com a identidade confirmada há menos de 5 minutos, uma conta única é preenchida sozinha.");
            ajuda.SetHint(exportarSenhas, "Enter grava todas as senhas num arquivo CSV, para levar a outro navegador. Pede o PIN, a digital ou a senha do Windows. O arquivo fica sem proteção: apague-o depois de usar.");
            ajuda.SetHint(exigirVerificacao, "Espaço marca ou desmarca. Marcado, como no Chrome e no Edge, o Windows Hello (PIN, digital ou rosto), ou a senha do Windows, é pedido antes de usar as senhas; a confirmação vale por 5 minutos. Para desmarcar, é preciso confirmar a identidade.");
            ajuda.SetHint(permissoesSites, "Escolhas feitas para cada site. Selecione com as setas e use o botão Remover a selecionada para voltar a perguntar.");
            ajuda.SetHint(argumentos, "Opções de linha de comando do Chromium, separadas por espaço. Use só se souber o que fazem.");
        }

        // Grade com rótulo à esquerda em cada controle.
        private sealed class Grade : TableLayoutPanel
        {
            /// <summary>
            /// Uses two columns: labels sit in an auto-sized column and controls in a column taking
            /// all remaining width. Each add method places its controls in row RowCount and then
            /// increments it, so rows appear in the order of the calls.
            /// </summary>
            public Grade()
            {
                Dock = DockStyle.Top;
                AutoSize = true;
                ColumnCount = 2;
                Padding = new Padding(6);
                ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            }

            public void Titulo(string texto)
            {
                // The title spans both columns, with a larger top margin to separate sections.
                Label rotulo = new Label
                {
                    Text = texto,
                    AutoSize = true,
                    Font = Tema.Fonte(1.5F, System.Drawing.FontStyle.Bold),
                    Margin = new Padding(3, 16, 3, 6),
                    AccessibleRole = AccessibleRole.StaticText
                };
                Controls.Add(rotulo, 0, RowCount);
                SetColumnSpan(rotulo, 2);
                RowCount++;
            }

            public void Linha(string rotulo, Control controle)
            {
                Label r = new Label { Text = rotulo, AutoSize = true, Margin = new Padding(3, 8, 10, 3) };
                if (string.IsNullOrEmpty(controle.AccessibleName)) controle.AccessibleName = rotulo.Replace("&", "").TrimEnd(':');
                // Text boxes and combos stretch across the second column, while other controls
                // keep their own size.
                if (controle is TextBox || controle is ComboBox) controle.Dock = DockStyle.Fill;
                controle.Margin = new Padding(3, 4, 3, 4);
                Controls.Add(r, 0, RowCount);
                Controls.Add(controle, 1, RowCount);
                RowCount++;
            }

            /// <summary>
            /// Spans both columns, for check boxes, buttons, text and group boxes that need no
            /// label.
            /// </summary>
            public void Inteira(Control controle)
            {
                controle.Margin = new Padding(3, 4, 3, 4);
                Controls.Add(controle, 0, RowCount);
                SetColumnSpan(controle, 2);
                RowCount++;
            }

            public void Texto(string texto)
            {
                // Wraps long explanations at 760 pixels and lets the label grow in height.
                Label l = new Label { Text = texto, AutoSize = true, MaximumSize = new System.Drawing.Size(760, 0), Margin = new Padding(3, 2, 3, 6) };
                Inteira(l);
            }
        }

        private sealed class ItemPermissao
        {
            /// <summary>
            /// Wraps a PermissaoSite so the list box, which displays items through ToString, shows
            /// a readable line while the remove handler can still recover the object.
            /// </summary>
            public PermissaoSite Valor = null!;

            public override string ToString()
            {
                // Maps the stored type key to a display word. Any key other than the four listed
                // falls through to "área de transferência".
                string tipo = Valor.Tipo == "camera" ? "câmera"
                    : Valor.Tipo == "microfone" ? "microfone"
                    : Valor.Tipo == "localizacao" ? "localização"
                    : Valor.Tipo == "notificacoes" ? "notificações"
                    : "área de transferência";
                // For an origin with Tipo "camera" and Permitido true, the line reads the origin
                // followed by ": câmera permitida".
                return Valor.Origem + ": " + tipo + " " + (Valor.Permitido ? "permitida" : "bloqueada");
            }
        }
    }
}
