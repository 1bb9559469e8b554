using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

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
                    if (partes.Length == 3 && !linha.StartsWith("#", StringComparison.Ordinal))
                        catalogo.Items.Add(new Emoji { Category = partes[0].Trim(), Glyph = partes[1].Trim(), Description = partes[2].Trim() });
                }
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
            return Items.Where(e => palavras.All(p => e.Description.IndexOf(p, StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();
        }
    }

    /// <summary>Escolher um emoji por categoria ou pelo nome (Ctrl+Alt+I).</summary>
    internal sealed class EmojiDialog : FormularioBase
    {
        private readonly EmojiCatalog catalogo;
        private readonly ComboBox categoria = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, AccessibleName = "Categoria" };
        private readonly TextBox busca = new TextBox { Width = 300, AccessibleName = "Buscar pelo nome" };
        private readonly ListBox lista = new ListBox { Width = 440, Height = 240, AccessibleName = "Emojis" };
        public string SelectedGlyph { get; private set; }
        public string SelectedDescription { get; private set; }

        public EmojiDialog(EmojiCatalog catalogo)
        {
            this.catalogo = catalogo;
            Text = "Inserir emoji";
            ClientSize = new Size(480, 420);
            categoria.Items.AddRange(catalogo.Categories.ToArray());
            var miolo = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
            miolo.Controls.Add(new Label { Text = "&Categoria:", AutoSize = true });
            miolo.Controls.Add(categoria);
            miolo.Controls.Add(new Label { Text = "&Buscar pelo nome:", AutoSize = true });
            miolo.Controls.Add(busca);
            miolo.Controls.Add(new Label { Text = "&Emojis:", AutoSize = true });
            miolo.Controls.Add(lista);
            Button inserir = Botao("&Inserir"); inserir.Tag = "primaria";
            Button cancelar = Botao("Cancelar"); cancelar.DialogResult = DialogResult.Cancel;
            Controls.Add(miolo);
            Controls.Add(Rodape(inserir, cancelar));
            AcceptButton = inserir;
            CancelButton = cancelar;
            categoria.SelectedIndexChanged += (a, b) => Preencher();
            busca.TextChanged += (a, b) => Preencher();
            inserir.Click += (a, b) => Escolher();
            lista.DoubleClick += (a, b) => Escolher();
            if (categoria.Items.Count > 0) categoria.SelectedIndex = 0;
        }

        private void Preencher()
        {
            lista.Items.Clear();
            foreach (var e in catalogo.Search(categoria.SelectedItem as string, busca.Text)) lista.Items.Add(e);
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
        }

        private void Escolher()
        {
            if (!(lista.SelectedItem is Emoji e)) return;
            SelectedGlyph = e.Glyph;
            SelectedDescription = e.Description;
            DialogResult = DialogResult.OK;
        }
    }
}
