/*
 * Hosts a WebView2 controller inside a Windows Forms control and moves keyboard focus between the
 * panel and the page. InicializarAsync creates the controller on the control's handle and wires
 * its focus and key events; a focus request made before then is remembered and replayed
 * afterwards. When the panel gets focus, it forwards it to the page in a direction read from the
 * keyboard, and the reforco timer retries the request. A version counter, bumped by new requests,
 * dialogs and focus loss, cancels deferred restores that have gone stale, while script dialogs and
 * SegurarFoco block forwarding.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WebAccess
{
    sealed class VisorWeb : Control
    {
        /// <summary>
        /// Null until InicializarAsync finishes and again after disposal, so members check it
        /// before use.
        /// </summary>
        CoreWebView2Controller controlador;
        /// <summary>
        /// Set and cleared only by the controller's GotFocus and LostFocus handlers.
        /// </summary>
        bool focoNaPagina;
        /// <summary>
        /// Holds a focus request made before the controller existed; InicializarAsync consumes it
        /// and SuspenderPedidosDeFoco clears it.
        /// </summary>
        bool querFoco;
        /// <summary>
        /// Counts ticks since the last start: ticks 1 to 10 retry, and tick 11 gives 11 &gt; 10 and
        /// stops the timer, so ten retries cover about three seconds.
        /// </summary>
        int tentativas;
        readonly Timer reforco = new Timer
        {
            Interval = 300
        };
        /// <summary>
        /// True when focus left the page for a window owned by a process named nvda; the next
        /// OnGotFocus reads and clears it.
        /// </summary>
        bool retornoNvdaPendente;
        /// <summary>
        /// Generation number: a deferred restore captures it, and any later increment makes
        /// PodeRestaurar reject that restore.
        /// </summary>
        int versaoPedidoFoco;
        /// <summary>
        /// Counts open script dialogs so overlapping opens and closes balance out.
        /// </summary>
        int dialogosScript;
        readonly System.Collections.Generic.Queue<string> diagnosticoTeclas = new System.Collections.Generic.Queue<string>();

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int tecla);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr janela, out uint processo);


        /// <summary>
        /// Returns a copy, so callers can read it while new keys keep being queued.
        /// </summary>
        public string[] DiagnosticoTeclas => diagnosticoTeclas.ToArray();

        void AnotarTecla(CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            int tecla = (int)e.VirtualKey;
            // Records only the kind of key, never which character: virtual-key codes 48–90, 96–111
            // and 186 and above count as caractere, so 65 gives caractere and 38 gives seta.
            string nome = (tecla >= 48 && tecla <= 90) || (tecla >= 96 && tecla <= 111) || tecla >= 186 ? "caractere"
                : tecla == 8 ? "Backspace"
                : tecla == 46 ? "Delete"
                : tecla == 9 ? "Tab"
                : tecla == 13 ? "Enter"
                : tecla >= 37 && tecla <= 40 ? "seta"
                : "controle";
            // Drops the oldest record first, keeping the queue at 160 entries or fewer.
            if (diagnosticoTeclas.Count >= 160) diagnosticoTeclas.Dequeue();
            diagnosticoTeclas.Enqueue($"{DateTime.UtcNow:o} motor: {e.KeyEventKind} {nome}; modificadores={ModifierKeys}; interceptada={e.Handled}; focoMotor={focoNaPagina}; focoPainel={Focused}; menu={SegurarFoco}");
        }

        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> TeclaAceleradora;
        /// <summary>
        /// Asked when focus returns from NVDA; returning true skips the blur-and-restore path and
        /// uses normal forwarding instead.
        /// </summary>
        public Func<bool> ManterCampoNoRetorno { get; set; }
        /// <summary>
        /// While true, focus is not forwarded to the page and retries stop, leaving it on the
        /// panel.
        /// </summary>
        public bool SegurarFoco { get; set; }
        public bool DialogoScriptAberto => dialogosScript > 0;

        public void IniciarDialogoScript()
        {
            // Also bumps the version and stops retries, so no pending restore or retry fires
            // behind the dialog.
            dialogosScript++;
            versaoPedidoFoco++;
            reforco.Stop();
        }

        public void ConcluirDialogoScript()
        {
            // Floors at zero so an unmatched close cannot make the count negative.
            if (dialogosScript > 0) dialogosScript--;
        }

        public event EventHandler FocoEntrou;
        public event EventHandler<CoreWebView2MoveFocusRequestedEventArgs> FocoSaindo;

        public Microsoft.Web.WebView2.Core.CoreWebView2 Nucleo => controlador?.CoreWebView2;
        public CoreWebView2Controller Controlador => controlador;
        public bool Pronto => controlador != null;
        public bool FocoNaPagina => focoNaPagina;

        public VisorWeb()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            AccessibleName = "Página";
            AccessibleRole = AccessibleRole.Client;
            BackColor = Color.White;

            reforco.Tick += (s, e) =>
            {
                // Retries end when there is no controller, the control is disposed, hidden or
                // unfocused, the page already has focus, focus is held, a dialog is open, another
                // form is active, or the ten retries are used up.
                if (controlador == null || IsDisposed || !Visible || !Focused || focoNaPagina || SegurarFoco || DialogoScriptAberto || Form.ActiveForm != FindForm() || ++tentativas > 10) { reforco.Stop(); return; }
                RegistroFoco.Anotar($"reforço {tentativas}: foco ainda no painel, pedindo de novo");
                // A failing MoveFocus abandons retrying rather than repeating the error.
                try { controlador.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); }
                catch (Exception) { reforco.Stop(); }
            };
        }

        /// <summary>Invalida avisos de foco programados antes de alterar conteúdo ou abrir uma caixa de diálogo.</summary>
        public void SuspenderPedidosDeFoco()
        {
            versaoPedidoFoco++;
            reforco.Stop();
            // Clearing this also cancels a request still waiting for initialization.
            querFoco = false;
        }

        public void GarantirFocoNaPagina()
        {
            if (controlador == null)
            {
                // Deferred: InicializarAsync posts this method again once the controller exists.
                querFoco = true;
                return;
            }
            FocarPagina(CoreWebView2MoveFocusReason.Programmatic);
            // Reset before starting, so each call gets a fresh ten retries.
            tentativas = 0;
            reforco.Start();
        }

        public async Task InicializarAsync(CoreWebView2Environment ambiente, bool anonimo)
        {
            // A second call returns at once and keeps the first controller.
            if (controlador != null) return;
            var opcoes = ambiente.CreateCoreWebView2ControllerOptions();
            opcoes.IsInPrivateModeEnabled = anonimo;
            // Private and regular browsing use different profile names, so their stored data stays
            // apart.
            opcoes.ProfileName = anonimo ? "Anonimo" : "Padrao";
            controlador = await ambiente.CreateCoreWebView2ControllerAsync(Handle, opcoes);
            // The control may be disposed during the await; the new controller is then closed and
            // dropped.
            if (IsDisposed) { controlador.Close(); controlador = null; return; }
            // Each dimension is at least 1, so a zero-sized control still gets a valid rectangle.
            controlador.Bounds = new Rectangle(0, 0, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
            controlador.IsVisible = Visible;
            // Posted with BeginInvoke, so the focus request runs only after the handlers below are
            // attached.
            if (querFoco || Focused) { querFoco = false; BeginInvoke(new Action(GarantirFocoNaPagina)); }
            // The finally logs the key even if a subscriber throws, and after subscribers ran, so
            // the record shows their Handled value.
            controlador.AcceleratorKeyPressed += (s, e) => { try { TeclaAceleradora?.Invoke(this, e); } finally { AnotarTecla(e); } };
            controlador.GotFocus += (s, e) => { reforco.Stop(); focoNaPagina = true; RegistroFoco.Anotar("página recebeu o foco"); FocoEntrou?.Invoke(this, EventArgs.Empty); };
            // The foreground window is read at the moment focus leaves, to tell whether NVDA took
            // it.
            controlador.LostFocus += (s, e) => { reforco.Stop(); focoNaPagina = false; retornoNvdaPendente = JanelaDoNvda(GetForegroundWindow()); RegistroFoco.Anotar($"página perdeu o foco; janela do NVDA: {retornoNvdaPendente}"); };
            controlador.MoveFocusRequested += (s, e) => FocoSaindo?.Invoke(this, e);
        }

        public void FocarPagina(CoreWebView2MoveFocusReason motivo = CoreWebView2MoveFocusReason.Programmatic)
        {
            // Bumps the version even when the request is refused, cancelling any earlier deferred
            // restore.
            versaoPedidoFoco++;
            // Acts only while this control's form is the active form.
            if (controlador == null || DialogoScriptAberto || SegurarFoco || Form.ActiveForm != FindForm()) return;
            RegistroFoco.Anotar($"pedido de foco na página ({motivo})");
            try { controlador.MoveFocus(motivo); } catch (Exception) { }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            reforco.Stop();
            base.OnGotFocus(e);
            if (controlador == null) return;
            if (SegurarFoco || DialogoScriptAberto)
            {
                RegistroFoco.Anotar("painel recebeu o foco para o menu da janela");
                return;
            }
            // Direction comes from live input: a mouse button gives Programmatic, Shift with Tab
            // held gives Previous, Tab alone gives Next, anything else Programmatic.
            var motivo = Control.MouseButtons != MouseButtons.None ? CoreWebView2MoveFocusReason.Programmatic
                : ((ModifierKeys & Keys.Shift) != 0 && (GetAsyncKeyState((int)Keys.Tab) & 0x8000) != 0) ? CoreWebView2MoveFocusReason.Previous
                : (GetAsyncKeyState((int)Keys.Tab) & 0x8000) != 0 ? CoreWebView2MoveFocusReason.Next
                : CoreWebView2MoveFocusReason.Programmatic;
            // The flag is consumed once, whichever branch follows.
            bool retornoDoNvda = retornoNvdaPendente;
            retornoNvdaPendente = false;
            // The restore path needs a return from NVDA with no Tab or mouse, the app's own speech
            // off, and no request to keep the field.
            if (retornoDoNvda && motivo == CoreWebView2MoveFocusReason.Programmatic && Control.MouseButtons == MouseButtons.None && !App.Atual.FalaAtiva
                && (ManterCampoNoRetorno == null || !ManterCampoNoRetorno()))
            {
                // Any focus change before the posted call runs makes this captured version stale
                // and the call a no-op.
                int pedido = ++versaoPedidoFoco;
                BeginInvoke(new Action(() => RestaurarDepoisDoNvda(pedido)));
            }
            else
            {
                RegistroFoco.Anotar($"painel recebeu o foco: retorno normal ({motivo})");
                FocarPagina(motivo);
                tentativas = 0;
                reforco.Start();
            }
        }

        async void RestaurarDepoisDoNvda(int pedido)
        {
            if (!PodeRestaurar(pedido)) return;
            try
            {
                RegistroFoco.Anotar("retorno do NVDA: preparando documento antes de MoveFocus");
                // Blurs a focused input, textarea, select or editable element, so the page regains
                // focus without landing back in that field.
                await Nucleo.ExecuteScriptAsync("(function(){var a=document.activeElement;if(a&&a!==document.body&&(a.isContentEditable||/^(INPUT|TEXTAREA|SELECT)$/.test(a.tagName)))a.blur();})()");
            }
            catch (Exception erro) { App.RegistrarErro(erro); }
            // Checked again because the await lets other focus changes happen in between.
            if (!PodeRestaurar(pedido)) return;
            GarantirFocoNaPagina();
        }

        bool PodeRestaurar(int pedido) => pedido == versaoPedidoFoco && !IsDisposed && controlador != null && Visible && Focused && !SegurarFoco && !DialogoScriptAberto && Form.ActiveForm == FindForm();

        /// <summary>
        /// Compares the owning process's name with nvda, ignoring case; a zero handle, zero process
        /// id or any failure reading the process counts as not NVDA.
        /// </summary>
        static bool JanelaDoNvda(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            try
            {
                GetWindowThreadProcessId(hwnd, out uint processo);
                if (processo == 0) return false;
                using var aplicativo = Process.GetProcessById((int)processo);
                return string.Equals(aplicativo.ProcessName, "nvda", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // Losing focus invalidates any deferred restore still queued.
            versaoPedidoFoco++;
            reforco.Stop();
            base.OnLostFocus(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (controlador != null) controlador.Bounds = new Rectangle(0, 0, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (controlador != null) controlador.IsVisible = Visible;
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // Lets WebView2 update its content's screen position when the control moves.
            NotificarPosicao();
        }

        public void NotificarPosicao()
        {
            if (controlador != null)
            {
                try { controlador.NotifyParentWindowPositionChanged(); }
                catch (Exception) { }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints the background only until the controller exists; afterwards the page covers
            // the area.
            if (controlador == null) e.Graphics.Clear(BackColor);
        }

        /// <summary>
        /// Every key counts as input, so Tab and arrows reach this control instead of moving focus
        /// between controls.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => true;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped and released before the controller is closed; errors from
                // Close are ignored.
                reforco.Stop();
                reforco.Dispose();
            }
            if (disposing && controlador != null)
            {
                try { controlador.Close(); }
                catch (Exception) { }
                controlador = null;
            }
            base.Dispose(disposing);
        }
    }
}
