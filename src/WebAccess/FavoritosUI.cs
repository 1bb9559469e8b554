/*
 * Windows Forms dialogs for managing bookmarks and browsing history. Bookmarks form a tree with
 * two fixed roots, the favourites bar and the other favourites. PastaFavorito flattens that tree's
 * folders into a list, which feeds the folder combo and is also used to find an item's parent.
 * JanelaEditarFavorito adds or edits one link by its address, JanelaFavoritos shows and
 * reorganises the whole tree, and JanelaHistorico filters and opens visited pages. Every change
 * goes through App.Atual.Dados, is saved at once, and the view is then rebuilt from the data. The
 * combo and the tree share one type-ahead state in BuscaDigitada.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WebAccess {
    /// <summary>Uma pasta da árvore de favoritos, com o caminho completo. Quando a barra e os outros favoritos têm pastas com o mesmo nome, o caminho diz a que pasta cada uma pertence.</summary>
    sealed class PastaFavorito {
        /// <summary>
        /// Pasta is the folder node and Caminho is its path joined with " &gt; ". Nome is the last
        /// segment of that path, Local is everything before it (null for the two roots), and
        /// NomeRepetido is set only by Todas.
        /// </summary>
        public Favorito Pasta; public string Caminho; public string Nome; public string Local; public bool NomeRepetido;
        /// <summary>
        /// This text is what the combo displays and what gets announced. For example, "Barra de
        /// favoritos &gt; Trabalho" with a repeated name shows as "Trabalho, em Barra de
        /// favoritos", while a unique name shows just "Trabalho".
        /// </summary>
        public override string ToString() { return NomeRepetido && Local != null ? Nome + ", em " + Local : Nome; }

        /// <summary>
        /// Builds a fresh list on every call, in depth-first pre-order: the bar root, its
        /// subfolders recursively, then the other-favourites root and its subfolders. Index 0 is
        /// therefore always the bar root, and callers rely on that as the default folder.
        /// </summary>
        public static List<PastaFavorito> Todas() {
            var lista = new List<PastaFavorito>();
            Adicionar(lista, App.Atual.Dados.Favoritos.Barra, "Barra de favoritos");
            Adicionar(lista, App.Atual.Dados.Favoritos.Outros, "Outros favoritos");
            // Nomes duplicados passam a mostrar o caminho, para não haver dúvida sobre a pasta escolhida.
            foreach (var grupo in lista.GroupBy(p => p.Nome.Trim(), StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1))
                foreach (var p in grupo) p.NomeRepetido = true;
            return lista;
        }
        /// <summary>
        /// Nome and Local are split at the last " &gt; ", and the +3 skips the separator. For
        /// example, with "Outros favoritos &gt; A &gt; B", Nome is "B" and Local is "Outros
        /// favoritos &gt; A"; a root with no separator gets Nome equal to the whole path and Local
        /// null.
        /// </summary>
        static void Adicionar(List<PastaFavorito> lista, Favorito pasta, string caminho) {
            int i = caminho.LastIndexOf(" > ", StringComparison.Ordinal);
            lista.Add(new PastaFavorito { Pasta = pasta, Caminho = caminho, Nome = i < 0 ? caminho : caminho.Substring(i + 3), Local = i < 0 ? null : caminho.Substring(0, i) });
            // Only items whose Pasta flag is set are recursed into, so links never appear in the
            // list.
            foreach (var f in pasta.Itens.Where(it => it.Pasta)) Adicionar(lista, f, caminho + " > " + f.Titulo);
        }

        /// <summary>A pasta que contém o item dado, ou null se for uma das duas raízes.</summary>
        public static Favorito PaiDe(Favorito alvo) {
            // Rebuilds the whole folder list on each call and returns the first folder whose Itens
            // contains the target. The result is null for the roots, which sit in no folder.
            foreach (var p in Todas()) if (p.Pasta.Itens.Contains(alvo)) return p.Pasta;
            return null;
        }
    }

    /// <summary>
    /// Dialog that adds a link or, when the address is already a bookmark, edits that bookmark's
    /// name, address and folder.
    /// </summary>
    sealed class JanelaEditarFavorito : FormularioBase {
        readonly TextBox nome = new TextBox { AccessibleName = "Nome", Dock = DockStyle.Fill };
        readonly TextBox url = new TextBox { AccessibleName = "Endereço", Dock = DockStyle.Fill };
        readonly ComboBox pasta = new ComboBox { AccessibleName = "Pasta", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        readonly Favorito existente;

        public JanelaEditarFavorito(string titulo, string endereco) {
            // The lookup by address decides the mode: a match means edit, and that object is
            // reused when saving; no match means add.
            existente = App.Atual.Dados.EncontrarFavorito(endereco);
            CorretorPaginas.Anexar(nome);
            Text = existente != null ? "Editar favorito" : "Adicionar aos favoritos";
            ClientSize = new Size(620, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(Rotulo("&Nome:"), 0, 0); layout.Controls.Add(nome, 1, 0);
            layout.Controls.Add(Rotulo("&Endereço:"), 0, 1); layout.Controls.Add(url, 1, 1);
            layout.Controls.Add(Rotulo("&Pasta:"), 0, 2); layout.Controls.Add(pasta, 1, 2);

            // In edit mode the stored title wins over the title passed in.
            nome.Text = existente != null ? existente.Titulo : titulo;
            url.Text = endereco;
            var pastas = PastaFavorito.Todas();
            foreach (var p in pastas) pasta.Items.Add(p);
            Favorito pai = existente != null ? PastaFavorito.PaiDe(existente) : null;
            // With no parent the target is 0, the bar root. If FindIndex returns -1, Math.Max on
            // the next line also falls back to 0.
            int alvo = pai == null ? 0 : pastas.FindIndex(p => p.Pasta == pai);
            pasta.SelectedIndex = Math.Max(0, alvo);
            // Busca por letra na lista de pastas (ex.: "cu" vai para Curiosidades), para quem escreve em vez de rolar a lista.
            pasta.KeyPress += (s, e) => {
                // Only letters and digits start or extend a search. A space counts only while a
                // search is already under way. Setting Handled stops the combo's own first-letter
                // jump from also moving the selection.
                if (!(char.IsLetterOrDigit(e.KeyChar) || (e.KeyChar == ' ' && BuscaDigitada.EmAndamento))) return;
                e.Handled = true;
                BuscaDigitada.Digitar(e.KeyChar);
                // The match is made against the last path segment (Nome), not the full path, and
                // the search starts from the current selection. A negative result means nothing
                // matched.
                int i = BuscaDigitada.Procurar(pasta.Items.Count, pasta.SelectedIndex, k => ((PastaFavorito)pasta.Items[k]).Nome);
                if (i < 0) { App.Atual.Anunciar("Nenhuma pasta começa com " + BuscaDigitada.Texto + ".", true); return; }
                pasta.SelectedIndex = i;
                // When speech is active the focused combo is read again; otherwise the item's
                // ToString text, which includes the location for repeated names, is announced.
                if (App.Atual.FalaAtiva) App.Atual.Fala.ReadFocus(pasta);
                else App.Atual.Anunciar(pasta.Items[i].ToString(), true);
            };

            // salvar.Tag is set to "primaria" before the footer is built.
            var salvar = Botao("&Salvar", null); salvar.Tag = "primaria";
            var remover = Botao("&Remover favorito", null); remover.Visible = existente != null;
            var cancelar = Botao("Cancelar", null); cancelar.DialogResult = DialogResult.Cancel;
            Controls.Add(layout);
            Controls.Add(Rodape(new[] { salvar, remover, cancelar }));
            AcceptButton = salvar; CancelButton = cancelar;

            salvar.Click += (a, b) => Salvar();
            // The remove button is visible only in edit mode, so existente is not null here. The
            // dialog closes with OK so the caller can refresh.
            remover.Click += (a, b) => { App.Atual.Dados.RemoverFavorito(existente); App.Atual.Dados.SalvarFavoritos(); App.Atual.Anunciar("Favorito removido.", true); DialogResult = DialogResult.OK; };
            Shown += (a, b) => { nome.Focus(); nome.SelectAll(); };
            if (App.Atual.Ajuda != null) {
                App.Atual.Ajuda.SetHint(pasta, "Escolha com as setas a pasta onde o favorito fica, ou digite o começo do nome dela (por exemplo, cu para Curiosidades). A Barra de favoritos aparece abaixo da barra de endereço.");
                App.Atual.Ajuda.SetHint(salvar, "Grava o favorito com o nome e a pasta escolhidos. Enter confirma de qualquer campo.");
            }
        }

        /// <summary>
        /// Steps run in order: validate the address, fill the item, detach it from wherever it was,
        /// then append it to the chosen folder. Because of this, saving an unchanged edit still
        /// moves the item to the end of its folder.
        /// </summary>
        void Salvar() {
            if (string.IsNullOrWhiteSpace(url.Text)) { App.Atual.Anunciar("Informe o endereço.", true); url.Focus(); return; }
            var pasta = this.pasta.SelectedItem as PastaFavorito;
            // A new link is created from the raw field text, and the next two lines overwrite its
            // title and address anyway.
            var item = existente ?? Favorito.NovoLink(nome.Text, url.Text);
            // A blank name falls back to the address text.
            item.Titulo = string.IsNullOrWhiteSpace(nome.Text) ? url.Text : nome.Text.Trim();
            item.Url = url.Text.Trim();
            if (existente != null) App.Atual.Dados.RemoverFavorito(existente);
            (pasta == null ? App.Atual.Dados.Favoritos.Barra : pasta.Pasta).Itens.Add(item);
            App.Atual.Dados.SalvarFavoritos();
            // A new item is announced with its folder's display text; an edit is announced only as
            // updated.
            App.Atual.Anunciar(existente != null ? "Favorito atualizado." : "Adicionado aos favoritos em " + (pasta == null ? "Barra de favoritos" : pasta.ToString()) + ".", true);
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Bookmark manager: a tree of both roots with open, edit, new folder, reorder, delete and the
    /// organising assistant.
    /// </summary>
    sealed class JanelaFavoritos : FormularioBase {
        readonly JanelaPrincipal janela;
        readonly TreeView arvore = new TreeView { Dock = DockStyle.Fill, AccessibleName = "Favoritos", HideSelection = false, ShowLines = true };

        public JanelaFavoritos(JanelaPrincipal dono) {
            janela = dono;
            Text = "Gerenciar favoritos";
            ClientSize = new Size(820, 560);
            MinimumSize = new Size(560, 380);
            var painel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            painel.Controls.Add(arvore);
            var abrir = Botao("&Abrir", null);
            var editar = Botao("&Editar...", null);
            var novaPasta = Botao("&Nova pasta...", null);
            var subir = Botao("Mover para &cima", null);
            var descer = Botao("Mover para &baixo", null);
            var excluir = Botao("E&xcluir", null);
            var organizar = Botao("Or&ganizar (assistente)...", null);
            var fechar = Botao("&Fechar", null);
            fechar.DialogResult = DialogResult.Cancel;
            Controls.Add(painel);
            Controls.Add(Rodape(new[] { abrir, editar, novaPasta, subir, descer, excluir, organizar, fechar }));
            // The tree is rebuilt only when the assistant returns OK, and the selection then
            // resets to the bar root.
            organizar.Click += (a, b) => { using (var j = new JanelaAssistenteFavoritos()) if (j.ShowDialog(this) == DialogResult.OK) Preencher(null); };
            // Busca por letra: uma letra solta vai ao próximo item que começa com ela (ex.: "c" para Curiosidades).
            arvore.KeyPress += (s, e) => {
                // Same type-ahead rule as the folder combo: letters and digits, plus space only
                // mid-search.
                if (!(char.IsLetterOrDigit(e.KeyChar) || (e.KeyChar == ' ' && BuscaDigitada.EmAndamento))) return;
                e.Handled = true;
                IrParaLetra(e.KeyChar);
            };
            CancelButton = fechar;
            abrir.Click += (a, b) => Abrir();
            editar.Click += (a, b) => Editar();
            novaPasta.Click += (a, b) => NovaPasta();
            subir.Click += (a, b) => Mover(-1);
            descer.Click += (a, b) => Mover(1);
            excluir.Click += (a, b) => Excluir();
            arvore.KeyDown += (s, e) => {
                // SuppressKeyPress also stops the matching KeyPress, so Enter, Delete and the Alt
                // arrows never reach the type-ahead handler.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Abrir(); }
                else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Excluir(); }
                else if (e.Alt && e.KeyCode == Keys.Up) { e.SuppressKeyPress = true; Mover(-1); }
                else if (e.Alt && e.KeyCode == Keys.Down) { e.SuppressKeyPress = true; Mover(1); }
            };
            arvore.NodeMouseDoubleClick += (a, b) => Abrir();
            Preencher(null);
            Shown += (a, b) => arvore.Focus();
            if (App.Atual.Ajuda != null) App.Atual.Ajuda.SetHint(arvore, "Árvore de favoritos. Setas navegam; direita expande uma pasta e esquerda recolhe. Uma letra vai ao próximo item que começa com ela. Enter abre o site, Delete exclui e Alt+Seta para cima ou para baixo muda a posição. Tab vai aos botões.");
        }

        /// <summary>
        /// Rebuilds every node from the data, expanding only the bar. Every mutation calls this,
        /// passing the Favorito object to reselect, which is found again by reference through the
        /// node Tag. If that object is null or no longer in the tree, the bar root is selected.
        /// </summary>
        void Preencher(Favorito selecionar) {
            arvore.BeginUpdate();
            arvore.Nodes.Clear();
            arvore.Nodes.Add(No(App.Atual.Dados.Favoritos.Barra));
            arvore.Nodes.Add(No(App.Atual.Dados.Favoritos.Outros));
            arvore.Nodes[0].Expand();
            arvore.EndUpdate();
            if (selecionar != null) {
                var achado = Procurar(arvore.Nodes, selecionar);
                if (achado != null) arvore.SelectedNode = achado;
            }
            if (arvore.SelectedNode == null) arvore.SelectedNode = arvore.Nodes[0];
        }
        static TreeNode No(Favorito f) {
            // Folder labels count direct children only, not nested items. Tag keeps the Favorito
            // object, which Atual and Procurar read.
            var n = new TreeNode(f.Pasta ? f.Titulo + " (pasta, " + f.Itens.Count + " itens)" : f.Titulo + " — " + f.Url) { Tag = f };
            foreach (var x in f.Itens) n.Nodes.Add(No(x));
            return n;
        }

        /// <summary>Seleciona o próximo item cujo texto começa com a letra digitada, a partir do item seleccionado; prefere itens visíveis.</summary>
        void IrParaLetra(char letra) {
            // Flattens all nodes in display order so that BuscaDigitada can search by index from
            // the current position. A node that is not selected gives -1 as the start.
            var todos = new List<TreeNode>();
            Juntar(arvore.Nodes, todos);
            if (todos.Count == 0) return;
            int atual = arvore.SelectedNode == null ? -1 : todos.IndexOf(arvore.SelectedNode);
            Func<int, string> titulo = i => (todos[i].Tag as Favorito)?.Titulo ?? "";
            BuscaDigitada.Digitar(letra);
            // First pass: nodes inside a collapsed folder return "\0", which no typed letter or
            // digit can match.
            int i = BuscaDigitada.Procurar(todos.Count, atual, k => VisivelNaArvore(todos[k]) ? titulo(k) : "\0"); // itens escondidos ("\0") são pulados
            // Second pass: only when no visible node matches, hidden nodes are searched as well.
            // Their ancestors are then expanded below so the match can be shown.
            if (i < 0) i = BuscaDigitada.Procurar(todos.Count, atual, titulo); // se não houver visível, considera todos
            var n = i >= 0 ? todos[i] : null;
            if (n == null) { App.Atual.Anunciar("Nenhum item começa com " + BuscaDigitada.Texto + ".", true); return; }
            for (var p = n.Parent; p != null; p = p.Parent) p.Expand();
            arvore.SelectedNode = n;
            n.EnsureVisible();
        }
        static void Juntar(TreeNodeCollection nos, List<TreeNode> lista) {
            foreach (TreeNode n in nos) { lista.Add(n); Juntar(n.Nodes, lista); }
        }
        static bool VisivelNaArvore(TreeNode n) {
            // A node counts as visible only if every ancestor is expanded, so root nodes always
            // count.
            for (var p = n.Parent; p != null; p = p.Parent) if (!p.IsExpanded) return false;
            return true;
        }
        static TreeNode Procurar(TreeNodeCollection nos, Favorito f) {
            foreach (TreeNode n in nos) {
                if (n.Tag == f) return n;
                var achado = Procurar(n.Nodes, f);
                if (achado != null) return achado;
            }
            return null;
        }

        /// <summary>
        /// Null when nothing is selected or the node carries no Favorito.
        /// </summary>
        Favorito Atual { get { return arvore.SelectedNode != null ? arvore.SelectedNode.Tag as Favorito : null; } }
        /// <summary>
        /// Compares by reference with the two roots, which cannot be edited, moved or deleted.
        /// </summary>
        bool Raiz(Favorito f) { return f == App.Atual.Dados.Favoritos.Barra || f == App.Atual.Dados.Favoritos.Outros; }

        void Abrir() {
            var f = Atual; if (f == null) return;
            // For a folder, Enter or a double-click expands or collapses it instead of navigating.
            if (f.Pasta) { arvore.SelectedNode.Toggle(); return; }
            janela.AbrirFavorito(f.Url);
            Close();
        }
        void Editar() {
            // Folders are renamed through a text prompt, and a blank name is ignored. Links go
            // through JanelaEditarFavorito, which finds the bookmark again by its address.
            var f = Atual; if (f == null || Raiz(f)) { App.Atual.Anunciar("Esta pasta não pode ser editada.", true); return; }
            if (f.Pasta) {
                using (var d = new JanelaPedirTexto("Novo nome da pasta:", "Renomear pasta", f.Titulo))
                    if (d.ShowDialog(this) == DialogResult.OK && d.Texto.Trim().Length > 0) { f.Titulo = d.Texto.Trim(); App.Atual.Dados.SalvarFavoritos(); }
            } else using (var d = new JanelaEditarFavorito(f.Titulo, f.Url)) d.ShowDialog(this);
            // The tree is rebuilt even after Cancel. If the edited item no longer exists,
            // Preencher falls back to the bar root.
            Preencher(f);
        }
        void NovaPasta() {
            var sel = Atual;
            // The new folder goes into the selected folder itself, or into the parent of a
            // selected link, or into the bar when nothing is selected.
            Favorito destino = sel != null ? (sel.Pasta ? sel : PastaFavorito.PaiDe(sel)) : App.Atual.Dados.Favoritos.Barra;
            using (var d = new JanelaPedirTexto("Nome da nova pasta:", "Nova pasta", "Nova pasta")) {
                if (d.ShowDialog(this) != DialogResult.OK || d.Texto.Trim().Length == 0) return;
                var nova = Favorito.NovaPasta(d.Texto.Trim());
                (destino ?? App.Atual.Dados.Favoritos.Barra).Itens.Add(nova);
                App.Atual.Dados.SalvarFavoritos();
                Preencher(nova);
                App.Atual.Anunciar("Pasta criada.", true);
            }
        }
        void Mover(int direcao) {
            var f = Atual; if (f == null || Raiz(f)) return;
            var pai = PastaFavorito.PaiDe(f);
            // Swaps the item with a neighbour inside the same parent. For example, with 3 items
            // and the item at index 1, moving down removes it and reinserts it at 2, then
            // announces "Posição 3 de 3". At index 2, moving down gives j = 3, which is out of
            // range, so only "Já é o último." is announced.
            int i = pai.Itens.IndexOf(f), j = i + direcao;
            if (j < 0 || j >= pai.Itens.Count) { App.Atual.Anunciar(direcao < 0 ? "Já é o primeiro." : "Já é o último.", true); return; }
            pai.Itens.RemoveAt(i); pai.Itens.Insert(j, f);
            App.Atual.Dados.SalvarFavoritos();
            Preencher(f);
            App.Atual.Anunciar("Posição " + (j + 1) + " de " + pai.Itens.Count + ".", true);
        }
        void Excluir() {
            var f = Atual; if (f == null || Raiz(f)) { App.Atual.Anunciar("Esta pasta não pode ser excluída.", true); return; }
            // For a folder, the count shown in the question covers direct children only.
            string quantos = f.Pasta ? "Excluir a pasta " + f.Titulo + " e todos os " + f.Itens.Count + " itens dentro dela?" : "Excluir o favorito " + f.Titulo + "?";
            if (Dialogos.Perguntar(this, quantos, "Excluir") != DialogResult.Yes) return;
            // The parent is captured before removal so the rebuilt tree can select it afterwards.
            var pai = PastaFavorito.PaiDe(f);
            App.Atual.Dados.RemoverFavorito(f);
            App.Atual.Dados.SalvarFavoritos();
            Preencher(pai);
            App.Atual.Anunciar("Excluído.", true);
        }
    }

    /// <summary>
    /// History window: a live search box, a list of up to 3000 matches and a match count.
    /// </summary>
    sealed class JanelaHistorico : FormularioBase {
        readonly JanelaPrincipal janela;
        readonly TextBox busca = new TextBox { AccessibleName = "Pesquisar no histórico", Dock = DockStyle.Fill };
        readonly ListView lista = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, AccessibleName = "Páginas visitadas", HideSelection = false, MultiSelect = false };
        readonly Label contagem = new Label { AutoSize = true };

        public JanelaHistorico(JanelaPrincipal dono) {
            janela = dono;
            Text = "Histórico";
            ClientSize = new Size(940, 600);
            MinimumSize = new Size(600, 400);
            lista.Columns.Add("Título", 380);
            lista.Columns.Add("Endereço", 320);
            lista.Columns.Add("Última visita", 170);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(Rotulo("&Pesquisar:"), 0, 0); layout.Controls.Add(busca, 1, 0);
            layout.Controls.Add(lista, 0, 1); layout.SetColumnSpan(lista, 2);
            layout.Controls.Add(contagem, 0, 2); layout.SetColumnSpan(contagem, 2);
            var abrir = Botao("&Abrir", null);
            var nova = Botao("Abrir em &nova guia", null);
            var excluir = Botao("E&xcluir item", null);
            var limpar = Botao("&Limpar todo o histórico...", null);
            var fechar = Botao("&Fechar", null);
            fechar.DialogResult = DialogResult.Cancel;
            Controls.Add(layout);
            Controls.Add(Rodape(new[] { abrir, nova, excluir, limpar, fechar }));
            CancelButton = fechar;
            busca.TextChanged += (a, b) => Preencher();
            // Down in the search box jumps into the list and selects the first result, but only
            // when there are results.
            busca.KeyDown += (s, e) => { if (e.KeyCode == Keys.Down && lista.Items.Count > 0) { e.Handled = true; lista.Focus(); lista.Items[0].Selected = true; lista.Items[0].Focused = true; } };
            lista.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Abrir(false); }
                else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Excluir(); }
            };
            lista.DoubleClick += (a, b) => Abrir(false);
            abrir.Click += (a, b) => Abrir(false);
            nova.Click += (a, b) => Abrir(true);
            excluir.Click += (a, b) => Excluir();
            limpar.Click += (a, b) => {
                if (Dialogos.Perguntar(this, "Apagar todo o histórico de navegação do WebAccess?", "Limpar histórico") != DialogResult.Yes) return;
                App.Atual.Dados.LimparHistorico();
                Preencher();
                App.Atual.Anunciar("Histórico apagado.", true);
            };
            Preencher();
            Shown += (a, b) => busca.Focus();
            if (App.Atual.Ajuda != null) {
                App.Atual.Ajuda.SetHint(busca, "Digite parte do título ou do endereço para filtrar. Seta para baixo vai à lista de resultados.");
                App.Atual.Ajuda.SetHint(lista, "Lista de páginas visitadas, da mais recente para a mais antiga. Enter abre, Delete exclui o item. Tab vai aos botões.");
            }
        }

        void Preencher() {
            string termo = busca.Text.Trim();
            var itens = App.Atual.Dados.Historico.Itens;
            IEnumerable<ItemHistorico> filtrados = itens;
            // Titles are matched with culture-aware, case-insensitive rules, and addresses with
            // ordinal, case-insensitive rules. A null field counts as empty. The stored order of
            // entries is kept.
            if (termo.Length > 0) filtrados = itens.Where(i => (i.Titulo ?? "").IndexOf(termo, StringComparison.CurrentCultureIgnoreCase) >= 0 || (i.Url ?? "").IndexOf(termo, StringComparison.OrdinalIgnoreCase) >= 0);
            var mostrados = filtrados.Take(3000).ToList();
            lista.BeginUpdate();
            lista.Items.Clear();
            // The title column falls back to the address. The "g" format gives the short date and
            // time in the current culture.
            foreach (var i in mostrados) lista.Items.Add(new ListViewItem(new[] { string.IsNullOrWhiteSpace(i.Titulo) ? i.Url : i.Titulo, i.Url, i.Visita.ToString("g") }) { Tag = i });
            lista.EndUpdate();
            // "ou mais" appears whenever exactly 3000 entries are shown, including the case where
            // exactly 3000 matched.
            contagem.Text = mostrados.Count + (mostrados.Count == 3000 ? " ou mais" : "") + " páginas encontradas.";
        }

        ItemHistorico Selecionado { get { return lista.SelectedItems.Count > 0 ? lista.SelectedItems[0].Tag as ItemHistorico : null; } }

        void Abrir(bool novaGuia) {
            var i = Selecionado; if (i == null) { App.Atual.Anunciar("Nenhuma página selecionada.", true); return; }
            // Either choice closes the history window.
            if (novaGuia) janela.NovaGuia(i.Url); else janela.AbrirFavorito(i.Url);
            Close();
        }
        void Excluir() {
            var i = Selecionado; if (i == null) return;
            // The row index is taken before the list is refilled, so the selection can stay in
            // place afterwards.
            int posicao = lista.SelectedIndices[0];
            App.Atual.Dados.Historico.Itens.Remove(i);
            App.Atual.Dados.SalvarHistorico();
            Preencher();
            if (lista.Items.Count > 0) {
                // This keeps the cursor at the same row, clamped to the new end. For example,
                // deleting row 4 of 5 leaves 4 rows, so row 3 is selected.
                int j = Math.Min(posicao, lista.Items.Count - 1);
                lista.Items[j].Selected = true; lista.Items[j].Focused = true;
            }
            App.Atual.Anunciar("Item excluído.", true);
        }
    }
}
