/*
 * Talks to a local Ollama HTTP server to list the installed models, download models with progress,
 * and describe images. Depending on ModoDescricao, it falls back to the online service or tries
 * that first. DescreverAsync picks the order, and LocalAsync and OnlineAsync each try their
 * configured models in turn. A null result from either means that backend is not set up, not that
 * it failed. UltimoProblema holds the latest local error text, shared by the listing, startup and
 * description paths. The server process started here is kept so that RemoverAsync and Dispose can
 * stop it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WebAccess
{
    /// <summary>
    /// A IA local: cliente do servidor Ollama deste computador, no endereço da variável OLLAMA_HOST
    /// (padrão http://127.0.0.1:11434). Descreve imagens com os modelos das configurações e, conforme
    /// o modo escolhido, recorre à IA on-line.
    /// </summary>
    internal sealed class IaLocal : IDisposable
    {
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// The client itself never times out. Each request sets its own limit through a
        /// CancellationTokenSource, and the model download uses only the caller's token.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private Process servidor;

        public string Endereco
        {
            get
            {
                string host = (Environment.GetEnvironmentVariable("OLLAMA_HOST") ?? "").Trim();
                if (host.Length == 0) return "http://127.0.0.1:11434";
                return (host.Contains("://") ? host : "http://" + host).TrimEnd('/');
            }
        }

        public string ExecutavelEmpacotado { get { return Path.Combine(Pastas.Programa, "ollama", "ollama.exe"); } }
        private string ExecutavelDoUsuario { get { return Path.Combine(Pastas.IaUsuario, "ollama.exe"); } }
        public bool InstaladaPeloUsuario { get { return File.Exists(ExecutavelDoUsuario); } }
        /// <summary>Há o programa do servidor, ou um servidor já responde no endereço.</summary>
        public bool Instalada { get { return File.Exists(ExecutavelEmpacotado) || InstaladaPeloUsuario || Respondendo(); } }
        public string UltimoProblema { get; private set; }

        /// <summary>O modelo está na lista: "gemma3" vale por "gemma3:latest".</summary>
        public static bool ContemModelo(string[] instalados, string modelo)
        {
            if (instalados == null || string.IsNullOrWhiteSpace(modelo)) return false;
            string m = modelo.Trim().ToLowerInvariant();
            // Names without a tag are compared as ":latest" on both sides. So "Gemma3" matches
            // "gemma3:latest" but not "gemma3:4b".
            if (!m.Contains(":")) m += ":latest";
            return instalados.Any(i => { string x = (i ?? "").Trim().ToLowerInvariant(); return (x.Contains(":") ? x : x + ":latest") == m; });
        }

        private bool Respondendo()
        {
            try
            {
                var u = new Uri(Endereco);
                // Only checks that a TCP connection opens within one second, so any listener on
                // that port counts as responding. A malformed Endereco or a refused connection
                // throws and gives false.
                using (var tcp = new TcpClient())
                    return tcp.ConnectAsync(u.Host, u.Port).Wait(1000) && tcp.Connected;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Inicia o servidor, se ele vem com o programa e ainda não responde.</summary>
        public void PrepararEmSegundoPlano()
        {
            Task.Run(() =>
            {
                if (Respondendo()) return;
                // The packaged executable is preferred over the per-user copy. With neither
                // present, nothing is started and UltimoProblema is left as it was.
                string exe = File.Exists(ExecutavelEmpacotado) ? ExecutavelEmpacotado : InstaladaPeloUsuario ? ExecutavelDoUsuario : null;
                if (exe == null) return;
                // The process is not waited on, so the server may still be starting when the first
                // request arrives.
                try { servidor = Process.Start(new ProcessStartInfo(exe, "serve") { UseShellExecute = false, CreateNoWindow = true }); }
                catch (Exception erro) { UltimoProblema = "o serviço não pôde ser iniciado (" + erro.Message + ")"; }
            });
        }

        public async Task<string[]> ModelosInstaladosAsync()
        {
            try
            {
                using (var limite = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    var resposta = await http.GetAsync(Endereco + "/api/tags", limite.Token);
                    resposta.EnsureSuccessStatusCode();
                    var dados = json.DeserializeObject(await resposta.Content.ReadAsStringAsync()) as Dictionary<string, object>;
                    // A missing or malformed models array yields an empty list with UltimoProblema
                    // cleared, which LocalAsync treats as "no local AI" rather than as an error.
                    var modelos = dados != null && dados.ContainsKey("models") ? dados["models"] as object[] : null;
                    UltimoProblema = null;
                    return (modelos ?? new object[0]).OfType<Dictionary<string, object>>().Select(m => Guia.Texto(m, "name")).Where(n => n.Length > 0).ToArray();
                }
            }
            catch (Exception erro)
            {
                // Any failure, including the ten-second limit, becomes an empty array plus a
                // message naming the endpoint.
                UltimoProblema = "o serviço da IA local não respondeu em " + Endereco + " (" + erro.GetBaseException().Message + ")";
                return new string[0];
            }
        }

        private static string Pedido(bool imagem, string contexto)
        {
            bool detalhada = App.Atual.Config.DescricaoDetalhada;
            // The wording differs for a standalone image and a page screenshot, and the detail
            // setting is read on every call. Context, when given, is appended after a blank line.
            string pedido = (imagem ? "Descreva esta imagem" : "Descreva o que aparece nesta captura de tela de uma página da web, com os textos, botões e avisos visíveis")
                + " para uma pessoa cega, em português do Brasil. "
                + (detalhada ? "Seja detalhado e objetivo." : "Seja breve: no máximo quatro frases.");
            return string.IsNullOrWhiteSpace(contexto) ? pedido : pedido + "\n\nContexto:\n" + contexto;
        }

        /// <summary>Descreve a imagem com a IA local, a on-line ou as duas, conforme Configuracoes.ModoDescricao.</summary>
        public async Task<ResultadoIa> DescreverAsync(byte[] pixels, bool imagem, string contexto)
        {
            var cfg = App.Atual.Config;
            string pedido = Pedido(imagem, contexto);
            var relogio = Stopwatch.StartNew();
            // ModoDescricao 1 tries local only, 2 online only, and 3 online then local. Any other
            // value, 0 included, tries local then online. In this array, false stands for local.
            var ordem = cfg.ModoDescricao == 1 ? new[] { false } : cfg.ModoDescricao == 2 ? new[] { true } : cfg.ModoDescricao == 3 ? new[] { true, false } : new[] { false, true };
            var problemas = new List<string>();
            foreach (bool online in ordem)
            {
                try
                {
                    var r = online ? await OnlineAsync(pixels, pedido) : await LocalAsync(pixels, pedido);
                    // A null result means that backend is not available, so the next one is tried
                    // without recording a problem.
                    if (r == null) continue;
                    r.Duracao = relogio.Elapsed;
                    return r;
                }
                catch (Exception erro) { problemas.Add((online ? "IA on-line: " : "IA local: ") + erro.Message); }
            }
            // If every backend returned null, the message explains how to set one up; otherwise
            // the collected errors are joined. SemIa marks both cases.
            string texto = problemas.Count > 0 ? "Não foi possível descrever. " + string.Join(" ", problemas.ToArray())
                : "Nenhuma inteligência artificial de descrição está disponível. Instale a IA local ou informe a chave do Google Gemini em Configurações, Acessibilidade.";
            return new ResultadoIa { Texto = texto, SemIa = true, Duracao = relogio.Elapsed };
        }

        private async Task<ResultadoIa> LocalAsync(byte[] pixels, string pedido)
        {
            var cfg = App.Atual.Config;
            string[] instalados = await ModelosInstaladosAsync();
            // An empty list with UltimoProblema set means the server did not answer, and that is
            // raised as an error. An empty list without a problem means no models are installed,
            // and null lets the next backend run.
            if (instalados.Length == 0) { if (UltimoProblema != null) throw new InvalidOperationException(UltimoProblema); return null; }
            // The principal model stays first and the reserve second, and whichever is not
            // installed is dropped. If both names are equal, the same model is tried twice.
            var modelos = new[] { cfg.ModeloPrincipal, cfg.ModeloReserva }.Where(m => ContemModelo(instalados, m)).ToList();
            if (modelos.Count == 0) throw new InvalidOperationException("os modelos escolhidos não estão instalados");
            Exception ultimo = null;
            foreach (string modelo in modelos)
            {
                try
                {
                    // The limit per model is TempoLimiteIa seconds but never less than ten, so a
                    // setting of 0 or 5 still waits 10 seconds.
                    using (var limite = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(10, cfg.TempoLimiteIa))))
                    {
                        var corpo = new Dictionary<string, object> { { "model", modelo }, { "prompt", pedido }, { "images", new[] { Convert.ToBase64String(pixels) } }, { "stream", false } };
                        var resposta = await http.PostAsync(Endereco + "/api/generate", new StringContent(json.Serialize(corpo), Encoding.UTF8, "application/json"), limite.Token);
                        string texto = await resposta.Content.ReadAsStringAsync();
                        var dados = json.DeserializeObject(texto) as Dictionary<string, object>;
                        // The body is parsed before the status check so that the server's error
                        // text can become the exception message.
                        if (!resposta.IsSuccessStatusCode) throw new InvalidOperationException(Guia.Texto(dados, "error"));
                        string descricao = Guia.Texto(dados, "response").Trim();
                        if (descricao.Length == 0) throw new InvalidOperationException("o modelo não devolveu texto");
                        // UsouReserva is true only when the model that answered is the reserve and
                        // its name differs from the principal's.
                        return new ResultadoIa { Texto = descricao, Modelo = modelo, UsouReserva = modelo != cfg.ModeloPrincipal };
                    }
                }
                catch (Exception erro) { ultimo = erro is OperationCanceledException ? new TimeoutException("o tempo limite acabou") : erro; UltimoProblema = ultimo.Message; }
            }
            // Reached only when every installed candidate failed. A cancellation has already been
            // turned into a timeout message, and the last error is rethrown.
            throw ultimo;
        }

        private static async Task<ResultadoIa> OnlineAsync(byte[] pixels, string pedido)
        {
            var cfg = App.Atual.Config;
            string chave = ChaveGemini.Ler();
            // With no stored key or no consent, the online backend counts as unavailable (null)
            // rather than failed.
            if (chave.Length == 0 || !IaOnline.GarantirConsentimento()) return null;
            // ModeloOnline is a comma-separated list tried in order. With the default value, the
            // first model runs and the second acts as its reserve.
            var modelos = (cfg.ModeloOnline ?? "").Split(',').Select(m => m.Trim()).Where(m => m.Length > 0).ToList();
            Exception ultimo = new InvalidOperationException("nenhum modelo on-line configurado");
            for (int i = 0; i < modelos.Count; i++)
            {
                try
                {
                    // An invalid key is rethrown at once, abandoning the remaining models. Any
                    // other error moves on to the next name.
                    string texto = await IaOnline.DescreverAsync(chave, modelos[i], pedido, pixels, cfg.TempoLimiteIa, CancellationToken.None);
                    return new ResultadoIa { Texto = texto, Online = true, Modelo = modelos[i], UsouReserva = i > 0 };
                }
                catch (IaOnline.ChaveInvalidaException) { throw; }
                catch (Exception erro) { ultimo = erro; }
            }
            // With an empty model list the loop never runs, and the preset "no online model
            // configured" error is thrown.
            throw ultimo;
        }

        /// <summary>Baixa os modelos escolhidos, informando o andamento (texto e porcentagem).</summary>
        public async Task InstalarComponentesAsync(List<string> modelos, Action<string, int> progresso, CancellationToken cancelamento)
        {
            foreach (string modelo in modelos)
            {
                var corpo = new Dictionary<string, object> { { "name", modelo }, { "stream", true } };
                var pedido = new HttpRequestMessage(HttpMethod.Post, Endereco + "/api/pull") { Content = new StringContent(json.Serialize(corpo), Encoding.UTF8, "application/json") };
                // ResponseHeadersRead lets the newline-delimited JSON progress lines be read as
                // they arrive, instead of after the whole download.
                using (var resposta = await http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, cancelamento))
                {
                    resposta.EnsureSuccessStatusCode();
                    using (var leitor = new StreamReader(await resposta.Content.ReadAsStreamAsync()))
                    {
                        string linha;
                        while ((linha = await leitor.ReadLineAsync()) != null)
                        {
                            // Cancellation is checked once for each received line.
                            cancelamento.ThrowIfCancellationRequested();
                            var d = json.DeserializeObject(linha) as Dictionary<string, object>;
                            if (d == null) continue;
                            // An error object in the stream stops the download with its message,
                            // and models after this one are not pulled.
                            if (d.ContainsKey("error")) throw new InvalidOperationException(Guia.Texto(d, "error"));
                            double total = Guia.Numero(d, "total"), feito = Guia.Numero(d, "completed");
                            // The percentage is completed times 100 divided by total, so 250 of
                            // 1000 gives 25. Lines whose total is not positive report -1.
                            progresso?.Invoke("Baixando " + modelo + ": " + Guia.Texto(d, "status"), total > 0 ? (int)(feito * 100 / total) : -1);
                        }
                    }
                }
            }
        }

        /// <summary>Apaga os arquivos da IA local instalados na pasta do usuário.</summary>
        public Task RemoverAsync()
        {
            return Task.Run(() =>
            {
                // The server is stopped first, because a running ollama.exe inside that folder
                // would keep its files in use while they are being deleted.
                PararServidor();
                if (Directory.Exists(Pastas.IaUsuario)) Directory.Delete(Pastas.IaUsuario, true);
            });
        }

        private void PararServidor()
        {
            // Only a process started by this instance is stopped; a server that was already
            // running is left alone. Errors from a process that has just exited are ignored.
            try { if (servidor != null && !servidor.HasExited) servidor.Kill(); } catch (Exception) { }
        }

        public void Dispose()
        {
            PararServidor();
            http.Dispose();
        }
    }
}
