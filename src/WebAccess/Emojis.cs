/*
 * Loads a tab-separated emoji list from the program folder into memory, filters it by category or
 * by words in the description, and hands the results to a chooser dialog. EmojiCatalog.Reload
 * builds a new catalog on each call and records a failure in LoadError instead of throwing.
 * EmojiDialog passes the catalog's categories to its base, answers the base's Itens requests from
 * the catalog, and keeps the chosen glyph and description when Escolher is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WebAccess
{
    /// <summary>Um emoji da lista: o caractere, a descrição e a categoria.</summary>
    internal sealed class Emoji
    {
        public string Glyph;
        public string Description;
        public string Category;
        public override string ToString() { return Glyph + " " + Description; }
    }

    /// <summary>A lista de emojis, lida de emojis.txt (categoria, emoji e descrição, separados por tabulação).</summary>
    internal sealed class EmojiCatalog
    {
        public List<Emoji> Items { get; } = new List<Emoji>();
        public string LoadError { get; private set; }
        public IEnumerable<string> Categories { get { return Items.Select(e => e.Category).Distinct(); } }

        public static EmojiCatalog Reload()
        {
            var catalogo = new EmojiCatalog();
            try
            {
                foreach (string linha in File.ReadAllLines(Path.Combine(Pastas.Programa, "emojis.txt"), Encoding.UTF8))
                {
                    var partes = linha.Split('\t');
                    // A line is skipped if it starts with # or does not have exactly three
                    // tab-separated fields. A description that itself contains a tab therefore
                    // drops the whole line.
                    if (partes.Length == 3 && !linha.StartsWith("#", StringComparison.Ordinal))
                        catalogo.Items.Add(new Emoji { Category = partes[0].Trim(), Glyph = partes[1].Trim(), Description = partes[2].Trim() });
                }
                // An empty result is reported through LoadError even though nothing threw, for
                // example when the file holds only # lines.
                if (catalogo.Items.Count == 0) catalogo.LoadError = "A lista de emojis está vazia.";
            }
            catch (Exception erro) { catalogo.LoadError = "Não foi possível ler a lista de emojis: " + erro.Message; }
            return catalogo;
        }

        /// <summary>Os emojis cuja descrição tem todas as palavras buscadas; sem busca, os da categoria.</summary>
        public List<Emoji> Search(string category, string text)
        {
            var palavras = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (palavras.Length == 0) return Items.Where(e => e.Category == category).ToList();
            // Every typed word must appear as a case-insensitive substring of the description. The
            // category argument is ignored in this branch, so a search covers all categories.
            return Items.Where(e => palavras.All(p => e.Description.IndexOf(p, StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();
        }
    }

    /// <summary>Escolher um emoji por categoria ou pelo nome (Ctrl+Alt+I).</summary>
    internal sealed class EmojiDialog : JanelaDeEscolha
    {
        private readonly EmojiCatalog catalogo;
        public string SelectedGlyph { get; private set; }
        public string SelectedDescription { get; private set; }

        public EmojiDialog(EmojiCatalog catalogo)
            : base("Inserir emoji", new[] { "&Categoria:", "&Buscar pelo nome:", "&Emojis:" }, "&Inserir", catalogo.Categories)
        {
            this.catalogo = catalogo;
            // Called only after catalogo is assigned, because the overridden Itens reads that
            // field.
            Preencher();
        }

        protected override IEnumerable<object> Itens(string categoria, string texto) { return catalogo.Search(categoria, texto); }

        protected override void Escolher(object item)
        {
            // The cast relies on the items coming from Itens, which only yields Emoji objects.
            var e = (Emoji)item;
            SelectedGlyph = e.Glyph;
            SelectedDescription = e.Description;
        }
    }
}
