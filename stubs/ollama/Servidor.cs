// Substituto do servidor Ollama (a IA local), que não há nestas máquinas. Um servidor HTTP pequeno
// em 127.0.0.1 que responde o que IaLocal pede: /api/tags (os modelos instalados), /api/pull (baixa
// um modelo: acrescenta-o à lista e informa o andamento, uma linha JSON por vez) e /api/generate
// (uma descrição calculada da imagem recebida: tamanho e cores principais).
// Uso: mono Ollama.exe [porta] [modelo...]   (padrão: 11434, sem modelos)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ollama
{
    public sealed class Servidor : IDisposable
    {
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly HttpListener ouvinte = new HttpListener();
        private readonly List<string> modelos = new List<string>();

        public Servidor(int porta, IEnumerable<string> instalados)
        {
            modelos.AddRange(instalados.Select(Nome));
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            ouvinte.Start();
            new Thread(Ouvir) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 11434;
            using (new Servidor(porta, args.Skip(1)))
            {
                Console.WriteLine("Ollama substituto em http://127.0.0.1:" + porta + "/ (Enter encerra)");
                Console.ReadLine();
            }
        }

        private static string Nome(string modelo) { return modelo.Contains(":") ? modelo : modelo + ":latest"; }

        private void Ouvir()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext c;
                try { c = ouvinte.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Atender(c));
            }
        }

        private void Atender(HttpListenerContext c)
        {
            try
            {
                string caminho = c.Request.Url.AbsolutePath;
                var pedido = new Dictionary<string, object>();
                if (c.Request.HttpMethod == "POST")
                    using (var leitor = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                        pedido = json.DeserializeObject(leitor.ReadToEnd()) as Dictionary<string, object> ?? pedido;
                // Each listed model carries only name and model, while Ollama's own list also
                // reports size, digest and modification time.
                if (caminho == "/api/tags")
                    lock (modelos) Responder(c, 200, new { models = modelos.Select(m => new { name = m, model = m }).ToArray() });
                else if (caminho == "/api/pull") Baixar(c, Nome(Convert.ToString(pedido.ContainsKey("name") ? pedido["name"] : pedido["model"])));
                else if (caminho == "/api/generate") Gerar(c, pedido);
                else Responder(c, 404, new { error = "não encontrado" });
            }
            catch (Exception erro) { try { Responder(c, 500, new { error = erro.Message }); } catch (Exception) { } }
        }

        /// <summary>
        /// Fetches nothing: after the manifest line it sends five progress lines for a fixed total
        /// of 4096 bytes (completed 0, 1024, 2048, 3072, 4096), a tenth of a second apart, then
        /// records the name, whereas Ollama downloads the model's layers and reports their real
        /// sizes.
        /// </summary>
        private void Baixar(HttpListenerContext c, string modelo)
        {
            c.Response.ContentType = "application/x-ndjson";
            c.Response.SendChunked = true;
            using (var saida = new StreamWriter(c.Response.OutputStream, new UTF8Encoding(false)))
            {
                const long total = 4096;
                saida.WriteLine(json.Serialize(new { status = "pulling manifest" }));
                for (long feito = 0; feito <= total; feito += 1024)
                {
                    saida.WriteLine(json.Serialize(new { status = "pulling " + modelo, total, completed = feito }));
                    saida.Flush();
                    Thread.Sleep(100);
                }
                lock (modelos) if (!modelos.Contains(modelo)) modelos.Add(modelo);
                saida.WriteLine(json.Serialize(new { status = "success" }));
            }
        }

        /// <summary>
        /// Runs no model and reads neither the prompt nor the stream flag: the reply is one JSON
        /// object holding Descrever's size and colour summary of the first image, whereas Ollama
        /// generates text from the prompt and streams it line by line unless told not to.
        /// </summary>
        private void Gerar(HttpListenerContext c, Dictionary<string, object> pedido)
        {
            string modelo = Nome(Convert.ToString(pedido["model"]));
            lock (modelos)
                if (!modelos.Contains(modelo)) { Responder(c, 404, new { error = "model '" + modelo + "' not found" }); return; }
            var imagens = pedido.ContainsKey("images") ? pedido["images"] as object[] : null;
            if (imagens == null || imagens.Length == 0) { Responder(c, 400, new { error = "nenhuma imagem recebida" }); return; }
            string descricao;
            using (var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(Convert.ToString(imagens[0])))))
                descricao = Descrever(bmp);
            Responder(c, 200, new { model = modelo, response = descricao, done = true });
        }

        private static readonly KeyValuePair<string, Color>[] cores =
        {
            new KeyValuePair<string, Color>("preto", Color.Black), new KeyValuePair<string, Color>("branco", Color.White),
            new KeyValuePair<string, Color>("cinza", Color.Gray), new KeyValuePair<string, Color>("vermelho", Color.Red),
            new KeyValuePair<string, Color>("verde", Color.Green), new KeyValuePair<string, Color>("azul", Color.Blue),
            new KeyValuePair<string, Color>("amarelo", Color.Yellow), new KeyValuePair<string, Color>("laranja", Color.Orange),
            new KeyValuePair<string, Color>("roxo", Color.Purple), new KeyValuePair<string, Color>("rosa", Color.Pink),
            new KeyValuePair<string, Color>("marrom", Color.SaddleBrown), new KeyValuePair<string, Color>("azul-claro", Color.LightBlue),
        };

        /// <summary>Tamanho da imagem e as cores mais presentes, cada uma com a sua parte.</summary>
        public static string Descrever(Bitmap bmp)
        {
            var contagem = new Dictionary<string, int>();
            int passo = Math.Max(1, Math.Max(bmp.Width, bmp.Height) / 200), amostras = 0;
            for (int y = 0; y < bmp.Height; y += passo)
                for (int x = 0; x < bmp.Width; x += passo)
                {
                    Color p = bmp.GetPixel(x, y);
                    string nome = cores.OrderBy(k => Math.Pow(k.Value.R - p.R, 2) + Math.Pow(k.Value.G - p.G, 2) + Math.Pow(k.Value.B - p.B, 2)).First().Key;
                    contagem[nome] = (contagem.TryGetValue(nome, out int n) ? n : 0) + 1;
                    amostras++;
                }
            var principais = contagem.OrderByDescending(k => k.Value).Take(3).Where(k => k.Value * 20 >= amostras)
                .Select(k => k.Key + " (" + k.Value * 100 / amostras + "%)");
            return "Imagem de " + bmp.Width + " por " + bmp.Height + " pixels. Cores principais: " + string.Join(", ", principais) + ".";
        }

        private static void Responder(HttpListenerContext c, int status, object corpo)
        {
            byte[] dados = Encoding.UTF8.GetBytes(json.Serialize(corpo));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = dados.Length;
            c.Response.OutputStream.Write(dados, 0, dados.Length);
            c.Response.Close();
        }

        public void Dispose() { ouvinte.Close(); }
    }
}
