using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace WebAccess
{
    /// <summary>Uma guia da janela. Absorve o código que era da WebForm.</summary>
    internal sealed class Guia : TabPage
    {
        private readonly JanelaPrincipal janela;

        /// <summary>Guia sem histórico nem cookies que sobram do fechamento.</summary>
        public bool Anonimo { get; private set; }

        /// <summary>Título como o site o define.</summary>
        public string Titulo { get; private set; }

        /// <summary>Endereço, preenchido mesmo antes de o núcleo existir.</summary>
        public string Endereco { get; private set; }

        /// <summary>Endereço tal como foi pedido, com trilho, maiúsculas e tudo.
        /// O que aparece na barra de endereços é sempre este: o que o núcleo
        /// devolver de volta depende do tratamento do address bar, e outro tratamento
        /// encurtaria ou trocaria os trilhos.</summary>
        public string EnderecoPedido { get; private set; }

        /// <summary>Joga o leitor no começo da página quando a navegação termina.
        /// Transitório: é só durante uma navegação pedida pelo usuário. Redirecionamento
        /// automático não liga isso, senão ao checar notificações o leitor já deslocado
        /// pelo usuário era levado de volta. Quem seta marca e zera no Concluida.</summary>
        public bool FocarAoCarregar { get; set; }

        /// <summary>Guia que abriu esta: para onde o leitor volta ao fechar.</summary>
        public Guia GuiaDeOrigem { get; set; }

        public bool Carregando { get; private set; }

        /// <summary>O visor web por baixo. Toda a lógica por *quem* desenha foi
        /// separada naqueles controles: aqui ficou só a lógica da *guia*, que vale
        /// para qualquer motor.</summary>
        public readonly VisorWeb Visor = new VisorWeb { Dock = System.Windows.Forms.DockStyle.Fill };

        /// <summary>Endereço que pedi e que o núcleo ainda não começou a carregar.
        /// Guardo o endereço e mando assim que o núcleo puder.</summary>
        private string pendente;

        private bool perguntandoSenha;

        /// <summary>Elemento em foco dentro da página. Começa no documento e volta a ele
        /// a cada navegação.</summary>
        public ElementoWeb ElementoFoco { get; private set; } = ElementoWeb.Documento;

        /// <summary>Se o visor já está pronto.</summary>
        public bool Inicializada { get { return Visor.Pronto; } }

        /// <summary>Se o script da página avisou que está pronto; desliga a cada navegação.</summary>
        public bool ScriptAtivo { get; private set; }

        /// <summary>Foco numa caixa de texto dentro de um editor (editable/designmode/
        /// contenteditable). Com ela o WebAccess fica fora do caminho: o virtual cursor
        /// não entra e Insert+espaço entrega a tecla à página.</summary>
        public bool ModoEdicao { get; private set; }

        public DateTime ManterCampoAte { get; set; }

        public Guia(JanelaPrincipal dono, bool anonimo)
        {
            janela = dono;
            Anonimo = anonimo;
            Titulo = "Nova guia";
            Endereco = "";
            this.Text = Titulo;
            UseVisualStyleBackColor = false;
            this.Controls.Add(Visor);

            // Teclas aceleradoras apanhadas pelo núcleo vão para a janela.
            Visor.TeclaAceleradora += (s, e) => janela.TeclaDaPagina(this, e);

            // The page keeps its field on return only while the current time is before
            // ManterCampoAte. A value already in the past turns this off.
            Visor.ManterCampoNoRetorno = () => DateTime.Now < ManterCampoAte;

            // Foco que entra na página avisa a janela.
            Visor.FocoEntrou += (a, b) => janela.PaginaRecebeuFoco(this);

            Visor.FocoSaindo += (s, e) =>
            {
                // Marking the move as handled stops the engine from moving focus by itself. The
                // window then decides where focus goes, using whether the move was forward (Next)
                // or backward.
                e.Handled = true;
                janela.SairDaPagina(this, e.Reason == CoreWebView2MoveFocusReason.Next);
            };
        }

        public CoreWebView2 Nucleo { get { return Visor.Nucleo; } }

        public async Task InicializarAsync(string url)
        {
            pendente = url;
            EnderecoPedido = url;
            CoreWebView2Environment ambiente;
            try { ambiente = await Motor.Ambiente(); }
            catch (Exception ex) { Motor.InformarFalha(ex); return; }
            // Se o visor falha, o erro real é anunciado.
            try { await Visor.InicializarAsync(ambiente, Anonimo); }
            catch (Exception ex) { App.Atual.Anunciar("Não foi possível abrir a guia: " + ex.Message, true); return; }
            // The tab can be closed, or the core can fail to appear, while the awaits above are
            // running. Nothing may touch Nucleo after that.
            if (IsDisposed || Nucleo == null) return;
            Configurar();
            // The page script is registered before the events are hooked up and before the first
            // navigation. That way the first document already gets window.__webaccess.
            await Nucleo.AddScriptToExecuteOnDocumentCreatedAsync(App.Atual.ScriptPagina);
            LigarEventos();
            // Navegar called during initialization only updates pendente, so the most recent
            // request wins. The field is cleared afterwards so the address is never sent twice.
            if (pendente != null) Navegar(pendente);
            pendente = null;
        }

        // Caminho do que é criado em resposta a um pedido do motor de páginas:
        // nasce do mesmo ambiente e fica ligado na hora do nascimento, porque
        // window.open traz um script que navega sozinho e que não pode
        // aguardar por esta guia vir para a mesa.

        public async Task<CoreWebView2> InicializarParaNovaJanelaAsync()
        {
            // Unlike InicializarAsync, failures here are not announced. They reach the caller,
            // which is waiting for the core to hand back to window.open.
            CoreWebView2Environment ambiente = await Motor.Ambiente();
            await Visor.InicializarAsync(ambiente, Anonimo);
            Configurar();
            await Nucleo.AddScriptToExecuteOnDocumentCreatedAsync(App.Atual.ScriptPagina);
            LigarEventos();
            return Nucleo;
        }

        public void Configurar()
        {
            Configuracoes c = App.Atual.Config;
            CoreWebView2Settings s = Nucleo.Settings;
            s.AreDefaultScriptDialogsEnabled = false; // alert, confirm e prompt viram fala e campo de resposta
            s.AreDevToolsEnabled = c.FerramentasDesenvolvedor;
            s.AreBrowserAcceleratorKeysEnabled = false;      // Ctrl+P, Ctrl+N, F5... ficam para o WebAccess
            s.AreDefaultContextMenusEnabled = true;          // apanhado no menu de contexto
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = true;
            s.IsBuiltInErrorPageEnabled = true;
            s.IsPasswordAutosaveEnabled = false;             // o WebAccess guarda as senhas dele próprio
            s.IsGeneralAutofillEnabled = c.PreenchimentoAutomatico && !Anonimo;

            // Any exception from this setting is swallowed so the settings below it still apply.
            try { s.IsReputationCheckingRequired = c.SmartScreen; } catch (Exception) { }
            if (!string.IsNullOrWhiteSpace(c.AgenteUsuario)) s.UserAgent = c.AgenteUsuario;

            Nucleo.SetVirtualHostNameToFolderMapping("webaccess.local", Pastas.PaginasGeradas, CoreWebView2HostResourceAccessKind.DenyCors);

            try
            {
                CoreWebView2Profile p = Nucleo.Profile;
                // The stored integer is cast straight to the enum, so the saved values must match
                // the enum's numbering.
                p.PreferredTrackingPreventionLevel = (CoreWebView2TrackingPreventionLevel)c.PrevencaoRastreamento;
                p.DefaultDownloadFolderPath = c.PastaDeDownloads;
                // The dark theme forces Dark. Otherwise Tema 1 means Light and any other value
                // follows the system.
                p.PreferredColorScheme = Tema.Escuro ? CoreWebView2PreferredColorScheme.Dark
                    : c.Tema == 1 ? CoreWebView2PreferredColorScheme.Light
                    : CoreWebView2PreferredColorScheme.Auto;
            }
            catch (Exception) { }

            // The zoom is stored as a percentage. For example, 125 becomes a factor of 1.25.
            Visor.Controlador.ZoomFactor = c.ZoomPadrao / 100.0;
        }

        private void LigarEventos()
        {
            CoreWebView2 v = Nucleo;

            v.NavigationStarting += (s, e) =>
            {
                // Se este programa tem um aplicativo que responde aos endereços,
                // o que não é do aplicativo abre no navegador.
                AplicativoWeb app = janela.Aplicativo;
                // Only user-initiated, non-redirected navigations outside the app's site are
                // diverted. Redirects and script navigations stay in the tab.
                if (app != null && e.IsUserInitiated && !e.IsRedirected && !app.PertenceAoSite(e.Uri))
                {
                    e.Cancel = true;
                    string destino = e.Uri;
                    // Opening the external browser is deferred until after the handler has
                    // returned and the cancel has taken effect.
                    janela.BeginInvoke(new Action(() => App.Atual.AbrirNoNavegador(destino)));
                    return;
                }

                Carregando = true;
                ScriptAtivo = false; // a página nova começa sem ele; o "pronto" acende de novo
                ElementoFoco = ElementoWeb.Documento; // de um endereço para outro o ponto volta ao documento
                janela.GuiaAtualizada(this);
            };

            v.SourceChanged += (a, b) => { Endereco = v.Source; janela.GuiaAtualizada(this); };
            // HistoryChanged avisa voltar/avançar por dentro do site.
            v.HistoryChanged += (a, b) => janela.GuiaAtualizada(this);
            v.DocumentTitleChanged += (a, b) =>
            {
                // A page with a blank title shows its address instead. The stored history title,
                // though, is the raw DocumentTitle, even when it is empty.
                Titulo = string.IsNullOrWhiteSpace(v.DocumentTitle) ? Enderecos.ParaExibir(v.Source) : v.DocumentTitle;
                // At 28 characters the tab header is shortened. The full title stays in Titulo.
                this.Text = Abreviar(Titulo, 28);
                if (!Anonimo) App.Atual.Dados.AtualizarTitulo(v.Source, v.DocumentTitle);
                janela.GuiaAtualizada(this);
            };

            v.NavigationCompleted += (s, e) => NavegacaoConcluida(e);
            v.DOMContentLoaded += (a, b) => ReforcarFoco();

            v.NewWindowRequested += (s, e) => janela.NovaJanelaSolicitada(this, e);
            v.WebMessageReceived += (s, e) => MensagemRecebida(e);

            v.StatusBarTextChanged += (a, b) => janela.MostrarLink(v.StatusBarText);
            v.ContainsFullScreenElementChanged += (a, b) => janela.DefinirTelaCheia(v.ContainsFullScreenElement);

            v.DownloadStarting += (s, e) => App.Atual.Downloads.Iniciando(janela, e);
            v.PermissionRequested += (s, e) => Permissoes.Solicitada(janela, this, e);
            v.ScriptDialogOpening += (s, e) => DialogosPagina.Abrir(janela, this, e);
            v.BasicAuthenticationRequested += (s, e) => DialogosPagina.Autenticar(janela, e);
            v.ContextMenuRequested += (s, e) => MenuContextoPagina.Mostrar(janela, this, e);
            v.WindowCloseRequested += (a, b) => janela.FecharGuia(this);
            v.ProcessFailed += (s, e) =>
            {
                App.Atual.Anunciar("A página parou de responder. F5 recarrega.", true);
                Carregando = false;
                janela.GuiaAtualizada(this);
            };

            Visor.Controlador.ZoomFactorChanged += (a, b) => janela.GuiaAtualizada(this);

            if (App.Atual.Config.EnviarNaoRastrear)
            {
                // The "*" filter over all contexts sends every request of the tab through the
                // handler below. This holds only for tabs created while the option was on.
                v.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                v.WebResourceRequested += (s, e) =>
                {
                    try
                    {
                        // If setting a header fails, the request goes ahead without it.
                        e.Request.Headers.SetHeader("DNT", "1");
                        e.Request.Headers.SetHeader("Sec-GPC", "1");
                    }
                    catch (Exception) { }
                };
            }
        }

        private void NavegacaoConcluida(CoreWebView2NavigationCompletedEventArgs e)
        {
            Carregando = false;
            Endereco = Nucleo.Source;
            Configuracoes cfg = App.Atual.Config;

            if (e.IsSuccess)
            {
                if (!Anonimo && cfg.SalvarHistorico)
                    App.Atual.Dados.RegistrarVisita(Nucleo.Source, Nucleo.DocumentTitle);

                // Sound is made only for the visible tab, and only while the main window holds
                // focus.
                bool ativa = janela.GuiaAtual == this && janela.ContainsFocus;
                if (ativa && cfg.AnunciarCarregamento)
                {
                    string rotulo = string.IsNullOrWhiteSpace(Nucleo.DocumentTitle) ? Enderecos.ParaExibir(Nucleo.Source) : Nucleo.DocumentTitle;
                    App.Atual.Anunciar("Página carregada: " + rotulo
                        + (Enderecos.Inseguro(Nucleo.Source) && cfg.AvisarHttp ? ". Atenção: conexão não segura." : ""), true);

                    // Com a leitura ao carregar ligada, a página é lida depois do anúncio.
                    if (cfg.LerPaginaAoCarregar && App.Atual.FalaAtiva)
                        ExecutarScript("window.__webaccess && window.__webaccess.lerTudo(true)");
                }
                else if (ativa && Enderecos.Inseguro(Nucleo.Source) && cfg.AvisarHttp)
                    App.Atual.Anunciar("Atenção: conexão não segura.", false);
            }
            else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && janela.GuiaAtual == this)
            {
                App.Atual.Anunciar("Não foi possível carregar a página: " + DescreverErro(e.WebErrorStatus), true);
            }

            // These run on both success and failure, so the page script gets the current options
            // even on an error page.
            EnviarConfiguracao();
            janela.GuiaAtualizada(this);
            ReforcarFoco();

            // The flag is cleared only on success. After a failed load it stays set for the next
            // completed navigation.
            if (FocarAoCarregar && e.IsSuccess)
            {
                FocarAoCarregar = false;
                if (janela.GuiaAtual == this) janela.FocarInicioDaPagina(this);
            }
        }

        private static string DescreverErro(CoreWebView2WebErrorStatus status)
        {
            switch (status)
            {
                case CoreWebView2WebErrorStatus.HostNameNotResolved: return "o endereço não foi encontrado.";
                case CoreWebView2WebErrorStatus.Disconnected: return "sem conexão com a internet.";
                case CoreWebView2WebErrorStatus.Timeout: return "o servidor demorou demais para responder.";
                case CoreWebView2WebErrorStatus.CannotConnect: return "não foi possível conectar ao servidor.";
                case CoreWebView2WebErrorStatus.ConnectionReset: case CoreWebView2WebErrorStatus.ConnectionAborted: return "a conexão foi interrompida.";
                case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                case CoreWebView2WebErrorStatus.CertificateExpired:
                case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
                case CoreWebView2WebErrorStatus.CertificateRevoked:
                case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                    return "o certificado de segurança do site é inválido.";
                case CoreWebView2WebErrorStatus.ServerUnreachable: return "o servidor está inacessível.";
                default: return "erro desconhecido (" + status + ").";
            }
        }

        public void Navegar(string url)
        {
            EnderecoPedido = url;
            if (Nucleo == null) { pendente = url; return; }
            try { Nucleo.Navigate(url); } catch (ArgumentException) { App.Atual.Anunciar("Endereço inválido.", true); }
        }

        private void ResponderVisitados(Dictionary<string, object> m)
        {
            if (janela.Anonima) return;
            // JavaScriptSerializer returns JSON arrays as object[]. Any other shape is ignored.
            object[] urls = m.ContainsKey("urls") ? m["urls"] as object[] : null;
            if (urls == null || urls.Length == 0) return;
            HashSet<string> visitados = App.Atual.Dados.EnderecosVisitados();
            List<string> marcados = new List<string>();
            // At most 3000 links are checked per message. Each is normalized before lookup, but
            // the page receives its own unchanged string back.
            foreach (object o in System.Linq.Enumerable.Take(urls, 3000))
            {
                string u = Convert.ToString(o);
                if (visitados.Contains(DadosNavegacao.NormalizarEndereco(u))) marcados.Add(u);
            }
            // Only the links that were visited are returned. An empty list is still sent.
            ExecutarScript("window.__webaccess && window.__webaccess.visitados(" + json.Serialize(marcados) + ")");
        }

        // Login detectado: com uma só conta salva e o campo vazio, preenche sozinho
        // (anunciando só quando esta é a guia da frente); com mais contas, avisa
        // quantas há.
        private void TratarLogin(Dictionary<string, object> m, string origem)
        {
            if (!App.Atual.Config.PreencherSenhasImportadas || CofreSenhas.Quantidade == 0) return;
            List<SenhaSalva> contas = CofreSenhas.ParaEndereco(origem);
            if (contas.Count == 0) return;
            ExecutarScript("window.__webaccess && window.__webaccess.contasLogin(" + contas.Count + ")");
            // When "vazio" is missing the field counts as empty. Autofill also needs Windows
            // verification to be released.
            if (contas.Count == 1 && Logico(m, "vazio", true) && VerificacaoWindows.Liberado)
            {
                // The result is not awaited. Announcing happens only for the front tab.
                PreencherLoginAsync(contas[0], janela.GuiaAtual == this);
                return;
            }
            if (janela.GuiaAtual == this)
                App.Atual.Anunciar((contas.Count == 1 ? "Há uma senha salva para este site." : contas.Count + " contas salvas para este site.")
                    + " Seta para baixo no campo de usuário ou de senha mostra as contas.", false);
        }

        // Senha enviada num formulário: depois de um instante pergunta se deve
        // salvá-la. Uma pergunta por vez.
        private void TratarSenhaUsada(string usuario, string senha, string origem)
        {
            Configuracoes cfg = App.Atual.Config;
            // perguntandoSenha allows only one save prompt at a time. Passwords sent while one is
            // pending are dropped, not queued.
            if (!cfg.SalvarSenhas || Anonimo || string.IsNullOrEmpty(senha) || perguntandoSenha) return;
            string site = CofreSenhas.SiteDe(origem);
            if (string.IsNullOrEmpty(site) || System.Linq.Enumerable.Contains(cfg.SitesSemSalvarSenha, site, StringComparer.OrdinalIgnoreCase)) return;
            // Mesma senha já salva: nada a oferecer.
            SenhaSalva mesma = System.Linq.Enumerable.FirstOrDefault(CofreSenhas.ParaEndereco(origem), c => (c.Usuario ?? "") == (usuario ?? ""));
            // If the user already has an entry but the password differs, the prompt below becomes
            // an update (mesma != null).
            if (mesma != null && mesma.Senha == senha) return;

            perguntandoSenha = true;
            // The prompt waits 600 ms. The timer stops and disposes itself on its first tick, so
            // the prompt shows once.
            Timer espera = new Timer { Interval = 600 };
            espera.Tick += (a, b) =>
            {
                espera.Stop();
                espera.Dispose();
                try
                {
                    // The local name janela hides the field, which is why the owner is passed as
                    // this.janela.
                    using (JanelaSalvarSenha janela = new JanelaSalvarSenha(site, usuario, mesma != null))
                    {
                        DialogResult r = janela.ShowDialog(this.janela);
                        if (r == DialogResult.Yes)
                        {
                            CofreSenhas.Guardar(origem, usuario, senha);
                            App.Atual.Anunciar(mesma != null ? "Senha atualizada." : "Senha salva.", false);
                        }
                        else if (r == DialogResult.Abort)
                        {
                            // Abort means "never for this site". The site is added to the
                            // exclusion list and the settings are saved at once.
                            cfg.SitesSemSalvarSenha.Add(site);
                            App.Atual.SalvarConfiguracoes();
                            App.Atual.Anunciar("O WebAccess não vai mais perguntar neste site.", false);
                        }
                    }
                }
                finally
                {
                    // The flag is reset even if the dialog or saving throws. Otherwise no later
                    // prompt would ever appear.
                    perguntandoSenha = false;
                }
            };
            espera.Start();
        }

        /// <summary>Preenche uma conta numa página de login pelo script da página.</summary>
        public async Task<bool> PreencherLoginAsync(SenhaSalva conta, bool anunciar)
        {
            if (Nucleo == null) return false;
            Uri raiz;
            // The account must still belong to the address the page shows now, since the page may
            // have navigated after the login was detected.
            if (!Uri.TryCreate(Nucleo.Source, UriKind.Absolute, out raiz) || !CofreSenhas.ParaEndereco(Nucleo.Source).Contains(conta)) return false;
            Dictionary<string, object> resposta = await ChamarAsync("preencherLogin", raiz.GetLeftPart(UriPartial.Authority), conta.Usuario ?? "", conta.Senha);
            bool usuario = resposta != null && Logico(resposta, "usuario", false);
            bool senha = resposta != null && Logico(resposta, "senha", false);
            if (anunciar)
            {
                string quem = string.IsNullOrEmpty(conta.Usuario) ? "" : ": " + conta.Usuario;
                if (usuario && senha) App.Atual.Anunciar("Usuário e senha preenchidos" + quem + ".", false);
                else if (senha) App.Atual.Anunciar("Senha preenchida" + quem + ".", false);
                else if (usuario) App.Atual.Anunciar("Usuário preenchido" + quem + ". A senha será preenchida na próxima etapa.", false);
                else App.Atual.Anunciar("Não encontrei o campo de usuário ou de senha nesta página.", false);
            }
            // Filling only the user field also counts as success, which covers logins whose
            // password is asked in a later step.
            return usuario || senha;
        }

        private void ReforcarFoco()
        {
            // Focus is reinforced only for the visible tab of the active main window, and only if
            // focus was already in the viewer or the page.
            if (Nucleo == null || janela.GuiaAtual != this || Form.ActiveForm != janela) return;
            if (!(Visor.Focused || Visor.FocoNaPagina)) return;
            RegistroFoco.Anotar("página nova pronta: reforçando o foco (" + Endereco + ")");
            Visor.GarantirFocoNaPagina();
            ExecutarScript("try { window.focus(); } catch (e) { }");
        }

        /// <summary>Opções que são da guia e não do núcleo: a velocidade da fala e
        /// as palavras do eco valem para qualquer fala da página nova, e o eco nasce
        /// em quem as lê.</summary>
        public void EnviarConfiguracao()
        {
            if (Nucleo == null) return;
            Configuracoes cfg = App.Atual.Config;
            Dictionary<string, object> conf = new Dictionary<string, object> {
                { "fala", App.Atual.FalaAtiva }, { "navRapida", cfg.NavegacaoRapida }, { "eco", cfg.EcoDigitacaoPaginas },
                { "ecoPalavras", cfg.Fala.EchoWords }, { "legendas", cfg.FalarLegendas }, { "chat", cfg.LerRespostasIa }, { "corretor", cfg.CorretorOrtografico }
            };
            ExecutarScript("window.__webaccess && window.__webaccess.config(" + json.Serialize(conf) + ")");
        }

        /// <summary>Só para consultar o que o script respondeu. Para dispensar a resposta, ExecutarScript.</summary>
        public async Task<string> ExecutarScriptAsync(string script)
        {
            // "null" is the same text ExecuteScriptAsync returns for a JavaScript null, so callers
            // handle "no core" and "no result" the same way.
            if (Nucleo == null) return "null";
            // A guia pode ter acabado de fechar: o erro vira "null" em vez de anúncio.
            try { return await Nucleo.ExecuteScriptAsync(script); }
            catch (Exception) { return "null"; }
        }

        /// <summary>
        /// Fire-and-forget. ExecutarScriptAsync already catches every exception, so nothing escapes
        /// this async void.
        /// </summary>
        public async void ExecutarScript(string script)
        {
            await ExecutarScriptAsync(script);
        }

        /// <summary>Chama uma função do script da página com argumentos em JSON e devolve a resposta.</summary>
        public async Task<Dictionary<string, object>> ChamarAsync(string funcao, params object[] argumentos)
        {
            // Each argument becomes a JSON literal. For example, the string a"b becomes "a\"b", so
            // the values cannot break out of the call.
            string args = string.Join(",", argumentos.Select(a => json.Serialize(a)).ToArray());
            // The wrapper returns null when the page script is missing or throws. That null
            // arrives as the text "null".
            string resposta = await ExecutarScriptAsync("(function(){try{return window.__webaccess ? window.__webaccess." + funcao + "(" + args + ") : null;}catch(e){return null;}})()");
            // Only a JSON object gives a result. Arrays, numbers and strings come back as null.
            if (string.IsNullOrEmpty(resposta) || resposta == "null") return null;
            try { return json.DeserializeObject(resposta) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        private void MensagemRecebida(CoreWebView2WebMessageReceivedEventArgs e)
        {
            string texto;
            // Messages that are not strings are ignored. So are strings that are not JSON objects
            // (next lines).
            try { texto = e.TryGetWebMessageAsString(); } catch (Exception) { return; }
            Dictionary<string, object> m;
            try { m = json.DeserializeObject(texto) as Dictionary<string, object>; } catch (Exception) { return; }
            if (m == null) return;
            // Whether the page is internal is judged by the sender's address, not by the tab's
            // current address.
            bool interna = Enderecos.Interno(e.Source);

            switch (Texto(m, "t"))
            {
                // Each new document starts without options, so they are resent as soon as the
                // script says it is ready.
                case "pronto": ScriptAtivo = true; EnviarConfiguracao(); break;
                case "foco": Foco(m); break;
                case "falar":
                    if (janela.GuiaAtual == this) App.Atual.Falar(Texto(m, "texto"), Logico(m, "interromper", true));
                    break;
                case "anunciar":
                    if (janela.GuiaAtual == this) App.Atual.Anunciar(Texto(m, "texto"), Logico(m, "interromper", true));
                    break;
                case "tecla":
                    if (janela.GuiaAtual == this) janela.TeclaSuaveDaPagina(Texto(m, "k"), Logico(m, "ctrl", false), Logico(m, "alt", false), Logico(m, "shift", false));
                    break;
                case "modo":
                    // ModoEdicao is stored even for a background tab. Only the window notice
                    // depends on the tab being in front.
                    ModoEdicao = Logico(m, "edicao", false);
                    if (janela.GuiaAtual == this) janela.ModoDaPaginaMudou(ModoEdicao);
                    break;
                case "listaElementos":
                    if (janela.GuiaAtual == this) janela.ListaElementos();
                    break;
                case "lerTitulo":
                    if (janela.GuiaAtual == this) janela.LerTitulo();
                    break;
                case "links":
                    ResponderVisitados(m);
                    break;
                case "legenda":
                    if (janela.GuiaAtual == this) App.Atual.FalarLegenda(Texto(m, "texto"));
                    break;
                case "chat":
                    if (janela.GuiaAtual == this && (App.Atual.Config.LerRespostasIa || Logico(m, "pedido", false)))
                        App.Atual.FalarRespostaIa(Texto(m, "texto"), Logico(m, "interromper", false));
                    break;
                case "login":
                    TratarLogin(m, e.Source);
                    break;
                case "ortografia":
                    if (janela.GuiaAtual == this) CorretorPaginas.PalavraDigitada(Texto(m, "texto"));
                    break;
                case "escolherConta":
                    if (janela.GuiaAtual == this) janela.PreencherSenha(true);
                    break;
                case "senhaUsada":
                    TratarSenhaUsada(Texto(m, "usuario"), Texto(m, "senha"), e.Source);
                    break;
                case "legendasAtivadas":
                    if (janela.GuiaAtual == this) App.Atual.Anunciar("Legendas do vídeo ativadas para leitura. Ctrl+F6 desliga a leitura.", false);
                    break;

                // Só páginas internas do programa navegam, buscam, pedem
                // favoritos ou executam comandos.
                case "navegar":
                    // The address is resolved with the configured search engine, so plain words
                    // turn into a search.
                    if (interna) Navegar(Enderecos.Resolver(Texto(m, "url"), App.Atual.Config.Buscador));
                    break;
                case "buscar":
                    // Buscador is a format string with {0} for the escaped search text.
                    if (interna) Navegar(string.Format(App.Atual.Config.Buscador, Uri.EscapeDataString(Texto(m, "texto"))));
                    break;
                case "pedirFavoritos":
                    if (interna) EnviarFavoritos();
                    break;
                case "comando":
                    if (interna)
                    {
                        Comando c = Catalogo.PorId(Texto(m, "id"));
                        if (c != null && c.Executar != null) c.Executar(janela);
                    }
                    break;
            }
        }

        private void Foco(Dictionary<string, object> m)
        {
            ElementoWeb el = new ElementoWeb
            {
                Nome = Texto(m, "nome"), Papel = Texto(m, "papel"), PapelId = Texto(m, "papelId"),
                Estado = Texto(m, "estado"), Valor = Texto(m, "valor"), Atalho = Texto(m, "atalho"), Nivel = (int)Numero(m, "nivel"),
                Descricao = Texto(m, "descricao"), Editavel = Logico(m, "editavel", false), Senha = Logico(m, "senha", false), TemImagem = Logico(m, "imagem", false)
            };
            // A missing role id becomes "outro" so the rest of the code never sees an empty id.
            if (string.IsNullOrEmpty(el.PapelId)) el.PapelId = "outro";
            ElementoFoco = el;
            // The focus is recorded even for a background tab. Only speech and the window notice
            // are limited to the front tab.
            RegistroFoco.Anotar("foco dentro da página: " + el.PapelId + " \"" + el.Nome + "\"");

            if (janela.GuiaAtual != this) return;

            if (Logico(m, "falar", true))
            {
                // Valor de campo de senha não é falado.
                List<string> partes = new List<string>();
                // A password field's value is replaced by an empty string, so it is dropped by the
                // blank check. Repeated parts are spoken once.
                string[] candidatos = { el.Nome, el.Papel, el.Senha ? "" : el.Valor, el.Estado };
                foreach (string c in candidatos)
                    if (!string.IsNullOrWhiteSpace(c) && !partes.Contains(c)) partes.Add(c);
                // The description is added unless it equals the name, even when it repeats another
                // part.
                if (!string.IsNullOrEmpty(el.Descricao) && el.Descricao != el.Nome) partes.Add(el.Descricao);
                App.Atual.Falar(string.Join(", ", partes.ToArray()), true);
            }
            janela.ElementoWebMudou(this);
        }

        private void EnviarFavoritos()
        {
            // At most 24 links from the favorites bar are sent.
            List<Dictionary<string, object>> itens = (from f in App.Atual.Dados.Favoritos.Barra.TodosOsLinks().Take(24)
                                                      select new Dictionary<string, object> { { "titulo", f.Titulo }, { "url", f.Url } }).ToList();
            var msg = new Dictionary<string, object> { { "t", "favoritos" }, { "itens", itens } };
            // Posting can fail while the tab is closing. The favorites are then simply not sent.
            try { Nucleo.PostWebMessageAsString(json.Serialize(msg)); } catch (Exception) { }
        }

        /// <summary>
        /// The default maximum JSON length would reject large answers from the page, so the limit
        /// is raised to int.MaxValue.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static string Abreviar(string texto, int tamanho)
        {
            // The & is doubled because tab headers use & as a mnemonic marker. The length is
            // measured after doubling. With tamanho 28, a 30-character text becomes 27 characters
            // plus "…". tamanho must be at least 1.
            texto = (texto ?? "").Replace("&", "&&");
            return texto.Length > tamanho ? texto.Substring(0, tamanho - 1) + "…" : texto;
        }

        public static string Texto(Dictionary<string, object> m, string chave)
        {
            object v;
            // A missing key or a null value gives "" and never null.
            return m == null || !m.TryGetValue(chave, out v) || v == null ? "" : Convert.ToString(v);
        }

        public static bool Logico(Dictionary<string, object> m, string chave, bool padrao = false)
        {
            object v;
            // Only a real JSON boolean counts. The string "true" or the number 1 falls back to
            // padrao.
            return m == null || !m.TryGetValue(chave, out v) || !(v is bool) ? padrao : (bool)v;
        }

        public static double Numero(Dictionary<string, object> m, string chave)
        {
            object v;
            if (m == null || !m.TryGetValue(chave, out v) || v == null) return 0;
            // The invariant culture reads "1.5" the same on any system. Values that cannot be
            // converted give 0.
            try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
        }

        protected override void Dispose(bool disposing)
        {
            // The viewer is disposed explicitly before the tab.
            if (disposing) Visor.Dispose();
            base.Dispose(disposing);
        }
    }
}
