/*
 * Drives real windows without user input by finding their controls in the control tree: the
 * element list filtered by type and text, the emoji catalogue search, and the long-text window's
 * file reading.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WebAccess.Testes
{
    public class JanelasTestes
    {
        public JanelasTestes() { Ambiente.Preparar(); }

        /// <summary>
        /// Depth first: each control is returned before its own children, so controls inside panels
        /// are found too.
        /// </summary>
        private static IEnumerable<Control> Todos(Control pai)
        {
            foreach (Control c in pai.Controls)
            {
                yield return c;
                foreach (var filho in Todos(c)) yield return filho;
            }
        }

        [Fact]
        public void ListaDeElementosFiltraPeloTipoEPeloTextoEEscolheOPrimeiro()
        {
            var itens = new List<ItemElemento>
            {
                new ItemElemento { Id = 1, Tipo = "Links", Texto = "Início" },
                new ItemElemento { Id = 2, Tipo = "Títulos", Texto = "Notícias do dia", Nivel = 2 },
                new ItemElemento { Id = 3, Tipo = "Links", Texto = "Contato" },
            };
            using (var janela = new JanelaElementos(itens))
            {
                janela.Show();
                var lista = Todos(janela).OfType<ListBox>().Single();
                // Only the Links entries show at first, items 0 and 2, while the heading is left
                // out.
                Assert.Equal(new object[] { itens[0], itens[2] }, lista.Items.Cast<object>());
                // Typing "cont" leaves only "Contato", so the filter ignores case.
                Todos(janela).OfType<TextBox>().Single(t => t.AccessibleName == "Filtrar").Text = "cont";
                Assert.Equal(new object[] { itens[2] }, lista.Items.Cast<object>());
                Todos(janela).OfType<Button>().Single(b => b.Text == "&Ir para").PerformClick();
                Assert.Same(itens[2], janela.Escolhido);
                // A heading's text ends with its level.
                Assert.Equal("Notícias do dia, nível 2", itens[1].ToString());
            }
        }

        [Fact]
        public void BuscaDeEmojiPorPalavrasEmQualquerOrdemOuPorCategoria()
        {
            var catalogo = EmojiCatalog.Reload();
            Assert.Null(catalogo.LoadError);
            Assert.Equal("🐱", catalogo.Search("Rostos", "gato rosto").Single().Glyph);
            // A blank query gives entries of the chosen category only.
            Assert.All(catalogo.Search("Rostos", " "), e => Assert.Equal("Rostos", e.Category));
            Assert.Empty(catalogo.Search("Rostos", "inexistente"));
        }

        [Fact]
        public void ArquivoDeTextoQueFaltaDizOQueFazer()
        {
            Assert.Contains("não foi encontrado", JanelaTextoLongo.LerArquivo("nao-existe.txt"));
            Assert.StartsWith("Manual", JanelaTextoLongo.LerArquivo("manual.txt").TrimStart());
        }
    }
}
