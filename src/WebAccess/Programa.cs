using System;
using System.Linq;
using System.Windows.Forms;
using AjudaGuiada;
using FalaNativa;

namespace WebAccess
{
    internal sealed partial class App
    {
        /// <summary>Os controladores de fala e de ajuda guiada, ligados a esta janela.</summary>
        private void CriarControladores(JanelaPrincipal janela)
        {
            Fala = new WinFormsSpeechController(Config.Fala, SalvarConfiguracoes);
            Fala.SettingsChanged += (a, b) => { AtualizarMenus(); foreach (var j in Janelas.ToArray()) j.EnviarConfiguracaoParaGuias(); };
            Ajuda = new GuidedHelpController(Config.Ajuda, FalarAjuda, SalvarConfiguracoes) { UseDefaultHints = Config.DicasGenericas };
            Ajuda.EnabledChanged += (a, b) => AtualizarMenus();
            DonoControladores = janela;
            janela.RegistrarAjuda(Ajuda);
        }

        /// <summary>O endereço, --anonimo e --app=ID da linha de comando, como a App os lê.</summary>
        public static (string url, bool anonimo, string aplicativo) LerArgumentos(string[] argumentos)
        {
            // "--app=" is six characters: "--app=abc" gives "abc".
            string aplicativo = argumentos.Where(a => a.StartsWith("--app=", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(6)).FirstOrDefault();
            return (argumentos.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)), argumentos.Any(a => a == "--anonimo"), aplicativo);
        }

        [STAThread]
        private static void Main(string[] argumentos)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A second start hands its arguments to the first and ends.
            if (!InstanciaUnica.Primeira() && InstanciaUnica.EnviarParaPrimeira(argumentos)) return;
            Application.ThreadException += (a, e) => RegistrarErro(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (a, e) => { if (e.ExceptionObject is Exception erro) RegistrarErro(erro); };
            var app = new App();
            InstanciaUnica.Escutar(app.ReceberDeOutraInstancia);
            var (url, anonimo, aplicativo) = LerArgumentos(argumentos);
            app.Iniciar(url, anonimo, aplicativo);
            Application.Run(app);
        }
    }
}
