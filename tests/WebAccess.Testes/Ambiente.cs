using System;
using System.IO;

namespace WebAccess.Testes
{
    /// <summary>Pastas de dados próprias dos testes, e a App que as janelas consomem.</summary>
    internal static class Ambiente
    {
        private static readonly object trava = new object();
        private static App app;

        public static App Preparar()
        {
            lock (trava)
            {
                if (app != null) return app;
                // A window shown by one test would otherwise leave its synchronization context on
                // the runner's thread, and the awaits of a later test there would wait for a message loop.
                System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
                string raiz = Path.Combine(Path.GetTempPath(), "webaccess-testes-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(raiz, "dados"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(raiz, "config"));
                Environment.SetEnvironmentVariable("HOME", raiz);
                return app = new App();
            }
        }
    }
}
