/*
 * Sets up the shared WebView2 browser environment, keeps an optional timestamped focus log, and
 * stores site passwords in a file encrypted for the current Windows user. Motor builds the
 * environment once from the app settings, and every caller gets the same creation task. Motor also
 * reports a startup failure to the user at most once per run. CofreSenhas loads the password list
 * from disk on first use, inside a lock, and keeps it in memory. Each change rewrites the whole
 * file through a temporary copy. Passwords enter by manual saving or CSV import, leave by CSV
 * export, and can be copied to the clipboard, which is cleared after a delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

using FalaNativa;
using AjudaGuiada;

namespace WebAccess
{
    // Motor de páginas: o WebView2 (Chromium). O ambiente e o perfil de navegação são únicos do
    // programa inteiro e são criados na primeira vez em que são pedidos.
    internal static class Motor
    {
        /// <summary>
        /// Holds the single creation task, so every caller awaits the same environment. The field
        /// is only ever set, never cleared, so a task that failed stays cached and later callers
        /// see the same failure.
        /// </summary>
        private static Task<CoreWebView2Environment> tarefa;
        /// <summary>
        /// Set on the first report, so repeated startup failures show only one dialog per run.
        /// </summary>
        private static bool falhaInformada;

        public static Task<CoreWebView2Environment> Ambiente()
        {
            // Creation starts on the first call. Later calls return the stored task, even while it
            // is still running.
            if (tarefa == null)
                tarefa = Criar();
            return tarefa;
        }

        private static async Task<CoreWebView2Environment> Criar()
        {
            Configuracoes cfg = App.Atual.Config;
            var argumentos = new List<string>();
            // Browser switches come from the settings. A disabled hardware acceleration setting
            // adds the switch that turns the GPU off.
            if (!cfg.AceleracaoHardware)
                argumentos.Add("--disable-gpu");
            if (!String.IsNullOrWhiteSpace(cfg.Proxy))
                argumentos.Add("--proxy-server=\"" + cfg.Proxy.Trim().Replace("\"", "") + "\"");
            if (!String.IsNullOrWhiteSpace(cfg.ArgumentosExtras))
                argumentos.Add(cfg.ArgumentosExtras.Trim());

            var opcoes = new CoreWebView2EnvironmentOptions();
            opcoes.AdditionalBrowserArguments = String.Join(" ", argumentos.ToArray());
            opcoes.Language = "pt-BR";
            opcoes.AreBrowserExtensionsEnabled = true;

            // A null browser folder makes WebView2 use the installed runtime. Pastas.Perfil is the
            // user data folder, which holds the shared browsing profile.
            return await CoreWebView2Environment.CreateAsync(null, Pastas.Perfil, opcoes);
        }

        // Versão do componente, para o diagnóstico copiado ao Feedback e ao Relatório.
        public static string VersaoRuntime()
        {
            // Any exception, for example when no runtime is installed, yields null, so the
            // diagnostic text can still be built.
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (Exception) { return null; }
        }

        public static void InformarFalha(Exception ex)
        {
            if (falhaInformada)
                return;
            falhaInformada = true;
            // The message depends on the exception type. A missing runtime gets its own text; any
            // other failure quotes the exception message.
            string msg = ex is WebView2RuntimeNotFoundException
                ? "O componente Microsoft Edge WebView2, que contém o motor Chromium do WebAccess, não está instalado. "
                  + "Reinstale o WebAccess pelo instalador, que inclui esse componente. Deseja abrir a página de download da Microsoft?"
                : "O motor de páginas não pôde ser iniciado: " + ex.Message
                  + ". Deseja abrir a página de download do componente Microsoft Edge WebView2?";
            // The download page opens only on a Yes answer. Any error while launching it is
            // ignored.
            if (Dialogos.Perguntar(null, msg, "WebAccess") == DialogResult.Yes)
            {
                try { Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/"); }
                catch (Exception) { }
            }
        }
    }

    // Registro interno de foco, para depurar problemas de foco e anúncio de áudio. Desligado
    // por padrão; o menu o liga e o desliga. O arquivo foco.log fica na pasta de dados: cada
    // anotação traz a hora e o texto anotado. Passando de 2 MB, o arquivo recomeça.
    internal static class RegistroFoco
    {
        /// <summary>
        /// Serializes writers, so the size check, the deletion and the append from different
        /// threads cannot interleave.
        /// </summary>
        private static readonly object trava = new object();
        public static bool Ligado { get; set; }

        public static string Arquivo
        {
            get { return Pastas.Arquivo("foco.log"); }
        }

        public static void Anotar(string texto)
        {
            // Returns at once while logging is off, so callers can call this freely.
            if (!Ligado)
                return;
            try
            {
                lock (trava)
                {
                    var fi = new FileInfo(Arquivo);
                    // Once the file is over 2 MB it is deleted before the append. The log then
                    // restarts with this entry and without the header line that Alternar writes.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024)
                        File.Delete(Arquivo);
                    // Each entry is the time with milliseconds, two spaces and the text. Any write
                    // error is swallowed, so logging never disturbs the caller.
                    File.AppendAllText(Arquivo,
                        DateTime.Now.ToString("HH:mm:ss.fff") + "  " + texto + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch (Exception) { }
        }

        public static void Alternar()
        {
            Ligado = !Ligado;
            // Turning logging on overwrites the file with a header line giving the version and the
            // date, so each session starts with an empty log. Turning it off leaves the file in
            // place and announces its folder.
            if (Ligado)
            {
                try
                {
                    File.WriteAllText(Arquivo,
                        "Registro de foco do WebAccess " + Application.ProductVersion + " - "
                        + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception) { }
                App.Atual.Anunciar("Registro do foco ligado. Repita o que deu errado e depois desligue o registro no mesmo menu. "
                    + "O arquivo é foco.log, na pasta de dados do WebAccess.", true);
            }
            else
            {
                App.Atual.Anunciar("Registro do foco desligado. O arquivo foco.log está na pasta de dados do WebAccess: "
                    + Pastas.Dados + ".", true);
            }
        }
    }

    /// <summary>
    /// One stored credential, serialized to JSON by property name. Importada holds the time the
    /// entry was last added or had its password changed.
    /// </summary>
    internal sealed class SenhaSalva
    {
        public string Url { get; set; }
        public string Nome { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string Observacao { get; set; }
        public DateTime Importada { get; set; }

        /// <summary>
        /// Site is computed from Url on every read, and ScriptIgnore keeps it out of the JSON, so
        /// it always follows the stored Url.
        /// </summary>
        [ScriptIgnore] public string Site { get { return CofreSenhas.SiteDe(Url); } }
    }

    /// <summary>
    /// Counts for one CSV import. Total counts only rows that changed the vault, and that number
    /// decides whether the file is saved.
    /// </summary>
    internal sealed class ResultadoImportacaoSenhas
    {
        public int Adicionadas;
        public int Atualizadas;
        public int Iguais;
        public int Ignoradas;
        public int Total { get { return Adicionadas + Atualizadas; } }
    }

    // Cofre de senhas: arquivo senhas.dat na pasta de dados do WebAccess, com a lista JSON
    // protegida pelo DPAPI da conta do Windows (indecifrável fora deste usuário). O arquivo
    // exportado em CSV pelo navegador de origem entra por ImportarCsv; a exportação gera um CSV
    // para migrar para outro navegador.
    internal static class CofreSenhas
    {
        public const string ComoExportar =
            "Como exportar as senhas do outro navegador (arquivo CSV):\r\n" +
            "- Chrome: abra chrome://password-manager/settings e escolha Exportar senhas, no item Exportar senhas. Confirme com a senha do Windows.\r\n" +
            "- Edge: abra edge://wallet/passwords, depois Configurações (ou Mais ações) e Exportar senhas.\r\n" +
            "- Firefox: abra about:logins, o menu Mais opções (três pontos) e Exportar senhas.\r\n" +
            "- Brave, Opera e Vivaldi seguem o Chrome; Bitwarden, 1Password e KeePass também exportam CSV.";

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. The file opens only with these same
        /// bytes and under the same Windows user.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("WebAccess.Senhas.v1");
        private static readonly object trava = new object();
        /// <summary>
        /// Null until the first Carregar. Every public member takes the lock and calls Carregar
        /// before touching the list.
        /// </summary>
        private static List<SenhaSalva> itens;
        /// <summary>
        /// At most one pending clipboard-clearing timer exists at a time.
        /// </summary>
        private static System.Windows.Forms.Timer limparArea;

        private static string Arquivo { get { return Pastas.Arquivo("senhas.dat"); } }

        public static int Quantidade
        {
            get
            {
                lock (trava)
                {
                    Carregar();
                    return itens.Count;
                }
            }
        }

        public static List<SenhaSalva> Todas()
        {
            lock (trava)
            {
                Carregar();
                // Returns a new list sorted by site, then by user. Callers may iterate it outside
                // the lock, but its elements are the same objects the vault holds.
                return itens.OrderBy(s => s.Site, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(s => s.Usuario, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
        }

        // Senhas salvas para o endereço da aba: o mesmo site, e, em página comum, nunca credenciais
        // guardadas de forma segura (a escolha oferecida não pode "cair" em páginas sem cifra).
        public static List<SenhaSalva> ParaEndereco(string endereco)
        {
            Uri pagina;
            // Relative addresses and schemes other than http and https get an empty list.
            if (!Uri.TryCreate(endereco ?? "", UriKind.Absolute, out pagina))
                return new List<SenhaSalva>();
            if (pagina.Scheme != Uri.UriSchemeHttps && pagina.Scheme != Uri.UriSchemeHttp)
                return new List<SenhaSalva>();
            string site = SiteDe(endereco);
            lock (trava)
            {
                Carregar();
                return itens.Where(s => string.Equals(s.Site, site, StringComparison.OrdinalIgnoreCase)
                        && (pagina.Scheme == Uri.UriSchemeHttps
                            || (Uri.TryCreate(s.Url, UriKind.Absolute, out Uri su) && su.Scheme != Uri.UriSchemeHttps)))
                    .OrderBy(s => s.Usuario, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
        }

        // Guarda (ou atualiza) a senha de um site digitada pelo usuário no aviso do formulário.
        public static bool Guardar(string endereco, string usuario, string senha)
        {
            string url = NormalizarUrl(endereco);
            // NormalizarUrl returns null for empty or non-web addresses. Such addresses, and empty
            // passwords, are not stored, and the method returns false.
            if (url == null || String.IsNullOrEmpty(senha))
                return false;
            usuario = usuario ?? "";
            lock (trava)
            {
                Carregar();
                // An entry's identity is its site plus the username compared case-sensitively,
                // with a null username treated as empty. A matching entry keeps its Nome and
                // Observacao but takes the new URL and password.
                var existente = itens.FirstOrDefault(s => string.Equals(s.Site, SiteDe(url), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s.Usuario ?? "", usuario, StringComparison.Ordinal));
                if (existente != null)
                {
                    // An unchanged password returns false without writing, so the return value
                    // tells the caller whether anything was saved.
                    if (existente.Senha == senha)
                        return false;
                    existente.Senha = senha;
                    existente.Url = url;
                    existente.Importada = DateTime.Now;
                }
                else
                {
                    itens.Add(new SenhaSalva { Url = url, Usuario = usuario, Senha = senha, Importada = DateTime.Now });
                }
                Salvar();
                return true;
            }
        }

        public static void Remover(SenhaSalva senha)
        {
            lock (trava)
            {
                Carregar();
                // Removal is by reference, so the argument must be an object taken from this
                // vault, for example from Todas or ParaEndereco. A separate object with equal
                // fields is not found, and the file is rewritten anyway.
                itens.Remove(senha);
                Salvar();
            }
        }

        public static void RemoverTodas()
        {
            lock (trava)
            {
                Carregar();
                // The vault is emptied by saving an empty list, not by deleting the file.
                itens.Clear();
                Salvar();
            }
        }

        public static string SiteDe(string endereco)
        {
            // Text that does not parse, or that has no host, falls back to itself trimmed and
            // lowercased, so such entries still compare consistently.
            if (String.IsNullOrWhiteSpace(endereco) || !Uri.TryCreate(endereco.Trim(), UriKind.Absolute, out Uri u) || String.IsNullOrEmpty(u.Host))
                return (endereco ?? "").Trim().ToLowerInvariant();
            string host = u.Host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        public static ResultadoImportacaoSenhas ImportarCsv(string caminho)
        {
            // The file is read as UTF-8 and its first row is taken as the header. An empty file,
            // or a header lacking the address or password column, throws InvalidDataException, and
            // ImportarComDialogo shows that message as it stands.
            List<List<string>> linhas = LerCsv(File.ReadAllText(caminho, Encoding.UTF8));
            if (linhas.Count == 0)
                throw new InvalidDataException("O arquivo está vazio.");
            // Headers are trimmed, stripped of any byte order mark and lowercased, so the alias
            // lookup ignores case.
            List<string> cab = linhas[0].Select(c => c.Trim().Trim('\uFEFF').ToLowerInvariant()).ToList();
            // Each field accepts several header names. Username, name, note and type are optional;
            // when a column is missing, Campo reads it as an empty string.
            int iUrl = Coluna(cab, "url", "login_uri", "website", "web site", "origin", "origin_url", "site", "endereço", "endereco", "uri", "login url");
            int iUsuario = Coluna(cab, "username", "login_username", "user name", "user", "login", "email", "e-mail", "usuário", "usuario", "nome de usuário");
            int iSenha = Coluna(cab, "password", "login_password", "senha");
            int iNome = Coluna(cab, "name", "title", "nome", "título", "titulo");
            int iObs = Coluna(cab, "note", "notes", "extra", "observação", "observacao", "observações");
            int iTipo = Coluna(cab, "type");
            if (iSenha < 0 || iUrl < 0)
                throw new InvalidDataException("Este arquivo não parece uma exportação de senhas: faltam as colunas de endereço (url) e senha (password). Exporte as senhas do outro navegador no formato CSV e tente novamente.");
            var r = new ResultadoImportacaoSenhas();
            lock (trava)
            {
                Carregar();
                foreach (List<string> l in linhas.Skip(1))
                {
                    // Rows that are entirely blank are skipped and not counted.
                    if (l.All(string.IsNullOrWhiteSpace))
                        continue;
                    string url = Campo(l, iUrl), senha = Campo(l, iSenha), usuario = Campo(l, iUsuario);
                    string tipo = Campo(l, iTipo);
                    // Rows with a non-empty type other than login are counted as ignored. In a
                    // file without a type column, every row is treated as a login.
                    if (tipo.Length > 0 && !tipo.Equals("login", StringComparison.OrdinalIgnoreCase))
                    {
                        r.Ignoradas++; // notas seguras e cartões não são senhas de site
                        continue;
                    }
                    url = NormalizarUrl(url);
                    // Rows whose address does not normalize, or whose password is empty, are
                    // counted as ignored.
                    if (url == null || senha.Length == 0)
                    {
                        r.Ignoradas++;
                        continue;
                    }
                    // Uses the same identity rule as Guardar, so importing the same file a second
                    // time gives only Iguais. Two rows in one file for the same site and user with
                    // different passwords give Adicionadas 1 and then Atualizadas 1.
                    var existente = itens.FirstOrDefault(s => string.Equals(s.Site, SiteDe(url), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(s.Usuario ?? "", usuario, StringComparison.Ordinal));
                    if (existente != null)
                    {
                        if (existente.Senha == senha)
                            r.Iguais++;
                        else
                        {
                            existente.Senha = senha;
                            existente.Url = url;
                            existente.Importada = DateTime.Now;
                            r.Atualizadas++;
                        }
                        continue;
                    }
                    itens.Add(new SenhaSalva
                    {
                        Url = url, Usuario = usuario, Senha = senha,
                        Nome = Campo(l, iNome), Observacao = Campo(l, iObs), Importada = DateTime.Now
                    });
                    r.Adicionadas++;
                }
                // The file is written only when an entry was added or updated. A file with three
                // equal rows and two ignored ones has a Total of 0 and leaves the disk untouched.
                if (r.Total > 0)
                    Salvar();
            }
            return r;
        }

        // O primeiro nome presente entre os aceitos para cada campo (cabeçalhos de vários navegadores).
        private static int Coluna(List<string> cabecalho, params string[] nomes)
        {
            // The order of the aliases sets the priority, not the column order. If both url and
            // website are present, the index of url is returned even when website comes first.
            // Returns -1 when no alias is present.
            foreach (string nome in nomes)
            {
                int i = cabecalho.IndexOf(nome);
                if (i >= 0)
                    return i;
            }
            return -1;
        }

        private static string Campo(List<string> linha, int coluna)
        {
            // A missing column or a short row gives an empty string instead of throwing.
            return coluna >= 0 && coluna < linha.Count ? (linha[coluna] ?? "").Trim() : "";
        }

        private static string NormalizarUrl(string url)
        {
            if (String.IsNullOrWhiteSpace(url))
                return null;
            url = url.Trim();
            if (!url.Contains("://"))
                url = "https://" + url;
            // Only http and https addresses with a host are accepted; any other scheme returns
            // null.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) || String.IsNullOrEmpty(u.Host))
                return null;
            // Keeps the scheme, host, port and path, and drops the query and the fragment.
            return u.GetLeftPart(UriPartial.Path);
        }

        // CSV com aspas (ponto e vírgula ou vírgula, o mais frequente da linha); aspas duplas no
        // campo representam aspas literais; quebras de linha também dentro das aspas.
        private static List<List<string>> LerCsv(string texto)
        {
            // The separator is chosen from the first line: a semicolon when that line has more
            // semicolons than commas, otherwise a comma. Ties, including a line with neither, pick
            // the comma.
            char separador = texto.Split('\n')[0].Count(c => c == ';') > texto.Split('\n')[0].Count(c => c == ',') ? ';' : ',';
            var linhas = new List<List<string>>();
            var campo = new List<string>();
            var atual = new StringBuilder();
            // True inside a quoted section, where separators and line breaks are kept as text.
            bool aspas = false;
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                if (aspas)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote adds one literal quote and skips the
                        // second, while a single quote closes the section. For example, "a""b"
                        // reads as a"b.
                        if (i + 1 < texto.Length && texto[i + 1] == '"') { atual.Append('"'); i++; }
                        else aspas = false;
                    }
                    else atual.Append(c);
                }
                else if (c == '"') aspas = true;
                else if (c == separador) { campo.Add(atual.ToString()); atual.Clear(); }
                else if (c == '\r') { }
                else if (c == '\n')
                {
                    campo.Add(atual.ToString()); atual.Clear();
                    // Each line feed closes the current field and the row. A blank line becomes a
                    // row with one empty field, which ImportarCsv then skips.
                    linhas.Add(campo); campo = new List<string>();
                }
                else atual.Append(c);
            }
            // Adds a last row that has no trailing line break. When the text ends with a line
            // break, nothing more is added.
            if (atual.Length > 0 || campo.Count > 0)
            {
                campo.Add(atual.ToString());
                linhas.Add(campo);
            }
            return linhas;
        }

        private static void Carregar()
        {
            // Loads once per run, and a missing file gives an empty list. Callers must already
            // hold trava.
            if (itens != null)
                return;
            itens = new List<SenhaSalva>();
            if (!File.Exists(Arquivo))
                return;
            try
            {
                byte[] cifrado = File.ReadAllBytes(Arquivo);
                // Unprotect needs the same entropy and the same Windows user. Otherwise it throws,
                // the error is logged, and the vault stays empty in memory.
                byte[] aberto = ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.CurrentUser);
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var lidas = ser.Deserialize<List<SenhaSalva>>(Encoding.UTF8.GetString(aberto));
                if (lidas != null)
                    itens = lidas.Where(s => s != null && !String.IsNullOrEmpty(s.Senha)).ToList();
            }
            catch (Exception ex)
            {
                App.RegistrarErro(ex); // arquivo ilegível pelo usuário atual do Windows
            }
        }

        private static void Salvar()
        {
            // The whole list is serialized, protected, written to a .novo file beside the vault
            // and then swapped in, so a write that stops partway leaves the previous file intact.
            // Callers hold the lock.
            string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(itens);
            byte[] cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropia, DataProtectionScope.CurrentUser);
            string tmp = Arquivo + ".novo";
            File.WriteAllBytes(tmp, cifrado);
            if (File.Exists(Arquivo))
                File.Replace(tmp, Arquivo, null);
            else
                File.Move(tmp, Arquivo);
        }

        public static bool ImportarComDialogo(IWin32Window dono)
        {
            using (var abertura = new OpenFileDialog
            {
                Title = "Importar senhas exportadas (arquivo CSV)",
                Filter = "Senhas exportadas (*.csv)|*.csv|Todos os arquivos (*.*)|*.*",
                CheckFileExists = true
            })
            {
                // Returns true only when the import added or updated entries. Cancelling the
                // dialog, or any error, returns false.
                if (abertura.ShowDialog(dono) != DialogResult.OK)
                    return false;
                ResultadoImportacaoSenhas r;
                try { r = ImportarCsv(abertura.FileName); }
                catch (InvalidDataException ex) { Dialogos.Erro(dono, ex.Message, "Importar senhas"); return false; }
                catch (Exception ex) { App.RegistrarErro(ex); Dialogos.Erro(dono, "Não foi possível importar as senhas: " + ex.Message, "Importar senhas"); return false; }
                // The count of added passwords is always shown, and the other counts only when
                // they are not zero. For example, 3 added, 1 updated and 2 ignored give: 3 senhas
                // importadas, 1 atualizada, 2 ignoradas (...).
                string resumo = r.Adicionadas + (r.Adicionadas == 1 ? " senha importada" : " senhas importadas");
                if (r.Atualizadas > 0) resumo += ", " + r.Atualizadas + (r.Atualizadas == 1 ? " atualizada" : " atualizadas");
                if (r.Iguais > 0) resumo += ", " + r.Iguais + (r.Iguais == 1 ? " já existia" : " já existiam");
                if (r.Ignoradas > 0) resumo += ", " + r.Ignoradas + (r.Ignoradas == 1 ? " ignorada (sem endereço de site ou sem senha)" : " ignoradas (sem endereço de site ou sem senha)");
                resumo += ".";
                App.Atual.Anunciar(resumo, true);
                // Offers to delete the plain-text source file even when nothing was imported. A
                // failed deletion is shown as an error.
                if (Dialogos.Perguntar(dono, resumo + "\r\n\r\nO arquivo exportado guarda as senhas sem nenhuma proteção: qualquer pessoa ou programa com acesso a ele pode lê-las. No WebAccess, elas já estão guardadas de forma protegida.\r\n\r\nDeseja apagar o arquivo agora?\r\n" + abertura.FileName, "Importar senhas") == DialogResult.Yes)
                {
                    try
                    {
                        File.Delete(abertura.FileName);
                        App.Atual.Anunciar("Arquivo apagado. Confira também a Lixeira, se ele foi copiado para outro lugar.", true);
                    }
                    catch (Exception ex) { Dialogos.Erro(dono, "Não foi possível apagar o arquivo: " + ex.Message + "\r\nApague-o manualmente.", "Importar senhas"); }
                }
                return r.Total > 0;
            }
        }

        public static int ExportarCsv(string caminho)
        {
            // Writes a header and then one row per entry, in the order Todas returns. An empty
            // Nome is replaced by Site. The file is UTF-8 without a byte order mark, and the
            // method returns the number of rows written.
            List<SenhaSalva> todas = Todas();
            var sb = new StringBuilder();
            sb.Append("name,url,username,password,note\r\n");
            foreach (SenhaSalva s in todas)
                sb.Append(String.Join(",", new[] { String.IsNullOrEmpty(s.Nome) ? s.Site : s.Nome, s.Url, s.Usuario, s.Senha, s.Observacao }.Select(Csv))).Append("\r\n");
            File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
            sb.Clear();
            return todas.Count;
        }

        private static string Csv(string valor)
        {
            valor = valor ?? "";
            // A value containing a comma, quote, CR, LF or semicolon is quoted, with inner quotes
            // doubled, so LerCsv reads it back whichever separator it picks. For example, ab"c,d
            // becomes "ab""c,d". Null is written as empty.
            return valor.IndexOfAny(new[] { ',', '"', '\r', '\n', ';' }) < 0 ? valor : "\"" + valor.Replace("\"", "\"\"") + "\"";
        }

        public static async Task ExportarComDialogo(IWin32Window dono)
        {
            // The steps run in order: check that there is something to export, warn about plain
            // text, verify the Windows user through VerificacaoWindows, then show the file dialog.
            // Any refusal stops before anything is written.
            if (Quantidade == 0)
            {
                Dialogos.Informar(dono, "Não há senhas salvas para exportar.", "Exportar senhas");
                return;
            }
            if (!Dialogos.Confirmar(dono, "O arquivo exportado terá todas as " + Quantidade + " senhas salvas no WebAccess em texto comum, sem proteção: qualquer pessoa ou programa com acesso a ele poderá lê-las.\r\n\r\nUse-o só para importar em outro navegador e apague-o logo depois. Continuar?", "Exportar senhas"))
                return;
            if (!await VerificacaoWindows.VerificarAsync(dono, "WebAccess: exportar as senhas salvas"))
                return;
            using (var salvar = new SaveFileDialog
            {
                Title = "Exportar senhas",
                Filter = "Arquivo CSV (*.csv)|*.csv",
                FileName = "Senhas do WebAccess.csv",
                OverwritePrompt = true
            })
            {
                if (salvar.ShowDialog(dono) != DialogResult.OK)
                    return;
                try
                {
                    int quantos = ExportarCsv(salvar.FileName);
                    string msg = quantos + (quantos == 1 ? " senha exportada" : " senhas exportadas") + " para " + salvar.FileName
                        + ". Lembre-se de apagar o arquivo depois de importá-lo.";
                    App.Atual.Anunciar(msg, true);
                    Dialogos.Informar(dono, msg, "Exportar senhas");
                }
                catch (Exception ex) { App.RegistrarErro(ex); Dialogos.Erro(dono, "Não foi possível exportar as senhas: " + ex.Message, "Exportar senhas"); }
            }
        }

        // Copia para a área de transferência e limpa a área 45 segundos depois, desde que ainda
        // esteja como a deixamos.
        public static void CopiarComLimpeza(string texto)
        {
            // When the clipboard cannot be set, the method returns without starting a timer.
            try { Clipboard.SetText(texto); }
            catch (Exception) { return; }
            // A new copy replaces any pending timer, so only the latest text is cleared, 45
            // seconds after the last copy.
            if (limparArea != null)
            {
                limparArea.Stop();
                limparArea.Dispose();
            }
            limparArea = new System.Windows.Forms.Timer { Interval = 45000 };
            // The tick runs once: it stops and disposes the timer, then clears the clipboard only
            // if it still holds exactly this text, so anything copied in the meantime is kept.
            limparArea.Tick += delegate
            {
                limparArea.Stop();
                limparArea.Dispose();
                limparArea = null;
                try
                {
                    if (Clipboard.ContainsText() && Clipboard.GetText() == texto)
                        Clipboard.Clear();
                }
                catch (Exception) { }
            };
            limparArea.Start();
        }
    }
}
