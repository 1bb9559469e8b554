/*
 * Turns a site into an installed app. The record keeps its id, name, address and shortcut files.
 * The installer downloads the site's favicon, writes the desktop and program-menu shortcuts, adds
 * the record to App.Atual.Config and saves. Removal undoes the same steps. Two dialogs use this:
 * the install dialog only collects the name and shortcut choices, and the list dialog opens,
 * renames and removes apps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WebAccess
{
    /// <summary>Um site instalado como aplicativo: abre numa janela própria com --app=Id.</summary>
    internal sealed class AplicativoWeb
    {
        /// <summary>
        /// Twelve hex digits cut from a new GUID; it names the icon file and goes into the --app=
        /// argument.
        /// </summary>
        public string Id { get; set; }
        public string Nome { get; set; }
        public string Url { get; set; }
        /// <summary>Os atalhos criados na área de trabalho e no menu Iniciar.</summary>
        public List<string> Atalhos { get; set; } = new List<string>();

        /// <summary>O endereço é do mesmo site do aplicativo (ou de um subdomínio dele).</summary>
        public bool PertenceAoSite(string endereco)
        {
            // Compares the site strings from CofreSenhas.SiteDe. It matches when they are equal or
            // either ends with a dot plus the other, so subdomains match both ways. An empty
            // result for the address never matches.
            string site = CofreSenhas.SiteDe(Url), outro = CofreSenhas.SiteDe(endereco);
            return outro.Length > 0 && (outro == site || outro.EndsWith("." + site, StringComparison.Ordinal) || site.EndsWith("." + outro, StringComparison.Ordinal));
        }
    }

    /// <summary>Instala um site como aplicativo: guarda-o com o ícone do site e cria os atalhos.</summary>
    internal static class InstaladorAplicativos
    {
        public static string Icone(AplicativoWeb aplicativo)
        {
            // Derived from Id alone, so each app has its own icon file.
            return Path.Combine(Pastas.Arquivo("Aplicativos"), aplicativo.Id + ".ico");
        }

        public static async Task<AplicativoWeb> InstalarAsync(Guia guia, string nome, bool areaDeTrabalho, bool menuIniciar)
        {
            // The name is trimmed and the address is the tab's current address.
            var app = new AplicativoWeb { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Nome = nome.Trim(), Url = guia.Endereco };
            // The folder must exist before the icon can be written into it.
            Directory.CreateDirectory(Path.GetDirectoryName(Icone(app)));
            // The site's icon is optional: a site without one keeps the program's icon.
            try
            {
                // Any failure, including the 10-second timeout, is swallowed and the install goes
                // on without an icon.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    // Asks for the favicon at the root of the address's origin.
                    var resposta = await http.GetAsync(Enderecos.Origem(app.Url) + "/favicon.ico");
                    // Only a success status writes the file; the bytes are saved unchanged.
                    if (resposta.IsSuccessStatusCode) File.WriteAllBytes(Icone(app), await resposta.Content.ReadAsByteArrayAsync());
                }
            }
            catch (Exception) { }
            if (areaDeTrabalho) app.Atalhos.Add(CriarAtalho(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), app));
            // Fora do Windows não há menu Iniciar: o menu de programas lê ~/.local/share/applications.
            string programas = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // When the system has no Programs folder, the fallback under local application data is
            // used.
            if (programas.Length == 0) programas = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
            if (menuIniciar) app.Atalhos.Add(CriarAtalho(programas, app));
            // Adding and saving here is the only step that persists the install.
            App.Atual.Config.Aplicativos.Add(app);
            App.Atual.SalvarConfiguracoes();
            return app;
        }

        /// <summary>Um atalho que abre o programa com --app=Id: .lnk no Windows, .desktop nos outros sistemas.</summary>
        private static string CriarAtalho(string pasta, AplicativoWeb app)
        {
            Directory.CreateDirectory(pasta);
            // Uses the entry assembly's path when available, otherwise the executable inside
            // Pastas.Programa.
            string programa = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? Path.Combine(Pastas.Programa, "WebAccess.exe");
            // Each invalid file-name character becomes "_": "A:B" gives "A_B".
            string nome = string.Join("_", app.Nome.Split(Path.GetInvalidFileNameChars()));
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                string lnk = Path.Combine(pasta, nome + ".lnk");
                // Creates the WScript.Shell COM object by ProgID and uses it late-bound through
                // dynamic.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic atalho = shell.CreateShortcut(lnk);
                atalho.TargetPath = programa;
                atalho.Arguments = "--app=" + app.Id;
                // The icon is set only when the download produced the file.
                if (File.Exists(Icone(app))) atalho.IconLocation = Icone(app);
                atalho.Save();
                return lnk;
            }
            string desktop = Path.Combine(pasta, nome + ".desktop");
            // The entry starts the program under mono with the app id. It is written as UTF-8
            // without a byte-order mark, and the Icon line is added only when the icon exists.
            File.WriteAllText(desktop, "[Desktop Entry]\nType=Application\nName=" + app.Nome + "\nExec=mono \"" + programa + "\" --app=" + app.Id + "\n"
                + (File.Exists(Icone(app)) ? "Icon=" + Icone(app) + "\n" : ""), new UTF8Encoding(false));
            return desktop;
        }

        /// <summary>Tira o aplicativo das configurações e apaga os atalhos e o ícone dele.</summary>
        public static void Remover(AplicativoWeb app)
        {
            // The record is removed and saved first. Failures while deleting files are ignored, so
            // the record goes even if a file remains.
            App.Atual.Config.Aplicativos.Remove(app);
            App.Atual.SalvarConfiguracoes();
            foreach (var arquivo in app.Atalhos.Concat(new[] { Icone(app) }))
                try { if (File.Exists(arquivo)) File.Delete(arquivo); } catch (Exception) { }
        }
    }

    /// <summary>Nome e lugares dos atalhos ao instalar o site como aplicativo.</summary>
    internal sealed class JanelaInstalarAplicativo : FormularioBase
    {
        private readonly TextBox nome = new TextBox { Width = 360, AccessibleName = "Nome do aplicativo" };
        private readonly CheckBox area = new CheckBox { Text = "Atalho na área de &trabalho", Checked = true, AutoSize = true };
        private readonly CheckBox menu = new CheckBox { Text = "Atalho no &menu Iniciar", Checked = true, AutoSize = true };
        /// <summary>
        /// The properties read the controls directly, so they are meant to be read after the dialog
        /// closes. The name is trimmed.
        /// </summary>
        public string Nome { get { return nome.Text.Trim(); } }
        public bool AreaDeTrabalho { get { return area.Checked; } }
        public bool MenuIniciar { get { return menu.Checked; } }

        /// <summary>
        /// site is used only in the title; sugerido fills the name field.
        /// </summary>
        public JanelaInstalarAplicativo(string site, string sugerido)
        {
            Text = "Instalar " + site + " como aplicativo";
            ClientSize = new Size(420, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            nome.Text = sugerido;
            var rotulo = new Label { Text = "&Nome do aplicativo:", AutoSize = true, Location = new Point(18, 14) };
            nome.Location = new Point(20, 38);
            area.Location = new Point(20, 76);
            menu.Location = new Point(20, 104);
            // A button's DialogResult closes a modal dialog with that result.
            var ok = new Button { Text = "Instalar", AutoSize = true, Location = new Point(220, 146), DialogResult = DialogResult.OK };
            var cancelar = new Button { Text = "Cancelar", AutoSize = true, Location = new Point(320, 146), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { rotulo, nome, area, menu, ok, cancelar });
            // Enter activates Instalar and Esc activates Cancelar.
            AcceptButton = ok;
            CancelButton = cancelar;
        }
    }

    /// <summary>Os aplicativos instalados: abrir, renomear e remover.</summary>
    internal sealed class JanelaAplicativos : FormularioBase
    {
        private readonly ListBox lista = new ListBox { AccessibleName = "Aplicativos instalados", Location = new Point(20, 36), Size = new Size(440, 160) };

        public JanelaAplicativos()
        {
            Text = "Aplicativos instalados";
            ClientSize = new Size(480, 260);
            var rotulo = new Label { Text = "&Aplicativos:", AutoSize = true, Location = new Point(18, 12) };
            var abrir = new Button { Text = "A&brir", AutoSize = true, Location = new Point(20, 212) };
            var renomear = new Button { Text = "&Renomear", AutoSize = true, Location = new Point(120, 212) };
            var remover = new Button { Text = "Re&mover", AutoSize = true, Location = new Point(220, 212) };
            var fechar = new Button { Text = "Fechar", AutoSize = true, Location = new Point(380, 212), DialogResult = DialogResult.Cancel };
            // This window closes before the app opens.
            abrir.Click += (a, b) => { var app = Escolhido; if (app != null) { Close(); App.Atual.AbrirAplicativo(app.Id); } };
            renomear.Click += (a, b) =>
            {
                var app = Escolhido; if (app == null) return;
                string novo = Dialogos.PedirTexto(this, "Novo nome do aplicativo:", "Renomear aplicativo", app.Nome);
                // An empty or cancelled answer leaves the name unchanged.
                if (string.IsNullOrEmpty(novo)) return;
                app.Nome = novo;
                App.Atual.SalvarConfiguracoes();
                Preencher();
            };
            remover.Click += (a, b) =>
            {
                var app = Escolhido; if (app == null) return;
                // Nothing is removed unless the answer is Yes.
                if (Dialogos.Perguntar(this, "Remover o aplicativo " + app.Nome + " e os atalhos dele?", "Remover aplicativo") != DialogResult.Yes) return;
                InstaladorAplicativos.Remover(app);
                App.Atual.Anunciar(app.Nome + " removido.", true);
                Preencher();
            };
            Controls.AddRange(new Control[] { rotulo, lista, abrir, renomear, remover, fechar });
            CancelButton = fechar;
            Preencher();
        }

        /// <summary>
        /// Null when nothing is selected, which makes the three buttons do nothing.
        /// </summary>
        private AplicativoWeb Escolhido { get { return lista.SelectedItem is Item i ? i.App : null; } }

        /// <summary>
        /// The wrapper lets the list show "Nome — Url" through ToString while keeping the record.
        /// </summary>
        private sealed class Item
        {
            public AplicativoWeb App;
            public override string ToString() { return App.Nome + " — " + App.Url; }
        }

        /// <summary>
        /// Rebuilt from the configuration after each change. Selecting the first item gives
        /// Escolhido a value, but the previous selection is lost.
        /// </summary>
        private void Preencher()
        {
            lista.Items.Clear();
            foreach (var app in App.Atual.Config.Aplicativos) lista.Items.Add(new Item { App = app });
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
        }
    }
}
