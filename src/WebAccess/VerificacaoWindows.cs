/*
 * Confirms the user's identity before a password is shown, first through Windows Hello and
 * otherwise through the Windows account password, then keeps the confirmation valid for a short
 * time. ConfirmarAsync skips the prompt while Liberado holds and otherwise calls VerificarAsync.
 * VerificarAsync tries PedirWindowsHello when Hello reports itself available and falls back to
 * SenhaDoWindows for most other outcomes. A success stores the time in the shared field ultima,
 * which Liberado compares against Validade. Esquecer, also run on every session switch, resets
 * that time so the next request prompts again.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Security.Credentials.UI;

namespace WebAccess
{
    // Confirmação da identidade antes de mostrar uma senha.
    //
    // Não usa senha mestra própria; reutiliza o mecanismo do próprio Windows:
    //   1. Hello (Windows Hello): PIN, digital ou reconhecimento facial, conforme
    //      a configuração do próprio Windows de cada pessoa.
    //   2. Senha da conta do Windows: via CredUI, quando o Hello não está disponível ou não confirma.
    //
    // Depois de confirmar, deixa ver por até cinco minutos.
    internal static class VerificacaoWindows
    {
        public static readonly TimeSpan Validade = TimeSpan.FromMinutes(5);
        /// <summary>
        /// DateTime.MinValue means "never confirmed": Now minus MinValue is far larger than
        /// Validade, so Liberado stays false until a success.
        /// </summary>
        private static DateTime ultima = DateTime.MinValue;

        static VerificacaoWindows()
        {
            // Bloquear a sessão encerra a confirmação anterior: ao desbloquear, pergunta de novo.
            SystemEvents.SessionSwitch += delegate { Esquecer(); };
        }

        // Verdadeiro quando a proteção está desligada ou a confirmação ainda vale.
        public static bool Liberado { get { return !App.Atual.Config.ExigirVerificacaoSenhas || (DateTime.Now - ultima) < Validade; } }

        // Garante a confirmação antes de uma ação sensível; quando já confirmada há pouco, segue em frente.
        public static async Task<bool> ConfirmarAsync(IWin32Window dono, string motivo)
        {
            if (Liberado) return true;
            return await VerificarAsync(dono, motivo);
        }

        public static async Task<bool> VerificarAsync(IWin32Window dono, string motivo)
        {
            // A null owner gives IntPtr.Zero, which makes PedirWindowsHello use the call without a
            // window.
            IntPtr janela = dono != null ? dono.Handle : IntPtr.Zero;

            bool feito;
            // An exception from the availability check counts as unavailable, so the Windows
            // password route is used instead.
            try { feito = await UserConsentVerifier.CheckAvailabilityAsync() == UserConsentVerifierAvailability.Available; }
            catch (Exception) { feito = false; }

            bool confirmado;
            if (feito)
            {
                App.Atual.Anunciar("Confirme que é você, com o PIN, a digital ou o rosto, na janela de segurança do Windows.", false);
                UserConsentVerificationResult res;
                try { res = await PedirWindowsHello(janela, motivo); }
                catch (Exception ex) { App.RegistrarErro(ex); res = UserConsentVerificationResult.DeviceNotPresent; }
                // Only Canceled and RetriesExhausted end without a fallback; any other
                // non-verified result asks for the Windows password.
                if (res == UserConsentVerificationResult.Verified) confirmado = true;
                else if (res == UserConsentVerificationResult.Canceled) { App.Atual.Anunciar("Verificação cancelada.", true); return false; }
                else if (res == UserConsentVerificationResult.RetriesExhausted) { App.Atual.Anunciar("Tentativas esgotadas. Tente novamente mais tarde.", true); return false; }
                else confirmado = SenhaDoWindows(janela, motivo);
            }
            else confirmado = SenhaDoWindows(janela, motivo);

            if (confirmado)
            {
                // Starts the window checked by Liberado: confirming at 10:00 lets requests through
                // until just before 10:05.
                ultima = DateTime.Now;
                App.Atual.Anunciar("Identidade confirmada.", false);
            }
            return confirmado;
        }

        public static void Esquecer() { ultima = DateTime.MinValue; }

        private static async Task<UserConsentVerificationResult> PedirWindowsHello(IntPtr janela, string motivo)
        {
            // A versão com janela é necessária quando o aplicativo está em segundo plano, para a caixa aparecer nele.
            if (janela != IntPtr.Zero)
            {
                // The activation factory of UserConsentVerifier is cast to the interop interface
                // to reach the variant that takes a window handle.
                IUserConsentVerifierInterop interop = (IUserConsentVerifierInterop)System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeMarshal
                    .GetActivationFactory(typeof(UserConsentVerifier));
                // The IID of IAsyncOperation<UserConsentVerificationResult> tells the factory
                // which interface to return, so the object can be cast to it and awaited via
                // AsTask.
                Guid iid = typeof(Windows.Foundation.IAsyncOperation<UserConsentVerificationResult>).GUID;
                return await ((Windows.Foundation.IAsyncOperation<UserConsentVerificationResult>)
                    interop.RequestVerificationForWindowAsync(janela, motivo, ref iid)).AsTask();
            }
            return await UserConsentVerifier.RequestVerificationAsync(motivo);
        }

        // Janela do próprio Windows, em Unicode, para digitar a senha da conta do usuário.
        private static bool SenhaDoWindows(IntPtr janela, string motivo)
        {
            App.Atual.Anunciar("Digite a senha da sua conta do Windows na janela de segurança do Windows.", false);
            int erroPrevio = 0;
            // Allows up to three prompts; only a wrong-password result (ERROR_LOGON_FAILURE) leads
            // to another round, any other outcome returns at once.
            for (int tentativa = 0; tentativa < 3; tentativa++)
            {
                CREDUI_INFO info = new CREDUI_INFO
                {
                    cbSize = Marshal.SizeOf(typeof(CREDUI_INFO)),
                    hwndParent = janela,
                    pszCaptionText = "WebAccess",
                    pszMessageText = motivo
                };
                uint pacoteAuth = 0;
                IntPtr salvo;
                uint tamanho;
                bool porPadrao = false;

                // erroPrevio is 0 on the first round and ERROR_LOGON_FAILURE after a wrong
                // password; CREDUIWIN_ENUMERATE_CURRENT_USER limits the dialog to the current
                // user's account.
                int r = CredUIPromptForWindowsCredentials(ref info, erroPrevio, ref pacoteAuth,
                    IntPtr.Zero, 0, out salvo, out tamanho, ref porPadrao, CREDUIWIN_ENUMERATE_CURRENT_USER);
                if (r == ERROR_CANCELLED) { App.Atual.Anunciar("Verificação cancelada.", true); return false; }
                if (r != 0) { App.Atual.Anunciar("Não foi possível abrir a verificação do Windows.", true); return false; }

                // The capacities are passed as in/out sizes so the unpack call knows how much room
                // each buffer has.
                StringBuilder usuario = new StringBuilder(514), dominio = new StringBuilder(338), senha = new StringBuilder(514);
                int u = usuario.Capacity, d = dominio.Capacity, s = senha.Capacity;
                bool ok;
                // The finally block overwrites the returned buffer with zeros and frees it,
                // whether unpacking succeeds, fails or throws.
                try { ok = CredUnPackAuthenticationBuffer(CRED_PACK_PROTECTED_CREDENTIALS, salvo, tamanho, usuario, ref u, dominio, ref d, senha, ref s); }
                finally { Marshal.Copy(new byte[tamanho], 0, salvo, (int)tamanho); CoTaskMemFree(salvo); }
                if (!ok) { App.Atual.Anunciar("Não foi possível conferir a senha do Windows.", true); return false; }

                string usr = usuario.ToString(), dom = dominio.ToString();
                int barra = usr.IndexOf('\\');
                if (dom.Length == 0 && barra > 0) { dom = usr.Substring(0, barra); usr = usr.Substring(barra + 1); }
                // "." means the local machine, so it is replaced by the machine name before
                // LogonUser.
                if (dom == ".") dom = Environment.MachineName;

                IntPtr token;
                // An empty domain is passed as null; the last Win32 error is read right away,
                // before other calls can change it.
                bool entrou = LogonUser(usr, dom.Length > 0 ? dom : null, senha.ToString(), LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token);
                int erro = entrou ? 0 : Marshal.GetLastWin32Error();
                senha.Clear();
                // The token only proves the password is correct, so it is closed immediately.
                if (entrou) { CloseHandle(token); return true; }
                // Errors other than a wrong password, such as a locked or restricted account, end
                // the check with the code shown to the user.
                if (erro != ERROR_LOGON_FAILURE) { App.Atual.Anunciar("O Windows não confirmou a identidade (erro " + erro + ").", true); return false; }
                erroPrevio = ERROR_LOGON_FAILURE;
                App.Atual.Anunciar("Senha incorreta. Tente novamente.", true);
            }
            // Reached after three wrong passwords in a row.
            return false;
        }

        private const int CREDUIWIN_ENUMERATE_CURRENT_USER = 0x000200;
        private const int CRED_PACK_PROTECTED_CREDENTIALS = 0x1;
        private const int ERROR_CANCELLED = 1223;
        private const int ERROR_LOGON_FAILURE = 1326;
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDUI_INFO
        {
            /// <summary>
            /// Field order and Unicode layout must match the native CREDUI_INFO structure; cbSize
            /// is filled with this struct's marshalled size.
            /// </summary>
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        private static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO info, int authError,
            ref uint authPackage, IntPtr inAuthBuffer, uint inAuthBufferSize,
            out IntPtr outAuthBuffer, out uint outAuthBufferSize, ref bool save, int flags);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredUnPackAuthenticationBuffer(int flags, IntPtr authBuffer, uint authBufferSize,
            StringBuilder userName, ref int maxUserName, StringBuilder domainName, ref int maxDomainName,
            StringBuilder password, ref int maxPassword);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string user, string domain, string password,
            int logonType, int provider, out IntPtr token);

        [DllImport("ole32.dll")] private static extern void CoTaskMemFree(IntPtr p);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        // Confirmação usada pelo Windows Hello (PIN, digital, rosto). Em C# precisa da interface de interop.
        [ComImport, Guid("39E050C3-4E74-441A-8DC0-B81104DF949C"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
        private interface IUserConsentVerifierInterop
        {
            /// <summary>
            /// The result comes back as a plain IInspectable object; PedirWindowsHello casts it to
            /// the async operation matching the IID it passed.
            /// </summary>
            [return: MarshalAs(UnmanagedType.IInspectable)]
            object RequestVerificationForWindowAsync(IntPtr appWindow,
                [MarshalAs(UnmanagedType.HString)] string message, [In] ref Guid riid);
        }
    }
}
