// Stand-in for the Microsoft Edge WebView2 page engine (Microsoft.Web.WebView2.Core), which needs
// Windows and the Edge runtime. It loads addresses (http, https, file:, about:blank and folders
// mapped to a host name), keeps the back/forward history, reads the title from <title>, shows the
// page's text plainly in its own child window, raises the engine's events in the engine's order,
// turns what is not a page into a download and asks for Basic credentials on an HTTP 401. It runs
// no script: ExecuteScriptAsync answers "null" and no message comes from the page.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        readonly Dictionary<string, CoreWebView2Profile> perfis = new Dictionary<string, CoreWebView2Profile>();
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }

        /// <summary>
        /// Gives a fixed text here; the WebView2 call gives the version of the installed runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "1.0 (motor substituto)"; }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow, CoreWebView2ControllerOptions options)
        {
            // Only the handle of a WinForms control is accepted here, and any other throws;
            // WebView2 takes any parent window handle.
            var pai = Control.FromHandle(parentWindow);
            if (pai == null) throw new ArgumentException("Janela pai desconhecida.");
            // A private window gets a profile of its own that lives as long as the controller.
            string nome = options == null ? "Padrao" : options.ProfileName ?? "Padrao";
            CoreWebView2Profile perfil;
            if (options != null && options.IsInPrivateModeEnabled) perfil = new CoreWebView2Profile { ProfileName = nome };
            else if (!perfis.TryGetValue(nome, out perfil)) perfis[nome] = perfil = new CoreWebView2Profile { ProfileName = nome };
            return Task.FromResult(new CoreWebView2Controller(pai, perfil));
        }
    }

    public class CoreWebView2Controller
    {
        readonly Superficie superficie;
        readonly Teclado teclado;
        double zoom = 1;
        bool focado;

        internal CoreWebView2Controller(Control pai, CoreWebView2Profile perfil)
        {
            superficie = new Superficie(this);
            CoreWebView2 = new CoreWebView2(this, perfil);
            pai.Controls.Add(superficie);
            superficie.GotFocus += (s, e) => { focado = true; GotFocus?.Invoke(this, null); };
            superficie.LostFocus += (s, e) => { focado = false; LostFocus?.Invoke(this, null); };
            teclado = new Teclado(this, superficie);
            Application.AddMessageFilter(teclado);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Rectangle Bounds { get { return superficie.Bounds; } set { superficie.Bounds = value; } }
        public bool IsVisible { get { return superficie.Visible; } set { superficie.Visible = value; } }
        public double ZoomFactor
        {
            get { return zoom; }
            set { if (value == zoom) return; zoom = value; superficie.Invalidate(); ZoomFactorChanged?.Invoke(this, null); }
        }

        public event EventHandler<object> ZoomFactorChanged;
        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;
        public event EventHandler<object> GotFocus;
        public event EventHandler<object> LostFocus;
        public event EventHandler<CoreWebView2MoveFocusRequestedEventArgs> MoveFocusRequested;

        /// <summary>The page's own window takes the focus from the host, as the engine's window does.</summary>
        public void MoveFocus(CoreWebView2MoveFocusReason reason)
        {
            // The reason is ignored here; WebView2 uses Next and Previous to put the focus on the
            // page's first or last element.
            if (!focado) superficie.Focus();
        }

        /// <summary>
        /// Does nothing here; in WebView2 it tells the engine that an ancestor window moved, which
        /// accessibility and some dialogs need.
        /// </summary>
        public void NotifyParentWindowPositionChanged() { }

        public void Close()
        {
            CoreWebView2.Parar();
            Application.RemoveMessageFilter(teclado);
            if (!superficie.IsDisposed) superficie.Dispose();
        }

        internal Superficie Janela { get { return superficie; } }
        internal bool Tecla(CoreWebView2AcceleratorKeyPressedEventArgs e) { AcceleratorKeyPressed?.Invoke(this, e); return e.Handled; }
        internal void SairPeloTab(bool voltar)
        {
            var e = new CoreWebView2MoveFocusRequestedEventArgs { Reason = voltar ? CoreWebView2MoveFocusReason.Previous : CoreWebView2MoveFocusReason.Next };
            MoveFocusRequested?.Invoke(this, e);
        }
    }

    /// <summary>The keys pressed while the page has the focus reach the engine, never the window.</summary>
    internal sealed class Teclado : IMessageFilter
    {
        const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        readonly CoreWebView2Controller dono;
        readonly Control janela;
        readonly HashSet<Keys> presas = new HashSet<Keys>();

        public Teclado(CoreWebView2Controller dono, Control janela) { this.dono = dono; this.janela = janela; }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg < WM_KEYDOWN || m.Msg > WM_SYSKEYUP || janela.IsDisposed || !janela.IsHandleCreated || m.HWnd != janela.Handle) return false;
            var codigo = (Keys)(m.WParam.ToInt64() & 0xFFFF);
            bool solta = m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP;
            bool sistema = m.Msg == WM_SYSKEYDOWN || m.Msg == WM_SYSKEYUP || (Control.ModifierKeys & Keys.Alt) != 0;
            var e = new CoreWebView2AcceleratorKeyPressedEventArgs
            {
                KeyEventKind = solta ? (sistema ? CoreWebView2KeyEventKind.SystemKeyUp : CoreWebView2KeyEventKind.KeyUp)
                    : (sistema ? CoreWebView2KeyEventKind.SystemKeyDown : CoreWebView2KeyEventKind.KeyDown),
                VirtualKey = (uint)codigo
            };
            if (solta) { presas.Remove(codigo); e.PhysicalKeyStatus.IsKeyReleased = 1; }
            else { e.PhysicalKeyStatus.WasKeyDown = presas.Contains(codigo) ? 1 : 0; presas.Add(codigo); }
            if (dono.Tecla(e) || solta) return true;
            var mods = Control.ModifierKeys;
            if (codigo == Keys.Tab && (mods & (Keys.Control | Keys.Alt)) == 0) dono.SairPeloTab((mods & Keys.Shift) != 0);
            else if (codigo == Keys.Apps || (codigo == Keys.F10 && mods == Keys.Shift)) dono.CoreWebView2.MenuDeContexto();
            return true;
        }
    }

    /// <summary>The engine's picture of the page: the title, the address and the text of the page.</summary>
    internal sealed class Superficie : Control
    {
        readonly CoreWebView2Controller dono;

        public Superficie(CoreWebView2Controller dono)
        {
            this.dono = dono;
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            AccessibleRole = AccessibleRole.Client;
            BackColor = Color.White;
        }

        public void Desenhar(Graphics g, Size tamanho)
        {
            var nucleo = dono.CoreWebView2;
            g.Clear(Color.White);
            using (var titulo = new Font(FontFamily.GenericSansSerif, (float)(16 * dono.ZoomFactor), FontStyle.Bold))
            using (var texto = new Font(FontFamily.GenericSansSerif, (float)(11 * dono.ZoomFactor)))
            {
                g.DrawString(nucleo.DocumentTitle, titulo, Brushes.Black, new RectangleF(10, 10, tamanho.Width - 20, 40));
                g.DrawString(nucleo.Source, texto, Brushes.DarkBlue, new RectangleF(10, 50, tamanho.Width - 20, 24));
                g.DrawString(nucleo.TextoDaPagina, texto, Brushes.Black, new RectangleF(10, 80, tamanho.Width - 20, Math.Max(1, tamanho.Height - 90)));
            }
        }

        protected override void OnPaint(PaintEventArgs e) { Desenhar(e.Graphics, ClientSize); }

        /// <summary>A click on the page goes through the host window, which hands the focus to the page.</summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Parent.Focus(); }
    }

    public class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
        public long BytesReceived { get; private set; }
        public ulong? TotalBytesToReceive { get; internal set; }
        public CoreWebView2DownloadState State { get; private set; }
        public string ResultFilePath { get; internal set; }
        public event EventHandler<object> BytesReceivedChanged;
        public event EventHandler<object> StateChanged;
        internal readonly CancellationTokenSource Cancelamento = new CancellationTokenSource();

        public void Cancel() { Cancelamento.Cancel(); }

        /// <summary>Writes the response to ResultFilePath, reporting the bytes received and the end state.</summary>
        internal async Task Gravar(Stream origem)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ResultFilePath));
                using (origem)
                using (var destino = File.Create(ResultFilePath))
                {
                    var bloco = new byte[81920];
                    int lidos;
                    while ((lidos = await origem.ReadAsync(bloco, 0, bloco.Length, Cancelamento.Token)) > 0)
                    {
                        await destino.WriteAsync(bloco, 0, lidos);
                        BytesReceived += lidos;
                        BytesReceivedChanged?.Invoke(this, null);
                    }
                }
                State = CoreWebView2DownloadState.Completed;
            }
            catch (Exception) { State = CoreWebView2DownloadState.Interrupted; }
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : ArgumentoAdiavel
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        static readonly HttpClient rede = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(30) };
        readonly CoreWebView2Controller controlador;
        readonly List<string> historico = new List<string>();
        readonly Dictionary<string, string> pastas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> filtros = new List<string>();
        int indice = -1;
        ulong navegacoes;
        CancellationTokenSource atual;

        internal CoreWebView2(CoreWebView2Controller controlador, CoreWebView2Profile perfil)
        {
            this.controlador = controlador;
            Profile = perfil;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; private set; }
        public CoreWebView2CookieManager CookieManager { get { return Profile.CookieManager; } }
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        internal string TextoDaPagina { get; private set; } = "";
        public bool CanGoBack { get { return indice > 0; } }
        public bool CanGoForward { get { return indice < historico.Count - 1; } }
        /// <summary>
        /// Always false and empty here, and ContainsFullScreenElementChanged and
        /// StatusBarTextChanged are never raised; WebView2 reports the page's full-screen state and
        /// status text.
        /// </summary>
        public bool ContainsFullScreenElement { get { return false; } }
        public string StatusBarText { get { return ""; } }
        /// <summary>
        /// Gives this program's own process id, where WebView2 gives the id of its separate browser
        /// process.
        /// </summary>
        public uint BrowserProcessId { get { return (uint)Process.GetCurrentProcess().Id; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<object> SourceChanged;
        public event EventHandler<object> ContentLoading;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> DOMContentLoaded;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// NewWindowRequested, PermissionRequested, ScriptDialogOpening, WindowCloseRequested and
        /// ProcessFailed are never raised here; WebView2 raises them for new windows, permission
        /// prompts, script dialogs, window closing and a failed process.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> StatusBarTextChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        /// <summary>
        /// The access kind is ignored here; the folder is served for any http or https address with
        /// that host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { pastas[hostName] = folderPath; }
        /// <summary>
        /// The pattern and the context are not matched here: once any filter is added,
        /// WebResourceRequested is raised for every http or https fetch of the page itself, and
        /// only the headers set on the request are applied.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filtros.Add(uri); }
        /// <summary>
        /// Returns a new GUID as the id each call, and the script is not stored.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(Guid.NewGuid().ToString()); }
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }
        /// <summary>
        /// Messages to the page are dropped here.
        /// </summary>
        public void PostWebMessageAsString(string webMessageAsString) { }
        /// <summary>
        /// Writes no file and answers false here; WebView2 writes the PDF and answers true on
        /// success.
        /// </summary>
        public Task<bool> PrintToPdfAsync(string resultFilePath, object printSettings) { return Task.FromResult(false); }
        /// <summary>
        /// Throws here, where WebView2 opens its print dialog.
        /// </summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind kind) { throw new NotSupportedException("O motor substituto não imprime."); }
        /// <summary>
        /// Does nothing here, where WebView2 opens the developer tools window.
        /// </summary>
        public void OpenDevToolsWindow() { }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            // Only Page.reload is handled, mapped to Reload with an empty JSON answer, and every
            // other name throws; WebView2 passes any DevTools Protocol method to the page.
            if (methodName == "Page.reload") { Reload(); return Task.FromResult("{}"); }
            throw new NotSupportedException(methodName);
        }

        /// <summary>Writes a picture of the view, the size of the view.</summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var janela = controlador.Janela;
            var tamanho = new Size(Math.Max(1, janela.Width), Math.Max(1, janela.Height));
            using (var imagem = new Bitmap(tamanho.Width, tamanho.Height))
            {
                using (var g = Graphics.FromImage(imagem)) janela.Desenhar(g, tamanho);
                imagem.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }

        public void Navigate(string uri)
        {
            Uri endereco;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out endereco)) throw new ArgumentException("Endereço inválido.", "uri");
            _ = Carregar(endereco.AbsoluteUri, true);
        }

        public void GoBack() { if (CanGoBack) _ = Carregar(historico[indice - 1], false, indice - 1); }
        public void GoForward() { if (CanGoForward) _ = Carregar(historico[indice + 1], false, indice + 1); }
        public void Reload() { if (indice >= 0) _ = Carregar(historico[indice], false, indice); }
        public void Stop() { Parar(); }

        internal void Parar() { if (atual != null) atual.Cancel(); }

        /// <summary>The page's context menu, asked with the context-menu key: the engine's page items.</summary>
        internal async void MenuDeContexto()
        {
            var e = new CoreWebView2ContextMenuRequestedEventArgs
            {
                ContextMenuTarget = new CoreWebView2ContextMenuTarget { Kind = CoreWebView2ContextMenuTargetKind.Page, PageUri = Source },
                Location = new Point(10, 10)
            };
            Item(e, 1, "back", "&Voltar", "Alt+Seta para a esquerda", CanGoBack, GoBack);
            Item(e, 2, "forward", "&Avançar", "Alt+Seta para a direita", CanGoForward, GoForward);
            Item(e, 3, "reload", "&Recarregar", "Ctrl+R", true, Reload);
            e.MenuItems.Add(new CoreWebView2ContextMenuItem { Name = "separator", Kind = CoreWebView2ContextMenuItemKind.Separator, CommandId = 4 });
            Item(e, 5, "saveAs", "&Salvar como", "Ctrl+S", false, null);
            Item(e, 6, "print", "&Imprimir", "Ctrl+P", false, null);
            ContextMenuRequested?.Invoke(this, e);
            await e.Esperar();
            var escolhido = e.MenuItems.FirstOrDefault(i => i.CommandId == e.SelectedCommandId);
            if (escolhido != null && escolhido.IsEnabled && escolhido.Acao != null) escolhido.Acao();
        }

        static void Item(CoreWebView2ContextMenuRequestedEventArgs e, int id, string nome, string rotulo, string tecla, bool ativo, Action acao)
        {
            e.MenuItems.Add(new CoreWebView2ContextMenuItem { CommandId = id, Name = nome, Label = rotulo, ShortcutKeyDescription = tecla, IsEnabled = ativo, Acao = acao });
        }

        sealed class Resposta
        {
            public int Status = 200;
            public string Tipo = "text/html";
            public bool Anexo;
            public string NomeArquivo;
            public long? Tamanho;
            public Func<Task<Stream>> Corpo;
            public string Desafio;
        }

        async Task Carregar(string endereco, bool nova, int novoIndice = -1)
        {
            Parar();
            var cancelamento = atual = new CancellationTokenSource();
            ulong id = ++navegacoes;
            var inicio = new CoreWebView2NavigationStartingEventArgs { Uri = endereco, NavigationId = id };
            NavigationStarting?.Invoke(this, inicio);
            if (inicio.Cancel) { Concluir(false, CoreWebView2WebErrorStatus.OperationCanceled, 0, id); return; }
            Resposta r;
            try
            {
                r = await Buscar(new Uri(endereco), null, cancelamento.Token);
                if (r.Status == 401 && r.Desafio != null)
                {
                    var pedido = new CoreWebView2BasicAuthenticationRequestedEventArgs { Uri = endereco, Challenge = r.Desafio };
                    BasicAuthenticationRequested?.Invoke(this, pedido);
                    await pedido.Esperar();
                    if (!pedido.Cancel && pedido.Response.UserName != null)
                        r = await Buscar(new Uri(endereco), Convert.ToBase64String(Encoding.UTF8.GetBytes(pedido.Response.UserName + ":" + pedido.Response.Password)), cancelamento.Token);
                }
            }
            catch (Exception erro)
            {
                if (cancelamento.IsCancellationRequested) { Concluir(false, CoreWebView2WebErrorStatus.OperationCanceled, 0, id); return; }
                Concluir(false, Erro(erro), 0, id);
                return;
            }
            if (cancelamento.IsCancellationRequested) { Concluir(false, CoreWebView2WebErrorStatus.OperationCanceled, 0, id); return; }

            // What is not a page, or is sent as an attachment, is downloaded; the page stays as it was.
            if (r.Anexo || !(r.Tipo.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || r.Tipo.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) && r.Status < 400)
            {
                await Baixar(endereco, r);
                Concluir(false, CoreWebView2WebErrorStatus.OperationCanceled, r.Status, id);
                return;
            }

            string conteudo;
            using (var corpo = await r.Corpo()) conteudo = r.Tipo.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "" : new StreamReader(corpo, Encoding.UTF8).ReadToEnd();
            if (cancelamento.IsCancellationRequested) { Concluir(false, CoreWebView2WebErrorStatus.OperationCanceled, 0, id); return; }
            if (nova)
            {
                historico.RemoveRange(indice + 1, historico.Count - indice - 1);
                historico.Add(endereco);
                indice = historico.Count - 1;
            }
            else if (novoIndice >= 0) indice = novoIndice;
            Profile.Visitados.Add(endereco);
            bool mudou = Source != endereco;
            // Source stays the address asked for even after HttpClient follows redirects; WebView2
            // reports the final address.
            Source = endereco;
            if (mudou) SourceChanged?.Invoke(this, null);
            ContentLoading?.Invoke(this, null);
            HistoryChanged?.Invoke(this, null);
            bool html = r.Tipo.StartsWith("text/html", StringComparison.OrdinalIgnoreCase);
            string titulo = html ? Titulo(conteudo) : Path.GetFileName(Uri.UnescapeDataString(new Uri(endereco).AbsolutePath));
            TextoDaPagina = html ? Texto(conteudo) : conteudo;
            if (titulo != DocumentTitle) { DocumentTitle = titulo; DocumentTitleChanged?.Invoke(this, null); }
            controlador.Janela.Invalidate();
            DOMContentLoaded?.Invoke(this, null);
            Concluir(r.Status < 400, CoreWebView2WebErrorStatus.Unknown, r.Status, id);
        }

        void Concluir(bool sucesso, CoreWebView2WebErrorStatus erro, int status, ulong id)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = sucesso, WebErrorStatus = sucesso ? CoreWebView2WebErrorStatus.Unknown : erro, HttpStatusCode = status, NavigationId = id });
        }

        static CoreWebView2WebErrorStatus Erro(Exception erro)
        {
            var web = erro as WebException ?? erro.InnerException as WebException;
            if (erro is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
            if (erro is FileNotFoundException || erro is DirectoryNotFoundException) return CoreWebView2WebErrorStatus.HostNameNotResolved;
            if (web == null) return CoreWebView2WebErrorStatus.Unknown;
            switch (web.Status)
            {
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.TrustFailure: case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        async Task<Resposta> Buscar(Uri endereco, string credencial, CancellationToken cancelamento)
        {
            if (endereco.AbsoluteUri == "about:blank") return Local("text/html", new byte[0]);
            string pasta;
            if (endereco.Scheme == Uri.UriSchemeFile || pastas.TryGetValue(endereco.Host, out pasta) && (endereco.Scheme == "https" || endereco.Scheme == "http"))
            {
                string caminho = endereco.Scheme == Uri.UriSchemeFile ? endereco.LocalPath
                    : Path.Combine(pastas[endereco.Host], Uri.UnescapeDataString(endereco.AbsolutePath).TrimStart('/'));
                if (Directory.Exists(caminho)) caminho = Path.Combine(caminho, "index.html");
                return Local(TipoDoArquivo(caminho), File.ReadAllBytes(caminho));
            }
            if (endereco.Scheme != "http" && endereco.Scheme != "https") throw new NotSupportedException(endereco.Scheme);
            var pedido = new HttpRequestMessage(HttpMethod.Get, endereco);
            pedido.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
            pedido.Headers.TryAddWithoutValidation("Accept-Language", "pt-BR,pt");
            // Cookies are sent only from the profile's CookieManager here, and Set-Cookie headers
            // in responses are never stored, where a browser stores them.
            string cookies = Profile.CookieManager.Cabecalho(endereco);
            if (cookies.Length > 0) pedido.Headers.TryAddWithoutValidation("Cookie", cookies);
            if (credencial != null) pedido.Headers.Authorization = new AuthenticationHeaderValue("Basic", credencial);
            if (filtros.Count > 0 && WebResourceRequested != null)
            {
                var recurso = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = endereco.AbsoluteUri } };
                WebResourceRequested(this, recurso);
                foreach (var c in recurso.Request.Headers.Valores) { pedido.Headers.Remove(c.Key); pedido.Headers.TryAddWithoutValidation(c.Key, c.Value); }
            }
            var resposta = await rede.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, cancelamento);
            var r = new Resposta
            {
                Status = (int)resposta.StatusCode,
                Tipo = resposta.Content.Headers.ContentType == null ? "text/html" : resposta.Content.Headers.ContentType.MediaType,
                Tamanho = resposta.Content.Headers.ContentLength,
                Corpo = () => resposta.Content.ReadAsStreamAsync()
            };
            var disposicao = resposta.Content.Headers.ContentDisposition;
            if (disposicao != null)
            {
                r.Anexo = string.Equals(disposicao.DispositionType, "attachment", StringComparison.OrdinalIgnoreCase);
                r.NomeArquivo = (disposicao.FileNameStar ?? disposicao.FileName ?? "").Trim('"');
            }
            var desafio = resposta.Headers.WwwAuthenticate.FirstOrDefault(a => a.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase));
            if (desafio != null) r.Desafio = desafio.ToString();
            return r;
        }

        static Resposta Local(string tipo, byte[] dados)
        {
            return new Resposta { Tipo = tipo, Tamanho = dados.Length, Corpo = () => Task.FromResult<Stream>(new MemoryStream(dados)) };
        }

        static string TipoDoArquivo(string caminho)
        {
            switch (Path.GetExtension(caminho).ToLowerInvariant())
            {
                case ".html": case ".htm": case ".xhtml": return "text/html";
                case ".txt": case ".css": case ".js": case ".json": case ".xml": case ".csv": return "text/plain";
                case ".png": case ".jpg": case ".jpeg": case ".gif": case ".webp": case ".svg": return "image/" + Path.GetExtension(caminho).Substring(1);
                default: return "application/octet-stream";
            }
        }

        async Task Baixar(string endereco, Resposta r)
        {
            string nome = string.IsNullOrEmpty(r.NomeArquivo) ? Path.GetFileName(Uri.UnescapeDataString(new Uri(endereco).AbsolutePath)) : r.NomeArquivo;
            if (string.IsNullOrEmpty(nome)) nome = "download";
            string pasta = Profile.DefaultDownloadFolderPath ?? Path.GetTempPath();
            var operacao = new CoreWebView2DownloadOperation { Uri = endereco, TotalBytesToReceive = r.Tamanho.HasValue ? (ulong?)r.Tamanho.Value : null };
            var e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operacao, ResultFilePath = Path.Combine(pasta, nome) };
            DownloadStarting?.Invoke(this, e);
            await e.Esperar();
            if (e.Cancel) return;
            operacao.ResultFilePath = e.ResultFilePath;
            _ = operacao.Gravar(await r.Corpo());
        }

        static string Titulo(string html)
        {
            var m = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, @"\s+", " ").Trim()) : "";
        }

        static string Texto(string html)
        {
            string corpo = Regex.Replace(html, @"<(script|style|title|head)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            corpo = Regex.Replace(corpo, @"<(br|/p|/h\d|/li|/div|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
            corpo = WebUtility.HtmlDecode(Regex.Replace(corpo, "<[^>]+>", " "));
            return string.Join("\n", corpo.Split('\n').Select(l => Regex.Replace(l, @"[ \t\r]+", " ").Trim()).Where(l => l.Length > 0));
        }
    }
}
