using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace WebAccess
{
    internal static class PaginasInternas
    {
        /// <summary>
        /// Returns quietly when the source folder is absent. Any exception ends the loop and is
        /// only logged, so files already written remain.
        /// </summary>
        public static void Gerar()
        {
            try
            {
                string origem = Pastas.PaginasOriginais;
                string destino = Pastas.PaginasGeradas;
                if (!Directory.Exists(origem)) return;
                foreach (string arquivo in Directory.GetFiles(origem))
                {
                    string saida = Path.Combine(destino, Path.GetFileName(arquivo));
                    // Only .html files, matched case-insensitively, are rewritten. Other files are
                    // copied as they are and overwrite older outputs.
                    if (arquivo.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                    {
                        string html = File.ReadAllText(arquivo, Encoding.UTF8);
                        html = html.Replace("<!--ATALHOS-->", TabelaAtalhos())
                                   .Replace("{{VERSAO}}", Application.ProductVersion);
                        // Written as UTF-8 without a byte order mark.
                        File.WriteAllText(saida, html, new UTF8Encoding(false));
                    }
                    else
                    {
                        File.Copy(arquivo, saida, true);
                    }
                }
            }
            catch (Exception erro) { App.RegistrarErro(erro); }
        }

        /// <summary>
        /// Every text passes through Html before insertion, and each table gets a caption and
        /// column headers with scope.
        /// </summary>
        private static string TabelaAtalhos()
        {
            StringBuilder html = new StringBuilder();
            html.AppendLine("<h3 id=\"atalhos-fala\">Fala nativa e ajuda guiada</h3>");
            html.AppendLine("<table><caption>Teclas de acessibilidade</caption><thead><tr><th scope=\"col\">Tecla</th><th scope=\"col\">Função</th></tr></thead><tbody>");
            string[,] fixos = {
                { "F2", "Liga ou desliga a fala nativa." },
                { "F4", "Liga ou desliga a ajuda guiada." },
                { "Ctrl", "Interrompe a leitura e cancela a orientação pendente." },
                { "Insert+Ctrl+Seta esquerda ou direita", "Escolhe o ajuste da fala: voz, velocidade ou tonalidade." },
                { "Insert+Ctrl+Seta para cima ou para baixo", "Muda o valor do ajuste escolhido." },
                { "Insert+B", "Na página, lê o resumo; nas janelas, lê a janela inteira." },
                { "Insert+Seta para baixo", "Lê a partir do cursor." },
                { "Insert+T", "Lê o título e o endereço da página." },
                { "Insert+F7", "Lista de elementos da página (com a fala nativa; com o NVDA ou o JAWS, é a lista do leitor de telas)." },
                { "Ctrl+F6", "Liga ou desliga a leitura das legendas dos vídeos." },
                { "F6 e Shift+F6", "Percorrem a barra de endereço, a barra de favoritos e a página." },
                { "Insert+Espaço", "Na página, alterna entre o modo de navegação (letras navegam) e o modo de edição (teclas vão para o campo)." },
                { "Ctrl+Alt+Shift+D", "Descreve a imagem em foco ou a página visível com inteligência artificial (local ou on-line)." },
                { "F12", "Treinamento de teclas de atalho." },
            };
            for (int i = 0; i < fixos.GetLength(0); i++)
                html.AppendLine("<tr><td><kbd>" + Html(fixos[i, 0]) + "</kbd></td><td>" + Html(fixos[i, 1]) + "</td></tr>");
            html.AppendLine("</tbody></table>");

            // Os configuráveis, agrupados por categoria.
            foreach (var grupo in Catalogo.Todos.Where(c => c.TeclaExibida.Length > 0).GroupBy(c => c.Categoria))
            {
                html.AppendLine("<h3>" + Html(grupo.Key) + "</h3>");
                html.AppendLine("<table><caption>Atalhos de " + Html(grupo.Key.ToLowerInvariant()) + "</caption><thead><tr><th scope=\"col\">Tecla</th><th scope=\"col\">Função</th></tr></thead><tbody>");
                foreach (Comando comando in grupo)
                {
                    // Joins the displayed key with the names of every key after the first in
                    // Teclas, dropping repeats. For example, TeclaExibida "Ctrl+L" and a second
                    // key named "Alt+D" give "Ctrl+L ou Alt+D".
                    string teclaExibida = string.Join(" ou ", new[] { comando.TeclaExibida }
                        .Concat(comando.Teclas.Skip(1).Select(NomesTeclas.Nome)).Distinct().ToArray());
                    html.AppendLine("<tr><td><kbd>" + Html(teclaExibida) + "</kbd></td><td><strong>"
                        + Html(comando.Nome) + ".</strong> " + Html(comando.Descricao) + "</td></tr>");
                }
                html.AppendLine("</tbody></table>");
            }
            return html.ToString();
        }

        private static string Html(string texto)
        {
            // A null text becomes an empty string before encoding.
            return WebUtility.HtmlEncode(texto ?? "");
        }
    }
}
