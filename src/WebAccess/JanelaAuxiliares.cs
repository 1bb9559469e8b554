/*
 * Four dialog windows and one data holder make up the browser's helper screens. The clear-data
 * dialog turns its checkboxes into a WebView2 browsing-data mask, clears that data through the
 * current tab's profile, and then empties the application's own history and download list. The
 * downloads window mirrors a download manager's list and rebuilds itself whenever the manager
 * raises Alterado. It marshals that work onto the UI thread and unsubscribes when it closes. The
 * training window swallows every key and speaks its explanation from Catalogo.Explicar instead of
 * running it. ElementoWeb is a plain bag of page-element fields with a shared default instance.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WebAccess
{
    sealed class JanelaLimparDados : FormularioBase
    {
        readonly JanelaPrincipal janela; readonly CheckBox historico = new CheckBox { Text = "&Histórico de navegação", Checked = true, AutoSize = true };
        readonly CheckBox cookies = new CheckBox { Text = "&Cookies e dados dos sites (você sairá da maioria dos sites)", Checked = true, AutoSize = true };
        readonly CheckBox cache = new CheckBox { Text = "&Imagens e arquivos em cache", Checked = true, AutoSize = true };
        readonly CheckBox downloads = new CheckBox { Text = "Histórico de &downloads", AutoSize = true };
        readonly CheckBox senhas = new CheckBox { Text = "&Senhas salvas", AutoSize = true };
        readonly CheckBox preenchimento = new CheckBox { Text = "Dados de &preenchimento automático", AutoSize = true };
        public JanelaLimparDados(JanelaPrincipal dono)
        {
            janela = dono; Text = "Limpar dados de navegação"; ClientSize = new Size(620, 360); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            var painel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(14), WrapContents = false };
            painel.Controls.Add(new Label { Text = "Escolha o que apagar. Esta ação não pode ser desfeita.", AutoSize = true, Margin = new Padding(3, 0, 3, 10) });
            // Strips the ampersand mnemonic marker so the accessible name is read as plain text
            // and not with a stray "&".
            foreach (CheckBox item in new[] { historico, cookies, cache, downloads, senhas, preenchimento }) { item.AccessibleName = item.Text.Replace("&", ""); painel.Controls.Add(item); }
            var limpar = Botao("&Limpar agora", null); limpar.Tag = "primaria";
            var cancelar = Botao("Cancelar", null); cancelar.DialogResult = DialogResult.Cancel;
            Controls.Add(painel); Controls.Add(Rodape(limpar, cancelar)); CancelButton = cancelar;
            limpar.Click += async (a, b) =>
            {
                // The button stays disabled for the whole await so a second click cannot start
                // another clear; it is re-enabled only when clearing fails.
                limpar.Enabled = false;
                var tipos = CoreWebView2BrowsingDataKinds.None;
                if (historico.Checked) tipos |= CoreWebView2BrowsingDataKinds.BrowsingHistory;
                // The single cookies checkbox clears both cookies and all DOM storage, matching
                // its label about signing out of sites.
                if (cookies.Checked) tipos |= CoreWebView2BrowsingDataKinds.AllDomStorage | CoreWebView2BrowsingDataKinds.Cookies;
                if (cache.Checked) tipos |= CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache;
                if (downloads.Checked) tipos |= CoreWebView2BrowsingDataKinds.DownloadHistory;
                if (senhas.Checked) tipos |= CoreWebView2BrowsingDataKinds.PasswordAutosave;
                if (preenchimento.Checked) tipos |= CoreWebView2BrowsingDataKinds.GeneralAutofill;
                try
                {
                    App.Atual.Anunciar("Limpando...", true);
                    var guia = janela.GuiaAtual;
                    // The profile is cleared only when at least one kind is chosen and the current
                    // tab has a core. Otherwise this step is skipped, and the two local clears
                    // below still run.
                    if (tipos != CoreWebView2BrowsingDataKinds.None && guia != null && guia.Nucleo != null) await guia.Nucleo.Profile.ClearBrowsingDataAsync(tipos);
                    if (historico.Checked) App.Atual.Dados.LimparHistorico();
                    if (downloads.Checked) App.Atual.Downloads.Itens.Clear();
                    // On a modally shown dialog, setting DialogResult to OK also closes it.
                    App.Atual.Anunciar("Dados de navegação apagados.", true); DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { Dialogos.Erro(this, "Não foi possível limpar: " + ex.Message, "WebAccess"); limpar.Enabled = true; }
            };
        }
    }

    /// <summary>Downloads. Esta tela lê o gerenciador recebido e se atualiza pelo evento Alterado.</summary>
    sealed class JanelaDownloads : FormularioBase
    {
        readonly GerenciadorDownloads gerenciador; readonly ListBox lista = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Downloads", IntegralHeight = false, HorizontalScrollbar = true };
        /// <summary>
        /// The delegate is kept in a field so that exactly this instance can be removed from
        /// Alterado in FormClosed.
        /// </summary>
        readonly Action atualizar;
        public JanelaDownloads(GerenciadorDownloads g)
        {
            gerenciador = g; Text = "Downloads"; ClientSize = new Size(760, 440); MinimumSize = new Size(480, 300); ShowInTaskbar = true; StartPosition = FormStartPosition.CenterScreen;
            var area = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) }; area.Controls.Add(lista);
            var abrir = Botao("&Abrir arquivo", null); var pasta = Botao("Mostrar na &pasta", null); var cancelar = Botao("&Cancelar download", null); var limpar = Botao("&Limpar lista", null); var fechar = Botao("&Fechar", null);
            Controls.Add(area); Controls.Add(Rodape(abrir, pasta, cancelar, limpar, fechar));
            abrir.Click += (a, b) => { if (lista.SelectedItem is ItemDownload it) GerenciadorDownloads.Abrir(it); };
            pasta.Click += (a, b) => { if (lista.SelectedItem is ItemDownload it) GerenciadorDownloads.MostrarNaPasta(it); };
            // Only items whose Situacao is "Baixando" can be cancelled; any exception from Cancel
            // is swallowed and nothing is announced.
            cancelar.Click += (a, b) => { if (lista.SelectedItem is ItemDownload it && it.Situacao == "Baixando") { try { it.Operacao.Cancel(); App.Atual.Anunciar("Download cancelado.", true); } catch (Exception) { } } };
            // Clearing keeps active downloads and removes finished, failed or cancelled ones, then
            // redraws the list.
            limpar.Click += (a, b) => { gerenciador.Itens.RemoveAll(i => i.Situacao != "Baixando"); Preencher(); };
            fechar.Click += (a, b) => Close();
            // SuppressKeyPress stops the ListBox from handling Enter itself, so Enter acts only as
            // the open button.
            lista.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; abrir.PerformClick(); } };
            // Alterado may be raised off the UI thread, so the rebuild is queued with BeginInvoke.
            // It is skipped once the form is disposed or before its handle exists, because
            // BeginInvoke needs a live handle.
            atualizar = () => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Preencher)); };
            gerenciador.Alterado += atualizar;
            FormClosed += (a, b) => gerenciador.Alterado -= atualizar;
            Preencher();
            Shown += (a, b) => lista.Focus();
            if (App.Atual.Ajuda != null) App.Atual.Ajuda.SetHint(lista, "Lista de downloads, do mais recente para o mais antigo. Enter abre o arquivo. Tab vai aos botões para mostrar na pasta ou cancelar.");
        }
        /// <summary>
        /// Rebuilds the list from gerenciador.Itens and tries to keep the selection on the same
        /// object, falling back to the old position.
        /// </summary>
        void Preencher()
        {
            var selecionado = lista.SelectedItem;
            // SelectedIndex is -1 when nothing is selected; clamping to 0 makes the fallback
            // select the first row.
            var indice = Math.Max(0, lista.SelectedIndex);
            lista.BeginUpdate(); lista.Items.Clear();
            foreach (var item in gerenciador.Itens) lista.Items.Add(item);
            // The placeholder is a string and not an ItemDownload, so every button's type check
            // ignores it.
            if (lista.Items.Count == 0) lista.Items.Add("Nenhum download nesta sessão.");
            lista.EndUpdate();
            int volta = selecionado != null ? lista.Items.IndexOf(selecionado) : -1;
            // If the selected item was the fourth (index 3) and the list now has two items, the
            // item is no longer found and the selection becomes Math.Min(3, 1) = 1. An empty list
            // holds only the placeholder and selects index 0.
            lista.SelectedIndex = volta >= 0 ? volta : Math.Min(indice, lista.Items.Count - 1);
        }
    }

    sealed class JanelaTreinamento : FormularioBase
    {
        readonly TextBox ultima = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, TabStop = false, AccessibleName = "Explicação da última tecla" };
        /// <summary>
        /// MinValue makes the first Esc always count as a single press and never as a double.
        /// </summary>
        DateTime ultimoEsc = DateTime.MinValue;
        /// <summary>
        /// Last key combination seen without a key-up in between, used to drop auto-repeat.
        /// </summary>
        Keys presa = Keys.None;
        /// <summary>
        /// A set high-order bit in the result means the key is currently held down.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern short GetKeyState(int tecla);
        public JanelaTreinamento()
        {
            Text = "Treinamento de teclas de atalho"; ClientSize = new Size(720, 360); MinimumSize = new Size(480, 280);
            // Lets the form see keys before the focused child control does.
            KeyPreview = true;
            var instrucao = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 96, Padding = new Padding(14, 12, 14, 4), Text = "Treinamento ativo. Pressione qualquer tecla ou combinação para ouvir o que ela faz no WebAccess; nada será executado. Para sair, pressione F12 ou Esc duas vezes seguidas." };
            ultima.Font = Tema.Fonte(2, FontStyle.Regular);
            var area = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) }; area.Controls.Add(ultima);
            Controls.Add(area); Controls.Add(instrucao);
            Shown += (a, b) => App.Atual.Anunciar(instrucao.Text, true);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var tecla = keyData & Keys.KeyCode;
            // A held key repeats its key-down with no key-up between, so auto-repeat is swallowed
            // and each press is spoken only once (the Mono runtime marks every press as repeated
            // in bit 30 of lParam, so the press is tracked here).
            if (keyData == presa) return true;
            presa = keyData;
            if (keyData == Keys.F12) { App.Atual.Anunciar("Treinamento encerrado.", true); Close(); return true; }
            if (keyData == Keys.Escape)
            {
                // For example, presses 1.2 s apart end training, while presses 2 s apart just
                // restart the 1500 ms window.
                if ((DateTime.Now - ultimoEsc).TotalMilliseconds < 1500) { App.Atual.Anunciar("Treinamento encerrado.", true); Close(); }
                else { ultimoEsc = DateTime.Now; Mostrar("Esc: interrompe o carregamento, fecha a barra de localização ou desfaz a digitação na barra de endereço. Pressione Esc de novo para sair do treinamento."); }
                return true;
            }
            // The Insert state is read directly, because keyData carries no Insert modifier. Any
            // key pressed while Insert is held is then explained as an Insert combination, except
            // Insert itself.
            bool insertPressionado = (GetKeyState(0x2D) & 0x8000) != 0; // 0x2D = Insert
            // A lone Ctrl or Alt press gets its own explanation, while a lone Shift is consumed
            // silently.
            if (tecla == Keys.ControlKey || tecla == Keys.ShiftKey || tecla == Keys.Menu) { if (tecla != Keys.ShiftKey) Mostrar(Catalogo.Explicar(tecla, false)); return true; }
            Mostrar(Catalogo.Explicar(keyData, insertPressionado && tecla != Keys.Insert));
            // Returning true marks every key as handled, so no shortcut ever runs while training
            // is open.
            return true;
        }
        protected override void WndProc(ref Message m)
        {
            // o menu do sistema pelo teclado e Alt+F4 ficam bloqueados durante o treinamento
            const int WmSysCommand = 0x0112, ScClose = 0xF060, ScKeyMenu = 0xF100;
            bool alt = Control.ModifierKeys.HasFlag(Keys.Alt);
            bool mouse = Control.MouseButtons != MouseButtons.None;
            if (m.Msg == WmSysCommand)
            {
                // Windows uses the low four bits of the SC_ value internally, so they are masked
                // off before comparing.
                int comando = m.WParam.ToInt32() & 0xFFF0;
                if (comando == ScKeyMenu) return;
                // Closing is blocked only when Alt is held and no mouse button is down, so Alt+F4
                // is refused while the title-bar close button still works.
                if (comando == ScClose && !mouse && alt) return;
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Key-up clears the repeat guard so the next press of the same key is spoken again.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e) { presa = Keys.None; base.OnKeyUp(e); }
        /// <summary>
        /// The text is both shown in the read-only box and announced aloud.
        /// </summary>
        void Mostrar(string texto) { ultima.Text = texto; App.Atual.Anunciar(texto, true); }
    }

    sealed class ElementoWeb
    {
        /// <summary>
        /// String fields start empty instead of null, and PapelId starts as "documento".
        /// </summary>
        public string Nome = "", Papel = "", PapelId = "documento", Estado = "", Valor = "", Atalho = "", Descricao = "";
        public bool Editavel, Senha, TemImagem;
        public int Nivel;
        /// <summary>
        /// One shared instance holding the default values, usable wherever a plain document element
        /// is needed.
        /// </summary>
        public static readonly ElementoWeb Documento = new ElementoWeb();
    }
}
