/*
 * Dialogs for reading and choosing: a long-text reader, and a fixed dialog base used for login,
 * permission and first-run questions. A filterable chooser backs the page elements list. There are
 * also About, AI description and extensions windows. A timer-driven helper watches the foreground
 * window and passes the developer tools window to the reader when speech is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WebAccess
{
    /// <summary>Janela de leitura de um texto longo, com o cursor no começo.</summary>
    internal sealed class JanelaTextoLongo : FormularioBase
    {
        public JanelaTextoLongo(string titulo, string texto)
        {
            Text = titulo;
            ClientSize = new Size(760, 560);
            var caixa = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = texto, AccessibleName = titulo };
            Button fechar = Botao("Fechar");
            fechar.DialogResult = DialogResult.Cancel;
            Controls.Add(caixa);
            Controls.Add(Rodape(fechar));
            CancelButton = fechar;
            // Putting the caret at position 0 once shown starts reading at the beginning of the
            // text.
            Shown += delegate { caixa.Select(0, 0); caixa.Focus(); };
        }

        /// <summary>O texto do arquivo que vem com o programa; sem ele, o aviso de que falta.</summary>
        public static string LerArquivo(string arquivo)
        {
            string caminho = Path.Combine(Pastas.Programa, arquivo);
            // Line endings are first reduced to LF, then all turned into CRLF, which the multiline
            // TextBox needs. Example: "a\nb\r\nc" becomes "a\r\nb\r\nc".
            try { return File.ReadAllText(caminho, Encoding.UTF8).Replace("\r\n", "\n").Replace("\n", "\r\n"); }
            catch (Exception) { return "O arquivo " + arquivo + " não foi encontrado na pasta do WebAccess. Reinstale o programa para recuperá-lo."; }
        }

        public static void AbrirArquivo(IWin32Window dono, string arquivo, string titulo)
        {
            // Shown modally and disposed after it closes.
            using (var janela = new JanelaTextoLongo(titulo, LerArquivo(arquivo))) janela.ShowDialog(dono);
        }
    }

    /// <summary>Uma caixa de diálogo fixa: um texto, os campos e dois botões.</summary>
    internal abstract class DialogoSimples : FormularioBase
    {
        /// <summary>
        /// Stacks the text and then the fields top-down, and puts the two buttons in the footer.
        /// The label wraps 40 pixels short of the width.
        /// </summary>
        protected void Montar(string titulo, Size tamanho, string texto, Button confirmar, Button cancelar, params Control[] campos)
        {
            Text = titulo;
            ClientSize = tamanho;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            var miolo = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
            miolo.Controls.Add(new Label { Text = texto, AutoSize = true, MaximumSize = new Size(tamanho.Width - 40, 0) });
            miolo.Controls.AddRange(campos);
            Controls.Add(miolo);
            Controls.Add(Rodape(confirmar, cancelar));
            // Enter goes to confirmar only if its Tag is primaria, otherwise to cancelar. Example:
            // in JanelaPermissao only Negar is tagged, so Enter denies.
            AcceptButton = (string)confirmar.Tag == "primaria" ? confirmar : cancelar;
            CancelButton = cancelar;
        }
    }

    /// <summary>Usuário e senha pedidos por um site (autenticação HTTP).</summary>
    internal sealed class JanelaLogin : DialogoSimples
    {
        private readonly TextBox usuario = new TextBox { Width = 360, AccessibleName = "Usuário" };
        private readonly TextBox senha = new TextBox { Width = 360, UseSystemPasswordChar = true, AccessibleName = "Senha" };
        /// <summary>
        /// Read by the caller after the dialog returns OK.
        /// </summary>
        public string Usuario { get { return usuario.Text; } }
        public string Senha { get { return senha.Text; } }

        public JanelaLogin(string origem, string desafio)
        {
            Button ok = Botao("Entrar"); ok.DialogResult = DialogResult.OK; ok.Tag = "primaria";
            Button cancelar = Botao("Cancelar"); cancelar.DialogResult = DialogResult.Cancel;
            // The site's challenge text is appended only when it is not empty.
            Montar("Entrar em " + origem, new Size(420, 230), origem + " pede usuário e senha." + (string.IsNullOrEmpty(desafio) ? "" : " " + desafio), ok, cancelar,
                new Label { Text = "&Usuário:", AutoSize = true }, usuario, new Label { Text = "&Senha:", AutoSize = true }, senha);
        }
    }

    /// <summary>Um site pede uma permissão: Permitir (Yes) ou Negar (No), e lembrar a escolha.</summary>
    internal sealed class JanelaPermissao : DialogoSimples
    {
        private readonly CheckBox lembrar = new CheckBox { Text = "&Lembrar a escolha para este site", AutoSize = true };
        /// <summary>
        /// False when remembering is not allowed, even if the box is ticked.
        /// </summary>
        public bool Lembrar { get { return lembrar.Enabled && lembrar.Checked; } }

        public JanelaPermissao(string origem, string descricao, bool podeLembrar)
        {
            lembrar.Enabled = podeLembrar;
            Button permitir = Botao("&Permitir"); permitir.DialogResult = DialogResult.Yes;
            Button negar = Botao("&Negar"); negar.DialogResult = DialogResult.No; negar.Tag = "primaria";
            Montar("Permissão pedida por " + origem, new Size(460, 170), origem + " quer " + descricao + ".", permitir, negar, lembrar);
        }
    }

    /// <summary>As perguntas de sim ou não feitas na primeira abertura.</summary>
    internal sealed class PerguntaAtivacao : DialogoSimples
    {
        private readonly CheckBox naoPerguntar = new CheckBox { Text = "&Não perguntar de novo", AutoSize = true };
        public bool NaoPerguntarDeNovo { get { return naoPerguntar.Checked; } }

        /// <summary>
        /// Private: instances come only from the three factories below.
        /// </summary>
        private PerguntaAtivacao(string titulo, string pergunta)
        {
            // Sim is primary, so Enter answers Yes.
            Button sim = Botao("&Sim"); sim.DialogResult = DialogResult.Yes; sim.Tag = "primaria";
            Button nao = Botao("N&ão"); nao.DialogResult = DialogResult.No;
            Montar(titulo, new Size(520, 190), pergunta, sim, nao, naoPerguntar);
        }

        public static PerguntaAtivacao FalaNativa()
        {
            return new PerguntaAtivacao("Fala nativa", "Deseja ligar a fala nativa do WebAccess? Ela lê as janelas e as páginas com a voz do Windows, para quem não usa leitor de telas. F2 liga e desliga a qualquer momento.");
        }

        public static PerguntaAtivacao AjudaGuiada()
        {
            return new PerguntaAtivacao("Ajuda guiada", "Deseja ligar a ajuda guiada? Quando o foco para num controle, ela explica o que ele faz e qual é a tecla de atalho. F4 liga e desliga a qualquer momento.");
        }

        public static PerguntaAtivacao CorretorComNvda()
        {
            return new PerguntaAtivacao("Corretor ortográfico", "O NVDA está aberto e tem o próprio corretor. Deseja manter também o corretor ortográfico do WebAccess nos campos das páginas?");
        }
    }

    /// <summary>Um elemento da página na lista de elementos.</summary>
    internal sealed class ItemElemento
    {
        public int Id;
        public string Tipo;
        public string Texto;
        public int Nivel;
        /// <summary>
        /// Example: text Notícias with Nivel 2 shows as "Notícias, nível 2"; with Nivel 0, only the
        /// text.
        /// </summary>
        public override string ToString() { return Nivel > 0 ? Texto + ", nível " + Nivel : Texto; }
    }

    /// <summary>Escolher um item de uma lista: um grupo, um texto que filtra e a lista; Enter escolhe.</summary>
    internal abstract class JanelaDeEscolha : FormularioBase
    {
        private readonly ComboBox grupo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly TextBox filtro = new TextBox { Width = 300 };
        private readonly ListBox lista = new ListBox { Width = 440, Height = 250 };

        /// <summary>
        /// rotulos must hold at least three labels, in the order group, filter, list; grupos fills
        /// the group box.
        /// </summary>
        protected JanelaDeEscolha(string titulo, string[] rotulos, string acao, IEnumerable<string> grupos)
        {
            Text = titulo;
            ClientSize = new Size(480, 420);
            grupo.Items.AddRange(grupos.ToArray());
            var miolo = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
            Control[] campos = { grupo, filtro, lista };
            for (int i = 0; i < campos.Length; i++)
            {
                // Example: "&Tipo:" gives the accessible name Tipo.
                campos[i].AccessibleName = rotulos[i].Replace("&", "").TrimEnd(':');
                miolo.Controls.Add(new Label { Text = rotulos[i], AutoSize = true });
                miolo.Controls.Add(campos[i]);
            }
            Button escolher = Botao(acao); escolher.Tag = "primaria";
            Button cancelar = Botao("Cancelar"); cancelar.DialogResult = DialogResult.Cancel;
            Controls.Add(miolo);
            Controls.Add(Rodape(escolher, cancelar));
            AcceptButton = escolher;
            CancelButton = cancelar;
            // Any change of group or filter text refills the list.
            grupo.SelectedIndexChanged += (a, b) => Preencher();
            filtro.TextChanged += (a, b) => Preencher();
            escolher.Click += (a, b) => Confirmar();
            // A double-click confirms just like the button.
            lista.DoubleClick += (a, b) => Confirmar();
            Shown += delegate { lista.Focus(); };
        }

        /// <summary>Os itens do grupo escolhido que combinam com o texto digitado.</summary>
        protected abstract IEnumerable<object> Itens(string grupo, string texto);
        /// <summary>
        /// Receives the selected item just before the dialog closes with OK.
        /// </summary>
        protected abstract void Escolher(object item);

        protected void Preencher()
        {
            // With no group chosen yet, selecting the first one raises SelectedIndexChanged, which
            // calls Preencher again and fills the list; with no groups, Itens gets null.
            if (grupo.SelectedIndex < 0 && grupo.Items.Count > 0) { grupo.SelectedIndex = 0; return; }
            lista.Items.Clear();
            lista.Items.AddRange(Itens(grupo.SelectedItem as string, filtro.Text).ToArray());
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
        }

        /// <summary>
        /// The button has no DialogResult, so OK is set here, only after an item was handed to
        /// Escolher.
        /// </summary>
        private void Confirmar()
        {
            if (lista.SelectedItem == null) return;
            Escolher(lista.SelectedItem);
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>Lista dos elementos da página por tipo, filtrada pelo que se digita; Enter vai ao elemento.</summary>
    internal sealed class JanelaElementos : JanelaDeEscolha
    {
        private readonly List<ItemElemento> itens;
        public ItemElemento Escolhido { get; private set; }

        /// <summary>
        /// Groups are the distinct element types, in order of first appearance.
        /// </summary>
        public JanelaElementos(List<ItemElemento> itens)
            : base("Lista de elementos", new[] { "&Tipo:", "&Filtrar:", "&Elementos:" }, "&Ir para", itens.Select(i => i.Tipo).Distinct())
        {
            this.itens = itens;
            // Called here and not in the base constructor because itens is assigned only after it
            // runs.
            Preencher();
        }

        protected override IEnumerable<object> Itens(string tipo, string filtro)
        {
            // The filter is trimmed and matched anywhere in the text, ignoring case by the current
            // culture; a null text is treated as empty, and an empty filter lists every element of
            // the type.
            filtro = filtro.Trim();
            return itens.Where(i => i.Tipo == tipo && (filtro.Length == 0 || (i.Texto ?? "").IndexOf(filtro, StringComparison.CurrentCultureIgnoreCase) >= 0));
        }

        /// <summary>
        /// Escolhido stays null unless the user confirms.
        /// </summary>
        protected override void Escolher(object item) { Escolhido = (ItemElemento)item; }
    }

    /// <summary>Ajuda > Sobre: nome, versão e o motor de páginas.</summary>
    internal sealed class JanelaSobre : FormularioBase
    {
        public JanelaSobre()
        {
            Text = "Sobre o WebAccess";
            ClientSize = new Size(460, 180);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            // Without a runtime version, the text says não encontrado.
            var texto = new TextBox
            {
                Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, AccessibleName = "Sobre o WebAccess",
                Text = "WebAccess " + Application.ProductVersion + "\r\nNavegador acessível para pessoas cegas e com baixa visão.\r\nMotor de páginas: "
                    + (Motor.VersaoRuntime() ?? "não encontrado")
            };
            Button fechar = Botao("Fechar"); fechar.DialogResult = DialogResult.Cancel; fechar.Tag = "primaria";
            Controls.Add(texto);
            Controls.Add(Rodape(fechar));
            CancelButton = fechar;
            // Enter and Esc both close the window.
            AcceptButton = fechar;
        }
    }

    /// <summary>Mostra a descrição feita pela IA, para ler, copiar e fechar.</summary>
    internal sealed class JanelaDescricao : FormularioBase
    {
        public JanelaDescricao(string titulo, ResultadoIa resultado)
        {
            Text = titulo;
            ClientSize = new Size(640, 420);
            // Empty when no AI was used. Example: online, model m, no fallback and 12.6 seconds
            // give "IA on-line (m), 13 segundos."
            string origem = resultado.SemIa ? "" : (resultado.Online ? "IA on-line" : "IA local") + (string.IsNullOrEmpty(resultado.Modelo) ? "" : " (" + resultado.Modelo + ")")
                + (resultado.UsouReserva ? ", modelo de reserva" : "") + ", " + Math.Round(resultado.Duracao.TotalSeconds) + " segundos.";
            var caixa = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, AccessibleName = titulo,
                Text = resultado.Texto + (origem.Length > 0 ? "\r\n\r\n" + origem : "") };
            Button copiar = Botao("&Copiar");
            Button fechar = Botao("Fechar"); fechar.DialogResult = DialogResult.Cancel;
            // Copies only the description, without the origin line; a clipboard failure is ignored
            // and nothing is announced.
            copiar.Click += (a, b) => { try { Clipboard.SetText(resultado.Texto); App.Atual.Anunciar("Descrição copiada.", true); } catch (Exception) { } };
            Controls.Add(caixa);
            Controls.Add(Rodape(copiar, fechar));
            CancelButton = fechar;
            Shown += delegate
            {
                caixa.Select(0, 0);
                caixa.Focus();
                // The full description is also spoken when the setting asks for it.
                if (App.Atual.Config.LerDescricaoInteira) App.Atual.Anunciar(resultado.Texto, true);
            };
        }
    }

    /// <summary>Extensões do perfil do motor de páginas: listar, adicionar de uma pasta, ligar, desligar e remover.</summary>
    internal sealed class JanelaExtensoes : FormularioBase
    {
        private readonly JanelaPrincipal janela;
        private readonly ListBox lista = new ListBox { Dock = DockStyle.Fill, AccessibleName = "Extensões instaladas" };

        public JanelaExtensoes(JanelaPrincipal janela)
        {
            this.janela = janela;
            Text = "Extensões";
            ClientSize = new Size(660, 340);
            Button adicionar = Botao("&Adicionar de uma pasta...");
            Button alternar = Botao("A&tivar ou desativar");
            Button remover = Botao("&Remover");
            Button fechar = Botao("Fechar"); fechar.DialogResult = DialogResult.Cancel;
            Controls.Add(lista);
            Controls.Add(Rodape(adicionar, alternar, remover, fechar));
            CancelButton = fechar;
            adicionar.Click += async (a, b) =>
            {
                // Without a profile the button does nothing.
                var perfil = Perfil; if (perfil == null) return;
                using (var pasta = new FolderBrowserDialog { Description = "Pasta da extensão (com o arquivo manifest.json)" })
                {
                    if (pasta.ShowDialog(this) != DialogResult.OK) return;
                    try { var e = await perfil.AddBrowserExtensionAsync(pasta.SelectedPath); App.Atual.Anunciar("Extensão " + e.Name + " adicionada.", true); }
                    catch (Exception erro) { Dialogos.Erro(this, "Não foi possível adicionar a extensão: " + erro.Message, "Extensões"); }
                }
                // The list is refreshed even after a failed add.
                await Preencher();
            };
            alternar.Click += async (a, b) =>
            {
                if (!(lista.SelectedItem is Item i)) return;
                // The announcement reads IsEnabled after the toggle has been awaited, so it states
                // the new state.
                await i.Extensao.EnableAsync(!i.Extensao.IsEnabled);
                App.Atual.Anunciar(i.Extensao.Name + (i.Extensao.IsEnabled ? " ativada." : " desativada."), true);
                await Preencher();
            };
            remover.Click += async (a, b) =>
            {
                if (!(lista.SelectedItem is Item i)) return;
                // Removal happens only after a Yes.
                if (Dialogos.Perguntar(this, "Remover a extensão " + i.Extensao.Name + "?", "Extensões") != DialogResult.Yes) return;
                await i.Extensao.RemoveAsync();
                await Preencher();
            };
            Shown += async delegate { await Preencher(); };
        }

        private Microsoft.Web.WebView2.Core.CoreWebView2Profile Perfil
        {
            // The profile is taken from the first tab whose core is ready; null while none is.
            get { var g = janela.Guias.FirstOrDefault(x => x.Nucleo != null); return g == null ? null : g.Nucleo.Profile; }
        }

        /// <summary>
        /// Wraps an extension so the list shows its name and state.
        /// </summary>
        private sealed class Item
        {
            public Microsoft.Web.WebView2.Core.CoreWebView2BrowserExtension Extensao;
            public override string ToString() { return Extensao.Name + (Extensao.IsEnabled ? ", ativada" : ", desativada"); }
        }

        private async System.Threading.Tasks.Task Preencher()
        {
            // Cleared first, so the list ends up empty when no profile exists.
            lista.Items.Clear();
            var perfil = Perfil;
            if (perfil == null) return;
            foreach (var e in await perfil.GetBrowserExtensionsAsync()) lista.Items.Add(new Item { Extensao = e });
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Acompanha a janela das ferramentas do desenvolvedor, aberta pelo processo do motor: quando
    /// ela vem para a frente, passa a ser lida pela automação de interface.
    /// </summary>
    internal static class LeitorDevTools
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr janela, out uint processo);

        /// <summary>
        /// A process id of 0 starts nothing.
        /// </summary>
        public static void Iniciar(uint processo)
        {
            if (processo == 0) return;
            // A Windows Forms timer, so ticks run on the UI thread.
            var espera = new Timer { Interval = 500 };
            int voltas = 0;
            espera.Tick += (a, b) =>
            {
                // About ten seconds for the window to come to the front.
                IntPtr janela = GetForegroundWindow();
                uint dono = 0;
                if (janela != IntPtr.Zero) GetWindowThreadProcessId(janela, out dono);
                // Found when the foreground window belongs to the given process and is not a form
                // of this app.
                bool achou = dono == processo && Control.FromHandle(janela) == null;
                // voltas passes 20 on the 21st tick, so polling stops then or as soon as the
                // window is found.
                if (++voltas > 20 || achou) { espera.Stop(); espera.Dispose(); }
                // Reading starts only when speech is on; otherwise finding the window just stops
                // the timer.
                if (achou && App.Atual.FalaAtiva) LeitorDaBolha.Ligar(janela);
            };
            espera.Start();
        }
    }
}
