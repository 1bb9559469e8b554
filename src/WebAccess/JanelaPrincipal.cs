/*
 * Builds and runs one browser window. The window has a menu bar, a navigation bar with the address
 * box, an optional favorites bar, a hidden find bar, a strip of Guia tabs and a status strip.
 * Buttons, menu items and keys all lead to the same public command methods that the Catalogo
 * commands call. Keys arrive by two routes: ProcessCmdKey while WinForms controls have focus, and
 * TeclaDaPagina for keys raised inside the web view. Both routes defer the command with
 * BeginInvoke. The fields cicloAtivacao, paginaAoSair, guiaDoMenu, menuAberto and pastaPendente
 * track focus moving between the window chrome, the menu and the page. Deferred focus work reads
 * them and gives up once the window has been deactivated in between. Page work goes through
 * Guia.ChamarAsync and ExecutarScript against a window.__webaccess object, and results are spoken
 * with App.Atual.Anunciar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WebAccess
{
    /// <summary>
    /// One top-level window, in one of three kinds: normal, anonymous, or dedicated to an installed
    /// AplicativoWeb. App.Atual.Janelas is read to choose the start position, and it is walked to
    /// push settings or menu refreshes to every open window.
    /// </summary>
    sealed class JanelaPrincipal : Form
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so SalvarPagina can deserialize a whole page's
        /// outerHTML. JavaScriptSerializer's default length limit would reject a large document.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        readonly MenuStrip menu = new MenuStrip();
        readonly Panel topo = new Panel { Dock = DockStyle.Top, AutoSize = true };
        readonly Label faixaAnonima = new Label();
        readonly TableLayoutPanel barraNavegacao = new TableLayoutPanel();
        /// <summary>
        /// These buttons are readonly but are assigned in the constructor through BotaoIcone,
        /// because each one needs a glyph and an accessible name. They must exist before
        /// MontarBarraNavegacao places them.
        /// </summary>
        readonly Button botaoVoltar, botaoAvancar, botaoRecarregar, botaoInicio, botaoFavorito, botaoDescrever, botaoNovaGuia;
        readonly TextBox endereco = new TextBox();
        /// <summary>
        /// Not readonly because Tema.Moldura builds it inside MontarBarraNavegacao.
        /// AplicarConfiguracoes reads its BackColor, so that method must not run before the
        /// navigation bar is built.
        /// </summary>
        Panel molduraEndereco;
        readonly FlowLayoutPanel barraFavoritos = new FlowLayoutPanel();
        readonly TableLayoutPanel barraLocalizar = new TableLayoutPanel();
        readonly TextBox textoLocalizar = new TextBox();
        readonly CheckBox maiusculas = new CheckBox();
        readonly Label resultadoLocalizar = new Label();
        readonly Button botaoAnterior, botaoProximo, botaoFecharLocalizar;
        readonly TabControl guias = new TabControl();
        readonly StatusStrip barraSituacao = new StatusStrip();
        readonly ToolStripStatusLabel situacao = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel seguranca = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel zoom = new ToolStripStatusLabel();
        readonly AjudaGuiada.HelpNotificationControl notificador = new AjudaGuiada.HelpNotificationControl();
        /// <summary>
        /// Last-in-first-out list of closed tab addresses that ReabrirGuia pops. FecharGuia never
        /// pushes in an anonymous window, so nothing from private browsing can be reopened.
        /// </summary>
        readonly Stack<string> guiasFechadas = new Stack<string>();
        /// <summary>
        /// Maps a catalog id to the first menu item built for it. When an id appears in several
        /// menus, for example "treinamento" or "importar", only the first item is stored, so Marcar
        /// and the devtools enable switch touch only that one.
        /// </summary>
        readonly Dictionary<string, ToolStripMenuItem> itensMenu = new Dictionary<string, ToolStripMenuItem>();
        readonly ToolStripMenuItem menuFavoritos = new ToolStripMenuItem("F&avoritos");
        /// <summary>
        /// Started by MostrarLink. Four seconds after the last hovered link, the tick puts
        /// ultimaSituacao back into the status label.
        /// </summary>
        readonly System.Windows.Forms.Timer limpaLink = new System.Windows.Forms.Timer { Interval = 4000 };
        /// <summary>
        /// Polls every 900 ms for notification windows owned by the browser process. It runs for
        /// the whole life of the window and calls VerificarBolhas on each tick.
        /// </summary>
        readonly System.Windows.Forms.Timer vigiaBolhas = new System.Windows.Forms.Timer { Interval = 900 };
        /// <summary>
        /// Window handles whose notification was already announced. VerificarBolhas removes handles
        /// that are no longer open, so a handle that disappears and later comes back is announced
        /// again.
        /// </summary>
        readonly HashSet<IntPtr> bolhasAvisadas = new HashSet<IntPtr>();
        /// <summary>
        /// Status text last set by MostrarSituacao, with line breaks removed. Link previews
        /// overwrite the label temporarily and restore this value.
        /// </summary>
        string ultimaSituacao = "";
        /// <summary>
        /// descrevendo blocks a second Descrever while one runs. podeFechar lets AoFechar return at
        /// once. limpando makes AoFechar cancel every close attempt while browsing data is being
        /// cleared.
        /// </summary>
        bool telaCheia, descrevendo, podeFechar, limpando;
        FormWindowState estadoAntesTelaCheia;
        FormBorderStyle bordaAntesTelaCheia;
        /// <summary>
        /// Drives RestaurarFocoDaJanela. Every 100 ms it checks whether Alt and Tab are released,
        /// giving up after 20 ticks, about two seconds.
        /// </summary>
        readonly System.Windows.Forms.Timer retornoJanela = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Maps each folder favorite to its submenu in the Favoritos menu. It is cleared and
        /// refilled each time AtualizarMenuFavoritos rebuilds the menu, and MostrarPasta reads it.
        /// </summary>
        readonly Dictionary<Favorito, ToolStripMenuItem> itensPasta = new Dictionary<Favorito, ToolStripMenuItem>();
        /// <summary>
        /// Guards InserirEmoji against re-entry while the emoji dialog or its page calls are
        /// pending.
        /// </summary>
        bool escolhendoEmoji;
        /// <summary>
        /// True from an Alt key-down in the page, without autorepeat, until another key goes down.
        /// If it is still true when Alt is released, the window menu opens.
        /// </summary>
        bool altSozinho;
        /// <summary>
        /// Incremented on every Deactivate. Deferred actions copy it first and do nothing if it
        /// changed, meaning the user left the window before they ran.
        /// </summary>
        int cicloAtivacao;
        /// <summary>
        /// The tab whose page had focus (or had asked for the menu) when the window lost
        /// activation. RestaurarFocoDaJanela gives focus back to it and then clears it.
        /// </summary>
        Guia paginaAoSair;
        int esperaRetorno;
        /// <summary>
        /// The tab whose page asked for the window menu. Its Visor.SegurarFoco stays true until
        /// DevolverFocoDoMenu or SuspenderFocoDaJanela releases it.
        /// </summary>
        Guia guiaDoMenu;
        /// <summary>
        /// Set by the menu strip's MenuActivate and MenuDeactivate handlers. Focus restoring and
        /// the menu fallback timers check it so they do not fight an open menu.
        /// </summary>
        bool menuAberto;
        /// <summary>
        /// Makes sure the MenuActivate and MenuDeactivate handlers and the letter navigation on the
        /// Favoritos dropdown are registered only once, even though AtualizarMenuFavoritos runs
        /// many times.
        /// </summary>
        bool letrasNoMenuFavoritos;
        /// <summary>
        /// itemOutros is the "Outros favoritos" submenu, or null when that folder is empty.
        /// pastaPendente is a folder submenu waiting to be opened as soon as the menu bar
        /// activates.
        /// </summary>
        ToolStripMenuItem itemOutros, pastaPendente;

        /// <summary>
        /// Reads the physical state of a virtual key right now, independent of the message queue.
        /// The 0x8000 bit of the result is set while the key is held down.
        /// </summary>
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int tecla);

        public bool Anonima { get; private set; }
        public AplicativoWeb Aplicativo { get; private set; }

        public JanelaPrincipal(bool anonima)
            : this(anonima, null) { }

        /// <summary>
        /// Build order matters. The buttons come first, then the four Montar steps, then layout.
        /// AtualizarFavoritos and AplicarConfiguracoes run last because they read controls created
        /// earlier, such as molduraEndereco.
        /// </summary>
        public JanelaPrincipal(bool anonima, AplicativoWeb aplicativo)
        {
            Anonima = anonima;
            Aplicativo = aplicativo;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = Tema.Fonte();
            Icon = Tema.Icone;
            // An installed app window tries to use the app's own icon file. Any failure while
            // loading it is ignored and the window keeps Tema.Icone.
            if (aplicativo != null)
                try { if (File.Exists(InstaladorAplicativos.Icone(aplicativo))) Icon = new Icon(InstaladorAplicativos.Icone(aplicativo)); }
                catch (Exception) { }
            Text = aplicativo != null ? aplicativo.Nome : anonima ? "WebAccess — Navegação anônima" : "WebAccess";
            AccessibleName = Text;
            // KeyPreview lets the form see keystrokes before the focused child control does.
            KeyPreview = true;
            Size = new Size(1200, 820);
            MinimumSize = new Size(640, 420);
            // Only the first window opens centered. Later windows use the system default location,
            // so they do not stack exactly on top of each other.
            StartPosition = App.Atual.Janelas.Count == 0 ? FormStartPosition.CenterScreen : FormStartPosition.WindowsDefaultLocation;

            botaoVoltar = BotaoIcone("\uE72B", "Voltar");
            botaoAvancar = BotaoIcone("\uE72A", "Avançar");
            botaoRecarregar = BotaoIcone("\uE72C", "Recarregar");
            botaoInicio = BotaoIcone("\uE80F", "Página inicial");
            botaoFavorito = BotaoIcone("\uE734", "Adicionar aos favoritos");
            botaoDescrever = BotaoIcone("\uE8B9", "Descrever imagem ou página");
            botaoNovaGuia = BotaoIcone("\uE710", "Nova guia");
            botaoAnterior = new Button { Text = "&Anterior", AutoSize = true, AccessibleName = "Ocorrência anterior" };
            botaoProximo = new Button { Text = "&Próxima", AutoSize = true, AccessibleName = "Próxima ocorrência" };
            botaoFecharLocalizar = new Button { Text = "Fechar", AutoSize = true, AccessibleName = "Fechar a barra de localização" };

            MontarMenu();
            MontarBarraNavegacao();
            MontarBarraLocalizar();
            MontarGuiasESituacao();

            faixaAnonima.Text = "Navegação anônima: histórico, cookies e dados dos sites são apagados quando todas as janelas anônimas forem fechadas.";
            faixaAnonima.Dock = DockStyle.Top;
            faixaAnonima.AutoSize = false;
            faixaAnonima.Height = 30;
            faixaAnonima.TextAlign = ContentAlignment.MiddleLeft;
            faixaAnonima.Padding = new Padding(10, 0, 10, 0);
            faixaAnonima.Tag = "faixa-anonima";
            // The banner stays in the layout for every window but is only visible in anonymous
            // ones.
            faixaAnonima.Visible = anonima;
            faixaAnonima.AccessibleName = "Aviso de navegação anônima";

            barraFavoritos.Dock = DockStyle.Top;
            barraFavoritos.AutoSize = true;
            barraFavoritos.WrapContents = false;
            barraFavoritos.Padding = new Padding(6, 0, 6, 4);
            barraFavoritos.AccessibleName = "Barra de favoritos";
            barraFavoritos.AccessibleRole = AccessibleRole.ToolBar;

            // With Dock set to Top, WinForms docks the control added last first, so the visible
            // order from top to bottom is: anonymous banner, navigation bar, favorites bar, find
            // bar. On the form, guias is added first so it fills whatever space is left after
            // menu, topo and the status strip are docked.
            topo.Controls.Add(barraLocalizar);
            topo.Controls.Add(barraFavoritos);
            topo.Controls.Add(barraNavegacao);
            topo.Controls.Add(faixaAnonima);
            Controls.Add(guias);
            Controls.Add(topo);
            Controls.Add(menu);
            Controls.Add(barraSituacao);
            Controls.Add(notificador);
            MainMenuStrip = menu;
            topo.TabIndex = 0;
            guias.TabIndex = 1;

            // The tick is single-shot: it stops itself and puts back the status text that a link
            // preview had replaced.
            limpaLink.Tick += (a, e) => { limpaLink.Stop(); situacao.Text = ultimaSituacao; };
            vigiaBolhas.Tick += (a, e) => VerificarBolhas();
            vigiaBolhas.Start();
            // Activated has two handlers, and they run in subscription order. This one switches
            // off the bubble reader and starts focus restoration; the second, added further down,
            // resends configuration to the current tab.
            Activated += (a, e) => { LeitorDaBolha.Desligar(); PrepararRetornoDaJanela(); };
            Deactivate += (a, e) => SuspenderFocoDaJanela();
            retornoJanela.Tick += (a, e) => RestaurarFocoDaJanela();

            AtualizarFavoritos();
            AtualizarSugestoes();
            AplicarConfiguracoes();
            Activated += (a, e) => { if (GuiaAtual != null) GuiaAtual.EnviarConfiguracao(); };
            // Every web view is told the window moved, not only the visible one.
            Move += (a, e) => { foreach (var g in Guias) g.Visor.NotificarPosicao(); };
            FormClosing += AoFechar;
        }

        /// <summary>Botão com glifo Segoe MDL2 e dica de ferramenta. O nome acessível é sempre o
        /// próprio rótulo (nunca a dica), porque é ele que o leitor de tela lê.</summary>
        Button BotaoIcone(string glifo, string nome)
        {
            // Accessibility rule for icon buttons: AccessibleName carries the spoken label and
            // Text carries only the icon glyph. UseMnemonic is false so no character of the glyph
            // text is taken as an access key.
            var botao = new Button
            {
                Text = glifo,
                Font = Tema.FonteIcones(13f),
                Size = new Size(46, 40),
                Margin = new Padding(2),
                AccessibleName = nome,
                TabStop = true,
                UseMnemonic = false
            };
            // A dica de ferramenta (balão ao passar o mouse) acompanha o nome: sem ler, quem enxerga
            // identifica cada ícone; e o leitor de tela continua lendo SÓ o AccessibleName, então
            // nada se repete para ele.
            new ToolTip().SetToolTip(botao, nome);
            return botao;
        }

        void MontarMenu()
        {
            // Most menus are filled from catalog ids by Adicionar, where "-" means a separator.
            // The Editar items are built directly because they act on the focused text box or on
            // the page instead of running a catalog command.
            menu.Renderer = new RenderizadorMenu();
            menu.AccessibleName = "Barra de menus";
            var arquivo = new ToolStripMenuItem("&Arquivo");
            Adicionar(arquivo, "nova-guia", "nova-janela", "janela-anonima", "reabrir-guia", "duplicar-guia", "-",
                "abrir-arquivo", "salvar-pagina", "imprimir", "-", "fechar-guia", "fechar-janela", "sair");
            var editar = new ToolStripMenuItem("&Editar");
            editar.DropDownItems.Add(ItemEdicao("&Desfazer", "Ctrl+Z", "undo"));
            editar.DropDownItems.Add(new ToolStripSeparator());
            editar.DropDownItems.Add(ItemEdicao("Recor&tar", "Ctrl+X", "cut"));
            editar.DropDownItems.Add(ItemEdicao("&Copiar", "Ctrl+C", "copy"));
            editar.DropDownItems.Add(ItemEdicao("C&olar", "Ctrl+V", "paste"));
            editar.DropDownItems.Add(ItemEdicao("&Selecionar tudo", "Ctrl+A", "selectAll"));
            editar.DropDownItems.Add(new ToolStripSeparator());
            Adicionar(editar, "inserir-emoji", "-", "localizar", "localizar-proximo", "localizar-anterior");
            var exibir = new ToolStripMenuItem("E&xibir");
            Adicionar(exibir, "zoom-mais", "zoom-menos", "zoom-padrao", "-", "tela-cheia", "barra-favoritos");
            var navegar = new ToolStripMenuItem("&Navegar");
            Adicionar(navegar, "voltar", "avancar", "recarregar", "recarregar-sem-cache", "parar", "inicio", "-",
                "barra-endereco", "alternar-area", "-", "historico", "limpar-dados");
            AtualizarMenuFavoritos();
            var acessibilidade = new ToolStripMenuItem("A&cessibilidade");
            Adicionar(acessibilidade, "fala", "ajuda-guiada", "legendas", "respostas-ia", "ultima-resposta-ia", "notificacao-navegador", "-", "descrever", "descrever-pagina", "lista-elementos",
                "navegacao-rapida", "ler-titulo", "resumo-pagina", "ler-cursor", "-", "treinamento");
            var configFala = new ToolStripMenuItem("Configurações de &fala, ajuda guiada e descrição...");
            // Opens the settings dialog on tab index 1, the same tab Descrever opens when no
            // description AI is configured.
            configFala.Click += (a, e) => AbrirConfiguracoes(1);
            acessibilidade.DropDownItems.Add(configFala);
            var ferramentas = new ToolStripMenuItem("Ferramen&tas");
            Adicionar(ferramentas, "assistente-inicial", "downloads", "importar", "-", "preencher-senha", "senhas", "-",
                "instalar-app", "aplicativos", "extensoes", "instalar-complementos", "-", "devtools", "-", "configuracoes");
            var ajuda = new ToolStripMenuItem("A&juda");
            Adicionar(ajuda, "documentacao", "manual", "chave-gemini", "treinamento", "-", "changelog", "atualizacoes", "registro-foco", "diagnostico-digitacao", "sobre");
            menu.Items.AddRange(new ToolStripItem[] { arquivo, editar, exibir, navegar, menuFavoritos, acessibilidade, ferramentas, ajuda });
        }

        /// <summary>
        /// Ids that Catalogo.PorId does not know are skipped silently, so a menu can list ids that
        /// may not exist. An entry whose TeclaExibida is empty shows no shortcut text.
        /// </summary>
        void Adicionar(ToolStripMenuItem pai, params string[] ids)
        {
            foreach (var id in ids)
            {
                if (id == "-") { pai.DropDownItems.Add(new ToolStripSeparator()); continue; }
                var c = Catalogo.PorId(id);
                if (c == null) continue;
                var item = new ToolStripMenuItem(c.Texto) { ShortcutKeyDisplayString = c.TeclaExibida, ShowShortcutKeys = c.TeclaExibida.Length > 0 };
                var cmd = c;
                // The command runs through BeginInvoke, after the click event has been fully
                // handled, rather than inside the menu's own click processing.
                item.Click += (a, e) => BeginInvoke(new Action(() => cmd.Executar(this)));
                pai.DropDownItems.Add(item);
                if (!itensMenu.ContainsKey(id)) itensMenu[id] = item;
            }
        }

        /// <summary>
        /// The label shows the shortcut, but ShortcutKeys is not set. The real keys keep reaching
        /// the focused text box or page, and this item only reproduces the action when clicked.
        /// </summary>
        ToolStripMenuItem ItemEdicao(string texto, string tecla, string acao)
        {
            var item = new ToolStripMenuItem(texto) { ShortcutKeyDisplayString = tecla };
            item.Click += (a, e) => Editar(acao);
            return item;
        }

        /// <summary>
        /// Eight columns hold four buttons, the address frame and three more buttons. Only column
        /// 4, the frame, has a 100% size, so it takes all the width the auto-sized buttons leave.
        /// </summary>
        void MontarBarraNavegacao()
        {
            barraNavegacao.Dock = DockStyle.Top;
            barraNavegacao.AutoSize = true;
            barraNavegacao.Padding = new Padding(6, 4, 6, 4);
            barraNavegacao.ColumnCount = 8;
            barraNavegacao.RowCount = 1;
            barraNavegacao.AccessibleName = "Barra de navegação";
            barraNavegacao.AccessibleRole = AccessibleRole.ToolBar;
            for (int i = 0; i < 8; i++)
                barraNavegacao.ColumnStyles.Add(i == 4 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));

            endereco.AccessibleName = "Barra de endereço e pesquisa";   // assim o leitor lê "barra de endereço", não "caixa de texto"
            endereco.BorderStyle = BorderStyle.None;          // a moldura é de graça: um painel da cor da borda em volta
            endereco.Font = Tema.Fonte(1);
            endereco.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            endereco.AutoCompleteSource = AutoCompleteSource.CustomSource;
            endereco.KeyDown += EnderecoTecla;
            // SelectAll is deferred so it runs after the focus change and any mouse click have
            // been processed. Otherwise the click could drop the caret and undo the selection.
            endereco.Enter += (a, e) => BeginInvoke((Action)(() => endereco.SelectAll()));
            molduraEndereco = Tema.Moldura(endereco);
            molduraEndereco.Dock = DockStyle.Fill;
            molduraEndereco.Margin = new Padding(6, 4, 6, 4);
            molduraEndereco.Padding = new Padding(6, 6, 6, 4);

            Control[] controles = { botaoVoltar, botaoAvancar, botaoRecarregar, botaoInicio, molduraEndereco, botaoFavorito, botaoDescrever, botaoNovaGuia };
            for (int i = 0; i < controles.Length; i++)
            {
                barraNavegacao.Controls.Add(controles[i], i, 0);
                controles[i].TabIndex = i;       // ordem de leitura/tabulação = ordem da barra
            }
            // Inside its frame the address box is the only focusable control, so tabbing into the
            // frame lands on it.
            endereco.TabIndex = 0;

            botaoVoltar.Click += (a, e) => Voltar();
            botaoAvancar.Click += (a, e) => Avancar();
            // One button with two roles: while the current tab is loading it stops, otherwise it
            // reloads. AtualizarInterface swaps its glyph and accessible name to match.
            botaoRecarregar.Click += (a, e) => { if (GuiaAtual != null && GuiaAtual.Carregando) Parar(); else Recarregar(); };
            botaoInicio.Click += (a, e) => PaginaInicial();
            botaoFavorito.Click += (a, e) => AdicionarFavorito();
            botaoDescrever.Click += (a, e) => Descrever();
            botaoNovaGuia.Click += (a, e) => NovaGuia(null);
        }

        /// <summary>
        /// Seven columns, of which only column 1, the search text, has a fixed width of 320; the
        /// others size to their content. The bar starts hidden and appears through
        /// MostrarLocalizar.
        /// </summary>
        void MontarBarraLocalizar()
        {
            barraLocalizar.Dock = DockStyle.Top;
            barraLocalizar.AutoSize = true;
            barraLocalizar.Visible = false;
            barraLocalizar.Padding = new Padding(6, 2, 6, 4);
            barraLocalizar.ColumnCount = 7;
            barraLocalizar.AccessibleName = "Barra de localização";
            for (int i = 0; i < 7; i++)
                barraLocalizar.ColumnStyles.Add(i == 1 ? new ColumnStyle(SizeType.Absolute, 320) : new ColumnStyle(SizeType.AutoSize));

            var rotulo = new Label { Text = "&Localizar:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3) };
            textoLocalizar.AccessibleName = "Texto a localizar na página";
            textoLocalizar.Dock = DockStyle.Fill;
            textoLocalizar.Margin = new Padding(3, 5, 3, 3);
            maiusculas.Text = "&Diferenciar maiúsculas";
            maiusculas.AutoSize = true;
            maiusculas.AccessibleName = "Diferenciar maiúsculas e minúsculas";
            resultadoLocalizar.AutoSize = true;
            resultadoLocalizar.Anchor = AnchorStyles.Left;
            resultadoLocalizar.AccessibleName = "Resultado da localização";

            barraLocalizar.Controls.Add(rotulo, 0, 0);
            barraLocalizar.Controls.Add(textoLocalizar, 1, 0);
            barraLocalizar.Controls.Add(botaoAnterior, 2, 0);
            barraLocalizar.Controls.Add(botaoProximo, 3, 0);
            barraLocalizar.Controls.Add(maiusculas, 4, 0);
            barraLocalizar.Controls.Add(resultadoLocalizar, 5, 0);
            barraLocalizar.Controls.Add(botaoFecharLocalizar, 6, 0);

            textoLocalizar.KeyDown += (s, e) =>
            {
                // Enter searches forward and Shift+Enter searches backward. SuppressKeyPress keeps
                // the Return character from reaching the text box.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Localizar(e.Shift); }
            };
            botaoAnterior.Click += (a, e) => Localizar(true);
            botaoProximo.Click += (a, e) => Localizar(false);
            botaoFecharLocalizar.Click += (a, e) => FecharLocalizar();
        }

        void MontarGuiasESituacao()
        {
            guias.Dock = DockStyle.Fill;
            guias.AccessibleName = "Guias abertas";
            guias.Padding = new Point(12, 5);            // folga para as marcas de cor não encostarem no texto
            guias.SelectedIndexChanged += (a, e) => GuiaSelecionada();
            // A middle click closes the tab under the pointer. The loop hit-tests each tab header
            // with GetTabRect and stops at the first match.
            guias.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Middle)
                    for (int i = 0; i < guias.TabCount; i++)
                        if (guias.GetTabRect(i).Contains(e.Location)) { FecharGuia((Guia)guias.TabPages[i]); break; }
            };

            barraSituacao.Renderer = new RenderizadorMenu();
            barraSituacao.AccessibleName = "Barra de situação";
            situacao.Spring = true;
            situacao.TextAlign = ContentAlignment.MiddleLeft;
            situacao.AccessibleName = "Situação";
            seguranca.AccessibleName = "Segurança da conexão";
            zoom.AccessibleName = "Zoom";
            barraSituacao.Items.AddRange(new ToolStripItem[] { situacao, seguranca, zoom });
        }

        // ----- ajuda guiada ------------------------------------------------------------------

        public void RegistrarAjuda(AjudaGuiada.GuidedHelpController ajuda)
        {
            // With no guided-help controller nothing is registered, and none of the hints below
            // exist.
            if (ajuda == null) return;
            // Cada controle diz o que faz e a tecla que o aciona.
            ajuda.SetHint(botaoVoltar, "Volta à página anterior. Enter ou Espaço aciona.");
            // Each SetShortcut pairs a control with a Keys flag combination and the label spoken
            // for it. The combinations are built by OR-ing Keys members.
            ajuda.SetShortcut(botaoVoltar, Keys.LButton | Keys.MButton | Keys.Space | Keys.Alt, additive: false, "voltar");
            ajuda.SetHint(botaoAvancar, "Avança para a página seguinte do histórico desta guia. Enter ou Espaço aciona.");
            ajuda.SetShortcut(botaoAvancar, Keys.LButton | Keys.RButton | Keys.MButton | Keys.Space | Keys.Alt, additive: false, "avançar");
            // Hints and shortcuts given as functions are evaluated each time help is requested, so
            // the reload button describes stop or reload according to the current tab's Carregando
            // state.
            ajuda.SetHint(botaoRecarregar, c => GuiaAtual != null && GuiaAtual.Carregando
                ? "Interrompe o carregamento da página. Enter ou Espaço aciona."
                : "Carrega a página novamente. Enter ou Espaço aciona.");
            ajuda.SetShortcut(botaoRecarregar, c => GuiaAtual != null && GuiaAtual.Carregando
                ? new AjudaGuiada.GuidedHelpShortcut("parar", Keys.Escape, additive: false)
                : new AjudaGuiada.GuidedHelpShortcut("recarregar", Keys.F5, additive: false));
            ajuda.SetHint(botaoInicio, "Abre a página inicial nesta guia. Enter ou Espaço aciona.");
            ajuda.SetShortcut(botaoInicio, Keys.MButton | Keys.Space | Keys.Alt, additive: false, "página inicial");
            ajuda.SetHint(endereco, "Digite um endereço ou o que deseja pesquisar e pressione Enter. Alt+Enter abre em uma nova guia. Seta para baixo percorre as sugestões. Esc desfaz o que foi digitado. Tab segue para os botões e para a página.");
            ajuda.SetShortcut(endereco, Keys.L | Keys.Control, additive: false, "ir para a barra de endereço");
            // Evaluated on demand as well. With no tab the address checked is the empty string,
            // and the add wording is used unless EhFavorito reports the page as a favorite.
            ajuda.SetHint(botaoFavorito, c => App.Atual.Dados.EhFavorito(GuiaAtual == null ? "" : GuiaAtual.Endereco)
                ? "Esta página já está nos favoritos. Enter abre a edição do favorito."
                : "Adiciona esta página aos favoritos. Enter abre a confirmação com nome e pasta.");
            ajuda.SetShortcut(botaoFavorito, Keys.D | Keys.Control, additive: false, "adicionar aos favoritos");
            ajuda.SetHint(botaoDescrever, "Descreve com inteligência artificial a imagem em foco ou, se não houver, o conteúdo visível da página. Pressione e aguarde; a descrição abre em uma janela de leitura.");
            ajuda.SetShortcut(botaoDescrever, Keys.D | Keys.Control | Keys.Alt | Keys.Shift, additive: false, "descrever imagem ou página");
            ajuda.SetHint(botaoNovaGuia, "Abre uma nova guia com a página inicial. Enter ou Espaço aciona.");
            ajuda.SetShortcut(botaoNovaGuia, Keys.T | Keys.Control, additive: false, "nova guia");
            ajuda.SetHint(barraFavoritos, "Favorito da barra. Enter abre o site nesta guia. Tab passa ao próximo favorito. Para organizar, use Ctrl+Shift+O.");
            ajuda.SetShortcut(barraFavoritos, Keys.B | Keys.Control | Keys.Shift, additive: false, "mostrar ou esconder a barra de favoritos");
            ajuda.SetHint(textoLocalizar, "Digite o texto a procurar na página. Enter vai à próxima ocorrência e Shift+Enter à anterior. Esc fecha a barra e volta à página.");
            ajuda.SetShortcut(textoLocalizar, Keys.F | Keys.Control, additive: false, "localizar");
            ajuda.SetShortcut(botaoProximo, Keys.F3, additive: false, "próxima ocorrência");
            ajuda.SetShortcut(botaoAnterior, Keys.F3 | Keys.Shift, additive: false, "ocorrência anterior");
            ajuda.SetHint(botaoFecharLocalizar, "Fecha a barra de localização e volta à página. Enter ou Espaço aciona.");
            ajuda.SetShortcut(botaoFecharLocalizar, Keys.Escape, additive: false, "fechar a localização");

            // Guias abertas e página: cada uma recebe a sua orientação.
            ajuda.SetHint(guias, new Func<Control, string>(OrientacaoGuiasOuPagina));
            // The tab control's help is delegated to two methods that tell the tab strip apart
            // from a web view, so the page gets guidance for its focused element.
            ajuda.SetShortcut(guias, new Func<Control, AjudaGuiada.GuidedHelpShortcut>(AtalhoGuiasOuPagina));
        }

        /// <summary>Sobre a lista de guias, orientação fixa; no WebView, a do elemento em foco.</summary>
        string OrientacaoGuiasOuPagina(Control controle)
        {
            // Any control that is not a VisorWeb gets the fixed text describing the tab list.
            if (!(controle is VisorWeb)) return "Lista das guias abertas. Setas escolhem a guia. Tab entra na página. Ctrl+W fecha a guia atual, Ctrl+T abre outra e Ctrl+1 a Ctrl+9 vão direto a uma guia.";
            var g = GuiaAtual;
            // With no current tab, guidance falls back to the one for ElementoWeb.Documento.
            return OrientacaoWeb.Para(g == null ? ElementoWeb.Documento : g.ElementoFoco);
        }

        AjudaGuiada.GuidedHelpShortcut AtalhoGuiasOuPagina(Control controle)
        {
            // The tab strip itself always gets a fixed next-tab shortcut.
            if (!(controle is VisorWeb)) return new AjudaGuiada.GuidedHelpShortcut("próxima guia", Keys.LButton | Keys.Back | Keys.Control, additive: false);
            var g = GuiaAtual;
            var alvo = g == null ? null : g.ElementoFoco;
            // A page element yields a shortcut only when it declares an Atalho that
            // OrientacaoWeb.TeclaDeAcesso maps to a real key. The shortcut is Alt plus that key,
            // labeled with the element's name or "este elemento".
            if (alvo == null || string.IsNullOrEmpty(alvo.Atalho)) return null;
            var tecla = OrientacaoWeb.TeclaDeAcesso(alvo.Atalho);
            if (tecla == Keys.None) return null;
            return new AjudaGuiada.GuidedHelpShortcut(string.IsNullOrWhiteSpace(alvo.Nome) ? "este elemento" : alvo.Nome,
                Keys.Alt | tecla, additive: false);
        }

        /// <summary>O script da página avisou mudança de elemento: o decorador só é atualizado se
        /// a página está com o foco.</summary>
        public void ElementoWebMudou(Guia guia)
        {
            // Element changes reported by background tabs are ignored.
            if (!ReferenceEquals(guia, GuiaAtual)) return;
            // The help decorator refreshes only when focus is actually in the page, either
            // WinForms focus inside the visor or the visor's FocoNaPagina flag.
            if (App.Atual.Ajuda != null && (guia.Visor.ContainsFocus || guia.Visor.FocoNaPagina))
                App.Atual.Ajuda.RefreshHint();
        }

        // ----- guias -------------------------------------------------------------------------

        public System.Collections.Generic.IEnumerable<Guia> Guias { get { return guias.TabPages.Cast<TabPage>().OfType<Guia>(); } }
        /// <summary>
        /// Null when there are no tabs or when the selected page is not a Guia.
        /// </summary>
        public Guia GuiaAtual { get { return guias.SelectedTab as Guia; } }

        /// <summary>
        /// A null url means a user-requested new tab on the home page. If it is the only tab, the
        /// page takes focus when it finishes loading. If other tabs already exist, "Nova guia." is
        /// announced and focus goes to the address bar so the user can type at once.
        /// </summary>
        public Guia NovaGuia(string url)
        {
            var g = new Guia(this, Anonima);
            guias.TabPages.Add(g);
            guias.SelectedTab = g;
            Tema.Aplicar(g);
            bool fim = url == null;
            g.FocarAoCarregar = fim && guias.TabCount == 1;
            // Initialization is started and not awaited, so the new tab exists and is selected
            // before its web view is ready.
            _ = g.InicializarAsync(url ?? App.Atual.Config.PaginaInicial);
            if (fim && guias.TabCount > 1)
            {
                App.Atual.Anunciar("Nova guia.", true);
                FocarEndereco();
            }
            return g;
        }

        /// <summary>
        /// Disposed or null tabs are ignored, so a repeated close request for the same tab does
        /// nothing.
        /// </summary>
        public void FecharGuia(Guia guia)
        {
            if (guia == null || guia.IsDisposed) return;
            if (!string.IsNullOrEmpty(guia.Endereco) && !Anonima)
                guiasFechadas.Push(guia.Endereco);
            // The index is read before removal because it decides which neighbor gets selected
            // when the tab had no origin to return to.
            int onde = guias.TabPages.IndexOf(guia);
            // A guia de origem é recordada, não procurada pelo endereço.
            var origem = guia.GuiaDeOrigem;
            guias.TabPages.Remove(guia);
            guia.Dispose();
            // Closing the last tab closes the window. podeFechar is set first, so AoFechar returns
            // at once on this path, without the confirmation, session save or data clearing.
            if (guias.TabCount == 0)
            {
                podeFechar = true;
                Close();
                return;
            }
            // The tab that opened this one is reselected if it is still open. Otherwise the same
            // index is kept, clamped to the new range: closing index 3 of 4 tabs leaves 3 tabs and
            // selects index 2.
            if (origem != null && !origem.IsDisposed && guias.TabPages.Contains(origem)) guias.SelectedTab = origem;
            else guias.SelectedIndex = Math.Max(0, Math.Min(onde, guias.TabCount - 1));
            App.Atual.Anunciar("Guia fechada. " + DescreverGuiaAtual(), true);
            FocarPaginaOuEndereco();
        }

        public void FecharGuiaAtual() { FecharGuia(GuiaAtual); }

        /// <summary>
        /// Addresses come back newest first, and each reopen removes one entry from the stack.
        /// </summary>
        public void ReabrirGuia()
        {
            if (guiasFechadas.Count == 0) { App.Atual.Anunciar("Não há guias fechadas para reabrir.", true); return; }
            NovaGuia(guiasFechadas.Pop());
            App.Atual.Anunciar("Guia reaberta.", true);
        }

        public void TrocarGuia(int direcao)
        {
            if (guias.TabCount < 2) { App.Atual.Anunciar("Só há uma guia aberta.", true); return; }
            // Adding TabCount before the modulo keeps the result non-negative. For example, index
            // 0 moving by -1 among 3 tabs gives (0 - 1 + 3) % 3 = 2, the last tab.
            guias.SelectedIndex = (guias.SelectedIndex + direcao + guias.TabCount) % guias.TabCount;
            App.Atual.Anunciar(DescreverGuiaAtual(), true);
            FocarPaginaOuEndereco();
        }

        public void IrParaGuia(int indice)
        {
            // Any negative index selects the last tab. An index past the end is refused with a
            // one-based message such as "Não existe a guia 5. Há 3 guias abertas."
            if (indice < 0) indice = guias.TabCount - 1;
            if (indice >= guias.TabCount) { App.Atual.Anunciar("Não existe a guia " + (indice + 1) + ". Há " + guias.TabCount + " guias abertas.", true); return; }
            guias.SelectedIndex = indice;
            App.Atual.Anunciar(DescreverGuiaAtual(), true);
            FocarPaginaOuEndereco();
        }

        string DescreverGuiaAtual()
        {
            var guia = GuiaAtual;
            if (guia == null) return "";
            // Produces text such as "Guia 2 de 3: Title, carregando", with a one-based position
            // and the loading suffix only while the tab loads.
            return "Guia " + (guias.SelectedIndex + 1) + " de " + guias.TabCount + ": " + guia.Titulo + (guia.Carregando ? ", carregando" : "");
        }

        void GuiaSelecionada()
        {
            // Only the selected tab's web view is kept visible.
            foreach (var g in Guias) g.Visor.Visible = ReferenceEquals(g, GuiaAtual);
            AtualizarInterface();
            if (GuiaAtual != null) GuiaAtual.EnviarConfiguracao();
        }

        // ----- eventos vindos da página ------------------------------------------------------

        public void GuiaAtualizada(Guia guia)
        {
            // Page events can arrive off the UI thread, so the call is posted back to the form's
            // thread and repeated there.
            if (InvokeRequired) { BeginInvoke(new Action(() => GuiaAtualizada(guia))); return; }
            // The header shows the title cut by Guia.Abreviar to 28, the tooltip shows the full
            // title, and the web view's accessible name is prefixed with "Página: ".
            guia.Text = Guia.Abreviar(guia.Titulo, 28);
            guia.ToolTipText = guia.Titulo;
            guia.Visor.AccessibleName = "Página: " + guia.Titulo;
            if (ReferenceEquals(guia, GuiaAtual)) AtualizarInterface();
        }

        /// <summary>
        /// Syncs the chrome with the current tab: back and forward availability, the reload/stop
        /// toggle, the favorite star, the address text, the window title, the zoom label and the
        /// connection label.
        /// </summary>
        void AtualizarInterface()
        {
            var guia = GuiaAtual;
            var nucleo = guia == null ? null : guia.Nucleo;
            botaoVoltar.Enabled = nucleo != null && nucleo.CanGoBack;
            botaoAvancar.Enabled = nucleo != null && nucleo.CanGoForward;
            // O mesmo botão alterna recarregar/parar. O nome e a fala acompanham a função atual.
            bool carregando = guia != null && guia.Carregando;
            botaoRecarregar.Text = carregando ? "\uE711" : "\uE72C";
            botaoRecarregar.AccessibleName = carregando ? "Parar carregamento" : "Recarregar";
            bool favorito = guia != null && App.Atual.Dados.EhFavorito(guia.Endereco);
            // Ícone sólido quando a página é favorita.
            botaoFavorito.Text = favorito ? "\uE735" : "\uE734";
            botaoFavorito.AccessibleName = favorito ? "Editar favorito" : "Adicionar aos favoritos";
            // The address box is not overwritten while it has focus, so text the user is typing
            // survives page updates.
            if (guia != null && !endereco.Focused) endereco.Text = Enderecos.ParaExibir(guia.Endereco);
            // Uma janela de aplicativo mostra o nome do app no título.
            var tituloGuia = guia == null ? "" : guia.Titulo;
            // For an app called "Mail" showing a tab titled "Inbox", the title is "Mail — Inbox".
            // If the tab title is empty or equals the app name, it is just "Mail". Normal windows
            // put the page title before "WebAccess" and add " (anônimo)" in anonymous windows.
            Text = Aplicativo != null
                ? Aplicativo.Nome + (string.IsNullOrWhiteSpace(tituloGuia) || tituloGuia == Aplicativo.Nome ? "" : " — " + tituloGuia)
                : (string.IsNullOrWhiteSpace(tituloGuia) ? "" : tituloGuia + " — ") + "WebAccess" + (Anonima ? " (anônimo)" : "");
            if (guia != null && guia.Visor.Controlador != null)
                zoom.Text = "Zoom " + Math.Round(guia.Visor.Controlador.ZoomFactor * 100) + "%";

            // The checks run in order, so internal pages are labeled before the https test. An
            // address that matches none of them leaves only the anonymous prefix, or an empty
            // label.
            string url = guia == null ? "" : (guia.Endereco ?? "");
            seguranca.Text = (Anonima ? "Anônima · " : "");
            if (Enderecos.Interno(url)) seguranca.Text += "Página do WebAccess";
            else if (url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) seguranca.Text += "Conexão segura";
            else if (Enderecos.Inseguro(url)) seguranca.Text += "Conexão não segura";
            else if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) seguranca.Text += "Arquivo local";
            seguranca.ForeColor = Enderecos.Inseguro(url) ? Tema.Alerta : Tema.Texto;
        }

        // ----- teclado -----------------------------------------------------------------------

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (endereco.Focused && keyData == (Keys.LButton | Keys.MButton | Keys.Back | Keys.Alt))     // Alt+Enter: abre o endereço numa nova guia
            {
                AbrirDoEndereco(true);
                return true;
            }
            // Keys that WinForms routes to the form while chrome controls have focus are looked up
            // in the catalog. Returning true consumes the key so the focused control never sees
            // it.
            var comando = Catalogo.PorTecla(keyData);
            if (comando != null && comando.Executar != null)
            {
                // The command runs after the key message finishes, through BeginInvoke.
                BeginInvoke(new Action(() => comando.Executar(this)));
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Salva o que a página registrou — e os eventos que o próprio motor de digitação
        /// viu — num arquivo de texto simples, para reabrir no Bloco de Notas ou mandar a quem
        /// estiver ajudando. Nada é enviado pela rede.</summary>
        public async void SalvarDiagnosticoDigitacao()
        {
            var guia = GuiaAtual;
            if (guia == null) return;
            try
            {
                // The engine's event list is taken before the await, so the engine events and the
                // page events come from about the same moment.
                var motor = guia.Visor.DiagnosticoTeclas;
                var da = await guia.ChamarAsync("diagnosticoDigitacao");
                var texto = new System.Text.StringBuilder();
                texto.AppendLine("WebAccess " + Application.ProductVersion + " — diagnóstico de digitação");
                texto.AppendLine("Somente metadados; não contém texto digitado ou endereço da página.");
                texto.AppendLine("Fala nativa ativa: " + App.Atual.FalaAtiva);
                texto.AppendLine("Eventos do motor:");
                foreach (var e in motor) texto.AppendLine(e);
                texto.AppendLine("Eventos da página:");
                // The page part is optional. A null reply, or an "eventos" entry that is not an
                // object array, becomes an explanatory line instead of failing.
                if (da == null) texto.AppendLine("Diagnóstico da página indisponível.");
                else
                {
                    var serializador = new JavaScriptSerializer();
                    object eventos;
                    var lista = da.TryGetValue("eventos", out eventos) ? eventos as object[] : null;
                    if (lista == null) texto.AppendLine("Nenhum evento disponível.");
                    else foreach (var e in lista) texto.AppendLine(serializador.Serialize(e));
                }
                using (var salvar = new SaveFileDialog
                {
                    Title = "Salvar diagnóstico de digitação",
                    Filter = "Texto (*.txt)|*.txt",
                    FileName = "WebAccess-diagnostico-digitacao.txt",
                    DefaultExt = "txt", AddExtension = true
                })
                {
                    if (salvar.ShowDialog(this) != DialogResult.OK) return;
                    // Written as UTF-8 with a byte-order mark, so Notepad detects the encoding. A
                    // cancelled dialog returns before anything is written.
                    File.WriteAllText(salvar.FileName, texto.ToString(), new System.Text.UTF8Encoding(true));
                    App.Atual.Anunciar("Diagnóstico de digitação salvo.", true);
                }
            }
            catch (Exception erro)
            {
                App.RegistrarErro(erro);
                Dialogos.Erro(this, "Não foi possível salvar o diagnóstico: " + erro.Message, "Diagnóstico de digitação");
            }
        }

        /// <summary>
        /// Steps, in order: ask the page to prepare the focused editable field, load the emoji
        /// catalog, show the picker, return focus to the page, then have the page insert or drop
        /// the chosen glyph.
        /// </summary>
        public async void InserirEmoji()
        {
            var guia = GuiaAtual;
            // escolhendoEmoji blocks a second picker while one is open or its page calls are
            // pending. The finally block clears it on every exit path.
            if (guia == null || escolhendoEmoji) return;
            escolhendoEmoji = true;
            try
            {
                var preparado = await guia.ChamarAsync("prepararEmoji");
                // The page must answer with a truthy "ok". Otherwise there is no editable field to
                // insert into and the user is told where to place the cursor.
                if (preparado == null || !preparado.ContainsKey("ok") || !Convert.ToBoolean(preparado["ok"]))
                {
                    App.Atual.Anunciar("Coloque o cursor em uma caixa de texto editável da página para inserir um emoji.", true);
                    return;
                }
                // The catalog is reloaded on every use. A load error is shown and the picker never
                // opens.
                var catalogo = EmojiCatalog.Reload();
                if (catalogo.LoadError != null)
                {
                    Dialogos.Erro(this, catalogo.LoadError, "Emojis");
                    return;
                }
                using (var dialogo = new EmojiDialog(catalogo))
                {
                    bool inserir = dialogo.ShowDialog(this) == DialogResult.OK;
                    // After the modal dialog the tab may have been closed or switched. In that
                    // case the page is not asked to finish the insertion at all.
                    if (guia.IsDisposed || !ReferenceEquals(GuiaAtual, guia)) return;
                    // O foco volta à página antes de o script concluir a inserção no campo preparado.
                    guia.Visor.FocarPagina();
                    // concluirEmoji is called even when the user cancelled, with null as the
                    // glyph, so the page always gets the matching finish call for its earlier
                    // preparation.
                    var conclusao = await guia.ChamarAsync("concluirEmoji", inserir ? dialogo.SelectedGlyph : null);
                    if (inserir) App.Atual.Anunciar(conclusao != null && conclusao.ContainsKey("ok") && Convert.ToBoolean(conclusao["ok"])
                        ? "Inserido: " + dialogo.SelectedDescription + "."
                        : "O campo mudou ou não aceitou o emoji. Confira o texto e tente novamente.", true);
                }
            }
            catch (Exception erro)
            {
                App.RegistrarErro(erro);
                App.Atual.Anunciar("Não foi possível inserir o emoji.", true);
            }
            finally { escolhendoEmoji = false; }
        }

        /// <summary>
        /// Runs on Deactivate. It bumps cicloAtivacao to invalidate pending deferred actions,
        /// remembers which page held focus, tells every view to hold back focus requests, closes
        /// open menus and forgets menu-related state.
        /// </summary>
        void SuspenderFocoDaJanela()
        {
            cicloAtivacao++;
            altSozinho = false;
            retornoJanela.Stop();
            var guia = GuiaAtual;
            // A tab whose page asked for the menu counts as having had focus, so leaving the
            // window from inside that menu still returns focus to the page.
            paginaAoSair = guia != null && (guia.Visor.FocoNaPagina || guia.Visor.ContainsFocus || ReferenceEquals(guiaDoMenu, guia)) ? guia : null;
            foreach (var g in Guias) g.Visor.SuspenderPedidosDeFoco();
            // Ao perder a ativação, os menus abertos são fechados.
            foreach (var item in menu.Items.OfType<ToolStripMenuItem>()) item.HideDropDown();
            if (guiaDoMenu != null) guiaDoMenu.Visor.SegurarFoco = false;
            guiaDoMenu = null;
            menuAberto = false;
            pastaPendente = null;
        }

        /// <summary>Espera um prazo limitado que Alt e Tab sejam soltos antes de repor o foco na
        /// página que o tinha ao sair da janela.</summary>
        void PrepararRetornoDaJanela()
        {
            altSozinho = false;
            // Nothing is scheduled when no page held focus when the window was left.
            if (paginaAoSair == null) return;
            esperaRetorno = 0;
            retornoJanela.Start();
        }

        /// <summary>
        /// Stops on disposal, when another form is active, or after 20 ticks. While Alt or Tab is
        /// still down it retries on the next tick, because switching back with Alt+Tab would
        /// otherwise take focus away again.
        /// </summary>
        void RestaurarFocoDaJanela()
        {
            if (IsDisposed || !ReferenceEquals(Form.ActiveForm, this) || ++esperaRetorno > 20)
            {
                retornoJanela.Stop();
                return;
            }
            if ((GetAsyncKeyState(0x12) & 0x8000) != 0 || (GetAsyncKeyState(0x09) & 0x8000) != 0) return;   // Alt ou Tab ainda pressionados
            retornoJanela.Stop();
            var guia = paginaAoSair; paginaAoSair = null;
            // Focus is not forced when the remembered tab is gone or no longer current, when a
            // script dialog is open, when the menu is open, or when the user is already in the
            // toolbars or the status strip.
            if (guia == null || guia.IsDisposed || guia != GuiaAtual || !guia.Visor.Visible || guia.Visor.DialogoScriptAberto || menuAberto || topo.ContainsFocus || barraSituacao.ContainsFocus) return;
            RegistroFoco.Anotar("retorno à janela: recuperando o foco da página");
            guia.Visor.SegurarFoco = false;
            guia.Visor.Focus();
            guia.Visor.GarantirFocoNaPagina();
        }

        /// <summary>
        /// Posts AtivarMenuDaPagina for later. It runs only if the window has not been deactivated
        /// since, is still the active form and the same tab is still current.
        /// </summary>
        void AgendarMenuDaPagina(Guia guia)
        {
            int ciclo = cicloAtivacao;
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed && ciclo == cicloAtivacao && ReferenceEquals(Form.ActiveForm, this) && ReferenceEquals(guia, GuiaAtual)) AtivarMenuDaPagina(guia);
            }));
        }

        /// <summary>Teclas vindas da página. Uma tecla segurada (autorepetição) não repete os
        /// comandos: cada um é filtrado pelo WasKeyDown.</summary>
        public void TeclaDaPagina(Guia guia, CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            // Keys from a page in a window that is not the active form are ignored, and the
            // lone-Alt tracking resets.
            if (!ReferenceEquals(Form.ActiveForm, this)) { altSozinho = false; return; }
            var tecla = (Keys)e.VirtualKey;
            bool solta = e.KeyEventKind == CoreWebView2KeyEventKind.KeyUp || e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyUp;
            // Alt handling: an Alt key-down that is not an autorepeat arms altSozinho. A later Alt
            // key-up with it still armed marks the event handled and schedules the window menu, so
            // the page does not also act on the Alt release.
            if (tecla == Keys.Menu || tecla == Keys.LMenu || tecla == Keys.RMenu)
            {
                if (!solta) { if (!Convert.ToBoolean(e.PhysicalKeyStatus.WasKeyDown)) altSozinho = true; return; }
                if (altSozinho)                                            // Alt pressionado e solto sozinho abre o menu da janela
                {
                    altSozinho = false;
                    e.Handled = true;
                    AgendarMenuDaPagina(guia);
                }
                return;
            }
            // Any non-Alt key-down disarms the lone Alt. Everything after this point handles
            // key-downs only, and key-ups end here.
            if (!solta) altSozinho = false;                       // qualquer tecla normal cancela
            if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown && e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown) return;
            var codigo = (Keys)e.VirtualKey;
            var mods = ModifierKeys;
            // WasKeyDown is true for autorepeat, so a held key is marked here and most commands
            // below ignore the repeats.
            bool repetida = Convert.ToBoolean(e.PhysicalKeyStatus.WasKeyDown);
            // Insert is read directly from the keyboard because it works as an extra modifier
            // here: held together with other keys, it selects the reading commands handled further
            // down.
            bool insert = (GetAsyncKeyState(0x2D) & 0x8000) != 0;
            App app = App.Atual;
            // Control alone stops speech in three places: the native voice, guided help, and the
            // page script's own reading. Autorepeat of Control does nothing.
            if (codigo == Keys.ControlKey || codigo == Keys.LControlKey || codigo == Keys.RControlKey)
            {
                // O Control interrompe a fala antes de a página receber a tecla.
                if (repetida) return;
                if (app.Fala != null) app.Fala.StopSpeech();
                if (app.Ajuda != null) app.Ajuda.HandleKey(Keys.ControlKey, false);
                guia.ExecutarScript("window.__webaccess && window.__webaccess.parar()");
                return;
            }
            if (NomesTeclas.SomenteModificador(codigo) || codigo == Keys.Insert) return;    // Shift/Ctrl/Alt sozinhos (e o insert de edição)
            if (!insert && mods == Keys.None && codigo == Keys.F10)
            {
                // O F10 fica reservado ao WebAccess: abre o menu da janela já no keydown inicial.
                e.Handled = true;
                if (!repetida) AgendarMenuDaPagina(guia);
                return;
            }
            // Plain F2 and F4 are always taken from the page and handed to the speech controller.
            // F2 also refreshes every window's menus and resends configuration to all their tabs.
            if (!insert && mods == Keys.None && (codigo == Keys.F2 || codigo == Keys.F4))
            {
                e.Handled = true;
                if (app.Fala != null) app.Fala.HandleSpeechKey(codigo, Keys.None, false, repetida);
                if (codigo == Keys.F2) BeginInvoke(new Action(() => {
                    app.AtualizarMenus();
                    foreach (var janela in app.Janelas) janela.EnviarConfiguracaoParaGuias();
                }));
                return;
            }
            // F7 is not marked handled, so the page still receives it. Only the first press
            // toggles cursor navigation.
            if (!insert && mods == Keys.None && codigo == Keys.F7)
            {
                // Alterna a navegação rápida.
                if (!repetida) BeginInvoke(new Action(app.NavegacaoCursorAlternada));
                return;
            }
            // With Insert held: Ctrl plus an arrow goes to the speech controller, Down starts
            // reading from the cursor, and F7 opens the element list when native speech is on.
            if (insert)
            {
                if (mods == Keys.Control && (codigo == Keys.Left || codigo == Keys.Right || codigo == Keys.Up || codigo == Keys.Down))
                {
                    if (app.Fala != null && app.Fala.HandleSpeechKey(codigo, Keys.Control, true, repetida)) e.Handled = true;
                    return;
                }
                if (mods == Keys.None && codigo == Keys.Down)
                {
                    e.Handled = true;
                    if (!repetida) BeginInvoke(new Action(LerAPartirDoCursor));
                    return;
                }
                if (mods == Keys.None && codigo == Keys.F7 && app.FalaAtiva)
                {
                    e.Handled = true;
                    if (!repetida) BeginInvoke(new Action(ListaElementos));
                    return;
                }
            }
            // Anything left is looked up in the catalog with the current modifiers. Keys with no
            // command fall through to the page unchanged.
            var comando = Catalogo.PorTecla(codigo | mods);
            if (comando == null || comando.Executar == null) return;
            // A página às vezes já tratou a situação: então, as teclas de cortesia não se cruzam com ela.
            if (comando.Suave && guia.ScriptAtivo) return;
            // Uma tecla segurada não pode abrir várias telas de uma vez; só zoom e troca de guia repetem.
            e.Handled = true;
            // For example, holding Ctrl+Plus keeps zooming and holding the next-tab key keeps
            // switching tabs, but a held Ctrl+T opens only one new tab, because repeats of other
            // commands are dropped after being marked handled.
            if (repetida && !comando.Id.StartsWith("zoom", StringComparison.Ordinal) && comando.Id != "proxima-guia" && comando.Id != "guia-anterior") return;
            BeginInvoke(new Action(() => comando.Executar(this)));
        }

        /// <summary>As teclas mínimas de cortesia que a página manda para o WebAccess (Ctrl+L,
        /// Ctrl+D e Ctrl+T) — quando ela mesma não está ocupada com a situação.</summary>
        public void TeclaSuaveDaPagina(string codigoJs, bool ctrl, bool alt, bool shift)
        {
            int codigo;
            // Only virtual-key codes from 1 to 254 are accepted. Text that does not parse, zero
            // and larger values are ignored.
            if (!int.TryParse(codigoJs, out codigo) || codigo <= 0 || codigo > 254) return;
            var tecla = (Keys)codigo;
            if (ctrl) tecla |= Keys.Control;
            if (alt) tecla |= Keys.Alt;
            if (shift) tecla |= Keys.Shift;
            var comando = Catalogo.PorTecla(tecla);
            // Only commands flagged Suave may be triggered this way. They run immediately, not
            // through BeginInvoke.
            if (comando != null && comando.Suave && comando.Executar != null) comando.Executar(this);
        }

        /// <summary>A página da guia atual ganhou o foco: reenvia a configuração a ela.</summary>
        public void PaginaRecebeuFoco(Guia guia)
        {
            // Focus events from background tabs are ignored.
            if (!ReferenceEquals(guia, GuiaAtual)) return;
            guia.EnviarConfiguracao();
        }

        /// <summary>
        /// proximo sends focus forward to the address bar. Otherwise focus moves to the control
        /// before the web view in tab order, wrapping around.
        /// </summary>
        public void SairDaPagina(Guia guia, bool proximo)
        {
            if (proximo) BeginInvoke(new Action(FocarEndereco));
            else BeginInvoke(new Action(() => SelectNextControl(guia.Visor, false, true, true, true)));
        }

        void EnderecoTecla(object sender, KeyEventArgs e)
        {
            // Alt+Enter is excluded here because ProcessCmdKey already handles it by opening the
            // address in a new tab.
            if (e.KeyCode == Keys.Return && !e.Alt)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                AbrirDoEndereco(false);
            }
        }

        void AbrirDoEndereco(bool novaGuia)
        {
            // The typed text and the configured Buscador go to Enderecos.Resolver, and its result
            // is the address loaded. With no tab, a home-page tab is created first and then
            // redirected.
            string destino = Enderecos.Resolver(endereco.Text, App.Atual.Config.Buscador);
            if (novaGuia) { NovaGuia(destino).Visor.Focus(); return; }
            var guia = GuiaAtual ?? NovaGuia(null);
            guia.Navegar(destino);
            App.Atual.Anunciar("Carregando...", true);
            guia.Visor.Focus();
        }

        // ----- comandos do catálogo, também usados pelos menus e atalhos globais -------------

        public void Voltar() { var g = GuiaAtual; if (g != null && g.Nucleo != null && g.Nucleo.CanGoBack) g.Nucleo.GoBack(); else App.Atual.Anunciar("Não há página anterior.", true); }
        /// <summary>
        /// Like Voltar, it announces that there is nothing to go to instead of failing silently.
        /// </summary>
        public void Avancar() { var g = GuiaAtual; if (g != null && g.Nucleo != null && g.Nucleo.CanGoForward) g.Nucleo.GoForward(); else App.Atual.Anunciar("Não há página seguinte.", true); }
        /// <summary>
        /// Without a tab or an initialized core this does nothing and says nothing.
        /// </summary>
        public void Recarregar() { var g = GuiaAtual; if (g != null && g.Nucleo != null) { g.Nucleo.Reload(); App.Atual.Anunciar("Recarregando.", true); } }

        /// <summary>
        /// Tries the DevTools protocol Page.reload with ignoreCache true. If that call throws, a
        /// plain Reload runs instead, and a failure of that is swallowed too.
        /// </summary>
        public async void RecarregarSemCache()
        {
            var g = GuiaAtual;
            if (g == null || g.Nucleo == null) return;
            App.Atual.Anunciar("Recarregando do zero, sem o cache.", true);
            try { await g.Nucleo.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}"); }
            catch (Exception) { try { if (g.Nucleo != null) g.Nucleo.Reload(); } catch (Exception) { } }
        }

        public void Parar() { var g = GuiaAtual; if (g != null && g.Nucleo != null) { g.Nucleo.Stop(); App.Atual.Anunciar("Carregamento interrompido.", true); } }

        public void PaginaInicial()
        {
            var g = GuiaAtual ?? NovaGuia(null);
            // A tab created here for the home page is also set to take focus once loaded.
            g.FocarAoCarregar = true;            // o usuário pediu a página, então ele quer estar nela quando carregar
            g.Navegar(App.Atual.Config.PaginaInicial);
        }

        /// <summary>Leva o foco ao campo principal da página inicial carregada, desde que a janela
        /// esteja ativa e o usuário não esteja ocupado em outro lugar.</summary>
        public async void FocarInicioDaPagina(Guia g)
        {
            // Called when the home page finishes loading. It moves focus only if this window is
            // active.
            if (!ReferenceEquals(ActiveForm, this)) return;

            // Um endereço que o usuário está digitando não é interrompido.
            if (endereco.Focused && endereco.Text.Trim().Length > 0 &&
                endereco.Text.Trim() != Enderecos.ParaExibir(g.Endereco) && endereco.Text.Trim() != g.Endereco) return;
            // Focus may be taken from nowhere, the tab strip, a tab page, a web view or a hidden
            // control. Elsewhere it is taken only if it is already in the address box or in this
            // tab's page.
            var focoAtual = ActiveControl;
            bool destinoLegitimo = focoAtual == null || ReferenceEquals(focoAtual, guias) ||
                focoAtual is Guia || focoAtual is VisorWeb || !focoAtual.Visible;
            if (!endereco.Focused && !g.Visor.ContainsFocus && !g.Visor.FocoNaPagina && !destinoLegitimo) return;
            RegistroFoco.Anotar("página inicial carregada: foco no campo principal");
            g.Visor.Focus();
            g.Visor.FocarPagina();
            // The 200 ms wait lets the page take focus first. If the tab was closed or switched
            // meanwhile, the script that focuses the main field does not run.
            await Task.Delay(200);
            if (g.IsDisposed || !ReferenceEquals(GuiaAtual, g)) return;
            await g.ExecutarScriptAsync("window.__webaccess && window.__webaccess.focarInicial()");
        }

        /// <summary>
        /// Esc does one thing, first match wins. Close the find bar if it has focus; otherwise undo
        /// address edits; otherwise leave full screen; otherwise stop a loading page.
        /// </summary>
        public void Escape()
        {
            if (barraLocalizar.Visible && barraLocalizar.ContainsFocus) { FecharLocalizar(); return; }
            if (endereco.Focused) { endereco.Text = Enderecos.ParaExibir(GuiaAtual == null ? "" : GuiaAtual.Endereco); endereco.SelectAll(); FocarPaginaOuEndereco(); return; }
            if (telaCheia) { DefinirTelaCheia(false); return; }
            if (GuiaAtual != null && GuiaAtual.Carregando) Parar();
        }

        /// <summary>
        /// Opens the menu bar from the keyboard. Full screen is left first, focus goes to the
        /// address box, then F10 is sent once the message queue is processed, but only if the
        /// window was not deactivated in between.
        /// </summary>
        public void AtivarMenu()
        {
            if (telaCheia) DefinirTelaCheia(false);
            endereco.Focus();
            int ciclo = cicloAtivacao;
            BeginInvoke(new Action(() => { if (!IsDisposed && ciclo == cicloAtivacao && ReferenceEquals(Form.ActiveForm, this)) { try { SendKeys.Send("{F10}"); } catch (Exception) { } } }));
        }

        /// <summary>
        /// Opening the menu from inside the page. The page's view is told to keep focus, F10 is
        /// sent later, and a one-second timer hands focus back if the menu never opened.
        /// </summary>
        void AtivarMenuDaPagina(Guia g)
        {
            if (g == null || g.IsDisposed) { AtivarMenu(); return; }
            if (telaCheia) DefinirTelaCheia(false);
            RegistroFoco.Anotar("menu da janela pedido a partir da página");
            guiaDoMenu = g;
            g.Visor.SegurarFoco = true;
            g.Visor.Focus();
            int ciclo = cicloAtivacao;
            BeginInvoke((Action)(() =>
            {
                if (!IsDisposed && ciclo == cicloAtivacao && ReferenceEquals(Form.ActiveForm, this))
                    try { SendKeys.Send("{F10}"); } catch (Exception) { }
            }));
            var reserva = new System.Windows.Forms.Timer { Interval = 1000 };
            reserva.Tick += (a, b) =>
            {
                reserva.Stop(); reserva.Dispose();
                // The fallback acts only if nothing changed meanwhile: same activation cycle, menu
                // closed, and the same tab still recorded as the menu's owner.
                if (ciclo == cicloAtivacao && !menuAberto && ReferenceEquals(guiaDoMenu, g)) DevolverFocoDoMenu();
            };
            reserva.Start();
        }

        /// <summary>
        /// Clears guiaDoMenu before anything else, so it runs at most once per request. Focus is
        /// pushed into the page only if the view still holds WinForms focus and the window is
        /// active.
        /// </summary>
        void DevolverFocoDoMenu()
        {
            var g = guiaDoMenu; guiaDoMenu = null;
            if (g == null || g.IsDisposed) return;
            g.Visor.SegurarFoco = false;
            if (ReferenceEquals(Form.ActiveForm, this) && g.Visor.Focused) g.Visor.FocarPagina();
        }

        public void FocarEndereco() { if (telaCheia) DefinirTelaCheia(false); endereco.Focus(); endereco.SelectAll(); }

        /// <summary>
        /// Returns 0 when there is no tab or core, or when reading the process id throws. Callers
        /// treat 0 as "no browser process".
        /// </summary>
        uint ProcessoNavegador()
        {
            var guia = GuiaAtual;
            try { return (uint)(guia != null && guia.Nucleo != null ? guia.Nucleo.BrowserProcessId : 0); }
            catch (Exception) { return 0; }
        }

        /// <summary>Anuncia as notificações que o navegador abre enquanto esta janela está ativa.
        /// O texto do aviso vem limitado, para não virar um discurso longo.</summary>
        void VerificarBolhas()
        {
            // Hidden or minimized windows skip the poll, and so does a window without a browser
            // process.
            if (!Visible || WindowState == FormWindowState.Minimized) return;
            uint processo = ProcessoNavegador();
            if (processo == 0) return;
            var abertas = BolhasNavegador.Abertas(processo);
            // O que já sumiu da tela é esquecido.
            bolhasAvisadas.RemoveWhere(delegate (IntPtr h) { return !abertas.Contains(h); });
            foreach (var hwnd in abertas)
            {
                // HashSet.Add returning false means this handle was announced already. New handles
                // are recorded even while the window is inactive, so they are never announced
                // later.
                if (!bolhasAvisadas.Add(hwnd)) continue;
                if (!ReferenceEquals(Form.ActiveForm, this)) continue;
                string relato = BolhasNavegador.Descrever(hwnd);
                // The description is cut before ". Botões:" when that marker appears after the
                // first character. The rest is capped at 160 characters plus "...", so a long
                // notification becomes a short sentence.
                int fim = relato.IndexOf(". Botões:", StringComparison.Ordinal);
                string resumo = fim > 0 ? relato.Substring(0, fim) : relato;
                if (resumo.Length > 160) resumo = resumo.Substring(0, 160) + "...";
                RegistroFoco.Anotar("notificação do navegador apareceu: " + resumo);
                App.Atual.Anunciar("O navegador abriu uma notificação" + (resumo.Length > 0 ? ": " + resumo : "")
                    + ". Ctrl+Alt+Shift+N ou F6 vai até ela.", false);
            }
        }

        /// <summary>Leva o foco para a notificação do navegador aberta; sem ela, avisa.</summary>
        public void IrParaNotificacao()
        {
            // A process id of 0 is passed through as well, and BolhasNavegador.Focar reports
            // whether it found a notification.
            if (!BolhasNavegador.Focar(ProcessoNavegador()))
                App.Atual.Anunciar("Nenhuma notificação do navegador aberta.", true);
        }

        /// <summary>
        /// Cycles focus through three areas: 0 is the navigation bar, 1 is the favorites bar and 2
        /// is the page. Going forward, an open browser notification takes priority over all three.
        /// </summary>
        public void AlternarArea(bool voltar)
        {
            if (!voltar && BolhasNavegador.Abertas(ProcessoNavegador()).Count > 0 && BolhasNavegador.Focar(ProcessoNavegador()))
                return;
            // The favorites area takes part only when the bar is visible and has at least one
            // visible button that can take focus.
            bool favoritos = barraFavoritos.Visible && barraFavoritos.Controls.Cast<Control>().Any(c => c.Visible && c.CanSelect);
            var guia = GuiaAtual;
            // The current area is found from focus. With focus elsewhere, the start is 2 when
            // going forward, so the next step lands on 0, and 0 when going back, so the next step
            // lands on 2.
            int onde = favoritos && barraFavoritos.ContainsFocus ? 1 : guia != null && guia.Visor.ContainsFocus ? 2 : barraNavegacao.ContainsFocus ? 0 : (voltar ? 0 : 2);
            // Going forward adds 1 and going back adds 2, which is minus 1 modulo 3. Area 1 is
            // skipped when there are no favorites: from 0 going forward without favorites, 1 is
            // passed over and 2 is reached.
            do { onde = (onde + (voltar ? 2 : 1)) % 3; } while (onde == 1 && !favoritos);
            if (onde == 0) { FocarEndereco(); return; }
            if (onde == 2) { FocarPaginaOuEndereco(true); return; }
            var c = barraFavoritos.Controls.Cast<Control>().First(i => i.Visible && i.CanSelect);
            App.Atual.Anunciar("Barra de favoritos.", true);
            c.Focus();
        }

        /// <summary>Leva o foco para a página; sem endereço, fica na barra de endereço.</summary>
        public void FocarPaginaOuEndereco(bool forcarPagina = false)
        {
            // With no tab, focus simply goes to the address box.
            var guia = GuiaAtual;
            if (guia == null) { endereco.Focus(); return; }
            // Em navegação lenta o Source ainda não virou página; o endereço PEDIDO pela guia é o
            // que manda.
            string destino = !string.IsNullOrEmpty(guia.Endereco) ? guia.Endereco : guia.EnderecoPedido;
            // Unless forced, a tab with no address or with about:blank sends focus to the address
            // bar instead of an empty page.
            if (!forcarPagina && (string.IsNullOrEmpty(destino) || destino == "about:blank")) { FocarEndereco(); return; }
            guia.Visor.Focus();
            guia.Visor.FocarPagina();
        }

        // ----- arquivo -----------------------------------------------------------------------

        public void AbrirArquivo()
        {
            using (var dialogo = new OpenFileDialog
            {
                Title = "Abrir arquivo no WebAccess",
                Filter = "Arquivos que o WebAccess abre|*.html;*.htm;*.xhtml;*.pdf;*.txt;*.svg;*.png;*.jpg;*.jpeg;*.gif;*.webp|Todos os arquivos|*.*"
            })
            {
                // On OK, the chosen path becomes a file: URI through Uri.AbsoluteUri and opens in
                // the current tab, or in a new tab when there is none.
                if (dialogo.ShowDialog(this) != DialogResult.OK) return;
                (GuiaAtual ?? NovaGuia(null)).Navegar(new Uri(dialogo.FileName).AbsoluteUri);
            }
        }

        /// <summary>Salva a página exibida como PDF, HTML ou texto. O PDF sai do próprio navegador, com
        /// o layout todo; os outros dois levam o que a página escreveu no documento.</summary>
        public async void SalvarPagina()
        {
            var guia = GuiaAtual;
            if (guia == null || guia.Nucleo == null) return;
            // Characters not allowed in file names act as split points and are replaced by "_". A
            // title like "A/B: C" becomes "A_B_ C", then it is cut to 80 characters. With no
            // title, "pagina" is used.
            string nome = string.Join("_", (guia.Titulo ?? "pagina").Split(Path.GetInvalidFileNameChars()));
            if (nome.Length > 80) nome = nome.Substring(0, 80);
            using (var dialogo = new SaveFileDialog
            {
                Title = "Salvar página como",
                FileName = nome,
                Filter = "Documento PDF (*.pdf)|*.pdf|Página HTML, somente o código (*.html)|*.html|Texto da página (*.txt)|*.txt",
                InitialDirectory = App.Atual.Config.PastaDeDownloads
            })
            {
                if (dialogo.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    App.Atual.Anunciar("Salvando...", true);
                    // FilterIndex is one-based: 1 is PDF, printed by the browser engine; 2 is
                    // HTML; 3 is plain text.
                    if (dialogo.FilterIndex == 1)
                    {
                        // PrintToPdfAsync reporting failure becomes an IOException, so it reaches
                        // the same error dialog as the other failures.
                        if (!await guia.Nucleo.PrintToPdfAsync(dialogo.FileName, null))
                            throw new IOException("O PDF não pôde ser gerado.");
                    }
                    else
                    {
                        string script = dialogo.FilterIndex == 2 ? "document.documentElement.outerHTML" : "document.body ? document.body.innerText : ''";
                        var bruto = await guia.ExecutarScriptAsync(script);
                        // The script result comes back JSON-encoded, so it is decoded into the
                        // plain string. A null result is written as an empty file.
                        string conteudo = json.Deserialize<string>(bruto) ?? "";
                        File.WriteAllText(dialogo.FileName, conteudo, new System.Text.UTF8Encoding(true));
                    }
                    App.Atual.Anunciar("Página salva em " + Path.GetFileName(dialogo.FileName) + ".", true);
                }
                catch (Exception erro) { Dialogos.Erro(this, "Não foi possível salvar: " + erro.Message, "WebAccess"); }
            }
        }

        /// <summary>Abre a caixa de impressão do sistema — impressora, páginas, intervalo.</summary>
        public void Imprimir()
        {
            var guia = GuiaAtual;
            if (guia == null || guia.Nucleo == null) return;
            // If the system print dialog cannot be shown, the page's own window.print() is used
            // instead.
            try { guia.Nucleo.ShowPrintUI(CoreWebView2PrintDialogKind.System); }
            catch (Exception) { guia.ExecutarScript("window.print()"); }
        }

        // ----- editar ------------------------------------------------------------------------

        void Editar(string acao)
        {
            // Edit commands act on the innermost focused text box when there is one, such as the
            // address or find box. Otherwise they go to the page as document.execCommand with the
            // same action name.
            var controle = ActiveControlProfundo() as TextBoxBase;
            if (controle != null)
            {
                switch (acao)
                {
                    case "undo": controle.Undo(); break;
                    case "cut": controle.Cut(); break;
                    case "copy": controle.Copy(); break;
                    case "paste": controle.Paste(); break;
                    case "selectAll": controle.SelectAll(); break;
                }
                return;
            }
            var guia = GuiaAtual;
            if (guia != null) { guia.Visor.Focus(); guia.ExecutarScript("document.execCommand('" + acao + "')"); }
        }

        /// <summary>
        /// ActiveControl stops at the first container, so this walks down through nested containers
        /// to the control that really has focus.
        /// </summary>
        Control ActiveControlProfundo()
        {
            var controle = ActiveControl;
            while (controle is ContainerControl && ((ContainerControl)controle).ActiveControl != null) controle = ((ContainerControl)controle).ActiveControl;
            return controle;
        }

        // ----- localizar na página -----------------------------------------------------------

        public void MostrarLocalizar()
        {
            barraLocalizar.Visible = true;
            textoLocalizar.Focus();
            textoLocalizar.SelectAll();
        }

        public async void Localizar(bool paraTras)
        {
            // With the bar hidden or the search text empty, the call only shows and focuses the
            // bar.
            if (!barraLocalizar.Visible || textoLocalizar.Text.Length == 0) { MostrarLocalizar(); return; }
            var guia = GuiaAtual;
            if (guia == null) return;
            var resultado = await guia.ChamarAsync("localizar", textoLocalizar.Text, paraTras, maiusculas.Checked);
            string texto;
            if (resultado == null || !Guia.Logico(resultado, "encontrado")) texto = "Texto não encontrado.";
            else
            {
                // A reply with atual 2 and total 5 reads "Ocorrência 2 de 5: " followed by the
                // context text. When either number is 0, "Encontrado: " is used instead.
                int total = (int)Guia.Numero(resultado, "total"), atual = (int)Guia.Numero(resultado, "atual");
                texto = (atual > 0 && total > 0 ? "Ocorrência " + atual + " de " + total : "Encontrado") + ": " + Guia.Texto(resultado, "contexto");
            }
            // The label keeps 60 characters plus an ellipsis, but the full text is spoken.
            resultadoLocalizar.Text = texto.Length > 60 ? texto.Substring(0, 60) + "…" : texto;
            App.Atual.Anunciar(texto, true);
        }

        void FecharLocalizar()
        {
            barraLocalizar.Visible = false;
            // The page is told to clear its find highlighting, and focus goes to the page even
            // when it has no address yet.
            if (GuiaAtual != null) GuiaAtual.ExecutarScript("window.__webaccess && window.__webaccess.limparLocalizar()");
            FocarPaginaOuEndereco(true);
        }

        // ----- zoom e tela cheia -------------------------------------------------------------

        public void Zoom(int direcao)
        {
            var guia = GuiaAtual;
            if (guia == null || guia.Visor.Controlador == null) return;
            // Fixed zoom steps. The 0.001 tolerance absorbs rounding. From 1.0, zooming in picks
            // 1.1 and zooming out picks 0.9. At 5.0, zooming in finds nothing, FirstOrDefault
            // gives 0, and the zoom stays at 5.0.
            var tabela = new[] { 0.25, 0.33, 0.5, 0.67, 0.75, 0.8, 0.9, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0, 4.0, 5.0 };
            double atual = guia.Visor.Controlador.ZoomFactor, novo;
            // Direction 0 restores the configured default, which is stored as a percentage, for
            // example 100 becomes 1.0.
            if (direcao == 0) novo = App.Atual.Config.ZoomPadrao / 100.0;
            else if (direcao > 0) novo = tabela.FirstOrDefault(n => n > atual + 0.001);
            else novo = tabela.Reverse().FirstOrDefault(n => n < atual - 0.001);
            if (novo <= 0) novo = atual;
            guia.Visor.Controlador.ZoomFactor = novo;
            App.Atual.Anunciar("Zoom " + Math.Round(novo * 100) + " por cento.", true);
            AtualizarInterface();
        }

        public void AlternarTelaCheia() { DefinirTelaCheia(!telaCheia); }

        public void DefinirTelaCheia(bool ativar)
        {
            // May be called from another thread, so it re-posts itself to the UI thread. Asking
            // for the state already active does nothing.
            if (InvokeRequired) { BeginInvoke(new Action(() => DefinirTelaCheia(ativar))); return; }
            if (ativar == telaCheia) return;
            telaCheia = ativar;
            if (ativar)
            {
                // The window state and border are saved so leaving full screen restores them
                // exactly.
                estadoAntesTelaCheia = WindowState; bordaAntesTelaCheia = FormBorderStyle;
                menu.Visible = topo.Visible = barraSituacao.Visible = false;
                FormBorderStyle = FormBorderStyle.None;
                // An already maximized window is set to Normal first, so the maximize that follows
                // applies again with the border already removed.
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
                App.Atual.Anunciar("Tela cheia. F11 ou Esc sai.", true);
            }
            else
            {
                FormBorderStyle = bordaAntesTelaCheia;
                WindowState = estadoAntesTelaCheia;
                menu.Visible = topo.Visible = barraSituacao.Visible = true;
                // If the page itself went full screen, its document is asked to leave full screen
                // too.
                if (GuiaAtual != null && GuiaAtual.Nucleo != null && GuiaAtual.Nucleo.ContainsFullScreenElement)
                    GuiaAtual.ExecutarScript("document.exitFullscreen && document.exitFullscreen()");
                App.Atual.Anunciar("Tela cheia desligada.", true);
            }
            AtualizarMenus();
        }

        public void AlternarBarraFavoritos()
        {
            // The setting is global: it is toggled, saved, and applied to every open window, not
            // only this one.
            App.Atual.Config.BarraFavoritos = !App.Atual.Config.BarraFavoritos;
            App.Atual.SalvarConfiguracoes();
            foreach (var janela in App.Atual.Janelas) janela.AplicarConfiguracoes();
            App.Atual.Anunciar(App.Atual.Config.BarraFavoritos ? "Barra de favoritos visível." : "Barra de favoritos escondida.", true);
        }

        // ----- janelas auxiliares ------------------------------------------------------------

        public void AbrirHistorico() { using (var janela = new JanelaHistorico(this)) janela.ShowDialog(this); }
        /// <summary>
        /// Modal dialogs opened with this window as owner and disposed when they close.
        /// </summary>
        public void LimparDados() { using (var janela = new JanelaLimparDados(this)) janela.ShowDialog(this); }
        public void GerenciarFavoritos() { using (var janela = new JanelaFavoritos(this)) janela.ShowDialog(this); }
        public void Importar() { using (var janela = new JanelaImportar()) janela.ShowDialog(this); }
        /// <summary>
        /// The page script re-reads the last AI answer. Nothing happens without a tab.
        /// </summary>
        public void LerUltimaRespostaIa()
        {
            var guia = GuiaAtual;
            if (guia == null) return;
            guia.ExecutarScript("window.__webaccess && window.__webaccess.lerUltimaResposta()");
        }
        public void AssistenteInicial() { using (var janela = new JanelaAssistenteInicial()) janela.ShowDialog(this); }

        /// <summary>
        /// Installing requires a current tab with an absolute http or https address, and a normal
        /// window.
        /// </summary>
        public async void InstalarAplicativo()
        {
            var guia = GuiaAtual;
            if (guia == null || guia.Nucleo == null || !Uri.IsWellFormedUriString(guia.Endereco ?? "", UriKind.Absolute) || (!guia.Endereco.StartsWith("http://") && !guia.Endereco.StartsWith("https://")))
            {
                App.Atual.Anunciar("Abra o site que deseja instalar como aplicativo, por exemplo facebook.com, e use este comando de novo.", true);
                return;
            }
            if (Anonima) { App.Atual.Anunciar("Não dá para instalar aplicativos numa janela anônima.", true); return; }
            string site = CofreSenhas.SiteDe(guia.Endereco);
            // The suggested name is the part of the title before the first " | ", " - ", " — " or
            // " – ". "Inbox - Mail" suggests "Inbox". With no title, the site from
            // CofreSenhas.SiteDe is used.
            string sugerido = string.IsNullOrWhiteSpace(guia.Titulo) ? site :
                guia.Titulo.Split(new[] { " | ", " - ", " — ", " – " }, StringSplitOptions.None)[0].Trim();
            using (var janela = new JanelaInstalarAplicativo(site, sugerido))
            {
                // Cancelling, or confirming with an empty name, installs nothing.
                if (janela.ShowDialog(this) != DialogResult.OK || janela.Nome.Length == 0) return;
                try
                {
                    var app = await InstaladorAplicativos.InstalarAsync(guia, janela.Nome, janela.AreaDeTrabalho, janela.MenuIniciar);
                    // The confirmation names where shortcuts were created. With neither box
                    // ticked, it points to the installed-apps list under Tools.
                    string onde = janela.AreaDeTrabalho && janela.MenuIniciar ? "na área de trabalho e no menu Iniciar" :
                        janela.AreaDeTrabalho ? "na área de trabalho" : janela.MenuIniciar ? "no menu Iniciar" : "em Ferramentas, Aplicativos instalados";
                    App.Atual.Anunciar(app.Nome + " instalado como aplicativo. O atalho está " + onde + ".", true);
                    if (Dialogos.Perguntar(this, app.Nome + " foi instalado. O atalho está " + onde + ".\r\n\r\nDeseja abrir o aplicativo agora?", "Instalar como aplicativo") == DialogResult.Yes)
                        App.Atual.AbrirAplicativo(app.Id);
                }
                catch (Exception erro) { App.RegistrarErro(erro); Dialogos.Erro(this, "Não foi possível instalar o aplicativo: " + erro.Message, "Instalar como aplicativo"); }
            }
        }
        public void GerenciarAplicativos() { using (var janela = new JanelaAplicativos()) janela.ShowDialog(this); }
        public void GerenciarExtensoes() { using (var janela = new JanelaExtensoes(this)) janela.ShowDialog(this); }
        public void OrganizarFavoritos() { using (var janela = new JanelaAssistenteFavoritos()) janela.ShowDialog(this); }
        public void GerenciarSenhas() { using (var janela = new JanelaSenhas()) janela.ShowDialog(this); }

        /// <summary>O comando "preencher senha" (Ctrl+Shift+L). Com mais de uma conta salva para
        /// o site, abre a lista para escolher qual.</summary>
        /// <param name="sempreListar">O 2FA pede a lista mesmo com uma conta só.</param>
        public async void PreencherSenha(bool sempreListar = false)
        {
            // The address is read from Nucleo.Source now and compared again after the user's
            // choices. That way a password is never filled into a page that navigated away
            // meanwhile.
            var guia = GuiaAtual;
            if (guia == null || guia.Nucleo == null) return;
            string endereco = guia.Nucleo.Source;
            var contas = CofreSenhas.ParaEndereco(endereco);
            if (contas.Count == 0)
            {
                App.Atual.Anunciar(CofreSenhas.Quantidade == 0
                    ? "Nenhuma senha salva no WebAccess. Ao entrar num site, o WebAccess pergunta se deve salvar a senha; também dá para importar senhas exportadas de outro navegador, em Configurações, Privacidade."
                    : "Nenhuma senha salva para este site.", true);
                return;
            }
            // With a single saved account and no sempreListar, that account is used without
            // showing the list.
            var conta = contas[0];
            // A escolha da conta e a confirmação do Windows podem demorar; o campo da página é
            // mantido até o fim.
            guia.ManterCampoAte = DateTime.MaxValue;
            // Choosing an account and passing Windows verification may take a while; afterwards
            // the finally block leaves ManterCampoAte at two seconds from now. Each cancel or
            // refusal still returns focus to the form.
            try
            {
                if (contas.Count > 1 || sempreListar)
                {
                    using (var janela = new JanelaEscolherConta(CofreSenhas.SiteDe(endereco), contas))
                    {
                        if (janela.ShowDialog(this) != DialogResult.OK || janela.Escolhida == null)
                        {
                            DevolverFocoAoFormulario(guia);
                            return;
                        }
                        conta = janela.Escolhida;
                    }
                }
                // The fill happens only after Windows verification confirms the user.
                if (!await VerificacaoWindows.ConfirmarAsync(this, "WebAccess: preencher a senha de " + CofreSenhas.SiteDe(endereco)))
                {
                    DevolverFocoAoFormulario(guia);
                    return;
                }
                // The tab must still be current and still show the same address captured at the
                // start.
                if (!ReferenceEquals(guia, GuiaAtual) || guia.Nucleo == null || guia.Nucleo.Source != endereco)
                    return;                                             // o site ou a guia mudaram ao longo do caminho
                // Focus returns to the form before filling. The true argument asks
                // PreencherLoginAsync to also press the sign-in button.
                DevolverFocoAoFormulario(guia);
                await guia.PreencherLoginAsync(conta, true);            // 2FA: com o botão de entrar, para o site processar o código
            }
            finally { guia.ManterCampoAte = DateTime.Now.AddSeconds(2); }
        }

        /// <summary>Reativa a janela e devolve o foco à página do formulário.</summary>
        void DevolverFocoAoFormulario(Guia guia)
        {
            if (guia == null || guia.IsDisposed || !ReferenceEquals(guia, GuiaAtual)) return;
            // Activate may fail while another window is in the foreground; the error is ignored
            // and the page focus calls still run.
            try { Activate(); }
            catch (Exception) { }
            if (!guia.Visor.Focused) guia.Visor.Focus();
            guia.Visor.FocarPagina();
        }

        public void AbrirDownloads() { App.Atual.Downloads.MostrarJanela(this); }
        public void Treinamento() { using (var janela = new JanelaTreinamento()) janela.ShowDialog(this); }
        public void Sobre() { using (var janela = new JanelaSobre()) janela.ShowDialog(this); }
        public void AbrirConfiguracoes(int aba) { using (var janela = new JanelaConfiguracoes(aba)) janela.ShowDialog(this); }

        /// <summary>
        /// If developer tools are off, the user can turn them on here. The change is saved through
        /// ConfiguracoesAlteradas before the tools open.
        /// </summary>
        public void FerramentasDesenvolvedor()
        {
            var guia = GuiaAtual;
            if (!App.Atual.Config.FerramentasDesenvolvedor)
            {
                if (Dialogos.Perguntar(this, "As ferramentas do desenvolvedor estão desativadas. Deseja ativá-las agora? (Também dá para mudar em Configurações, guia Avançado.)", "Ferramentas do desenvolvedor") != DialogResult.Yes)
                    return;
                App.Atual.Config.FerramentasDesenvolvedor = true;
                App.Atual.ConfiguracoesAlteradas();
            }
            if (guia == null || guia.Nucleo == null) { App.Atual.Anunciar("Não há página aberta para inspecionar.", true); return; }
            App.Atual.Anunciar(App.Atual.FalaAtiva ? "Abrindo as ferramentas do desenvolvedor numa janela própria." : "Abrindo as ferramentas do desenvolvedor numa janela própria. Com o NVDA ou o JAWS, elas são lidas pelo leitor.", false);
            guia.Nucleo.OpenDevToolsWindow();
            // A janela das ferramentas é acompanhada pelo processo do navegador.
            uint herdeiro = 0;
            try { herdeiro = guia.Nucleo.BrowserProcessId; }
            catch (Exception) { }
            // The browser process id, or 0 when it cannot be read, is handed to LeitorDevTools,
            // which follows the separate DevTools window.
            LeitorDevTools.Iniciar(herdeiro);
        }
        public void AbrirDocumentacao()
        {
            // An existing tab already showing the help page is reused instead of opening another.
            var existente = Guias.FirstOrDefault(g => (g.Endereco ?? "").StartsWith("https://webaccess.local/ajuda.html", StringComparison.OrdinalIgnoreCase));
            if (existente != null) { guias.SelectedTab = existente; FocarPaginaOuEndereco(true); return; }
            var guia = NovaGuia("https://webaccess.local/ajuda.html");
            App.Atual.Anunciar("Abrindo a documentação do WebAccess.", true);
            guia.Visor.Focus();
        }

        public void AdicionarFavorito()
        {
            var guia = GuiaAtual;
            if (guia == null || string.IsNullOrEmpty(guia.Endereco) || guia.Endereco == "about:blank")
            { App.Atual.Anunciar("Não há página para adicionar aos favoritos.", true); return; }
            using (var janela = new JanelaEditarFavorito(guia.Titulo, guia.Endereco))
                janela.ShowDialog(this);
            // After the dialog closes, AtualizarInterface refreshes the star, because the page may
            // now be a favorite.
            AtualizarInterface();
        }

        /// <summary>Descreve a imagem em foco (ou a página, se não houver imagem) e mostra o texto
        /// numa janela de leitura. Enquanto o modelo trabalha, um aviso periódico diz que a
        /// descrição continua em andamento.</summary>
        public async void Descrever(bool paginaInteira = false)
        {
            // Flow: ask the page for the target, announce what will be described, capture the
            // pixels, build the context text, call the AI, then show the result in a reading
            // window. A timer keeps reporting progress while the AI works.
            var guia = GuiaAtual;
            if (guia == null || guia.Nucleo == null) { App.Atual.Anunciar("Não há página para descrever.", true); return; }
            if (descrevendo) { App.Atual.Anunciar("Uma descrição já está em andamento. Aguarde.", true); return; }
            // When neither a local AI nor a Gemini key is configured, the user may open the
            // settings and cancel the description. Answering No still tries to describe.
            if (!App.Atual.Ia.Instalada && !ChaveGemini.Configurada &&
                Dialogos.Perguntar(this, "Nenhuma inteligência artificial de descrição está configurada.\r\n\r\nVocê pode instalar a IA local (funciona sem internet e não envia nada, ocupa até 10 GB) ou informar uma chave gratuita do Google Gemini (IA on-line, rápida, mas envia a imagem ao Google).\r\n\r\nAbrir as configurações de descrição agora?", "Descrever imagens") == DialogResult.Yes)
                { AbrirConfiguracoes(1); return; }
            descrevendo = true;
            botaoDescrever.Enabled = false;
            var progresso = new System.Windows.Forms.Timer { Interval = 8000 };
            int segundos = 0;
            // Every 8 seconds the elapsed time is announced, without interrupting speech: 8, then
            // 16, then 24 seconds.
            progresso.Tick += (a, e) => { segundos += 8; App.Atual.Anunciar("Ainda descrevendo, aguarde. " + segundos + " segundos.", false); };
            try
            {
                var alvoJson = await guia.ChamarAsync("alvoDescricao", paginaInteira);
                var alvo = alvoJson;
                bool imagem = alvo != null && Guia.Texto(alvo, "tipo") == "imagem";
                App.Atual.Anunciar(imagem ? "Descrevendo a imagem. Aguarde..." : "Descrevendo o conteúdo visível da página. Aguarde...", true);
                progresso.Start();
                // For an image, the target rectangle is read again after 400 ms. A null reply
                // keeps the first target.
                if (imagem)
                {
                    // Depois de uma breve espera, o retângulo da imagem é lido de novo.
                    await Task.Delay(400);
                    var campoEdicao = await guia.ChamarAsync("retanguloAlvo"); if (campoEdicao != null) alvo = campoEdicao;
                }
                // Image descriptions capture only the target area. Page descriptions pass null for
                // the whole visible page.
                var pixels = await Captura.CapturarAsync(guia, imagem ? alvo : null);
                var contexto = MontarContexto(alvo, guia);
                var resultado = await App.Atual.Ia.DescreverAsync(pixels, imagem, contexto);
                progresso.Stop();
                // If the window closed while the AI was working, no result window is shown.
                if (IsDisposed) return;
                using (var janela = new JanelaDescricao(imagem ? "Descrição da imagem" : "Descrição da página", resultado))
                    janela.ShowDialog(this);
            }
            catch (Exception erro)
            {
                progresso.Stop();
                App.Atual.Anunciar("Não foi possível descrever: " + erro.Message, true);
            }
            finally
            {
                // On every exit path the timer is disposed, the in-progress flag is cleared, and
                // the button is re-enabled unless the window is gone.
                progresso.Dispose();
                descrevendo = false;
                if (!IsDisposed) botaoDescrever.Enabled = true;
            }
        }

        /// <summary>O nome, a legenda próxima e o título da página ajudam muito o modelo a entender
        /// o que está vendo. Não é exigência: os modelos funcionam sem contexto também.</summary>
        static string MontarContexto(System.Collections.Generic.Dictionary<string, object> alvo, Guia guia)
        {
            // Builds up to three lines joined by "\n": page title, the site's alternative text and
            // the nearby caption, each added only when non-empty. A page with no title and an
            // image with no alt or caption gives an empty string.
            var partes = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(guia.Titulo)) partes.Add("Título da página: " + guia.Titulo);
            if (alvo != null)
            {
                string alt = Guia.Texto(alvo, "alt"), legenda = Guia.Texto(alvo, "legenda");
                if (alt.Length > 0) partes.Add("Texto alternativo fornecido pelo site: " + alt);
                if (legenda.Length > 0) partes.Add("Legenda próxima: " + legenda);
            }
            return string.Join("\n", partes.ToArray());
        }

        public async void ListaElementos()
        {
            var guia = GuiaAtual;
            if (guia == null || guia.Nucleo == null) return;
            var resultado = await guia.ChamarAsync("elementos");
            // The "itens" reply must be an object array. Entries that are not dictionaries are
            // skipped when the list is built.
            var itensBrutos = resultado == null ? null : resultado.ContainsKey("itens") ? resultado["itens"] as object[] : null;
            if (itensBrutos == null || itensBrutos.Length == 0) { App.Atual.Anunciar("A página não possui elementos para listar.", true); return; }
            var itens = new System.Collections.Generic.List<ItemElemento>();
            foreach (var o in itensBrutos)
            {
                var d = o as System.Collections.Generic.Dictionary<string, object>;
                if (d != null) itens.Add(new ItemElemento { Id = (int)Guia.Numero(d, "id"), Tipo = Guia.Texto(d, "tipo"), Texto = Guia.Texto(d, "texto"), Nivel = (int)Guia.Numero(d, "nivel") });
            }
            int escolhido;
            using (var janela = new JanelaElementos(itens))
            {
                // Cancelling, or confirming with nothing chosen, sends focus back to the page.
                if (janela.ShowDialog(this) != DialogResult.OK || janela.Escolhido == null) { FocarPaginaOuEndereco(true); return; }
                escolhido = janela.Escolhido.Id;
            }
            guia.Visor.Focus();
            // The page moves to the element by the id it gave in the list.
            await guia.ChamarAsync("irPara", escolhido);
        }

        public void AlternarNavegacaoRapida()
        {
            var guia = GuiaAtual;
            // Mode switching requires native speech and a tab whose page script is running.
            if (!App.Atual.FalaAtiva) { App.Atual.Anunciar("Os modos de navegação e de edição funcionam com a fala nativa ligada (F2).", true); return; }
            if (guia == null || !guia.ScriptAtivo) { App.Atual.Anunciar("Não há página aberta.", true); return; }
            guia.ExecutarScript("window.__webaccess && window.__webaccess.alternarModo()");
        }

        /// <summary>A página anunciou a mudança (entrou/saiu de uma caixa de texto): avisa qual é
        /// o modo agora.</summary>
        public void ModoDaPaginaMudou(bool edicao)
        {
            // The status strip shows which mode the page reported. Guided help refreshes only when
            // focus is in the page.
            MostrarSituacao(edicao ? "Modo de edição (Insert+Espaço volta ao modo de navegação)" : "Modo de navegação");
            var g = GuiaAtual;
            if (App.Atual.Ajuda != null && g != null && (g.Visor.ContainsFocus || g.Visor.FocoNaPagina))
                App.Atual.Ajuda.RefreshHint();
        }

        public void LerTitulo()
        {
            var guia = GuiaAtual; if (guia == null) return;
            // Speaks the title followed by the displayed address.
            App.Atual.Anunciar(guia.Titulo + ". " + Enderecos.ParaExibir(guia.Endereco), true);
        }

        public async void ResumoPagina()
        {
            var guia = GuiaAtual; if (guia == null) return;
            var resultado = await guia.ChamarAsync("resumo");
            // Without a summary reply, the page title is spoken instead.
            App.Atual.Anunciar(resultado == null ? guia.Titulo : Guia.Texto(resultado, "texto"), true);
        }

        public async void LerAPartirDoCursor()
        {
            var guia = GuiaAtual;
            if (guia == null) return;
            var r = await guia.ChamarAsync("lerTudo", false);
            // The page reads from the cursor by itself. When native speech is off, the user is
            // told to use the screen reader's own reading command.
            if (r != null && !App.Atual.FalaAtiva) App.Atual.Anunciar("A leitura contínua usa a fala nativa. Com um leitor de telas, use o comando de leitura dele.", true);
        }

        /// <summary>Aviso discreto na região viva da página, usado só com um leitor de telas ativo,
        /// sem a fala nativa, e com a página em foco.</summary>
        public bool AvisoNaPagina(string texto, bool urgente)
        {
            // Returns false, so the caller can speak the text another way, when native speech is
            // on, no screen reader is running, this window is not active, or the page lacks a
            // running script or focus.
            if (App.Atual.FalaAtiva || !FalaNativa.WinFormsSpeechController.ScreenReaderActive() || !ReferenceEquals(Form.ActiveForm, this)) return false;
            var g = GuiaAtual;
            if (g == null || !g.ScriptAtivo || (!g.Visor.FocoNaPagina && !g.Visor.ContainsFocus)) return false;
            // The text is serialized as a JavaScript string literal, so quotes and line breaks
            // cannot break the script call.
            g.ExecutarScript("window.__webaccess && window.__webaccess.avisoVivo(" + new JavaScriptSerializer().Serialize(texto) + "," + (urgente ? "true" : "false") + ")");
            return true;
        }

        /// <summary>Entrega um aviso ao leitor de tela pelo controle de notificação acessível.</summary>
        public void NotificarLeitor(string texto, bool interromper, string atividade = "WebAccess.Avisos")
        {
            // Failures of the notification control are swallowed, so an announcement can never
            // throw into the caller.
            try { notificador.Notify(texto, interromper, atividade); } catch (Exception) { }
        }

        public void MostrarSituacao(string texto)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => MostrarSituacao(texto))); return; }
            // Line breaks become spaces so the status strip keeps one line. More than 220
            // characters are cut with an ellipsis.
            ultimaSituacao = (texto ?? "").Replace("\r", " ").Replace("\n", " ");
            situacao.Text = ultimaSituacao.Length > 220 ? ultimaSituacao.Substring(0, 220) + "…" : ultimaSituacao;
        }

        public void MostrarLink(string url)
        {
            // An empty link means the pointer left the link, so the saved status text returns at
            // once.
            if (string.IsNullOrEmpty(url)) { situacao.Text = ultimaSituacao; return; }
            situacao.Text = url;
            // Stop and Start restart the four-second countdown, so moving across links keeps the
            // newest one showing.
            limpaLink.Stop();
            limpaLink.Start();
        }

        public async void NovaJanelaSolicitada(Guia origem, CoreWebView2NewWindowRequestedEventArgs e)
        {
            var cfg = App.Atual.Config;
            // An app window opens external links in the system browser unless the page asked for a
            // sized popup.
            if (Aplicativo != null && !Aplicativo.PertenceAoSite(e.Uri) && !e.WindowFeatures.HasSize)
            {
                e.Handled = true;
                string destino = e.Uri;
                BeginInvoke(new Action(() => App.Atual.AbrirNoNavegador(destino)));
                return;
            }
            // Popups not started by the user are blocked when the setting is on, and only the
            // target origin is announced.
            if (cfg.BloquearPopups && !e.IsUserInitiated)
            { e.Handled = true; App.Atual.Anunciar("Janela pop-up bloqueada: " + Enderecos.Origem(e.Uri) + ".", false); return; }
            // The deferral keeps WebView2 waiting while the new tab's view is created
            // asynchronously. The finally block completes it on success and failure alike.
            var adiamento = e.GetDeferral();
            try
            {
                var nova = new Guia(this, Anonima);
                guias.TabPages.Add(nova);
                guias.SelectedTab = nova;
                Tema.Aplicar(nova);
                // The new view is handed to WebView2 as NewWindow. If creating it throws, Handled
                // is set to false so WebView2 handles the request its own way.
                e.NewWindow = await nova.InicializarParaNovaJanelaAsync();
                e.Handled = true;
                // A guia que abriu esta é recordada para voltar a ela quando esta for fechada.
                nova.GuiaDeOrigem = origem;
                nova.FocarAoCarregar = true;
                App.Atual.Anunciar("Nova guia aberta pela página.", false);
                // Focus moves into the new page after the current event finishes, only if that tab
                // is still open and current.
                BeginInvoke(new Action(() => { if (!nova.IsDisposed && ReferenceEquals(GuiaAtual, nova)) { nova.Visor.Focus(); nova.Visor.FocarPagina(); } }));
            }
            catch (Exception) { e.Handled = false; }
            finally { adiamento.Complete(); }
        }

        // ----- menus, favoritos, persistência ------------------------------------------------

        /// <summary>Marca/desmarca e habilita/desabilita os itens do menu conforme o estado atual.</summary>
        public void AtualizarMenus()
        {
            // Each toggle item's check mark is synced with its setting. The devtools item is
            // enabled only while developer tools are allowed.
            if (IsDisposed) return;
            var app = App.Atual;
            Marcar("fala", app.Config.Fala.Enabled);
            Marcar("legendas", app.Config.FalarLegendas);
            Marcar("respostas-ia", app.Config.LerRespostasIa);
            Marcar("registro-foco", RegistroFoco.Ligado);
            Marcar("ajuda-guiada", app.Config.Ajuda.Enabled);
            Marcar("barra-favoritos", app.Config.BarraFavoritos);
            Marcar("tela-cheia", telaCheia);
            ToolStripMenuItem dev;
            if (itensMenu.TryGetValue("devtools", out dev)) dev.Enabled = app.Config.FerramentasDesenvolvedor;
        }

        /// <summary>
        /// Unknown ids are ignored, so menus built without an item do not fail.
        /// </summary>
        void Marcar(string id, bool valor)
        {
            ToolStripMenuItem item;
            if (itensMenu.TryGetValue(id, out item)) item.Checked = valor;
        }

        public void AtualizarSugestoes()
        {
            // Anonymous windows never get address suggestions from the stored data.
            if (Anonima) return;                          // a janela anônima nunca aprende endereços
            var lista = new AutoCompleteStringCollection();
            lista.AddRange(App.Atual.Dados.SugestoesEndereco());
            endereco.AutoCompleteCustomSource = lista;
        }

        public void AtualizarFavoritos()
        {
            barraFavoritos.SuspendLayout();
            // Every existing button is removed and disposed before rebuilding, so repeated
            // refreshes do not leak controls.
            foreach (var controle in barraFavoritos.Controls.Cast<Control>().ToArray()) { barraFavoritos.Controls.Remove(controle); controle.Dispose(); }
            int visiveis = 0;
            foreach (var fav in App.Atual.Dados.Favoritos.Barra.Itens)
            {
                if (++visiveis > 14) break;               // o resto fica sob "Outros favoritos"
                var favorito = fav;                       // cópia para a closure apontar ao favorito CERTO
                // Button text is abbreviated to 22 characters. Folders get "Pasta " in front of
                // their accessible name and open a folder menu instead of navigating.
                var botao = new Button { Text = Guia.Abreviar(fav.Titulo, 22), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, AccessibleName = fav.Pasta ? "Pasta " + fav.Titulo : fav.Titulo, Margin = new Padding(2), Padding = new Padding(6, 2, 6, 2) };
                if (fav.Pasta) botao.Click += (a, e) => MostrarPasta(botao, favorito);
                else botao.Click += (a, e) => AbrirFavorito(favorito.Url);
                barraFavoritos.Controls.Add(botao);
            }
            // The "Outros favoritos" button appears when that folder has items or when the bar has
            // more than 14 entries.
            if (App.Atual.Dados.Favoritos.Outros.Itens.Count > 0 || App.Atual.Dados.Favoritos.Barra.Itens.Count > 14)
            {
                var outros = new Button { Text = "Outros favoritos", AutoSize = true, AccessibleName = "Outros favoritos", Margin = new Padding(2) };
                outros.Click += (a, e) => MostrarPasta(outros, App.Atual.Dados.Favoritos.Outros);
                barraFavoritos.Controls.Add(outros);
            }
            barraFavoritos.ResumeLayout();
            Tema.Aplicar(barraFavoritos);
            AtualizarMenuFavoritos();
            AtualizarInterface();
        }

        /// <summary>
        /// A folder prefers to open as a submenu of the window's Favoritos menu: the submenu is
        /// stored in pastaPendente and the menu bar is activated. A folder without a non-empty
        /// submenu opens as a standalone context menu under its button.
        /// </summary>
        void MostrarPasta(Control origem, Favorito pasta)
        {
            // A pasta abre como submenu do menu Favoritos da janela; sem submenu, como menu solto.
            ToolStripMenuItem item = pasta == App.Atual.Dados.Favoritos.Outros ? itemOutros : null;
            // Folders other than "Outros" are looked up in the map that the last menu rebuild
            // filled.
            if (item == null) itensPasta.TryGetValue(pasta, out item);
            if (item != null && item.DropDownItems.Count > 0)
            {
                // MenuActivate opens the pending folder. If the menu has not opened it after 500
                // ms, the timer does, unless something else has replaced or cleared the pending
                // folder.
                pastaPendente = item;
                AtivarMenu();
                // Se o menu não abrir a pasta a tempo, a reserva a abre.
                var reserva = new System.Windows.Forms.Timer { Interval = 500 };
                reserva.Tick += (a, b) =>
                {
                    reserva.Stop();
                    reserva.Dispose();
                    if (ReferenceEquals(pastaPendente, item)) AbrirPastaPendente();
                };
                reserva.Start();
                return;
            }
            MostrarPastaSolta(origem, pasta);
        }

        void AbrirPastaPendente()
        {
            // The pending folder is cleared before opening, so the MenuActivate handler and the
            // fallback timer cannot both open it.
            var item = pastaPendente;
            pastaPendente = null;
            if (item == null || item.IsDisposed) return;
            // Opens the menu chain in order, Favoritos first and then the folder, and selects the
            // folder's first enabled item that is not a separator.
            menuFavoritos.Select();
            menuFavoritos.ShowDropDown();
            item.Select();
            item.ShowDropDown();
            // Entra no primeiro item selecionável da pasta.
            var receptor = item.DropDownItems.Cast<ToolStripItem>().FirstOrDefault(i => i.Available && i.Enabled && !(i is ToolStripSeparator));
            if (receptor != null) receptor.Select();
        }

        void MostrarPastaSolta(Control origem, Favorito pasta)
        {
            var menu = new ContextMenuStrip { Renderer = new RenderizadorMenu() };
            PreencherFavoritos(menu.Items, pasta);
            // An empty folder still shows a menu, with one disabled "(pasta vazia)" line.
            if (menu.Items.Count == 0) menu.Items.Add(new ToolStripMenuItem("(pasta vazia)") { Enabled = false });
            NavegacaoPorLetras(menu);
            // The menu is attached to the button and shown just below it.
            origem.ContextMenuStrip = menu;
            menu.Show(origem, new Point(0, origem.Height));
        }

        void AtualizarMenuFavoritos()
        {
            if (!letrasNoMenuFavoritos)
            {
                letrasNoMenuFavoritos = true;
                // Registrado uma vez só: acompanha a abertura e o fechamento do menu da janela.
                NavegacaoPorLetras(menuFavoritos.DropDown);
                // While the menu bar is open, menuAberto stays true, and any folder requested
                // meanwhile opens once the bar activates.
                menu.MenuActivate += (a, e) => { menuAberto = true; if (pastaPendente != null) BeginInvoke(new Action(AbrirPastaPendente)); };
                menu.MenuDeactivate += (a, e) =>
                {
                    menuAberto = false;
                    pastaPendente = null;
                    // On close, focus goes back to the page that asked for the menu. This happens
                    // later, and only if the window was not deactivated, the same tab still owns
                    // the menu and the menu did not reopen.
                    if (guiaDoMenu != null) { var g = guiaDoMenu; int ciclo = cicloAtivacao; BeginInvoke(new Action(() => { if (ciclo == cicloAtivacao && ReferenceEquals(guiaDoMenu, g) && !menuAberto) DevolverFocoDoMenu(); })); }
                };
            }
            // The dropdown and the folder map are rebuilt together, so itensPasta never points at
            // items of an earlier menu.
            menuFavoritos.DropDownItems.Clear();
            itensPasta.Clear();
            itemOutros = null;
            Adicionar(menuFavoritos, "adicionar-favorito", "gerenciar-favoritos", "organizar-favoritos", "importar", "-");
            PreencherFavoritos(menuFavoritos.DropDownItems, App.Atual.Dados.Favoritos.Barra);
            // The "Outros favoritos" submenu is added only when that folder has items; otherwise
            // itemOutros stays null.
            if (App.Atual.Dados.Favoritos.Outros.Itens.Count > 0)
            {
                var outros = new ToolStripMenuItem("Outros favoritos");
                PreencherFavoritos(outros.DropDownItems, App.Atual.Dados.Favoritos.Outros);
                menuFavoritos.DropDownItems.Add(outros);
                NavegacaoPorLetras(outros.DropDown);
                itemOutros = outros;
            }
        }

        /// <summary>Registra o menu no filtro que salta para os itens pelas letras digitadas.</summary>
        static void NavegacaoPorLetras(ToolStripDropDown menu)
        {
            FiltroBuscaMenus.Registrar(menu);
        }

        void PreencherFavoritos(ToolStripItemCollection destino, Favorito pasta)
        {
            // Each folder level lists at most its first 200 entries. Subfolders are filled
            // recursively and their items registered for letter navigation.
            foreach (var fav in pasta.Itens.Take(200))
            {
                var favorito = fav;
                // "&" no nome do favorito vira "&&", para não ser tomado como tecla de acesso do menu.
                var item = new ToolStripMenuItem(fav.Titulo.Replace("&", "&&"));
                if (fav.Pasta)
                {
                    PreencherFavoritos(item.DropDownItems, fav);
                    NavegacaoPorLetras(item.DropDown);
                    // Every folder at any depth is recorded, so MostrarPasta can open nested
                    // folders as submenus.
                    itensPasta[fav] = item;
                }
                else { item.ToolTipText = fav.Url; item.Click += (a, e) => AbrirFavorito(favorito.Url); }
                destino.Add(item);
            }
        }

        public void AbrirFavorito(string url)
        {
            // Without a tab, a new one is created and then sent to the favorite.
            var guia = GuiaAtual ?? NovaGuia(null);
            guia.Navegar(url);
            guia.Visor.Focus();
        }

        public void EnviarConfiguracaoParaGuias()
        {
            foreach (var guia in Guias) guia.EnviarConfiguracao();
        }

        /// <summary>
        /// Reapplies fonts, colors and renderers to the whole window, then reconfigures every
        /// initialized tab. A failing Configurar is skipped, but that tab still receives the
        /// configuration.
        /// </summary>
        public void AplicarConfiguracoes()
        {
            var cfg = App.Atual.Config;
            Font = Tema.Fonte();
            endereco.Font = Tema.Fonte(1);
            BackColor = Tema.Fundo;
            Tema.Aplicar(this);
            molduraEndereco.BackColor = endereco.Focused ? Tema.Foco : Tema.Borda;
            // The favorites bar is hidden in full screen and in app windows, whatever the setting
            // says.
            barraFavoritos.Visible = cfg.BarraFavoritos && !telaCheia && Aplicativo == null;
            menu.Renderer = new RenderizadorMenu();
            barraSituacao.Renderer = new RenderizadorMenu();
            foreach (var guia in Guias) if (guia.Nucleo != null) { try { guia.Configurar(); } catch (Exception) { } guia.EnviarConfiguracao(); }
            AtualizarMenus();
            AtualizarInterface();
        }

        // ----- fechamento --------------------------------------------------------------------

        async void AoFechar(object sender, FormClosingEventArgs e)
        {
            // A close confirmed through podeFechar passes straight through. While data is being
            // cleared, every close attempt is cancelled until the cleanup closes the window
            // itself.
            if (podeFechar || limpando) { if (limpando) e.Cancel = true; return; }
            var cfg = App.Atual.Config;
            // Confirmation is asked only when the user closes a window with several tabs and the
            // setting asks for it. Answering anything but Yes cancels the close.
            if (e.CloseReason == CloseReason.UserClosing && guias.TabCount > 1 && cfg.ConfirmarFecharGuias)
                if (Dialogos.Perguntar(this, "Fechar esta janela com " + guias.TabCount + " guias abertas?", "Fechar janela") != DialogResult.Yes)
                { e.Cancel = true; return; }

            // A sessão é gravada ANTES de pensar em limpar: a última janela comum reabre na próxima
            // vez (se essa opção estiver ligada). Uma janela anônima nunca abre sozinha.
            bool ultima = App.Atual.UltimaJanelaNormal(this);
            // Only the last normal window stores its open addresses, without empty and about:blank
            // entries, as the session to reopen.
            if (ultima)
            {
                cfg.UltimaSessao = Guias.Select(g => g.Endereco).Where(u => !string.IsNullOrEmpty(u) && u != "about:blank").ToList();
                App.Atual.SalvarConfiguracoes();
            }

            // Clearing on exit needs a live core, because the browsing data is cleared through the
            // current tab's profile.
            if (ultima && cfg.LimparAoSair && GuiaAtual != null && GuiaAtual.Nucleo != null)
            {
                // The close is cancelled while the cleanup is awaited. Errors are ignored, then
                // podeFechar is set and Close runs again, which lets the window close.
                e.Cancel = true;
                limpando = true;
                try
                {
                    App.Atual.Anunciar("Limpando os dados de navegação antes de sair...", true);
                    await GuiaAtual.Nucleo.Profile.ClearBrowsingDataAsync();
                    App.Atual.Dados.LimparHistorico();
                    cfg.UltimaSessao.Clear();          // não reabre com cookies apagados e abas em cache
                    App.Atual.SalvarConfiguracoes();
                }
                catch (Exception) { }
                // limpando must be cleared before Close is called again, because AoFechar would
                // otherwise cancel that close.
                limpando = false;
                podeFechar = true;
                Close();
            }
        }

        /// <summary>
        /// The focus-restore timer is stopped and disposed first. Then every tab is disposed,
        /// working from a copied array because disposing changes the collection.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            retornoJanela.Stop();
            retornoJanela.Dispose();
            foreach (var guia in Guias.ToArray()) guia.Dispose();
            base.OnFormClosed(e);
        }
    }
}
