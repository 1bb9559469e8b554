/*
 * Provides dialogs over the CofreSenhas password store. JanelaSenhas lists saved entries filtered
 * by a search box and lets the user import, export, copy, and remove them; every change rebuilds
 * the list through Preencher from CofreSenhas.Todas(). Copying a password needs confirmation from
 * VerificacaoWindows first. JanelaSalvarSenha asks whether to save or update a typed password and
 * reports Yes, Nunca (Abort) or Cancel through DialogResult. JanelaEscolherConta lets the user
 * pick one of several accounts for a site and exposes it in Escolhida with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WebAccess
{
    // Janelas da senha guardada em cofre: a lista com busca e uso, confirmação antes de salvar a senha
    // digitada em um formulário, e a escolha da conta num site que já tem várias contas. O cofre em si
    // é o CofreSenhas.
    internal sealed class JanelaSenhas : FormularioBase
    {
        /// <summary>
        /// Single selection, with HideSelection off so the selected row stays visible while focus
        /// is in the search box or on the buttons. Each item's Tag holds its SenhaSalva.
        /// </summary>
        private readonly ListView lista = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            Dock = DockStyle.Fill,
            AccessibleName = "Senhas salvas",
            HideSelection = false,
            MultiSelect = false
        };
        private readonly TextBox busca = new TextBox
        {
            AccessibleName = "Pesquisar senhas por site ou usuário",
            Dock = DockStyle.Fill
        };
        /// <summary>
        /// Shows the row count or an empty-list message, set by Preencher.
        /// </summary>
        private readonly Label contagem = new Label { AutoSize = true };

        public JanelaSenhas()
        {
            Text = "Senhas salvas no WebAccess";
            ClientSize = new System.Drawing.Size(820, 540);
            MinimumSize = new System.Drawing.Size(560, 380);

            lista.Columns.Add("Site", 300);
            lista.Columns.Add("Usuário", 280);
            lista.Columns.Add("Nome", 200);

            // Row 0 holds the label and search box, row 1 the list spanning both columns and
            // taking the remaining height, and row 2 the count.
            var tabela = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
            tabela.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabela.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tabela.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tabela.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            tabela.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tabela.Controls.Add(Rotulo("&Pesquisar:"), 0, 0);
            tabela.Controls.Add(busca, 1, 0);
            tabela.Controls.Add(lista, 0, 1);
            tabela.SetColumnSpan(lista, 2);
            tabela.Controls.Add(contagem, 0, 2);
            tabela.SetColumnSpan(contagem, 2);

            var importar = Botao("&Importar de arquivo CSV...");
            var copiarUsuario = Botao("Copiar &usuário");
            var copiarSenha = Botao("Copiar &senha");
            var exportar = Botao("E&xportar para CSV...");
            var remover = Botao("&Remover");
            var removerTodas = Botao("Remover &todas...");
            var fechar = Botao("&Fechar");
            // Together with CancelButton, this makes Esc close the window.
            fechar.DialogResult = DialogResult.Cancel;
            CancelButton = fechar;

            Controls.Add(tabela);
            Controls.Add(Rodape(importar, exportar, copiarUsuario, copiarSenha, remover, removerTodas, fechar));

            busca.TextChanged += delegate { Preencher(); };
            // Down arrow in the search box moves focus to the first row and selects it, but only
            // when the list has rows.
            busca.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Down && lista.Items.Count > 0)
                {
                    e.Handled = true;
                    lista.Focus();
                    lista.Items[0].Selected = true;
                    lista.Items[0].Focused = true;
                }
            };
            // Ctrl+C copies the password, not the user name. Delete removes the selected entry.
            lista.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Delete)
                {
                    e.SuppressKeyPress = true;
                    Remover();
                }
                else if (e.Control && e.KeyCode == Keys.C)
                {
                    e.SuppressKeyPress = true;
                    CopiarSenha();
                }
            };
            importar.Click += delegate
            {
                // The list is refreshed only when the import reports success.
                if (CofreSenhas.ImportarComDialogo(this)) Preencher();
            };
            copiarUsuario.Click += delegate
            {
                var atual = Selecionada;
                if (atual == null) { App.Atual.Anunciar("Nenhuma senha selecionada."); return; }
                try
                {
                    // An empty user is copied as a single space because Clipboard.SetText throws
                    // on an empty string.
                    Clipboard.SetText(string.IsNullOrEmpty(atual.Usuario) ? " " : atual.Usuario);
                    App.Atual.Anunciar("Usuário copiado.");
                }
                catch (Exception) { }
            };
            copiarSenha.Click += delegate { CopiarSenha(); };
            exportar.Click += async delegate { await CofreSenhas.ExportarComDialogo(this); };
            remover.Click += delegate { Remover(); };
            removerTodas.Click += delegate
            {
                // Does nothing when the store is empty. Otherwise it asks for confirmation, with
                // the count included in the question.
                if (CofreSenhas.Quantidade == 0) return;
                if (Dialogos.Perguntar(this,
                        "Remover todas as " + CofreSenhas.Quantidade + " senhas salvas no WebAccess?"
                        + " As senhas do outro navegador não são afetadas.",
                        "Remover todas") != DialogResult.Yes) return;
                CofreSenhas.RemoverTodas();
                Preencher();
                App.Atual.Anunciar("Todas as senhas foram removidas.");
            };

            // Filled before Shown, so the Shown handler can focus the first row or, when the list
            // is empty, the import button.
            Preencher();
            Shown += delegate
            {
                if (lista.Items.Count > 0) { lista.Focus(); lista.Items[0].Selected = true; lista.Items[0].Focused = true; }
                else importar.Focus();
            };

            // Hints are registered only when App.Atual.Ajuda exists.
            if (App.Atual.Ajuda != null)
            {
                App.Atual.Ajuda.SetHint(busca, "Digite parte do site ou do usuário para filtrar. Seta para baixo vai à lista.");
                App.Atual.Ajuda.SetHint(lista,
                    "Senhas importadas, por site e usuário. As senhas não são lidas. Ctrl+C copia a senha, depois de confirmar sua identidade com o PIN, a digital ou a senha do Windows; ela que sai da área de transferência após 45 segundos; Delete remove. Tab vai aos botões.");
            }
        }

        private void Preencher()
        {
            var busca1 = this.busca.Text.Trim();
            IEnumerable<SenhaSalva> todas = CofreSenhas.Todas();
            // Site is matched ordinally, and user and name with the current culture, all ignoring
            // case. A null field counts as empty, so it only matches an empty search, which never
            // reaches this test.
            if (busca1.Length > 0)
            {
                todas = from s in todas
                        where s.Site.IndexOf(busca1, StringComparison.OrdinalIgnoreCase) >= 0
                           || (s.Usuario ?? "").IndexOf(busca1, StringComparison.CurrentCultureIgnoreCase) >= 0
                           || (s.Nome ?? "").IndexOf(busca1, StringComparison.CurrentCultureIgnoreCase) >= 0
                        select s;
            }

            // BeginUpdate and EndUpdate batch the rebuild into one repaint. Clear also drops the
            // current selection.
            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (var s in todas)
            {
                lista.Items.Add(new ListViewItem(new[]
                {
                    s.Site, string.IsNullOrEmpty(s.Usuario) ? "(sem usuário)" : s.Usuario, s.Nome ?? ""
                })
                { Tag = s });
            }
            lista.EndUpdate();

            int n = lista.Items.Count;
            // For example, 1 row gives "1 senha." and 3 rows give "3 senhas.". An empty list shows
            // a different message depending on whether a search is active.
            contagem.Text = n == 0 ? busca1.Length > 0 ? "Nenhuma senha encontrada." : "Nenhuma senha salva. Use Importar para trazer as senhas exportadas de outro navegador."
                          : n + (n == 1 ? " senha." : " senhas.");
        }

        /// <summary>
        /// Null when no row is selected or the row's Tag is not a SenhaSalva.
        /// </summary>
        private SenhaSalva Selecionada => lista.SelectedItems.Count == 0 ? null : lista.SelectedItems[0].Tag as SenhaSalva;

        // Copia a senha sob a mesma verificação de identidade usada na edição.
        private async void CopiarSenha()
        {
            var s = Selecionada;
            if (s == null) { App.Atual.Anunciar("Nenhuma senha selecionada."); return; }
            // Returns silently if identity confirmation fails or is cancelled.
            if (!await VerificacaoWindows.ConfirmarAsync(this, "WebAccess: copiar a senha de " + s.Site)) return;
            CofreSenhas.CopiarComLimpeza(s.Senha);
            App.Atual.Anunciar("Senha copiada. Ela sai da área de transferência em 45 segundos.");
        }

        private void Remover()
        {
            var s = Selecionada;
            if (s == null) return;
            // The index is read before Preencher clears the list.
            int indice = lista.SelectedIndices[0];
            CofreSenhas.Remover(s);
            Preencher();
            if (lista.Items.Count > 0)
            {
                // Clamps to the new last row. For example, removing index 4 of 5 leaves 4 rows,
                // and min(4, 3) selects row 3. The refill keeps the current search filter.
                int pos = Math.Min(indice, lista.Items.Count - 1);
                lista.Items[pos].Selected = true;
                lista.Items[pos].Focused = true;
            }
            App.Atual.Anunciar("Senha removida.");
        }
    }

    // Pergunta se deve salvar a senha que o usuário digitou antes de fechar a página.
    internal sealed class JanelaSalvarSenha : FormularioBase
    {
        /// <summary>
        /// Callers compare the result against this value to tell "never for this site" apart from
        /// Cancel.
        /// </summary>
        public const DialogResult Nunca = DialogResult.Abort;

        public JanelaSalvarSenha(string site, string usuario, bool atualizar)
        {
            Text = atualizar ? "Atualizar senha" : "Salvar senha";
            ClientSize = new System.Drawing.Size(560, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // Empty when there is no user, so the question omits the "de" part.
            string quem = string.IsNullOrEmpty(usuario) ? "" : " de " + usuario;
            // A MaximumSize height of 0 lets the AutoSize label grow downward while wrapping at
            // 520 px.
            var texto = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(520, 0),
                Padding = new Padding(12),
                Text = (atualizar
                    ? "Atualizar a senha salva" + quem + " para " + site + "?"
                    : "Salvar a senha" + quem + " para " + site + " no WebAccess?")
                    + " Ela fica guardada de forma protegida e é preenchida com Ctrl+Alt+Shift+S."
            };
            var salvar = Botao(atualizar ? "&Atualizar" : "&Salvar");
            // The primaria tag makes Tema.Aplicar paint this button in the primary colours.
            salvar.Tag = "primaria";
            salvar.DialogResult = DialogResult.Yes;
            var nunca = Botao("&Nunca para este site");
            // Each button's DialogResult closes the form with that value when clicked.
            nunca.DialogResult = Nunca;
            var agoraNao = Botao("Agora &não");
            agoraNao.DialogResult = DialogResult.Cancel;

            Controls.Add(texto);
            Controls.Add(Rodape(salvar, nunca, agoraNao));
            AcceptButton = salvar;
            CancelButton = agoraNao;
            // Repeats the question as the form's description so it is available with the dialog
            // itself.
            AccessibleDescription = texto.Text;
            Shown += delegate { salvar.Focus(); };

            if (App.Atual.Ajuda != null)
            {
                App.Atual.Ajuda.SetHint(salvar, "Enter guarda a senha no cofre do WebAccess. Esc fecha sem salvar.");
                App.Atual.Ajuda.SetHint(nunca, "O WebAccess não pergunta mais neste site. Dá para desfazer em Configurações, Segurança.");
            }
        }
    }

    // Quando um site tem mais de uma conta salva, pergunta qual preencher.
    internal sealed class JanelaEscolherConta : FormularioBase
    {
        /// <summary>
        /// Stays null unless an account is chosen and the form closes with OK.
        /// </summary>
        public SenhaSalva Escolhida { get; private set; }
        /// <summary>
        /// IntegralHeight off lets the docked list fill its space exactly.
        /// </summary>
        private readonly ListBox lista = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Contas salvas para este site", IntegralHeight = false };

        public JanelaEscolherConta(string site, System.Collections.Generic.List<SenhaSalva> contas)
        {
            Text = "Preencher senha: " + site;
            ClientSize = new System.Drawing.Size(520, 320);
            MinimumSize = new System.Drawing.Size(380, 240);
            foreach (var c in contas) lista.Items.Add(new ItemConta(c));

            var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            corpo.Controls.Add(lista);
            // This button has no DialogResult, so the form closes only when escolher finds a
            // selected item.
            var preencher = Botao("&Preencher");
            preencher.Tag = "primaria";
            var cancelar = Botao("Cancelar");
            cancelar.DialogResult = DialogResult.Cancel;
            Controls.Add(corpo);
            Controls.Add(Rodape(preencher, cancelar));
            AcceptButton = preencher;
            CancelButton = cancelar;

            // Shared by the button and double-click: sets Escolhida, then closes with OK; with no
            // selection, nothing happens.
            EventHandler escolher = delegate
            {
                var item = lista.SelectedItem as ItemConta;
                if (item == null) return;
                Escolhida = item.Conta;
                DialogResult = DialogResult.OK;
            };
            preencher.Click += escolher;
            lista.DoubleClick += escolher;
            // Preselects the first account, so Enter works without moving the selection.
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
            Shown += delegate { lista.Focus(); };

            if (App.Atual.Ajuda != null)
                App.Atual.Ajuda.SetHint(lista, "Setas escolhem a conta; Enter preenche o usuário e a senha na página, depois de confirmar sua identidade com a digital, o PIN ou a senha do Windows. Esc fecha sem preencher.");
        }

        /// <summary>
        /// Supplies the display text for the ListBox. For example, user "ana" with name "Trabalho"
        /// shows "ana — Trabalho", and an empty user shows "(sem usuário)".
        /// </summary>
        private sealed class ItemConta
        {
            public readonly SenhaSalva Conta;
            public ItemConta(SenhaSalva c) { Conta = c; }
            public override string ToString()
                => (string.IsNullOrEmpty(Conta.Usuario) ? "(sem usuário)" : Conta.Usuario)
                   + (string.IsNullOrEmpty(Conta.Nome) ? "" : " — " + Conta.Nome);
        }
    }
}
