/*
 * Runs the browser's application context. Iniciar loads settings, navigation data, downloads, the
 * local AI and the page script once, then opens either a window dedicated to a web app or a normal
 * window. The normal window's tabs come from the command-line address, the last session or the
 * start page. Every open window is tracked in Janelas, and one of them owns the shared speech and
 * guided-help controllers; when that window closes, the controllers are rebuilt on another window,
 * and the thread exits once the list is empty. Announcements go through native speech when it is
 * active, otherwise through the active window's page notice or screen-reader notification, and are
 * mirrored on the status bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AjudaGuiada;
using FalaNativa;
using FileIO = System.IO.File;
using Keys = System.Windows.Forms.Keys;
using Path = System.IO.Path;

namespace WebAccess
{
    internal sealed partial class App : ApplicationContext
    {
        // Estado que as janelas consomem. Criado uma única vez ao abrir o programa.
        public static App Atual { get; private set; }
        /// <summary>
        /// Config reads armazenamento.Atual on every access, so callers see whatever Carregar
        /// loaded and later edits changed; it must not be read before Iniciar calls Carregar.
        /// </summary>
        private readonly ArmazenamentoConfiguracoes armazenamento = new ArmazenamentoConfiguracoes();
        public Configuracoes Config { get { return armazenamento.Atual; } }
        public DadosNavegacao Dados { get; private set; }
        /// <summary>
        /// Fala and Ajuda stay null until CriarControladores runs for the first window. NovaJanela
        /// and NovaJanelaAplicativo treat a null Fala as the sign that no controllers exist yet.
        /// </summary>
        public WinFormsSpeechController Fala { get; private set; }
        public GuidedHelpController Ajuda { get; private set; }
        /// <summary>
        /// JanelaFechada compares each closing window with this one to decide whether the shared
        /// controllers must move to a surviving window.
        /// </summary>
        public JanelaPrincipal DonoControladores { get; private set; }
        public GerenciadorDownloads Downloads { get; private set; }
        public IaLocal Ia { get; private set; }
        /// <summary>Conteúdo do script webaccess.js, lido uma única vez ao abrir.</summary>
        public string ScriptPagina { get; private set; }
        /// <summary>
        /// Kept in opening order: LastOrDefault picks the newest window and Janelas[0] the oldest.
        /// Several loops iterate over a ToArray copy so the list can change while they run.
        /// </summary>
        public readonly List<JanelaPrincipal> Janelas = new List<JanelaPrincipal>();
        /// <summary>
        /// Stops PrimeiraExibicao from repeating its prompts when more than one window queues it.
        /// </summary>
        private bool promptsFeitos;
        /// <summary>
        /// Lets Encerrar run its shutdown steps only once.
        /// </summary>
        private bool encerrando;

        /// <summary>
        /// Publishes the instance through the static Atual so RegistrarErro and the windows can
        /// reach it; creating another App replaces it.
        /// </summary>
        public App() { Atual = this; }

        /// <summary>
        /// True only when a controller exists and its speech is switched on; used to choose between
        /// native speech and page or screen-reader notices.
        /// </summary>
        public bool FalaAtiva { get { return Fala != null && Fala.SpeechActive; } }

        public void Iniciar(string url, bool anonimo, string aplicativo = null)
        {
            // Settings are loaded first because everything below reads Config; Dados must exist
            // before its change events are subscribed.
            armazenamento.Carregar();
            Dados = new DadosNavegacao();
            Dados.Carregar();
            Downloads = new GerenciadorDownloads();
            Ia = new IaLocal();
            ScriptPagina = CarregarScript();
            PaginasInternas.Gerar();
            // Favorite and history changes fan out to every open window.
            Dados.FavoritosAlterados += () => { foreach (var j in Janelas.ToArray()) j.AtualizarFavoritos(); };
            Dados.HistoricoAlterado += () => { foreach (var j in Janelas.ToArray()) j.AtualizarSugestoes(); };

            // An unknown app id gives null and falls through to opening a normal window.
            var app = aplicativo == null ? null : Config.Aplicativos.FirstOrDefault(a => a.Id == aplicativo);
            if (app != null)
            {
                // The app path returns early, so no address list is used and background AI
                // preparation is skipped.
                var janelaApp = NovaJanelaAplicativo(app);
                janelaApp.BeginInvoke(new Action(() => PrimeiraExibicao(janelaApp)));
                return;
            }
            // Example: with no address, not anonymous, AoAbrir 1 and two saved tabs, both tabs
            // reopen. An anonymous start with AoAbrir 1 falls to the last branch and, because
            // AoAbrir is not 2, gets the start page.
            var enderecos = new List<string>();
            if (url != null) enderecos.Add(url);
            else if (!anonimo && Config.AoAbrir == 1 && Config.UltimaSessao.Count > 0) enderecos.AddRange(Config.UltimaSessao);
            else enderecos.Add(Config.AoAbrir == 2 ? "about:blank" : Config.PaginaInicial);

            var primeira = NovaJanela(enderecos, anonimo);
            // As perguntas iniciais esperam a primeira exibição da janela: a janela já foi mostrada
            // e a chamada fica na fila até o laço de mensagens começar.
            primeira.BeginInvoke(new Action(() => PrimeiraExibicao(primeira)));
            // Starts only when the setting asks for it, after the first window is already shown.
            if (Config.PrepararIaAoAbrir) Ia.PrepararEmSegundoPlano();
        }

        private static string CarregarScript()
        {
            // A missing or unreadable script becomes a JavaScript comment, so pages still receive
            // harmless script text instead of an exception.
            try { return System.IO.File.ReadAllText(Path.Combine(Pastas.Scripts, "webaccess.js"), Encoding.UTF8); }
            catch (Exception) { return "/* script de acessibilidade ausente */"; }
        }

        // ---------------------------------------------------------------- janelas

        /// <summary>Abre uma janela dedicada a um aplicativo web.</summary>
        public JanelaPrincipal NovaJanelaAplicativo(AplicativoWeb app)
        {
            // The first argument is false, the same position NovaJanela fills with its anonymous
            // flag. The window is added to Janelas before the controllers are created, and it is
            // shown before its tab is opened.
            var janela = new JanelaPrincipal(false, app);
            Janelas.Add(janela);
            if (Fala == null) CriarControladores(janela);
            else janela.RegistrarAjuda(Ajuda);
            janela.FormClosed += JanelaFechada;
            janela.Show();
            janela.NovaGuia(app.Url);
            return janela;
        }

        /// <summary>Atalho do menu iniciar ou da linha de comando: usa a janela já dedicada ao aplicativo, se aberta.</summary>
        public void AbrirAplicativo(string id)
        {
            // The id may have been removed from the settings since the shortcut was made, in which
            // case the user is told and nothing opens.
            var app = Config.Aplicativos.FirstOrDefault(a => a.Id == id);
            if (app == null) { Anunciar("Este aplicativo não está mais instalado."); return; }
            // Disposed windows are skipped so a stale entry is not reused; a minimized match is
            // restored before it is activated.
            var existente = Janelas.FirstOrDefault(j => j.Aplicativo != null && j.Aplicativo.Id == id && !j.IsDisposed);
            if (existente != null)
            {
                if (existente.WindowState == FormWindowState.Minimized) existente.WindowState = FormWindowState.Normal;
                existente.Activate();
                return;
            }
            NovaJanelaAplicativo(app);
        }

        /// <summary>Abre a página numa janela comum: a última que já existia, para não espalhar guias.</summary>
        public void AbrirNoNavegador(string url)
        {
            // Only normal windows qualify: anonymous and app windows never receive these pages. If
            // none is open, a new window opens with the address as its only tab.
            var janela = Janelas.LastOrDefault(x => !x.Anonima && x.Aplicativo == null && !x.IsDisposed);
            if (janela == null) { NovaJanela(new[] { url }, false); return; }
            if (janela.WindowState == FormWindowState.Minimized) janela.WindowState = FormWindowState.Normal;
            janela.Activate();
            janela.NovaGuia(url).Visor.Focus();
        }

        /// <summary>
        /// Each address becomes one tab, in order; a null or empty list falls back to the start
        /// page.
        /// </summary>
        public JanelaPrincipal NovaJanela(IList<string> enderecos, bool anonimo)
        {
            var janela = new JanelaPrincipal(anonimo);
            Janelas.Add(janela);
            if (Fala == null) CriarControladores(janela);
            else janela.RegistrarAjuda(Ajuda);
            janela.FormClosed += JanelaFechada;
            janela.Show();
            if (enderecos == null || enderecos.Count == 0) enderecos = new[] { Config.PaginaInicial };
            foreach (var e in enderecos) janela.NovaGuia(e);
            return janela;
        }

        private void DescartarControladores()
        {
            // The properties are cleared after disposal so the next window or handover sees Fala
            // as null and builds fresh controllers.
            if (Ajuda != null) { Ajuda.Dispose(); Ajuda = null; }
            if (Fala != null) { Fala.Dispose(); Fala = null; }
            DonoControladores = null;
        }

        private void PrimeiraExibicao(JanelaPrincipal janela)
        {
            // Without a speech controller nothing is asked, and promptsFeitos stays false.
            if (promptsFeitos || Fala == null) return;
            promptsFeitos = true;
            // Com leitor de telas ativo, as perguntas sobre fala nativa e ajuda guiada não são feitas.
            if (!WinFormsSpeechController.ScreenReaderActive())
            {
                // When speech is already on, or asking is disabled, only the ActivationAsked flag
                // is recorded; it is saved once, the first time.
                if (!Fala.SpeechActive && Config.PerguntarFalaAoAbrir)
                {
                    bool ligar, desmarcar;
                    using (var p = PerguntaAtivacao.FalaNativa()) { ligar = p.ShowDialog(janela) == DialogResult.Yes; desmarcar = p.NaoPerguntarDeNovo; }
                    Config.Fala.ActivationAsked = true;
                    if (desmarcar) Config.PerguntarFalaAoAbrir = false;
                    SalvarConfiguracoes();
                    if (ligar && !Fala.SpeechActive) AlternarFala();
                }
                else if (!Config.Fala.ActivationAsked)
                {
                    Config.Fala.ActivationAsked = true;
                    SalvarConfiguracoes();
                }
                if (!Config.Ajuda.Enabled && Config.PerguntarAjudaAoAbrir)
                {
                    bool ligar, desmarcar;
                    using (var p = PerguntaAtivacao.AjudaGuiada()) { ligar = p.ShowDialog(janela) == DialogResult.Yes; desmarcar = p.NaoPerguntarDeNovo; }
                    // The answer is stored even when it is no, and Initialized and AjudaPerguntada
                    // are set so the settings show the question was answered.
                    Config.Ajuda.Enabled = ligar;
                    Config.Ajuda.Initialized = true;
                    Config.AjudaPerguntada = true;
                    if (desmarcar) Config.PerguntarAjudaAoAbrir = false;
                    SalvarConfiguracoes();
                    if (!ligar) Anunciar("Ajuda guiada desligada. F4 liga quando quiser.", false);
                }
            }
            // This check sits outside the screen-reader branch, so it can run even when a screen
            // reader is active. It needs the spell checker on, not yet paired, asking allowed and
            // CorretorPaginas.NvdaAtivo true.
            if (Config.CorretorOrtografico && !Config.CorretorComNvda && Config.PerguntarCorretorNvda && CorretorPaginas.NvdaAtivo)
            {
                bool ligar, desmarcar;
                using (var p = PerguntaAtivacao.CorretorComNvda()) { ligar = p.ShowDialog(janela) == DialogResult.Yes; desmarcar = p.NaoPerguntarDeNovo; }
                Config.CorretorComNvda = ligar;
                if (desmarcar) Config.PerguntarCorretorNvda = false;
                SalvarConfiguracoes();
                Anunciar(ligar ? "Corretor ortográfico do WebAccess ligado junto com o NVDA." : "Corretor ortográfico do WebAccess desligado enquanto o NVDA estiver aberto. Dá para mudar em Configurações, Acessibilidade.", false);
            }
            // The remaining startup steps run after every prompt is answered, so menus and tabs
            // receive the final settings.
            Ajuda.Startup();
            AtualizarMenus();
            foreach (var j in Janelas) j.EnviarConfiguracaoParaGuias();
            janela.FocarPaginaOuEndereco(false);
            Atualizador.VerificarAoAbrir(janela);
            if (!Config.AssistenteOferecido)
            {
                // The flag is saved before the question is posted, so the welcome offer is never
                // repeated, even if the app closes before it is answered.
                Config.AssistenteOferecido = true;
                SalvarConfiguracoes();
                janela.BeginInvoke(new Action(() =>
                {
                    if (Dialogos.Perguntar(janela, "Bem-vindo ao WebAccess!\r\n\r\nDeseja abrir o assistente inicial agora? Em poucas etapas, ele importa favoritos e histórico do navegador que você usa, traz senhas e cookies, define a pasta de downloads e configura a voz da fala nativa e a ajuda guiada.\r\n\r\nEle também fica no menu Ferramentas.", "Assistente inicial") == DialogResult.Yes)
                        janela.AssistenteInicial();
                }));
            }
            // O instalador deixou o pedido de baixar a IA local: oferece a instalação se ela ainda não foi oferecida.
            if (System.IO.File.Exists(System.IO.Path.Combine(Pastas.Programa, "ia-baixar.txt")) && !Ia.Instalada && !Config.IaOferecida)
                janela.BeginInvoke(new Action(() => JanelaInstalarIa.Mostrar(janela, true)));
        }

        private void JanelaFechada(object sender, FormClosedEventArgs e)
        {
            var janela = (JanelaPrincipal)sender;
            Janelas.Remove(janela);
            // Closing the last window shuts the program down without moving the controllers.
            if (Janelas.Count == 0) { Encerrar(); return; }
            if (janela == DonoControladores)
            {
                DescartarControladores();
                // The controllers move to the oldest surviving window, and menus are refreshed to
                // show their state.
                CriarControladores(Janelas[0]);
                AtualizarMenus();
            }
        }

        private void Encerrar()
        {
            if (encerrando) return;
            encerrando = true;
            // A failure to save history is ignored so settings still get saved. ExitThread then
            // ends the message loop that this context runs.
            try { Dados.SalvarHistorico(); } catch (Exception) { }
            SalvarConfiguracoes();
            DescartarControladores();
            Ia.Dispose();
            ExitThread();
        }

        /// <summary>Argumentos de uma segunda abertura do programa, entregues a uma janela aberta desta instância.</summary>
        public void ReceberDeOutraInstancia(string[] argumentos)
        {
            JanelaPrincipal janela;
            // Any failure while finding a window, or when posting to it, drops the arguments
            // silently. The work is posted to the window's thread through BeginInvoke.
            try { janela = Janelas.ToArray().LastOrDefault(j => !j.IsDisposed && j.IsHandleCreated); }
            catch (Exception) { return; }
            if (janela == null) return;
            try { janela.BeginInvoke(new Action(() =>
            {
                // "--app=" takes priority over every other argument. The first argument without
                // "--" is the address; if there is none, the list stays null and NovaJanela falls
                // back to the start page.
                var (endereco, anonimo, aplicativo) = LerArgumentos(argumentos);
                if (aplicativo != null) { AbrirAplicativo(aplicativo); return; }
                var lista = endereco == null ? null : new[] { endereco };
                // An anonymous request always opens a new anonymous window, even with no address.
                if (anonimo) { NovaJanela(lista, true); return; }
                var normal = Janelas.LastOrDefault(x => !x.Anonima && x.Aplicativo == null && !x.IsDisposed);
                // With no normal window, or no address, a new normal window opens; a null list
                // gives the start page. Otherwise the address becomes a new tab in the newest
                // normal window.
                if (normal == null || endereco == null) { NovaJanela(lista, false); return; }
                if (normal.WindowState == FormWindowState.Minimized) normal.WindowState = FormWindowState.Normal;
                normal.Activate();
                normal.NovaGuia(endereco);
            })); }
            catch (Exception) { }
        }

        public bool UltimaJanelaNormal(JanelaPrincipal janela)
        {
            // Example: with two normal windows and one anonymous window, the count is 2, so both
            // normal windows return false; an anonymous or app window always returns false.
            return !janela.Anonima && janela.Aplicativo == null && Janelas.Count(j => !j.Anonima && j.Aplicativo == null) == 1;
        }

        /// <summary>Grava as configurações sem tratar erros.</summary>
        public void GravarConfiguracoes() { armazenamento.Salvar(); }

        public void SalvarConfiguracoes()
        {
            try { armazenamento.Salvar(); }
            catch (Exception) { MostrarSituacao("As configurações valem nesta sessão, mas não puderam ser guardadas."); }
        }

        // ------------------------------------------------------ anúncios do leitor de telas

        /// <summary>Fala pela voz nativa, quando ela existe.</summary>
        public void Falar(string texto, bool interromper)
        {
            // Does nothing without a controller or with blank text; SpeechActive is not checked
            // here.
            if (Fala != null && !string.IsNullOrWhiteSpace(texto)) Fala.Say(texto, interromper);
        }

        public void FalarLegenda(string texto)
        {
            // Captions are dropped unless FalarLegendas is set. Without active speech, they try a
            // page notice first and then a screen-reader notification labelled for captions.
            if (string.IsNullOrWhiteSpace(texto) || !Config.FalarLegendas) return;
            if (FalaAtiva) Fala.Say(texto, false);
            else
            {
                var j = JanelaAtiva;
                if (j == null) return;
                if (!j.AvisoNaPagina(texto, false)) j.NotificarLeitor(texto, false, "WebAccess.Legendas");
            }
        }

        public void FalarRespostaIa(string texto, bool interromper)
        {
            if (string.IsNullOrWhiteSpace(texto)) return;
            // The page notice never interrupts, but the screen-reader fallback passes interromper
            // through.
            if (FalaAtiva) Fala.Say(texto, interromper);
            else
            {
                var janela = JanelaAtiva;
                if (janela == null) return;
                if (!janela.AvisoNaPagina(texto, false)) janela.NotificarLeitor(texto, interromper, "WebAccess.Chat");
            }
        }

        public void NavegacaoCursorAlternada()
        {
            Config.NavegacaoCursor = !Config.NavegacaoCursor;
            SalvarConfiguracoes();
            // The new value is saved before the announcement, and the announcement describes the
            // state that was just set.
            Anunciar(Config.NavegacaoCursor
                ? "Navegação com o cursor ativada. As setas movem o cursor pelo texto da página; Shift com as setas seleciona."
                : "Navegação com o cursor desativada.");
        }

        private void FalarAjuda(string texto, bool interromper)
        {
            if (string.IsNullOrWhiteSpace(texto)) return;
            // Unlike the caption and AI paths, there is no screen-reader notification fallback: if
            // the page notice fails, the text is lost.
            if (FalaAtiva) Fala.Say(texto, interromper);
            else { var janela = JanelaAtiva; if (janela != null) janela.AvisoNaPagina(texto, interromper); }
        }

        public void AlternarRespostasIa()
        {
            Config.LerRespostasIa = !Config.LerRespostasIa;
            SalvarConfiguracoes();
            // Every tab receives the new value, and every menu is refreshed before the result is
            // announced.
            foreach (var j in Janelas.ToArray()) { j.EnviarConfiguracaoParaGuias(); j.AtualizarMenus(); }
            Anunciar(Config.LerRespostasIa ? "Leitura automática das respostas das IAs ligada." : "Leitura automática das respostas das IAs desligada.");
        }

        public void AlternarLegendas()
        {
            Config.FalarLegendas = !Config.FalarLegendas;
            SalvarConfiguracoes();
            // Same sequence as AlternarRespostasIa: toggle, save, push to every tab, refresh
            // menus, announce.
            foreach (var j in Janelas.ToArray()) { j.EnviarConfiguracaoParaGuias(); j.AtualizarMenus(); }
            Anunciar(Config.FalarLegendas ? "Leitura das legendas ligada." : "Leitura das legendas desligada.");
        }

        /// <summary>Fala o texto pela voz nativa, avisa o leitor de telas quando preciso e mostra o texto na barra de situação.</summary>
        public void Anunciar(string texto, bool interromper = true)
        {
            if (string.IsNullOrWhiteSpace(texto)) return;
            Falar(texto, interromper);
            var janela = JanelaAtiva;
            // Example: with speech active, the text is spoken and the screen reader is also
            // notified. With speech off and a successful page notice, only the page notice is
            // made. With speech off and a failed page notice, the screen reader is notified. The
            // status bar always shows the text.
            if (janela != null && (FalaAtiva || !janela.AvisoNaPagina(texto, interromper))) janela.NotificarLeitor(texto, interromper, "WebAccess.Avisos");
            MostrarSituacao(texto);
        }

        public void MostrarSituacao(string texto)
        {
            var janela = JanelaAtiva;
            if (janela != null) janela.MostrarSituacao(texto);
        }

        /// <summary>Janela ativa. Uma janela transiente visível (assistente, ajuda) pertence ao pai, mas quem responde é a principal.</summary>
        public JanelaPrincipal JanelaAtiva
        {
            get
            {
                // The order is: an active main window; then the owner of an active transient form;
                // then the newest tracked window, which may be null when none exist.
                var j = Form.ActiveForm as JanelaPrincipal;
                if (j != null) return j;
                var f = Form.ActiveForm;
                if (f != null && f.Owner is JanelaPrincipal) return (JanelaPrincipal)f.Owner;
                return Janelas.LastOrDefault();
            }
        }

        public void AlternarFala()
        {
            if (Fala == null) return;
            // While a screen reader runs, speech is not toggled; the user is told why instead.
            if (WinFormsSpeechController.ScreenReaderActive()) { Anunciar("Um leitor de telas está ativo; a fala nativa fica suspensa para não sobrepor a voz dele."); return; }
            // Toggling is done by handing the controller an F2 key press with no modifiers, the
            // same path its own key handling uses.
            Fala.HandleSpeechKey(Keys.F2, Keys.None, false, false);
            AtualizarMenus();
            foreach (var janela in Janelas) janela.EnviarConfiguracaoParaGuias();
        }

        // ------------------------------------------------------------ atualizações

        /// <summary>Menus de todas as janelas precisam refletir o estado global.</summary>
        public void AtualizarMenus()
        {
            // Iterates over a copy, so a window that changes Janelas during its refresh does not
            // break the loop.
            foreach (var janela in Janelas.ToArray()) janela.AtualizarMenus();
        }

        public void ConfiguracoesAlteradas(bool reiniciarMotor = false)
        {
            // Settings are saved before each window reapplies them. Help options are normalized
            // only when the help controller exists.
            SalvarConfiguracoes();
            if (Ajuda != null) { Ajuda.UseDefaultHints = Config.DicasGenericas; Ajuda.Options.Normalize(); }
            foreach (var janela in Janelas.ToArray()) janela.AplicarConfiguracoes();
            // A restart-only change is only reported to the user; nothing here restarts anything.
            if (reiniciarMotor)
                Dialogos.Informar(JanelaAtiva, "Algumas mudanças (aceleração de hardware, proxy ou argumentos do Chromium) valem depois que o WebAccess for fechado e aberto novamente.", "WebAccess");
        }

        public void AbrirDocumentacao()
        {
            var janela = JanelaAtiva;
            if (janela != null) janela.AbrirDocumentacao();
        }

        // ------------------------------------------------------------ erros

        public static void RegistrarErro(Exception ex)
        {
            // Static so it can run even before App exists. A failed log write is ignored. Entries
            // use the sortable "s" timestamp format, followed by a blank line.
            try { FileIO.AppendAllText(Pastas.Arquivo("erros.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine + Environment.NewLine, Encoding.UTF8); }
            catch (Exception) { }
            // The user is only told when an App instance has been created.
            if (Atual != null) Atual.Anunciar("Ocorreu um erro inesperado. O WebAccess continua funcionando; os detalhes foram gravados no registro de erros.");
        }
    }

    /// <summary>Informações vindas do catálogo de atualizações.</summary>
    internal sealed class InfoAtualizacao
    {
        public Version Versao;
        public string Sha256;
        public long Tamanho;
        public string Notas;
        public bool ExigeCompleto;
        public string Pagina;
        public List<string> Urls = new List<string>();
    }
}
