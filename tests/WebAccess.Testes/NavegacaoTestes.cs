/*
 * Checks that bookmarks and history survive a save and a fresh load, together with the lookups
 * they feed, and that profiles laid out like Chrome's and Firefox's are detected and imported. The
 * import test writes a Chrome Bookmarks JSON file and small SQLite databases in the profile
 * folders, then reads them back through the importer.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace WebAccess.Testes
{
    public class NavegacaoTestes
    {
        public NavegacaoTestes() { Ambiente.Preparar(); }

        [Fact]
        public void FavoritosEHistoricoSobrevivem_EVisitaESugerida()
        {
            var dados = new DadosNavegacao();
            dados.Favoritos.Barra.Itens.Add(Favorito.NovoLink("Exemplo", "https://exemplo.com/"));
            var pasta = Favorito.NovaPasta("Notícias");
            pasta.Itens.Add(Favorito.NovoLink("Jornal", "https://jornal.com/"));
            dados.Favoritos.Outros.Itens.Add(pasta);
            dados.SalvarFavoritos();
            dados.RegistrarVisita("https://visitado.com/a#parte", "Visitado");
            // Internal pages are not kept in the history, so only the first visit remains below.
            dados.RegistrarVisita("https://webaccess.local/ajuda.html", "Ajuda");
            dados.SalvarHistorico();

            var lido = new DadosNavegacao();
            lido.Carregar();
            // Host case and the missing trailing slash do not stop the match.
            Assert.True(lido.EhFavorito("https://EXEMPLO.com"));
            Assert.Equal("Jornal", lido.Favoritos.Outros.Itens[0].Itens[0].Titulo);
            Assert.Single(lido.Historico.Itens);
            // The visited list drops the #fragment while address suggestions keep the full
            // address.
            Assert.Contains("https://visitado.com/a", lido.EnderecosVisitados());
            Assert.Contains("https://visitado.com/a#parte", lido.SugestoesEndereco());
            lido.RemoverFavorito(lido.EncontrarFavorito("https://jornal.com"));
            Assert.Empty(lido.Favoritos.Outros.Itens[0].Itens);
        }

        [Fact]
        public void ImportaDePerfilNoEstiloDoChromeEDoFirefox()
        {
            var app = Ambiente.Preparar();
            // A fresh data object on the shared App keeps bookmarks from other tests out of the
            // counts below.
            typeof(App).GetProperty("Dados").SetValue(app, new DadosNavegacao());
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string chrome = Path.Combine(local, "Google", "Chrome", "User Data", "Default");
            Directory.CreateDirectory(chrome);
            File.WriteAllText(Path.Combine(chrome, "Bookmarks"), "{\"roots\":{\"bookmark_bar\":{\"children\":[{\"type\":\"url\",\"name\":\"Ex\",\"url\":\"https://ex.com/\"},{\"type\":\"folder\",\"name\":\"P\",\"children\":[{\"type\":\"url\",\"name\":\"Y\",\"url\":\"https://y.com/\"}]}]},\"other\":{\"children\":[]}}}");
            // Chrome counts microseconds from 1601: 13300000000000000 is 13,300,000,000 seconds,
            // or 1,655,526,400 seconds after 1970, which falls in 2022 as checked below.
            Banco(Path.Combine(chrome, "History"), "CREATE TABLE urls (url TEXT, title TEXT, last_visit_time INTEGER); INSERT INTO urls VALUES ('https://h.com/', 'H', 13300000000000000);");
            string firefox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles", "abc.default");
            Directory.CreateDirectory(firefox);
            Banco(Path.Combine(firefox, "places.sqlite"),
                "CREATE TABLE moz_places (id INTEGER, url TEXT, title TEXT, last_visit_date INTEGER);" +
                "CREATE TABLE moz_bookmarks (id INTEGER, type INTEGER, fk INTEGER, parent INTEGER, position INTEGER, title TEXT, guid TEXT);" +
                "INSERT INTO moz_places VALUES (1, 'https://f.com/', 'F', 1700000000000000);" +
                "INSERT INTO moz_bookmarks VALUES (2, 2, NULL, 1, 0, 'toolbar', 'toolbar_____'), (3, 1, 1, 2, 0, 'F', 'x'), (4, 1, 1, 2, 1, 'F de novo', 'y');");

            var perfis = Importador.Detectar();
            var deChrome = perfis.Single(p => !p.Firefox);
            var deFirefox = perfis.Single(p => p.Firefox);
            Assert.Equal(2, Importador.ImportarFavoritos(deChrome));
            Assert.Equal(1, Importador.ImportarFavoritos(deFirefox));
            Assert.Equal(1, Importador.UltimosRepetidos);
            // Y from Chrome's folder P is listed after Ex, followed by Firefox's toolbar entry, so
            // links inside folders are included.
            Assert.Equal(new[] { "https://ex.com/", "https://y.com/", "https://f.com/" }, app.Dados.Favoritos.Barra.TodosOsLinks().Select(f => f.Url));
            Assert.Equal(1, JanelaImportar.ContarHistorico(deChrome, out var lidos));
            Assert.Equal(2022, lidos[0].Visita.Year);
            Assert.Equal("https://f.com/", Importador.LerHistorico(deFirefox)[0].Url);
        }

        private static void Banco(string arquivo, string sql)
        {
            using (var c = new SqliteConnection("Data Source=" + arquivo))
            {
                c.Open();
                using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
            }
            // Closing the pooled connections keeps the file from being held open while the
            // importer reads it.
            SqliteConnection.ClearAllPools();
        }
    }
}
