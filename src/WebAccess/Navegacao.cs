/*
 * Keeps the bookmark tree and the visit history in memory, reads both with Carregar and writes
 * each to its own JSON file, raising FavoritosAlterados or HistoricoAlterado when they change.
 * Every address comparison goes through NormalizarEndereco, so visits, imports and bookmark
 * lookups treat differently written forms of one page as one entry. History runs newest first and
 * is capped at LimiteHistorico entries. Saving and events are separate: RegistrarVisita raises
 * HistoricoAlterado without writing the file, and SalvarHistorico writes it without raising the
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebAccess
{
    /// <summary>Um favorito: um link ou uma pasta de favoritos.</summary>
    internal sealed class Favorito
    {
        public string Titulo { get; set; } = "";
        public string Url { get; set; }
        public bool Pasta { get; set; }
        public List<Favorito> Itens { get; set; } = new List<Favorito>();

        public static Favorito NovoLink(string titulo, string url) { return new Favorito { Titulo = titulo ?? "", Url = url }; }
        public static Favorito NovaPasta(string titulo) { return new Favorito { Titulo = titulo ?? "", Pasta = true }; }

        /// <summary>Os links desta pasta e das pastas dentro dela, na ordem.</summary>
        public IEnumerable<Favorito> TodosOsLinks()
        {
            // Depth first: a folder's own entry is never yielded, only the links inside it, each
            // before the items that follow that folder.
            foreach (var f in Itens)
                if (f.Pasta) { foreach (var l in f.TodosOsLinks()) yield return l; }
                else yield return f;
        }
    }

    /// <summary>As duas raízes dos favoritos: a barra e os outros.</summary>
    internal sealed class ArvoreFavoritos
    {
        public Favorito Barra { get; set; } = Favorito.NovaPasta("Barra de favoritos");
        public Favorito Outros { get; set; } = Favorito.NovaPasta("Outros favoritos");

        /// <summary>Os links da barra e depois os dos outros favoritos.</summary>
        public IEnumerable<Favorito> TodosOsLinks() { return Barra.TodosOsLinks().Concat(Outros.TodosOsLinks()); }
    }

    internal sealed class ItemHistorico
    {
        public string Titulo { get; set; } = "";
        public string Url { get; set; }
        public DateTime Visita { get; set; }
    }

    internal sealed class Historico
    {
        public List<ItemHistorico> Itens { get; set; } = new List<ItemHistorico>();
    }

    /// <summary>Favoritos e histórico, em favoritos.json e historico.json na pasta de dados.</summary>
    internal sealed class DadosNavegacao
    {
        private const int LimiteHistorico = 10000;
        public ArvoreFavoritos Favoritos { get; private set; } = new ArvoreFavoritos();
        public Historico Historico { get; private set; } = new Historico();
        public event Action FavoritosAlterados;
        public event Action HistoricoAlterado;

        private static string ArquivoFavoritos { get { return Pastas.Arquivo("favoritos.json"); } }
        private static string ArquivoHistorico { get { return Pastas.Arquivo("historico.json"); } }

        public void Carregar()
        {
            // A null from ArquivoJson.Ler gives empty defaults, and no event is raised, so views
            // must refresh themselves after loading.
            Favoritos = ArquivoJson.Ler<ArvoreFavoritos>(ArquivoFavoritos) ?? new ArvoreFavoritos();
            Historico = ArquivoJson.Ler<Historico>(ArquivoHistorico) ?? new Historico();
        }

        public void SalvarFavoritos()
        {
            ArquivoJson.Gravar(ArquivoFavoritos, Favoritos);
            FavoritosAlterados?.Invoke();
        }

        public void SalvarHistorico() { ArquivoJson.Gravar(ArquivoHistorico, Historico); }

        /// <summary>Esquema e host em minúsculas, sem o fragmento (#) e sem a barra final.</summary>
        public static string NormalizarEndereco(string endereco)
        {
            Uri u;
            // Text that is not an absolute address comes back only trimmed, and null becomes an
            // empty string, so such entries compare by their trimmed text.
            if (!Uri.TryCreate((endereco ?? "").Trim(), UriKind.Absolute, out u)) return (endereco ?? "").Trim();
            string texto = u.GetLeftPart(UriPartial.Query);
            return texto.EndsWith("/") ? texto.Substring(0, texto.Length - 1) : texto;
        }

        public void RegistrarVisita(string endereco, string titulo)
        {
            // Empty addresses, about:blank and addresses that Enderecos.Interno accepts are never
            // recorded.
            if (string.IsNullOrEmpty(endereco) || endereco == "about:blank" || Enderecos.Interno(endereco)) return;
            var item = ItemDe(endereco);
            // A page seen before moves to the front and keeps its Url as first recorded; only the
            // visit time and, when given, the title change.
            if (item != null) Historico.Itens.Remove(item);
            else item = new ItemHistorico { Url = endereco };
            item.Visita = DateTime.Now;
            if (!string.IsNullOrWhiteSpace(titulo)) item.Titulo = titulo;
            Historico.Itens.Insert(0, item);
            // With 10001 entries, RemoveRange(10000, 1) drops the single oldest entry at the end.
            if (Historico.Itens.Count > LimiteHistorico) Historico.Itens.RemoveRange(LimiteHistorico, Historico.Itens.Count - LimiteHistorico);
            // Nothing is written here; SalvarHistorico must follow for the visit to survive a
            // restart.
            HistoricoAlterado?.Invoke();
        }

        public void AtualizarTitulo(string endereco, string titulo)
        {
            // Blank titles never overwrite, an address not in the history is ignored, and neither
            // an event nor a save follows.
            if (string.IsNullOrWhiteSpace(titulo)) return;
            var item = ItemDe(endereco);
            if (item != null) item.Titulo = titulo;
        }

        private ItemHistorico ItemDe(string endereco)
        {
            string chave = NormalizarEndereco(endereco);
            return Historico.Itens.FirstOrDefault(i => NormalizarEndereco(i.Url) == chave);
        }

        public void LimparHistorico()
        {
            Historico.Itens.Clear();
            SalvarHistorico();
            HistoricoAlterado?.Invoke();
        }

        /// <summary>Junta o histórico importado ao atual; endereços que já existem ficam como estão.</summary>
        public void ImportarHistorico(List<ItemHistorico> itens)
        {
            var conhecidos = EnderecosVisitados();
            // HashSet.Add returns false for an address already known, which also drops repeats
            // inside the imported list itself; the first of them wins.
            foreach (var i in itens) if (i != null && !string.IsNullOrEmpty(i.Url) && conhecidos.Add(NormalizarEndereco(i.Url))) Historico.Itens.Add(i);
            // Merged entries are sorted newest first by Visita and cut to LimiteHistorico, so old
            // imported visits can fall off the end.
            Historico.Itens = Historico.Itens.OrderByDescending(i => i.Visita).Take(LimiteHistorico).ToList();
            SalvarHistorico();
            HistoricoAlterado?.Invoke();
        }

        public HashSet<string> EnderecosVisitados()
        {
            return new HashSet<string>(Historico.Itens.Select(i => NormalizarEndereco(i.Url)));
        }

        /// <summary>Sugestões da barra de endereço: os favoritos e as páginas visitadas.</summary>
        public string[] SugestoesEndereco()
        {
            // Bookmarks come before history; Distinct compares the raw Url text, so two forms of
            // one page can both appear.
            return Favoritos.TodosOsLinks().Select(f => f.Url)
                .Concat(Historico.Itens.Select(i => i.Url)).Where(u => !string.IsNullOrEmpty(u)).Distinct().ToArray();
        }

        public Favorito EncontrarFavorito(string endereco)
        {
            if (string.IsNullOrEmpty(endereco)) return null;
            string chave = NormalizarEndereco(endereco);
            return Favoritos.TodosOsLinks().FirstOrDefault(f => NormalizarEndereco(f.Url) == chave);
        }

        public bool EhFavorito(string endereco) { return EncontrarFavorito(endereco) != null; }

        /// <summary>Tira o favorito (ou a pasta) de onde estiver.</summary>
        public void RemoverFavorito(Favorito favorito)
        {
            // The bar is searched first and Outros only if nothing was removed there; only the
            // first match by reference is taken out.
            if (favorito != null && !Remover(Favoritos.Barra, favorito)) Remover(Favoritos.Outros, favorito);
        }

        private static bool Remover(Favorito pasta, Favorito alvo)
        {
            if (pasta.Itens.Remove(alvo)) return true;
            // Recurses into subfolders depth first; Any stops at the first subfolder that removed
            // the target.
            return pasta.Itens.Where(f => f.Pasta).Any(f => Remover(f, alvo));
        }
    }
}
