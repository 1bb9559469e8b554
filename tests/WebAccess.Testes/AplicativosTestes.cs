/*
 * Checks the web-app installer against the test data folders: an app installed from a tab is saved
 * in the settings, with shortcut files that launch it by id, and removing it takes both away; it
 * also checks which addresses count as the app's site.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace WebAccess.Testes
{
    public class AplicativosTestes
    {
        public AplicativosTestes() { Ambiente.Preparar(); }

        [Fact]
        public async Task InstalarGuardaOAplicativoEOsAtalhos_ERemoverTiraTudo()
        {
            using (var guia = new Guia(null, false))
            {
                // The address a tab gets from the engine once a page has loaded (nothing answers on port 1).
                typeof(Guia).GetProperty("Endereco").SetValue(guia, "http://127.0.0.1:1/loja");
                // The name comes back trimmed of the spaces given here.
                var app = await InstaladorAplicativos.InstalarAsync(guia, " Loja ", true, true);
                Assert.Equal("Loja", app.Nome);
                Assert.Equal(2, app.Atalhos.Count);
                Assert.All(app.Atalhos, a => Assert.Contains("--app=" + app.Id, File.ReadAllText(a)));
                // A fresh storage object reads the settings file, so the check proves the app
                // reached disk.
                var lidas = new ArmazenamentoConfiguracoes();
                lidas.Carregar();
                Assert.Contains(lidas.Atual.Aplicativos, a => a.Id == app.Id && a.Url == "http://127.0.0.1:1/loja");

                InstaladorAplicativos.Remover(app);
                lidas.Carregar();
                Assert.DoesNotContain(lidas.Atual.Aplicativos, a => a.Id == app.Id);
                Assert.All(app.Atalhos, a => Assert.False(File.Exists(a)));
            }
        }

        [Fact]
        public void PertenceAoSiteAceitaSubdominiosEWww()
        {
            var app = new AplicativoWeb { Url = "https://www.exemplo.com/inicio" };
            // The www prefix and subdomains count as the same site, a host that only ends the same
            // way does not, and an empty address does not match.
            Assert.True(app.PertenceAoSite("https://exemplo.com/outra"));
            Assert.True(app.PertenceAoSite("https://m.exemplo.com/"));
            Assert.False(app.PertenceAoSite("https://outroexemplo.com/"));
            Assert.False(app.PertenceAoSite(""));
        }
    }
}
