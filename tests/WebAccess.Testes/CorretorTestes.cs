/*
 * Checks misspelling, suggestions and a file-backed personal dictionary, and how the word at the
 * caret is found at a field's edges.
 */
using System.IO;
using CorretorOrtografico;
using Xunit;

namespace WebAccess.Testes
{
    public class CorretorTestes
    {
        [Fact]
        public void PalavraErradaEAchadaECertaNao_ComSugestoes_EDicionarioDoUsuarioPersiste()
        {
            string dicionario = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "dicionario.txt");
            using (var corretor = new SpellChecker(new SpellCheckOptions(), null, dicionario))
            {
                Assert.True(corretor.Available);
                Assert.False(corretor.IsMisspelled("casa"));
                Assert.True(corretor.IsMisspelled("caza"));
                Assert.Contains("casa", corretor.Suggestions("caza"));
                Assert.True(corretor.AddWord("webaccessiano"));
            }
            // A new checker reading the same file must know the added word, which proves it was
            // stored on disk and not only in memory.
            using (var recarregado = new SpellChecker(new SpellCheckOptions(), null, dicionario))
                Assert.False(recarregado.IsMisspelled("webaccessiano"));
        }

        [Fact]
        public void EspacoNoInicioDoCampoNaoConfereAProximaPalavra()
        {
            // With the caret on a leading space no word is returned, but with the caret past a
            // trailing space the word before it is still found.
            Assert.Null(SpellingText.WordAt(" caza", 0, true));
            Assert.Equal("caza", SpellingText.WordAt("caza ", 5, true).Value);
        }
    }
}
