/*
 * Checks the core helpers against the test data folders: settings surviving a save and load, with
 * defaults from a damaged file, the address bar turning typed text into an address or a search,
 * internal and insecure address checks, and the effective update frequency.
 */
using System.IO;
using Xunit;

namespace WebAccess.Testes
{
    public class NucleoTestes
    {
        public NucleoTestes() { Ambiente.Preparar(); }

        [Fact]
        public void ConfiguracoesSobrevivemASalvarECarregar_EArquivoDanificadoDaOPadrao()
        {
            var armazenamento = new ArmazenamentoConfiguracoes();
            armazenamento.Atual.PaginaInicial = "https://exemplo.com/";
            armazenamento.Atual.Fala.Rate = 4;
            armazenamento.Atual.PermissoesSites.Add(new PermissaoSite { Origem = "https://a.com", Tipo = "camera", Permitido = true });
            armazenamento.Salvar();
            // A second storage reads from disk, so the values prove they were written.
            var lido = new ArmazenamentoConfiguracoes();
            lido.Carregar();
            Assert.Equal("https://exemplo.com/", lido.Atual.PaginaInicial);
            Assert.Equal(4, lido.Atual.Fala.Rate);
            Assert.True(lido.Atual.PermissoesSites[0].Permitido);

            File.WriteAllText(Pastas.Arquivo("configuracoes.json"), "{ quebrado");
            // A file that is not valid JSON loads as default settings rather than failing.
            lido.Carregar();
            Assert.Equal(new Configuracoes().PaginaInicial, lido.Atual.PaginaInicial);
        }

        /// <summary>
        /// A bare domain gets https, localhost with a port gets http, a given scheme is kept, and
        /// text with a space or a word ending in a dot goes to the search engine, with %20 for each
        /// space.
        /// </summary>
        [Theory]
        [InlineData("exemplo.com", "https://exemplo.com")]
        [InlineData("localhost:8080/a", "http://localhost:8080/a")]
        [InlineData("http://exemplo.com/x", "http://exemplo.com/x")]
        [InlineData("gatos pretos", "https://www.google.com/search?q=gatos%20pretos")]
        [InlineData("arquivo.", "https://www.google.com/search?q=arquivo.")]
        public void BarraDeEnderecoResolveEnderecoHostEPalavras(string digitado, string esperado)
        {
            Assert.Equal(esperado, Enderecos.Resolver(digitado, Buscadores.Modelos[0]));
        }

        [Fact]
        public void EnderecosInternosEInseguros()
        {
            Assert.True(Enderecos.Interno("https://webaccess.local/ajuda.html"));
            // A host that only starts with webaccess.local is not internal.
            Assert.False(Enderecos.Interno("https://webaccess.local.exemplo.com/"));
            Assert.True(Enderecos.Inseguro("http://exemplo.com/"));
            Assert.False(Enderecos.Inseguro("http://127.0.0.1:8080/"));
            Assert.False(Enderecos.Inseguro("https://exemplo.com/"));
            // The origin keeps scheme, host and port and drops path and query.
            Assert.Equal("https://exemplo.com:8443", Enderecos.Origem("https://exemplo.com:8443/a/b?c"));
        }

        [Fact]
        public void FrequenciaEfetivaSegueAVerificacaoLigada()
        {
            var c = new Configuracoes { FrequenciaAtualizacoes = 3 };
            Assert.Equal(3, c.FrequenciaAtualizacoesEfetiva());
            c.VerificarAtualizacoes = false;
            // Turning checks off makes the effective frequency 0 whatever the stored value.
            Assert.Equal(0, c.FrequenciaAtualizacoesEfetiva());
        }
    }
}
