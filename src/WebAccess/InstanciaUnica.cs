/*
 * Limits WebAccess to one instance per user and Windows session. A named mutex in the Local
 * namespace tells whether this process came first. Later launches send their arguments over a
 * named pipe with the same name, and the first instance reads them on a background thread. Both
 * the mutex and the pipe names are built from the domain, user name and session id.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace WebAccess
{
    /// <summary>
    /// Garante uma só janela do WebAccess por usuário e sessão do Windows. Se outra
    /// instância já estiver aberta, os argumentos são enviados para ela.
    /// </summary>
    internal static class InstanciaUnica
    {
        /// <summary>
        /// Kept in a static field so the mutex handle stays referenced for the life of the process.
        /// </summary>
        private static Mutex trava;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processo);

        private static string Nome
        {
            get
            {
                int sessao;
                using (System.Diagnostics.Process processo = System.Diagnostics.Process.GetCurrentProcess())
                {
                    sessao = processo.SessionId;
                }
                // Slashes and backslashes are replaced because a backslash separates the namespace
                // in kernel object names.
                string usuario = (Environment.UserDomainName + "-" + Environment.UserName).Replace('\\', '-').Replace('/', '-');
                return "WebAccess-" + usuario + "-" + sessao.ToString();
            }
        }

        /// <summary>True se esta é a primeira instância.</summary>
        public static bool Primeira()
        {
            try
            {
                bool criada;
                // If creating the mutex throws, the process treats itself as the first instance,
                // so the program still starts.
                trava = new Mutex(true, "Local\\" + Nome, out criada);
                return criada;
            }
            catch (Exception) { return true; }
        }

        /// <summary>Entrega os argumentos à instância já aberta.</summary>
        public static bool EnviarParaPrimeira(string[] argumentos)
        {
            try
            {
                // Passing -1 lets any process take the foreground, so the running instance can
                // bring its window forward when it receives the arguments.
                AllowSetForegroundWindow(-1);
                using (NamedPipeClientStream cliente = new NamedPipeClientStream(".", Nome, PipeDirection.Out))
                {
                    // Waits up to 3 seconds for the server; a timeout or any other error returns
                    // false.
                    cliente.Connect(3000);
                    // Arguments are joined with '\n' in UTF-8 without a BOM. The reader splits on
                    // '\n' and drops empty entries, so empty arguments are lost.
                    byte[] dados = new UTF8Encoding(false).GetBytes(string.Join("\n", argumentos ?? new string[0]));
                    cliente.Write(dados, 0, dados.Length);
                    cliente.Flush();
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Escuta os novos argumentos enviados por outras execuções.</summary>
        public static void Escutar(Action<string[]> recebido)
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // The single-connection server is recreated for each message. After an
                        // error the loop waits 500 ms and tries again. The callback runs on this
                        // background thread, not the UI thread.
                        using (NamedPipeServerStream servidor = new NamedPipeServerStream(Nome, PipeDirection.In, 1))
                        {
                            servidor.WaitForConnection();
                            using (StreamReader leitor = new StreamReader(servidor, Encoding.UTF8))
                            {
                                string texto = leitor.ReadToEnd();
                                recebido(texto.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                            }
                        }
                    }
                    catch (Exception) { Thread.Sleep(500); }
                }
            }) { IsBackground = true, Name = "WebAccess-instancia" }.Start();
        }
    }
}
