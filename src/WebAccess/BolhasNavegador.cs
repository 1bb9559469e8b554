using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace WebAccess
{
    /// <summary>
    /// Notificações e pedidos que o navegador embutido abre como janelas
    /// próprias, fora da janela do programa. São achadas entre as janelas
    /// visíveis do processo do navegador e reconhecidas pelo UI Automation,
    /// para que o leitor possa anunciá-las e levar o foco até elas.
    /// </summary>
    internal static class BolhasNavegador
    {
        /// <summary>
        /// Decisão já tomada para cada janela do navegador, para não
        /// reinspecionar a árvore de automação a cada verificação. Janelas
        /// que fecharam saem do cadastro.
        /// </summary>
        private static readonly Dictionary<nint, bool> analisadas = new Dictionary<nint, bool>();

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hWnd, out RECT r);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }
        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

        private static List<nint> Janelas(uint pidNavegador)
        {
            List<nint> lista = new List<nint>();
            if (pidNavegador == 0)
            {
                return lista;
            }
            EnumWindows(delegate (nint h, nint l)
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                // Returning true keeps the enumeration going; windows from other processes and
                // hidden windows are skipped.
                if (pid != pidNavegador || !IsWindowVisible(h))
                {
                    return true;
                }
                RECT r;
                // Windows no larger than 20 pixels in either direction are discarded; windows
                // whose size cannot be read are discarded too.
                if (GetWindowRect(h, out r) && r.Right - r.Left > 20 && r.Bottom - r.Top > 20)
                {
                    lista.Add(h);
                }
                return true;
            }, IntPtr.Zero);
            return lista;
        }

        /// <summary>
        /// Janelas do navegador que são notificações: entre as janelas
        /// visíveis do processo do navegador, só as que contêm um botão.
        /// Cada janela é analisada na primeira vez que aparece e a decisão
        /// fica guardada enquanto ela existir.
        /// </summary>
        public static List<nint> Abertas(uint pidNavegador)
        {
            List<nint> janelas = Janelas(pidNavegador);
            // ToList copies the keys first because the dictionary cannot be changed while it is
            // being enumerated. Dropping closed handles also keeps a reused handle from inheriting
            // an old decision.
            foreach (nint velho in analisadas.Keys.Where(delegate (nint h) { return !janelas.Contains(h); }).ToList())
            {
                analisadas.Remove(velho);
            }
            List<nint> achadas = new List<nint>();
            foreach (nint h in janelas)
            {
                bool eh;
                if (!analisadas.TryGetValue(h, out eh))
                {
                    // Only new handles go through UI Automation, which is slow; the decision is
                    // not recalculated even if the window's content changes later.
                    eh = EhBolha(h);
                    analisadas[h] = eh;
                }
                if (eh)
                {
                    achadas.Add(h);
                }
            }
            return achadas;
        }

        /// <summary>
        /// A janela em primeiro plano é uma bolha do navegador.
        /// </summary>
        public static bool EmFoco(uint pidNavegador)
        {
            nint fora = GetForegroundWindow();
            // Each call re-enumerates the windows and updates the cache, so calling it frequently
            // costs one EnumWindows per call.
            return fora != IntPtr.Zero && Abertas(pidNavegador).Contains(fora);
        }

        private static bool EhBolha(nint h)
        {
            try
            {
                AutomationElement janela = AutomationElement.FromHandle(h);
                if (janela == null)
                {
                    return false;
                }
                string nome = janela.Current.Name ?? "";
                // Excludes the developer tools window, which also has buttons.
                if (nome.StartsWith("DevTools", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                ControlType tipo = janela.Current.ControlType;
                if (tipo == ControlType.List
                    || tipo == ControlType.Menu
                    || tipo == ControlType.ComboBox
                    || tipo == ControlType.ToolTip)
                {
                    return false;
                }
                // A notificação tem botões; dicas e menus soltos do navegador não.
                return janela.FindFirst(TreeScope.Descendants, new PropertyCondition(
                    AutomationElement.ControlTypeProperty, ControlType.Button)) != null;
            }
            catch (Exception)
            {
                // Windows that close or stop responding during the query count as not a
                // notification, and that decision stays cached while the handle exists.
                return false;
            }
        }

        /// <summary>
        /// Texto e botões da notificação, para que o leitor possa anunciá-la.
        /// </summary>
        public static string Descrever(nint h)
        {
            try
            {
                AutomationElement janela = AutomationElement.FromHandle(h);
                List<string> textos = new List<string>();
                List<string> botoes = new List<string>();
                string nome = Limpo(janela.Current.Name);
                if (nome.Length > 0)
                {
                    textos.Add(nome);
                }
                foreach (AutomationElement e in janela.FindAll(TreeScope.Descendants, Condition.TrueCondition))
                {
                    string n = Limpo(e.Current.Name);
                    if (n.Length == 0)
                    {
                        continue;
                    }
                    ControlType t = e.Current.ControlType;
                    if (t == ControlType.Button)
                    {
                        // Repeated names are kept only once, in order of appearance, for both
                        // buttons and texts.
                        if (!botoes.Contains(n))
                        {
                            botoes.Add(n);
                        }
                    }
                    else if (t == ControlType.Text || t == ControlType.Hyperlink || t == ControlType.CheckBox)
                    {
                        if (!textos.Contains(n))
                        {
                            textos.Add(n);
                        }
                    }
                    // Caps the announcement at about 26 items, so a large window does not produce
                    // an endless reading.
                    if (textos.Count + botoes.Count > 25)
                    {
                        break;
                    }
                }
                string fala = string.Join(". ", textos.ToArray());
                if (botoes.Count > 0)
                {
                    // Example: "Save password?. Botões: Save, Never"; the separator is skipped
                    // when there is no text.
                    fala += (fala.Length > 0 ? ". " : "") + "Botões: " + string.Join(", ", botoes.ToArray());
                }
                return fala;
            }
            catch (Exception)
            {
                // If the window closed in the middle, the result is an empty string rather than an
                // error.
                return "";
            }
        }

        private static string Limpo(string s)
        {
            return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Leva o foco a uma bolha do navegador e passa o leitor para
        /// dentro dela, para a pessoa poder aceitar ou não.
        /// </summary>
        public static bool Focar(uint pidNavegador)
        {
            List<nint> janelas = Abertas(pidNavegador);
            if (janelas.Count == 0)
            {
                return false;
            }
            // With several notifications open, the first in the enumeration order is taken.
            nint h = janelas[0];
            RegistroFoco.Anotar("foco levado à notificação do navegador");
            SetForegroundWindow(h);
            if (App.Atual.FalaAtiva)
            {
                // The call to Descrever comes after SetForegroundWindow, so it describes the
                // window that just received focus; the speech replaces whatever was being said.
                App.Atual.Fala.Say("Notificação do navegador. " + Descrever(h) + ". Tab percorre os botões; Esc fecha.", true);
                LeitorDaBolha.Ligar(h);
            }
            return true;
        }
    }
}
