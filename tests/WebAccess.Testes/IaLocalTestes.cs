/*
 * Runs IaLocal against the substitute Ollama server on a free local port: a description with only
 * the reserve model installed, a download that reports progress and then becomes the model used, a
 * server that does not answer, and model-name matching with an implicit latest tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WebAccess.Testes
{
    public class IaLocalTestes
    {
        public IaLocalTestes() { Ambiente.Preparar(); }

        /// <summary>
        /// Port 0 lets the system choose a free port; the listener is stopped at once so the server
        /// can bind it.
        /// </summary>
        private static int PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        private static byte[] ImagemVermelha()
        {
            using (var bmp = new Bitmap(40, 20))
            using (var g = Graphics.FromImage(bmp))
            using (var saida = new MemoryStream())
            {
                g.Clear(Color.Red);
                bmp.Save(saida, ImageFormat.Png);
                return saida.ToArray();
            }
        }

        [Fact]
        public async Task DescreveComOModeloInstalado_UsaOReserva_EBaixaModelo()
        {
            int porta = PortaLivre();
            Environment.SetEnvironmentVariable("OLLAMA_HOST", "127.0.0.1:" + porta);
            var cfg = App.Atual.Config;
            // Only the reserve model is installed at first, so the first description must fall
            // back to it.
            using (new Ollama.Servidor(porta, new[] { cfg.ModeloReserva }))
            using (var ia = new IaLocal())
            {
                Assert.True(ia.Instalada);
                var r = await ia.DescreverAsync(ImagemVermelha(), true, "");
                Assert.Contains("40 por 20", r.Texto);
                Assert.Contains("vermelho", r.Texto);
                Assert.Equal(cfg.ModeloReserva, r.Modelo);
                Assert.True(r.UsouReserva);

                var andamento = new List<int>();
                // Installing the main model through /api/pull makes it the preferred one, so the
                // next description no longer uses the reserve.
                await ia.InstalarComponentesAsync(new List<string> { cfg.ModeloPrincipal }, (texto, p) => andamento.Add(p), CancellationToken.None);
                Assert.Contains(100, andamento);
                Assert.Contains(cfg.ModeloPrincipal, await ia.ModelosInstaladosAsync());
                r = await ia.DescreverAsync(ImagemVermelha(), true, "");
                Assert.Equal(cfg.ModeloPrincipal, r.Modelo);
                Assert.False(r.UsouReserva);
            }
        }

        [Fact]
        public async Task ServidorQueNaoRespondeDaUltimoProblemaSemFalhar()
        {
            // A free port with nothing listening, so the request fails and the result must say so
            // instead of throwing.
            Environment.SetEnvironmentVariable("OLLAMA_HOST", "127.0.0.1:" + PortaLivre());
            using (var ia = new IaLocal())
            {
                var r = await ia.DescreverAsync(ImagemVermelha(), false, "");
                Assert.True(r.SemIa);
                Assert.NotNull(ia.UltimoProblema);
                Assert.Contains("não respondeu", r.Texto);
            }
        }

        [Fact]
        public void ContemModeloAceitaOMarcadorLatestImplicito()
        {
            // Matching ignores case and treats a name without a tag as :latest, but a different
            // tag does not match.
            Assert.True(IaLocal.ContemModelo(new[] { "gemma3:latest" }, "Gemma3"));
            Assert.True(IaLocal.ContemModelo(new[] { "llava" }, "llava:latest"));
            Assert.False(IaLocal.ContemModelo(new[] { "gemma3:latest" }, "gemma3:4b"));
        }
    }
}
