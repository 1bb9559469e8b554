/*
 * Stores the Gemini API key encrypted with Windows data protection for the current user, lists the
 * flash models a key can use, asks once for consent to upload, and sends a prompt with a PNG to
 * the REST generateContent endpoint. ChaveGemini reads and writes only the in-memory
 * configuration, and IaOnline takes the key as a plain string argument. DescreverAsync sorts
 * failures into three kinds: ChaveInvalidaException when a new key is needed,
 * ModeloInexistenteException when another model from ModelosDisponiveisAsync can be tried with the
 * same key, and InvalidOperationException for everything else. The private helpers read the
 * loosely typed dictionaries that JavaScriptSerializer produces, returning null or empty instead
 * of throwing when a level is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WebAccess {
    // Chave da API do Google Gemini, guardada cifrada com a conta do Windows.
    // Ninguém mais (nem outro usuário desta máquina) consegue ler o texto salvo.
    internal static class ChaveGemini {
        /// <summary>
        /// Protect and Unprotect must use these same bytes; if they change, every stored key stops
        /// decrypting and Ler returns empty.
        /// </summary>
        private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("WebAccess.Gemini.v1");

        /// <summary>
        /// Decrypts the Base64 value from the configuration. It returns empty when nothing is
        /// stored and also when decoding or decryption fails, for example for settings made under
        /// another Windows account, so callers see "not configured" instead of an exception.
        /// </summary>
        public static string Ler() {
            try {
                string cifrada = App.Atual.Config.ChaveGeminiProtegida;
                if (string.IsNullOrEmpty(cifrada)) return "";
                byte[] texto = ProtectedData.Unprotect(Convert.FromBase64String(cifrada), Entropia, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(texto);
            } catch (Exception) {
                return "";
            }
        }

        /// <summary>
        /// Trims the input, and a null or blank key clears the stored value. Only the configuration
        /// object is changed; this method does not call SalvarConfiguracoes.
        /// </summary>
        public static void Gravar(string chave) {
            chave = (chave ?? "").Trim();
            if (chave.Length == 0) {
                App.Atual.Config.ChaveGeminiProtegida = "";
            } else {
                byte[] cifrada = ProtectedData.Protect(Encoding.UTF8.GetBytes(chave), Entropia, DataProtectionScope.CurrentUser);
                App.Atual.Config.ChaveGeminiProtegida = Convert.ToBase64String(cifrada);
            }
        }

        /// <summary>
        /// Decrypts again on every read, so it reflects the current stored value.
        /// </summary>
        public static bool Configurada { get { return Ler().Length > 0; } }
    }

    // Descrição de imagens com o Google Gemini (API REST).
    internal static class IaOnline {
        /// <summary>
        /// The limit is raised because the request carries the whole PNG as Base64, which can
        /// exceed the serializer's default maximum length.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public const string PaginaChave = "https://aistudio.google.com/apikey";

        // A chave digitada pode estar errada (HTTP 401/403 ou erro que cite a chave). Já limite
        // diário ou falha temporária não são esta exceção: aí basta mudar de modelo ou tentar de novo.
        public sealed class ChaveInvalidaException : Exception {
            /// <summary>
            /// Raised by DescreverAsync for 401, 403, or any explanation from ExplicarErro that
            /// mentions "chave".
            /// </summary>
            public ChaveInvalidaException(string mensagem) : base(mensagem) { }
        }

        // O modelo configurado não existe mais (descontinuado): dá para usar outro modelo
        // com a mesma chave, em vez de pedir uma chave nova.
        public sealed class ModeloInexistenteException : Exception {
            /// <summary>
            /// Raised by DescreverAsync for 404 or an error message saying the model is not found,
            /// deprecated or no longer available.
            /// </summary>
            public ModeloInexistenteException(string mensagem) : base(mensagem) { }
        }

        // Consulta os modelos disponíveis na chave (gemini-*-flash), do mais novo ao mais
        // antigo. Usa o cabeçalho x-goog-api-key em vez de pôr a chave na URL.
        public static async Task<List<string>> ModelosDisponiveisAsync(string chave, CancellationToken cancelamento) {
            // Any non-success HTTP status returns the empty list. Network failures, the 30-second
            // timeout and cancellation still surface as exceptions from SendAsync.
            List<string> nomes = new List<string>();
            using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) }) {
                // Only this one response of up to 200 models is read.
                using (HttpRequestMessage pedido = new HttpRequestMessage(HttpMethod.Get, "https://generativelanguage.googleapis.com/v1beta/models?pageSize=200")) {
                    pedido.Headers.Add("x-goog-api-key", chave);
                    using (HttpResponseMessage resposta = await http.SendAsync(pedido, cancelamento)) {
                        if (!resposta.IsSuccessStatusCode) return nomes;
                        string corpo = await resposta.Content.ReadAsStringAsync();
                        Dictionary<string, object> raiz = json.DeserializeObject(corpo) as Dictionary<string, object>;
                        object[] modelos = raiz != null && raiz.ContainsKey("models") ? raiz["models"] as object[] : null;
                        if (modelos == null) return nomes;
                        foreach (Dictionary<string, object> m in modelos.OfType<Dictionary<string, object>>()) {
                            string nome = Convert.ToString(m.ContainsKey("name") ? m["name"] : "");
                            // Strips the "models/" prefix (7 characters), so
                            // "models/gemini-2.0-flash" becomes "gemini-2.0-flash", the form that
                            // DescreverAsync puts back into its URL.
                            if (nome.StartsWith("models/", StringComparison.Ordinal)) nome = nome.Substring(7);
                            object[] metodos = m.ContainsKey("supportedGenerationMethods") ? m["supportedGenerationMethods"] as object[] : null;
                            // Skips models that do not offer generateContent, because that is the
                            // only method DescreverAsync calls.
                            if (metodos == null || !metodos.Any(x => Convert.ToString(x) == "generateContent")) continue;
                            string n = nome.ToLowerInvariant();
                            // Matching is done on a lowercased copy, but the original spelling is
                            // what gets added to the list.
                            if (!n.StartsWith("gemini-") || n.IndexOf("flash", StringComparison.Ordinal) < 0) continue;
                            // Fica de fora o que não descreve imagem com o que este programa envia
                            // (geração de imagem, voz, áudio, thinking, embedding, omni, robotics).
                            string[] proibidos = { "image", "tts", "live", "audio", "embedding", "omni", "robotics", "transcribe", "computer-use", "thinking" };
                            if (proibidos.Any(x => n.Contains(x))) continue;
                            nomes.Add(nome);
                        }
                    }
                }
            }
            // The sort is stable. Names containing "preview" or "exp" go after all others, then
            // higher version numbers come first, then non-lite before lite. A name with no
            // parsable version counts as 0. For example, gemini-2.0-flash, gemini-2.5-flash-lite,
            // gemini-3.0-flash-preview and gemini-2.5-flash sort as 2.5-flash, 2.5-flash-lite,
            // 2.0-flash, 3.0-flash-preview.
            return nomes.Distinct()
                .OrderBy(n => n.Contains("preview") || n.Contains("exp") ? 1 : 0)
                .ThenByDescending(n => { Match mm = Regex.Match(n, @"gemini-(\d+(?:\.\d+)?)"); double v; return mm.Success && double.TryParse(mm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0; })
                .ThenBy(n => n.Contains("lite") ? 1 : 0).ToList();
        }

        // Pergunta única: aceita autorizar ou cancela o envio da imagem (ou da captura) ao Google.
        public static bool GarantirConsentimento() {
            // Once ConsentimentoOnline is true, no question is shown again. Any answer other than
            // Yes, including closing the dialog, returns false and leaves the flag unset, so the
            // question comes back next time.
            Configuracoes config = App.Atual.Config;
            if (config.ConsentimentoOnline) return true;
            if (Dialogos.Perguntar(App.Atual.JanelaAtiva,
                    "Para descrever com a IA on-line, a imagem (ou a captura da área visível da página) será enviada ao Google Gemini.\r\n\r\nNo uso gratuito, o Google pode guardar e usar esse conteúdo para melhorar seus produtos. Evite descrever páginas com dados pessoais, bancários ou sigilosos; para elas, prefira a IA local, que não envia nada.\r\n\r\nAutorizar o envio de imagens ao Google daqui em diante? Você pode mudar isso em Configurações, Acessibilidade.",
                    "Descrição on-line") != DialogResult.Yes) return false;
            // Saves at once, so the consent survives a restart.
            config.ConsentimentoOnline = true;
            App.Atual.SalvarConfiguracoes();
            return true;
        }

        // Envia um prompt com uma imagem (PNG) e devolve o texto da resposta.
        public static async Task<string> DescreverAsync(string chave, string modelo, string pedido, byte[] png, int segundos, CancellationToken cancelamento) {
            // Builds a single user turn with two parts, the prompt text followed by the inline
            // PNG, and sets a low temperature of 0.2.
            Dictionary<string, object> corpo = new Dictionary<string, object> {
                { "contents", new object[] { new Dictionary<string, object> {
                    { "role", "user" },
                    { "parts", new object[] { new Dictionary<string, object> { { "text", pedido } },
                        new Dictionary<string, object> { { "inline_data", new Dictionary<string, object> { { "mime_type", "image/png" }, { "data", Convert.ToBase64String(png) } } } } } } } } },
                { "generationConfig", new Dictionary<string, object> { { "temperature", 0.2 } } }
            };
            // The model name is escaped so that characters in it cannot change the request path.
            string url = "https://generativelanguage.googleapis.com/v1beta/models/" + Uri.EscapeDataString(modelo) + ":generateContent";
            // The client itself has no timeout. Instead, the linked token source ends the request
            // either when the caller cancels or when the deadline passes.
            using (HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(cancelamento))
            using (HttpRequestMessage pedidoHttp = new HttpRequestMessage(HttpMethod.Post, url)) {
                // The deadline is capped at 120 seconds, so segundos = 300 gives 120. A value of 0
                // cancels at once, so callers must pass a positive number.
                limite.CancelAfter(TimeSpan.FromSeconds(Math.Min(segundos, 120)));
                pedidoHttp.Headers.Add("x-goog-api-key", chave);
                pedidoHttp.Content = new StringContent(json.Serialize(corpo), Encoding.UTF8, "application/json");
                using (HttpResponseMessage resposta = await http.SendAsync(pedidoHttp, limite.Token)) {
                    string resultado = await resposta.Content.ReadAsStringAsync();
                    Dictionary<string, object> dados = null;
                    // The body is parsed before the status is checked so that error responses can
                    // supply their message. A body that is not JSON leaves dados null.
                    try { dados = json.DeserializeObject(resultado) as Dictionary<string, object>; } catch (Exception) { }
                    if (!resposta.IsSuccessStatusCode) {
                        string explicacao = ExplicarErro(resposta.StatusCode, dados);
                        int codigo = (int)resposta.StatusCode;
                        // The key test comes first. For example, a 400 whose message mentions "API
                        // key" is explained as an invalid key, which contains "chave", so it
                        // becomes ChaveInvalidaException and not a model error.
                        if (codigo == 401 || codigo == 403 || explicacao.IndexOf("chave", StringComparison.Ordinal) >= 0)
                            throw new ChaveInvalidaException(explicacao);
                        Dictionary<string, object> err = Objeto(dados, "error");
                        string msg = err != null && err.ContainsKey("message") ? Convert.ToString(err["message"]) : "";
                        if (codigo == 404 || msg.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0
                            || msg.IndexOf("no longer available", StringComparison.OrdinalIgnoreCase) >= 0
                            || msg.IndexOf("deprecated", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new ModeloInexistenteException("o modelo " + modelo + " não existe mais no Google");
                        // Every other failure, such as 429 or a 5xx status, carries the
                        // explanation from ExplicarErro.
                        throw new InvalidOperationException(explicacao);
                    }
                    string texto = ExtrairTexto(dados);
                    // A success with no text means either a blocked prompt (promptFeedback has
                    // blockReason) or an empty answer, and the two get different messages.
                    if (texto.Length == 0) {
                        Dictionary<string, object> bloqueio = Objeto(dados, "promptFeedback");
                        if (bloqueio != null && bloqueio.ContainsKey("blockReason")) throw new InvalidOperationException("o Google recusou descrever este conteúdo");
                        throw new InvalidOperationException("o Google não devolveu texto");
                    }
                    return texto;
                }
            }
        }

        /// <summary>
        /// Reads only the first candidate and joins its text parts with newlines. Parts marked
        /// thought=true are left out, and the result is empty whenever any level is missing.
        /// </summary>
        private static string ExtrairTexto(Dictionary<string, object> d) {
            object[] candidatos = d != null && d.ContainsKey("candidates") ? d["candidates"] as object[] : null;
            if (candidatos == null || candidatos.Length == 0) return "";
            Dictionary<string, object> conteudo = Objeto(candidatos[0] as Dictionary<string, object>, "content");
            object[] partes = conteudo != null && conteudo.ContainsKey("parts") ? conteudo["parts"] as object[] : null;
            if (partes == null) return "";
            return string.Join("\n", partes.OfType<Dictionary<string, object>>()
                .Where(p => p.ContainsKey("text") && !(p.ContainsKey("thought") && p["thought"] is bool && (bool)p["thought"]))
                .Select(p => Convert.ToString(p["text"]))).Trim();
        }

        /// <summary>
        /// Returns null both when the key is absent and when its value is not a JSON object.
        /// </summary>
        private static Dictionary<string, object> Objeto(Dictionary<string, object> d, string chave) {
            return d != null && d.ContainsKey(chave) ? d[chave] as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Checks run in order, so a 400 about the API key is handled before the generic fallback.
        /// For example, a 400 with message "Invalid argument" yields "erro 400 (Invalid argument)".
        /// </summary>
        private static string ExplicarErro(HttpStatusCode codigo, Dictionary<string, object> d) {
            Dictionary<string, object> erro = Objeto(d, "error");
            string msg = erro != null && erro.ContainsKey("message") ? Convert.ToString(erro["message"]) : "";
            int c = (int)codigo;
            if (c == 429) return "o limite gratuito do Google para este modelo foi atingido";
            if (c == 400 && msg.IndexOf("API key", StringComparison.OrdinalIgnoreCase) >= 0) return "a chave do Google Gemini não é válida";
            if (c == 401 || c == 403) return "a chave do Google Gemini foi recusada";
            if (c == 404) return "o modelo on-line não foi encontrado; confira o nome nas configurações";
            if (c >= 500) return "o serviço do Google está indisponível no momento";
            return "erro " + c + (msg.Length > 0 ? " (" + msg + ")" : "");
        }
    }
}
