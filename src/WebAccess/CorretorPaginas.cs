using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using CorretorOrtografico;

namespace WebAccess
{
    /// <summary>
    /// O corretor ortográfico do programa: confere as palavras digitadas nos campos das páginas e
    /// nos campos do próprio programa, oferece sugestões e guarda o dicionário do usuário.
    /// </summary>
    internal static class CorretorPaginas
    {
        private static SpellCheckOptions opcoes;
        private static WindowsSpeller dicionario;
        private static SpellChecker corretor;

        private static SpellChecker Corretor
        {
            get
            {
                if (corretor == null)
                {
                    opcoes = new SpellCheckOptions();
                    opcoes.Notification += (texto, importante) => App.Atual.Anunciar(texto, importante);
                    dicionario = new WindowsSpeller();
                    corretor = new SpellChecker(opcoes, dicionario, Pastas.Arquivo("dicionario.txt"));
                }
                // Turned on and off with the settings, read at every use.
                opcoes.Enabled = App.Atual.Config.CorretorOrtografico && (!NvdaAtivo || App.Atual.Config.CorretorComNvda);
                return corretor;
            }
        }

        public static bool NvdaAtivo
        {
            get { try { return Process.GetProcessesByName("nvda").Length > 0; } catch (Exception) { return false; } }
        }

        /// <summary>Há um dicionário de português para conferir.</summary>
        public static bool Disponivel { get { return Corretor != null && dicionario.Available; } }

        public static bool Ligado { get { return Corretor.Available; } }

        /// <summary>Liga a conferência ao campo de texto do programa, com as sugestões no menu dele.</summary>
        public static void Anexar(TextBoxBase campo) { Corretor.Attach(campo); }

        /// <summary>Palavra terminada num campo da página: avisa quando está errada.</summary>
        public static void PalavraDigitada(string palavra)
        {
            palavra = (palavra ?? "").Trim();
            if (Ligado && Corretor.IsMisspelled(palavra)) App.Atual.Anunciar("Erro de ortografia: " + palavra + ".", false);
        }

        /// <summary>A palavra do texto na posição do cursor, se estiver errada.</summary>
        public static SpellingWord PalavraErrada(string texto, int posicao)
        {
            var palavra = SpellingText.WordAt(texto ?? "", posicao, false);
            return palavra != null && Corretor.IsMisspelled(palavra.Value) ? palavra : null;
        }

        public static string[] Sugestoes(string palavra) { return Corretor.Suggestions(palavra).Take(8).ToArray(); }

        public static void Adicionar(string palavra) { Corretor.AddWord(palavra); }

        public static void Ignorar(string palavra) { Corretor.Ignore(palavra); }
    }
}
