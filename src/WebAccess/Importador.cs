/*
 * Finds Chrome, Edge and Firefox profiles under the user's folders and imports their bookmarks and
 * history into the app's data. Bookmarks are first read into two detached folders, one for the bar
 * and one for other bookmarks. They come from Chromium's Bookmarks JSON file or from Firefox's
 * places.sqlite. They are then merged into the app's tree, skipping any address already present
 * after NormalizarEndereco. Browser databases are read through a temporary copy that is opened
 * read-only and deleted on disposal. The dialog lists the detected profiles and, for the chosen
 * one, imports bookmarks before history.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace WebAccess
{
    /// <summary>Um perfil de outro navegador instalado: Chrome, Edge ou Firefox.</summary>
    internal sealed class PerfilNavegador
    {
        public string Navegador { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Full path of the profile folder; every reader below looks for its files directly inside
        /// it.
        /// </summary>
        public string Pasta { get; set; }
        /// <summary>
        /// Chooses the reader: true sends bookmarks and history to places.sqlite, false to the
        /// Chromium Bookmarks JSON file and History database.
        /// </summary>
        public bool Firefox { get; set; }
        /// <summary>
        /// Text shown in the dialog list and in the import announcement, as Navegador followed by
        /// Nome in parentheses.
        /// </summary>
        public override string ToString() { return Navegador + " (" + Nome + ")"; }
    }

    /// <summary>Encontra os perfis dos outros navegadores e importa os favoritos deles.</summary>
    internal static class Importador
    {
        /// <summary>Quantos favoritos a última importação deixou de lado por já existirem.</summary>
        public static int UltimosRepetidos { get; private set; }

        /// <summary>Os perfis nas pastas de costume de cada navegador, sob as pastas do usuário.</summary>
        public static List<PerfilNavegador> Detectar()
        {
            // Chromium profiles come first, Chrome before Edge, then Firefox profiles, each group
            // sorted by folder path.
            var perfis = new List<PerfilNavegador>();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Chrome and Edge share one layout: each subfolder of User Data may be a profile, and
            // the folder name becomes Nome.
            foreach (var (navegador, pasta) in new[] { ("Google Chrome", Path.Combine(local, "Google", "Chrome", "User Data")), ("Microsoft Edge", Path.Combine(local, "Microsoft", "Edge", "User Data")) })
            {
                if (!Directory.Exists(pasta)) continue;
                // A subfolder counts only if it holds a Bookmarks or a History file, so other
                // folders under User Data are skipped.
                foreach (string p in Directory.GetDirectories(pasta).OrderBy(p => p))
                    if (File.Exists(Path.Combine(p, "Bookmarks")) || File.Exists(Path.Combine(p, "History")))
                        perfis.Add(new PerfilNavegador { Navegador = navegador, Nome = Path.GetFileName(p), Pasta = p });
            }
            // Firefox profiles live under the roaming folder and count only when places.sqlite is
            // present.
            string firefox = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");
            if (Directory.Exists(firefox))
                foreach (string p in Directory.GetDirectories(firefox).OrderBy(p => p))
                    if (File.Exists(Path.Combine(p, "places.sqlite")))
                        perfis.Add(new PerfilNavegador { Navegador = "Mozilla Firefox", Nome = Path.GetFileName(p), Pasta = p, Firefox = true });
            return perfis;
        }

        /// <summary>Traz os favoritos do perfil para a barra e para Outros favoritos; devolve quantos entraram.</summary>
        public static int ImportarFavoritos(PerfilNavegador perfil)
        {
            // Empty-titled holders that only collect what is read; their items, not the holders
            // themselves, are merged below.
            var barra = Favorito.NovaPasta("");
            var outros = Favorito.NovaPasta("");
            if (perfil.Firefox) LerFirefox(perfil, barra, outros); else LerChromium(perfil, barra, outros);
            var dados = App.Atual.Dados;
            // Seeded with every link already saved, normalized. Juntar adds each new address too,
            // so when two equal links arrive in the same import, the second is counted as
            // repeated.
            var existentes = new HashSet<string>(dados.Favoritos.TodosOsLinks().Select(f => DadosNavegacao.NormalizarEndereco(f.Url)));
            int repetidos = 0, novos = 0;
            Juntar(dados.Favoritos.Barra, barra, existentes, ref novos, ref repetidos);
            Juntar(dados.Favoritos.Outros, outros, existentes, ref novos, ref repetidos);
            // Exposes the repeat count to callers, since the return value carries only the new
            // links.
            UltimosRepetidos = repetidos;
            // Saved on every call, even when nothing new entered.
            dados.SalvarFavoritos();
            return novos;
        }

        /// <summary>
        /// Merges origem into destino depth-first. A link enters only if its normalized address is
        /// new to existentes; otherwise it counts as repeated. A folder is matched by title to an
        /// existing folder in destino, or created and appended, and its contents are merged
        /// recursively. Example: importing News with links A and B into a bar whose News already
        /// has A adds only B; novos 1, repetidos 1. A folder is added before its contents are
        /// checked, so it stays even if all its links were repeated.
        /// </summary>
        private static void Juntar(Favorito destino, Favorito origem, HashSet<string> existentes, ref int novos, ref int repetidos)
        {
            foreach (var f in origem.Itens)
            {
                if (!f.Pasta)
                {
                    if (existentes.Add(DadosNavegacao.NormalizarEndereco(f.Url))) { destino.Itens.Add(f); novos++; }
                    else repetidos++;
                    continue;
                }
                var pasta = destino.Itens.FirstOrDefault(p => p.Pasta && p.Titulo == f.Titulo);
                if (pasta == null) destino.Itens.Add(pasta = Favorito.NovaPasta(f.Titulo));
                Juntar(pasta, f, existentes, ref novos, ref repetidos);
            }
        }

        private static void LerChromium(PerfilNavegador perfil, Favorito barra, Favorito outros)
        {
            string arquivo = Path.Combine(perfil.Pasta, "Bookmarks");
            if (!File.Exists(arquivo)) return;
            // The limit is raised to int.MaxValue so large bookmark files are not refused. Objects
            // come back as Dictionary<string, object> and arrays as object[], which the casts rely
            // on; any other shape leaves nothing read.
            var raiz = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(arquivo, Encoding.UTF8)) as Dictionary<string, object>;
            var raizes = raiz != null && raiz.ContainsKey("roots") ? raiz["roots"] as Dictionary<string, object> : null;
            if (raizes == null) return;
            // The bookmark_bar root fills the bar and other fills Outros; any other root in the
            // file is ignored.
            if (raizes.ContainsKey("bookmark_bar")) Nos(raizes["bookmark_bar"] as Dictionary<string, object>, barra);
            if (raizes.ContainsKey("other")) Nos(raizes["other"] as Dictionary<string, object>, outros);
        }

        /// <summary>
        /// Walks a children array. Nodes of type url become links, and folders are filled
        /// recursively before being appended. Other types, and entries that are not objects, are
        /// skipped.
        /// </summary>
        private static void Nos(Dictionary<string, object> pasta, Favorito destino)
        {
            var filhos = pasta != null && pasta.ContainsKey("children") ? pasta["children"] as object[] : null;
            if (filhos == null) return;
            foreach (var no in filhos.OfType<Dictionary<string, object>>())
            {
                string tipo = Guia.Texto(no, "type"), nome = Guia.Texto(no, "name");
                if (tipo == "url") destino.Itens.Add(Favorito.NovoLink(nome, Guia.Texto(no, "url")));
                else if (tipo == "folder") { var p = Favorito.NovaPasta(nome); Nos(no, p); destino.Itens.Add(p); }
            }
        }

        private static void LerFirefox(PerfilNavegador perfil, Favorito barra, Favorito outros)
        {
            using (var banco = AbrirCopia(Path.Combine(perfil.Pasta, "places.sqlite")))
            {
                if (banco == null) return;
                // Every bookmark row is loaded once; the tree is then rebuilt in memory from
                // parent ids.
                var nos = new List<(long Id, long Pai, int Tipo, string Titulo, string Url)>();
                var raizes = new Dictionary<string, long>();
                using (var c = banco.Conexao.CreateCommand())
                {
                    // The LEFT JOIN keeps folders, which have no place row, with a null Url.
                    // Ordering by parent and then position keeps each folder's children in their
                    // saved order, and Filhos preserves it because Where keeps list order.
                    c.CommandText = "SELECT b.id, b.parent, b.type, b.title, p.url, b.guid FROM moz_bookmarks b LEFT JOIN moz_places p ON p.id = b.fk ORDER BY b.parent, b.position";
                    using (var r = c.ExecuteReader())
                        while (r.Read())
                        {
                            nos.Add((r.GetInt64(0), r.GetInt64(1), r.GetInt32(2), r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4)));
                            // Maps each row's guid to its id, so the root folders can be found by
                            // guid below.
                            if (!r.IsDBNull(5)) raizes[r.GetString(5)] = r.GetInt64(0);
                        }
                }
                long id;
                // The toolbar root goes to the bar; the menu and unfiled roots both go to Outros,
                // menu first.
                if (raizes.TryGetValue("toolbar_____", out id)) Filhos(nos, id, barra);
                if (raizes.TryGetValue("menu________", out id)) Filhos(nos, id, outros);
                if (raizes.TryGetValue("unfiled_____", out id)) Filhos(nos, id, outros);
            }
        }

        /// <summary>
        /// Collects the children of pai by scanning the whole list, so each folder costs one pass
        /// over all rows. Rows of any other type are skipped.
        /// </summary>
        private static void Filhos(List<(long Id, long Pai, int Tipo, string Titulo, string Url)> nos, long pai, Favorito destino)
        {
            foreach (var n in nos.Where(n => n.Pai == pai))
            {
                // Type 1 is a link and 2 a folder; links to Firefox's own pages (place:) are left out.
                if (n.Tipo == 1 && n.Url != null && !n.Url.StartsWith("place:", StringComparison.Ordinal)) destino.Itens.Add(Favorito.NovoLink(n.Titulo, n.Url));
                else if (n.Tipo == 2) { var p = Favorito.NovaPasta(n.Titulo); Filhos(nos, n.Id, p); destino.Itens.Add(p); }
            }
        }

        /// <summary>Lê o histórico do perfil (endereço, título e última visita).</summary>
        public static List<ItemHistorico> LerHistorico(PerfilNavegador perfil)
        {
            var itens = new List<ItemHistorico>();
            using (var banco = AbrirCopia(Path.Combine(perfil.Pasta, perfil.Firefox ? "places.sqlite" : "History")))
            {
                // With no database file, an empty list comes back and nothing is imported.
                if (banco == null) return itens;
                using (var c = banco.Conexao.CreateCommand())
                {
                    // Chromium counts microseconds from 1601; Firefox, microseconds from 1970.
                    c.CommandText = perfil.Firefox
                        ? "SELECT url, title, last_visit_date FROM moz_places WHERE last_visit_date IS NOT NULL AND url LIKE 'http%' ORDER BY last_visit_date DESC"
                        : "SELECT url, title, last_visit_time FROM urls WHERE url LIKE 'http%' ORDER BY last_visit_time DESC";
                    // The stored value is microseconds, and multiplying by 10 gives 100-nanosecond
                    // ticks. Example: 1,500,000 in Firefox becomes 15,000,000 ticks, that is 1.5
                    // seconds after the 1970 start, then converted to local time. Only addresses
                    // starting with http, which includes https, are read.
                    DateTime inicio = perfil.Firefox ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) : new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    using (var r = c.ExecuteReader())
                        while (r.Read())
                            itens.Add(new ItemHistorico { Url = r.GetString(0), Titulo = r.IsDBNull(1) ? "" : r.GetString(1), Visita = inicio.AddTicks(r.GetInt64(2) * 10).ToLocalTime() });
                }
            }
            return itens;
        }

        /// <summary>
        /// Owns the connection and the temporary file; disposing it closes the connection and
        /// removes the copy.
        /// </summary>
        private sealed class Copia : IDisposable
        {
            public SqliteConnection Conexao;
            public string Arquivo;
            public void Dispose()
            {
                Conexao.Dispose();
                // Releases pooled handles that could keep the file open, so the delete can
                // succeed; a failed delete is ignored and the copy stays in the temp folder.
                SqliteConnection.ClearAllPools();
                try { File.Delete(Arquivo); } catch (Exception) { }
            }
        }

        /// <summary>O navegador mantém o banco aberto: lê-se uma cópia dele.</summary>
        private static Copia AbrirCopia(string arquivo)
        {
            // A missing source gives null, which both readers treat as nothing to read.
            if (!File.Exists(arquivo)) return null;
            // A new GUID per call gives each copy its own name, so imports never share or
            // overwrite a copy.
            string copia = Path.Combine(Path.GetTempPath(), "webaccess-" + Guid.NewGuid().ToString("N") + ".sqlite");
            File.Copy(arquivo, copia, true);
            // Opened read-only, so the copy is only ever read.
            var conexao = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copia, Mode = SqliteOpenMode.ReadOnly }.ToString());
            conexao.Open();
            return new Copia { Conexao = conexao, Arquivo = copia };
        }
    }

    /// <summary>Importar favoritos e histórico de outro navegador (Favoritos > Importar).</summary>
    internal sealed class JanelaImportar : FormularioBase
    {
        private readonly ListBox perfis = new ListBox { AccessibleName = "Navegador e perfil", Width = 460, Height = 120 };
        private readonly CheckBox favoritos = new CheckBox { Text = "&Favoritos", Checked = true, AutoSize = true };
        private readonly CheckBox historico = new CheckBox { Text = "&Histórico", Checked = true, AutoSize = true };

        /// <summary>Lê o histórico do perfil e devolve quantas páginas ele tem.</summary>
        public static int ContarHistorico(PerfilNavegador perfil, out List<ItemHistorico> lidos)
        {
            // Reads the database once and hands the list back, so Importar can pass the same items
            // on without reading it again.
            lidos = Importador.LerHistorico(perfil);
            return lidos.Count;
        }

        public JanelaImportar()
        {
            Text = "Importar de outro navegador";
            ClientSize = new Size(500, 260);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            foreach (var p in Importador.Detectar()) perfis.Items.Add(p);
            // The first profile is preselected. With none, the label says so and the Importar
            // button is disabled.
            if (perfis.Items.Count > 0) perfis.SelectedIndex = 0;
            var rotulo = new Label { Text = perfis.Items.Count > 0 ? "&Importar de:" : "Nenhum navegador encontrado neste computador.", AutoSize = true, Location = new Point(18, 12) };
            perfis.Location = new Point(20, 36);
            favoritos.Location = new Point(20, 166);
            historico.Location = new Point(160, 166);
            var importar = new Button { Text = "Importar", AutoSize = true, Location = new Point(300, 210), Enabled = perfis.Items.Count > 0 };
            var fechar = new Button { Text = "Fechar", AutoSize = true, Location = new Point(400, 210), DialogResult = DialogResult.Cancel };
            importar.Click += (a, b) => Importar();
            Controls.AddRange(new Control[] { rotulo, perfis, favoritos, historico, importar, fechar });
            // Enter imports; Esc closes through Fechar's Cancel result.
            AcceptButton = importar;
            CancelButton = fechar;
        }

        private void Importar()
        {
            var perfil = perfis.SelectedItem as PerfilNavegador;
            // Nothing happens without a selected profile or with both boxes cleared.
            if (perfil == null || (!favoritos.Checked && !historico.Checked)) return;
            var partes = new List<string>();
            try
            {
                // Bookmarks are imported and saved first. If history then throws, they stay saved,
                // no announcement is made, the error is shown and the dialog stays open.
                if (favoritos.Checked) partes.Add(Importador.ImportarFavoritos(perfil) + " favoritos");
                if (historico.Checked) { List<ItemHistorico> lidos; partes.Add(ContarHistorico(perfil, out lidos) + " páginas do histórico"); App.Atual.Dados.ImportarHistorico(lidos); }
                App.Atual.Anunciar("Importado de " + perfil + ": " + string.Join(" e ", partes.ToArray()) + ".", true);
                // Closes with OK only after every checked part finished.
                DialogResult = DialogResult.OK;
            }
            catch (Exception erro) { Dialogos.Erro(this, "A importação falhou: " + erro.Message, "Importar"); }
        }
    }
}
