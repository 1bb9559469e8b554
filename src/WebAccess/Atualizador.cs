/*
 * Checks for, downloads and launches a program update. Atualizador reads https manifest addresses
 * from a text file beside the program. VerificarAoAbrir runs a delayed automatic check, limited by
 * the configured frequency. Verificar reads the first manifest that parses, compares its version
 * with the running one and shows JanelaAtualizacao for the choice. Accepting either opens a
 * download page when a full installer is required, or runs JanelaBaixandoAtualizacao, which tries
 * each installer URL, streams it into the temp folder and checks its SHA-256 before returning the
 * path. Instalar starts that file and exits; the static emAndamento flag keeps checks from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WebAccess
{
    /// <summary>
    /// Atualização automática. O programa procura o manifesto de atualização
    /// nos endereços configurados, baixa o instalador novo, confere o código
    /// SHA-256 informado no manifesto e só então executa o instalador.
    /// </summary>
    internal static class Atualizador
    {
        /// <summary>
        /// Endereços do manifesto, lidos de «atualizacao.txt» ao lado do
        /// programa (uma linha por endereço). Só endereços https são aceitos,
        /// na ordem do arquivo e sem repetições.
        /// </summary>
        public static List<string> EnderecosManifesto
        {
            // The file is read again on every access, with no caching. Because ReadAllLines reads
            // the whole file before the loop starts, a read error leaves the list empty, and
            // callers treat that the same as having no configuration.
            get
            {
                List<string> lista = new List<string>();
                try
                {
                    string arq = Path.Combine(Pastas.Programa, "atualizacao.txt");
                    if (!File.Exists(arq))
                    {
                        return lista;
                    }
                    foreach (string linha in File.ReadAllLines(arq, System.Text.Encoding.UTF8))
                    {
                        string t = linha.Trim();
                        // Blank lines, http addresses and any other text are skipped without
                        // notice.
                        if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                            && !lista.Contains(t))
                        {
                            lista.Add(t);
                        }
                    }
                }
                catch (Exception)
                {
                }
                return lista;
            }
        }

        public static bool Configurado
        {
            // Each read goes back to the file through EnderecosManifesto.
            get { return EnderecosManifesto.Count > 0; }
        }

        /// <summary>
        /// Versão do programa em execução, tirada do «ProductVersion». O
        /// sufixo de build (depois de «+» ou «-») é ignorado ao comparar.
        /// </summary>
        public static Version VersaoAtual
        {
            get
            {
                string texto = Application.ProductVersion;
                // For example, "1.4.2+abc" and "1.4.2-beta" are both cut to "1.4.2". Because the
                // test is corte > 0, a marker in the first position is not cut, and that text then
                // fails to parse.
                int corte = texto.IndexOfAny(new char[] { '+', '-' });
                if (corte > 0)
                {
                    texto = texto.Substring(0, corte);
                }
                Version v;
                if (!Version.TryParse(texto, out v))
                {
                    // An unparseable version becomes 0.0.0, so any version in the manifest counts
                    // as newer.
                    return new Version(0, 0, 0);
                }
                return Normalizar(v);
            }
        }

        private static Version Normalizar(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }

        /// <summary>
        /// Verificação discreta ao abrir, no intervalo configurado. Falha de
        /// rede nunca aparece para a pessoa: o programa segue normalmente e a
        /// próxima abertura tenta de novo.
        /// </summary>
        public static async void VerificarAoAbrir(JanelaPrincipal janela)
        {
            // Everything sits inside the try because an async void method has no caller that could
            // observe an exception.
            try
            {
                Configuracoes c = App.Atual.Config;
                // A value of 0 turns checks off, and 2, 3 and 4 apply the waits below. Any other
                // nonzero value, such as 1, checks on every opening.
                int freq = c.FrequenciaAtualizacoesEfetiva();
                if (freq == 0 || !Configurado)
                {
                    return;
                }
                // Intervalos de cerca de um dia, uma semana e um mês.
                double horas = (DateTime.Now - c.UltimaVerificacaoAtualizacao).TotalHours;
                // The limits of 20, 156 and 696 hours sit below 24, 168 and 720, so an opening at
                // a slightly earlier hour than last time still qualifies. For example, with freq 2
                // and a last check 21 hours ago, the code goes on.
                if (freq == 2 && horas < 20)
                {
                    return;
                }
                if (freq == 3 && horas < 156)
                {
                    return;
                }
                if (freq == 4 && horas < 696)
                {
                    return;
                }
                // Espera o programa terminar de abrir antes de incomodar com o diálogo.
                await Task.Delay(20000);
                // During the 20-second wait the original window may have closed. The code then
                // falls back to the active window and gives up if there is none.
                if (janela.IsDisposed)
                {
                    janela = App.Atual.JanelaAtiva;
                }
                if (janela == null)
                {
                    return;
                }
                // With manual set to false, "already up to date" and errors produce no dialog.
                await Verificar(janela, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shared by the automatic and manual paths. It is set only after the early exits and
        /// cleared in finally, so a second call while a check, dialog or download is still open
        /// returns at once.
        /// </summary>
        private static bool emAndamento;

        public static async Task Verificar(JanelaPrincipal janela, bool manual)
        {
            if (emAndamento)
            {
                if (manual)
                {
                    App.Atual.Anunciar("A verificação de atualizações já está em andamento.", true);
                }
                return;
            }
            // The list is read once here, so edits to the file during the check have no effect on
            // it.
            List<string> enderecos = EnderecosManifesto;
            if (enderecos.Count == 0)
            {
                if (manual)
                {
                    Dialogos.Informar(janela,
                        "Esta cópia do WebAccess não tem um endereço de atualização configurado.",
                        "Atualizações");
                }
                return;
            }
            emAndamento = true;
            try
            {
                if (manual)
                {
                    App.Atual.Anunciar("Procurando atualizações...", true);
                }
                // This throws when no address yields a valid manifest, and the catch below reports
                // that. The check time is saved only after a success, so a failed check is tried
                // again at the next opening.
                InfoAtualizacao info = await LerManifesto(enderecos);
                Configuracoes c = App.Atual.Config;
                c.UltimaVerificacaoAtualizacao = DateTime.Now;
                App.Atual.SalvarConfiguracoes();

                Version atual = VersaoAtual;
                // If the manifest version is equal to or older than the running one, nothing is
                // offered.
                if (info.Versao <= atual)
                {
                    if (manual)
                    {
                        Dialogos.Informar(janela,
                            "Você já está com a versão mais recente do WebAccess (" + atual + ").",
                            "Atualizações");
                    }
                    return;
                }
                // Only automatic checks honour the ignored version; a manual check always offers
                // it. Ignoring 2.1.0 still lets 2.2.0 be offered, because the strings differ.
                if (!manual && c.VersaoIgnorada == info.Versao.ToString())
                {
                    return;
                }
                // The window may have closed while the manifest was downloading.
                if (janela.IsDisposed)
                {
                    return;
                }
                if (!manual)
                {
                    App.Atual.Anunciar("Há uma nova versão do WebAccess: " + info.Versao + ".", false);
                }
                DialogResult r;
                using (JanelaAtualizacao j = new JanelaAtualizacao(info, atual))
                {
                    r = j.ShowDialog(janela);
                }
                // Yes means update and Ignore stores the version. Any other result, such as No
                // from "Lembrar depois", Esc or closing the dialog, counts as postponed.
                if (r == DialogResult.Ignore)
                {
                    c.VersaoIgnorada = info.Versao.ToString();
                    App.Atual.SalvarConfiguracoes();
                    App.Atual.Anunciar("Versão " + info.Versao +
                        " ignorada. Você ainda pode atualizar pelo menu Ajuda.", true);
                    return;
                }
                if (r != DialogResult.Yes)
                {
                    App.Atual.Anunciar("Atualização adiada.", true);
                    return;
                }
                // Full-installer updates are never downloaded here. The code opens the manifest
                // page in a new tab, or shows instructions when no page is given.
                if (info.ExigeCompleto)
                {
                    if (!string.IsNullOrEmpty(info.Pagina))
                    {
                        janela.NovaGuia(info.Pagina);
                    }
                    else
                    {
                        Dialogos.Informar(janela,
                            "Baixe o instalador completo do WebAccess (WebAccess-Setup.exe e os arquivos .bin) no site de downloads e execute-o.",
                            "Atualizações");
                    }
                    return;
                }
                string instalador;
                using (JanelaBaixandoAtualizacao b = new JanelaBaixandoAtualizacao(info))
                {
                    // The download dialog returns OK only after the hash has matched. Arquivo then
                    // holds the temp path.
                    if (b.ShowDialog(janela) != DialogResult.OK)
                    {
                        return;
                    }
                    instalador = b.Arquivo;
                }
                Instalar(janela, instalador);
            }
            catch (Exception ex)
            {
                // Manual checks show the error in a dialog. Automatic ones only pass it to the
                // status display.
                if (manual)
                {
                    Dialogos.Erro(janela,
                        "Não foi possível verificar as atualizações.\r\n\r\n" + ex.Message, "Atualizações");
                }
                else
                {
                    App.Atual.MostrarSituacao("Falha ao procurar atualizações: " + ex.Message);
                }
            }
            finally
            {
                // Clearing the flag in finally means a thrown error cannot block later checks.
                emAndamento = false;
            }
        }

        /// <summary>
        /// Tenta cada endereço do manifesto em ordem até um responder.
        /// </summary>
        private static async Task<InfoAtualizacao> LerManifesto(List<string> enderecos)
        {
            // Every failure is kept, and only the last one is rethrown, so the message shown comes
            // from the last address tried. The fallback exception covers an empty list.
            Exception ultima = null;
            foreach (string endereco in enderecos)
            {
                try
                {
                    return await LerManifesto(endereco);
                }
                catch (Exception ex)
                {
                    ultima = ex;
                }
            }
            throw ultima ?? new InvalidDataException("Nenhum endereço de atualização respondeu.");
        }

        /// <summary>
        /// Reads one JSON manifest. It needs "versao", and it uses "urls", "url", "sha256",
        /// "notas", "pagina", "tamanho", "exigeCompleto" and "partes" when they are present. It
        /// throws InvalidDataException when the manifest cannot be used.
        /// </summary>
        private static async Task<InfoAtualizacao> LerManifesto(string endereco)
        {
            string texto;
            using (HttpClient http = NovoCliente(TimeSpan.FromSeconds(30)))
            {
                // Desvia qualquer cache do servidor ou da rede.
                string sep = endereco.Contains("?") ? "&" : "?";
                texto = await http.GetStringAsync(endereco + sep + "v=" + DateTime.UtcNow.Ticks);
            }
            JavaScriptSerializer js = new JavaScriptSerializer();
            // A JSON object comes back as a dictionary. A top-level array or plain value becomes
            // null through the as cast and is rejected.
            Dictionary<string, object> d = js.DeserializeObject(texto) as Dictionary<string, object>;
            if (d == null)
            {
                throw new InvalidDataException("O arquivo de atualização está em formato inválido.");
            }
            InfoAtualizacao info = new InfoAtualizacao();
            Version versao;
            // A missing key gives "" from Texto, which fails TryParse and leads to the throw.
            if (!Version.TryParse(Texto(d, "versao"), out versao))
            {
                throw new InvalidDataException("O arquivo de atualização não informa a versão.");
            }
            info.Versao = Normalizar(versao);
            // Endereços do instalador, tentados em ordem até um responder: a lista
            // "urls" e, depois, a forma antiga "url", que continua sendo aceita.
            object oUrls;
            // JSON arrays deserialize to object[]. A plain string under "urls" is therefore
            // ignored, and only "url" would be used.
            if (d.TryGetValue("urls", out oUrls) && oUrls is object[])
            {
                foreach (object item in (object[])oUrls)
                {
                    string u = Convert.ToString(item);
                    if (!string.IsNullOrWhiteSpace(u) && !info.Urls.Contains(u))
                    {
                        info.Urls.Add(u.Trim());
                    }
                }
            }
            // The single "url" is appended after the list entries, so it is tried last.
            string unica = Texto(d, "url").Trim();
            if (unica.Length > 0 && !info.Urls.Contains(unica))
            {
                info.Urls.Add(unica);
            }
            // Spaces are removed and letters lowercased, so "AB CD ..." is stored as "abcd...".
            // This is the same form that Sha256 produces.
            info.Sha256 = Texto(d, "sha256").Replace(" ", "").ToLowerInvariant();
            info.Notas = Texto(d, "notas");
            info.Pagina = Texto(d, "pagina");
            long tamanho;
            object t;
            // The size is accepted as a JSON number or as a numeric string. Otherwise Tamanho is
            // left unset.
            if (d.TryGetValue("tamanho", out t) && t != null && long.TryParse(Convert.ToString(t), out tamanho))
            {
                info.Tamanho = tamanho;
            }

            object sh;
            // Only a real JSON boolean counts. A string such as "true" is ignored.
            if (d.TryGetValue("exigeCompleto", out sh) && sh is bool)
            {
                info.ExigeCompleto = (bool)sh;
            }
            // Atualização em partes: a atualização automática não monta arquivos
            // em pedaços, então exige o instalador completo mesmo sem exigeCompleto.
            if (d.TryGetValue("partes", out sh) && sh is object[] && ((object[])sh).Length > 0)
            {
                info.ExigeCompleto = true;
            }
            // The https-only and 64-character hash rules apply only when a download will follow. A
            // full-installer manifest may omit URLs and the hash.
            if (!info.ExigeCompleto)
            {
                info.Urls.RemoveAll(u => !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                if (info.Urls.Count == 0)
                {
                    throw new InvalidDataException("O arquivo de atualização não traz um endereço https para o instalador.");
                }
                if (info.Sha256.Length != 64)
                {
                    throw new InvalidDataException("O arquivo de atualização não traz o código SHA-256 do instalador.");
                }
            }
            return info;
        }

        /// <summary>
        /// Returns "" for a missing or null value, and the Convert.ToString form of anything else.
        /// </summary>
        private static string Texto(Dictionary<string, object> d, string chave)
        {
            object v;
            if (!d.TryGetValue(chave, out v) || v == null)
            {
                return "";
            }
            return Convert.ToString(v);
        }

        /// <summary>
        /// Each call creates a new client that the caller disposes. The User-Agent is the program
        /// name, a slash and the normalized current version.
        /// </summary>
        internal static HttpClient NovoCliente(TimeSpan tempo)
        {
            HttpClient http = new HttpClient { Timeout = tempo };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WebAccess/" + VersaoAtual);
            return http;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two per hash byte, which is the same form the
        /// manifest hash is reduced to.
        /// </summary>
        internal static string Sha256(string arquivo)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(arquivo))
            {
                byte[] hash = sha.ComputeHash(f);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Runs the downloaded installer with setup switches. UseShellExecute is set to true so
        /// that Windows can show an administrator prompt, and the code treats Win32Exception as
        /// that prompt being refused.
        /// </summary>
        private static void Instalar(JanelaPrincipal janela, string instalador)
        {
            App.Atual.Anunciar("Iniciando a atualização. O WebAccess será fechado e aberto de novo ao terminar.", true);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(instalador,
                    "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /ABRIR=1");
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                App.Atual.Anunciar("Atualização cancelada: a permissão de administrador não foi concedida.", true);
                return;
            }
            // The application exits only after the installer process has started. If starting
            // fails, the program keeps running.
            Application.Exit();
        }
    }

    /// <summary>
    /// Diálogo com a versão disponível, as novidades e as três escolhas:
    /// atualizar, lembrar depois ou ignorar esta versão.
    /// </summary>
    internal sealed class JanelaAtualizacao : FormularioBase
    {
        /// <summary>
        /// The buttons map to Yes, No and Ignore. Because CancelButton is set to "depois", Esc
        /// returns No. Closing the window gives another result, which Verificar also treats as
        /// postponed.
        /// </summary>
        public JanelaAtualizacao(InfoAtualizacao info, Version atual)
        {
            Text = "Atualização do WebAccess";
            ClientSize = new System.Drawing.Size(640, 440);
            MinimumSize = new System.Drawing.Size(480, 320);

            // For example, 15728640 bytes / 1048576 gives " (15.0 MB)", using the current
            // culture's decimal separator. A size of zero or less leaves the text out.
            string tam = info.Tamanho > 0
                ? " (" + (info.Tamanho / 1048576.0).ToString("0.0") + " MB)"
                : "";
            string mensagem;
            if (!info.ExigeCompleto)
            {
                mensagem = "A versão " + info.Versao + " do WebAccess está disponível" + tam +
                    ". Você está com a versão " + atual + ".\r\n\r\n" +
                    "Escolha Atualizar para baixar e instalar agora. O WebAccess será fechado e aberto de novo, com as mesmas guias.";
            }
            else
            {
                mensagem = "A versão " + info.Versao + " do WebAccess está disponível. Você está com a versão " + atual + ".\r\n\r\n" +
                    "Esta versão precisa do instalador completo (por exemplo, porque os modelos de IA mudaram). Escolha Atualizar para abrir a página de download.";
            }
            Label lbl = new Label { Text = mensagem, Dock = DockStyle.Top, AutoSize = true,
                MaximumSize = new System.Drawing.Size(600, 0), Padding = new Padding(12, 12, 12, 6) };
            Label lblNotas = new Label { Text = "&Novidades:", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 6, 12, 2) };
            // Line endings are first reduced to "\n" and then expanded to "\r\n", so "a\nb\r\nc"
            // becomes "a\r\nb\r\nc" without doubling. A multiline TextBox breaks lines only on
            // "\r\n".
            TextBox notas = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = string.IsNullOrWhiteSpace(info.Notas)
                    ? "Sem notas para esta versão."
                    : info.Notas.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                AccessibleName = "Novidades da versão " + info.Versao
            };
            Panel meio = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 6) };
            meio.Controls.Add(notas);

            Button atualizar = Botao("&Atualizar agora", null);
            atualizar.DialogResult = DialogResult.Yes;
            atualizar.Tag = "primaria";
            Button depois = Botao("&Lembrar depois", null);
            depois.DialogResult = DialogResult.No;
            Button ignorar = Botao("&Ignorar esta versão", null);
            ignorar.DialogResult = DialogResult.Ignore;

            // The Fill panel is added first and so is laid out last, taking whatever space the
            // docked controls leave. Of the two top-docked labels, lbl is added after lblNotas and
            // ends up above it.
            Controls.Add(meio);
            Controls.Add(lblNotas);
            Controls.Add(lbl);
            Controls.Add(Rodape(atualizar, depois, ignorar));
            // Enter chooses to update and Esc postpones.
            AcceptButton = atualizar;
            CancelButton = depois;
            Shown += delegate
            {
                atualizar.Focus();
                // The message and notes are passed to Anunciar with line breaks flattened to
                // spaces, so they can be spoken as one passage.
                App.Atual.Anunciar(mensagem.Replace("\r\n", " ") + " Novidades: " + notas.Text.Replace("\r\n", " "), true);
            };
        }
    }

    /// <summary>
    /// Baixa o instalador novo com barra de progresso e confere o SHA-256
    /// antes de liberar. Qualquer falha apaga o arquivo parcial.
    /// </summary>
    internal sealed class JanelaBaixandoAtualizacao : FormularioBase
    {
        private readonly InfoAtualizacao info;
        private readonly ProgressBar barra = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 28,
            Minimum = 0,
            Maximum = 100,
            AccessibleName = "Progresso do download"
        };
        private readonly Label situacao = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12),
            Text = "Baixando a atualização..."
        };
        /// <summary>
        /// Both the Cancel button and any close of the form cancel this token, which stops a
        /// pending request, read or write.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource cancelamento =
            new System.Threading.CancellationTokenSource();

        /// <summary>
        /// The download starts from Shown, so the form is visible before the first request goes
        /// out.
        /// </summary>
        public JanelaBaixandoAtualizacao(InfoAtualizacao info)
        {
            this.info = info;
            Text = "Baixando a atualização " + info.Versao;
            ClientSize = new System.Drawing.Size(520, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Panel meio = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 6, 12, 6) };
            meio.Controls.Add(barra);
            Button cancelar = Botao("&Cancelar", null);
            cancelar.DialogResult = DialogResult.Cancel;
            cancelar.Click += delegate { cancelamento.Cancel(); };
            Controls.Add(meio);
            Controls.Add(situacao);
            Controls.Add(Rodape(cancelar));
            CancelButton = cancelar;
            Shown += async delegate
            {
                cancelar.Focus();
                await Baixar();
            };
            FormClosing += delegate { cancelamento.Cancel(); };
        }

        /// <summary>
        /// Set by BaixarDe and read by Baixar after a false result.
        /// </summary>
        private Exception ultimaFalha;
        /// <summary>
        /// Stays null until a download passes the hash check.
        /// </summary>
        public string Arquivo { get; private set; }

        private async Task Baixar()
        {
            // The file name is fixed for each version in the temp folder, so FileMode.Create
            // overwrites an earlier file with the same name.
            string destino = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "WebAccess-Atualizacao-" + info.Versao + ".exe");
            App.Atual.Anunciar("Baixando a atualização " + info.Versao + ". Aguarde.", true);
            // Tenta cada endereço em ordem até um baixar e conferir o arquivo.
            Exception ultima = null;
            for (int i = 0; i < info.Urls.Count; i++)
            {
                if (i > 0)
                {
                    App.Atual.Anunciar("O primeiro endereço falhou. Tentando o endereço de reserva.", false);
                    // The progress bar is reset so the next address starts from zero.
                    barra.Value = 0;
                }
                bool? ok = await BaixarDe(info.Urls[i], destino);
                if (ok == true)
                {
                    Arquivo = destino;
                    App.Atual.Anunciar("Download concluído.", true);
                    // Setting DialogResult closes the modal form with OK, which is the only result
                    // Verificar accepts before installing.
                    DialogResult = DialogResult.OK;
                    return;
                }
                if (ok == null)
                {
                    // BaixarDe has already set Cancel and announced it, so no error dialog is
                    // shown.
                    return; // cancelado pelo usuário
                }
                ultima = ultimaFalha;
            }
            App.Atual.Anunciar("Falha ao baixar a atualização.", true);
            // The error dialog and Abort are used only while the form still exists. Abort closes
            // it, and Verificar then skips the install.
            if (!IsDisposed)
            {
                string detalhe = ultima != null ? "\r\n\r\n" + ultima.Message : "";
                Dialogos.Erro(this, "Não foi possível baixar a atualização de nenhum dos endereços." + detalhe, "Atualização");
                DialogResult = DialogResult.Abort;
            }
        }

        /// <summary>
        /// Baixa de um endereço. true = concluído e conferido (SHA-256);
        /// false = falhou (ultimaFalha diz o motivo); null = cancelado.
        /// </summary>
        private async Task<bool?> BaixarDe(string url, string destino)
        {
            // Cleared so that a failure from a previous address is not reported for this one.
            ultimaFalha = null;
            try
            {
                using (HttpClient http = Atualizador.NovoCliente(TimeSpan.FromMinutes(30)))
                using (HttpResponseMessage resposta = await http.GetAsync(url,
                    HttpCompletionOption.ResponseHeadersRead, cancelamento.Token))
                {
                    // A non-success status throws here and ends up in the general catch as a
                    // failure.
                    resposta.EnsureSuccessStatusCode();
                    // Content-Length is preferred, with the manifest size as fallback. When both
                    // are zero or less, the bar and percentage are never updated.
                    long total = resposta.Content.Headers.ContentLength ?? info.Tamanho;
                    using (Stream origem = await resposta.Content.ReadAsStreamAsync())
                    using (FileStream arquivo = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        long lidos = 0;
                        int ultimoQuarto = 0;
                        int lido;
                        while ((lido = await origem.ReadAsync(buffer, 0, buffer.Length, cancelamento.Token)) > 0)
                        {
                            await arquivo.WriteAsync(buffer, 0, lido, cancelamento.Token);
                            lidos += lido;
                            if (total > 0)
                            {
                                // For example, 5242880 of 20971520 bytes gives 25 percent, so
                                // quarto is 1 and "25 por cento" is announced. If one chunk jumps
                                // from 20 to 55 percent, only 55 is spoken. Math.Min keeps the
                                // value at 100 if more than total arrives, and 100 itself is never
                                // announced.
                                int pct = (int)Math.Min(100, lidos * 100 / total);
                                barra.Value = pct;
                                situacao.Text = "Baixando a atualização: " + pct + "%";
                                int quarto = pct / 25;
                                if (quarto > ultimoQuarto && pct < 100)
                                {
                                    ultimoQuarto = quarto;
                                    App.Atual.Anunciar(pct + " por cento.", false);
                                }
                            }
                        }
                    }
                }
                situacao.Text = "Conferindo o arquivo baixado...";
                // The hash runs on the thread pool after the file stream has closed, so the dialog
                // stays responsive while a large file is read.
                string conferido = await Task.Run(() => Atualizador.Sha256(destino));
                // On a mismatch the file is deleted and false is returned, so Baixar tries the
                // next address.
                if (!string.Equals(conferido, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Delete(destino);
                    }
                    catch (Exception)
                    {
                    }
                    ultimaFalha = new InvalidDataException("O arquivo baixado não confere com o código de verificação (SHA-256).");
                    return false;
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    File.Delete(destino);
                }
                catch (Exception)
                {
                }
                // O tempo limite da requisição também gera este erro; sem pedido
                // de cancelamento, isso é falha, não cancelamento pelo usuário.
                if (cancelamento.IsCancellationRequested)
                {
                    // DialogResult is set only when the form is still open and no result is set
                    // yet. The Cancel button already supplies its own result.
                    if (!IsDisposed && DialogResult == DialogResult.None)
                    {
                        DialogResult = DialogResult.Cancel;
                    }
                    App.Atual.Anunciar("Download da atualização cancelado.", true);
                    return null;
                }
                ultimaFalha = new TimeoutException("O servidor demorou demais para responder.");
                return false;
            }
            catch (Exception ex)
            {
                // Network, HTTP status and disk errors all delete the partial file, keep the
                // reason for Baixar, and let the next address be tried.
                try
                {
                    File.Delete(destino);
                }
                catch (Exception)
                {
                }
                ultimaFalha = ex;
                return false;
            }
        }
    }
}
