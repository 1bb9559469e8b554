/*
 * Answers what a site asks for on its own behalf: script dialogs, basic-auth login and device or
 * data permissions. Each asynchronous handler takes a WebView2 deferral so the browser waits. It
 * then posts the WinForms dialog to the window's thread with BeginInvoke and completes the
 * deferral in a finally block. Script dialogs also mark the tab's viewer as busy and, afterwards,
 * try to return keyboard focus to the page. Permissions are decided in this order: a saved
 * per-site decision, then the configured default for that kind, and only then a question to the
 * user.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WebAccess
{
    // Trata o que um site pede em nome próprio: caixas de escolha, informe, login e
    // permissões. A lógica do núcleo fica na SDK; aqui só a apresentação é nossa.

    /// <summary>Caixas de escolha, informe, confirmação, pergunta e pedido de login do site.</summary>
    internal static class DialogosPagina
    {
        /// <summary>Mostra alert, confirm, prompt e o aviso de sair do site.</summary>
        public static void Abrir(JanelaPrincipal janela, Guia guia, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            // The deferral must be taken before the event handler returns, because Accept and
            // ResultText are set later inside the posted delegate.
            CoreWebView2Deferral adiamento = e.GetDeferral();
            string origem = Enderecos.Origem(e.Uri);
            // IniciarDialogoScript is balanced by ConcluirDialogoScript. That happens in the inner
            // finally when the delegate runs, or in the catch below if posting fails.
            guia.Visor.IniciarDialogoScript();
            try
            {
                // Posting lets the event handler return at once; the modal box then runs on the
                // window's message loop.
                janela.BeginInvoke(new Action(delegate
                {
                    try
                    {
                        switch (e.Kind)
                        {
                            case CoreWebView2ScriptDialogKind.Alert:
                                MessageBox.Show(janela, e.Message, "Mensagem de " + origem,
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                                e.Accept();
                                break;
                            // If Accept is not called, WebView2 treats the dialog as cancelled, so
                            // Cancel makes the page's confirm return false.
                            case CoreWebView2ScriptDialogKind.Confirm:
                                if (MessageBox.Show(janela, e.Message, "Confirmação de " + origem,
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                                {
                                    e.Accept();
                                }
                                break;
                            case CoreWebView2ScriptDialogKind.Prompt:
                                // The box starts with the page's default text. ResultText has to
                                // be set before Accept so the page's prompt receives it.
                                using (JanelaPedirTexto caixa = new JanelaPedirTexto(e.Message, "Pergunta de " + origem, e.DefaultText))
                                {
                                    if (caixa.ShowDialog(janela) == DialogResult.OK)
                                    {
                                        e.ResultText = caixa.Texto;
                                        e.Accept();
                                    }
                                }
                                break;
                            // Yes lets the navigation away proceed. No leaves the page where it
                            // is.
                            case CoreWebView2ScriptDialogKind.Beforeunload:
                                if (MessageBox.Show(janela, "Sair desta página? As alterações feitas podem não ser salvas.",
                                    "Sair do site " + origem, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                                {
                                    e.Accept();
                                }
                                break;
                        }
                    }
                    finally
                    {
                        // The nested finally ensures ConcluirDialogoScript and the focus attempt
                        // still run even if completing the deferral throws.
                        try
                        {
                            adiamento.Complete();
                        }
                        finally
                        {
                            guia.Visor.ConcluirDialogoScript();
                            if (!janela.IsDisposed && !guia.IsDisposed)
                            {
                                // Focus is restored in a second posted call. All conditions are
                                // checked again at that point, because the window, tab or focus
                                // may have changed after the dialog closed.
                                janela.BeginInvoke(new Action(delegate
                                {
                                    // The restore is skipped if the window or tab is gone, another
                                    // tab is current, the window is not the active form, a new
                                    // script dialog has opened, or the viewer asks to hold focus.
                                    if (janela.IsDisposed || guia.IsDisposed ||
                                        !ReferenceEquals(janela.GuiaAtual, guia) ||
                                        !ReferenceEquals(Form.ActiveForm, janela) ||
                                        guia.Visor.DialogoScriptAberto || guia.Visor.SegurarFoco)
                                    {
                                        return;
                                    }
                                    // Focus is taken only when it is on nothing, on the tab, on
                                    // its viewer or on a TabControl. Focus anywhere else in the
                                    // window is left alone.
                                    Control focado = janela.ActiveControl;
                                    if (focado != null && !ReferenceEquals(focado, guia) &&
                                        !ReferenceEquals(focado, guia.Visor) &&
                                        !(focado is TabControl))
                                    {
                                        return;
                                    }
                                    RegistroFoco.Anotar("diálogo JavaScript concluído: restaurando foco na página");
                                    guia.Visor.Focus();
                                    guia.Visor.GarantirFocoNaPagina();
                                }));
                            }
                        }
                    }
                }));
            }
            catch
            {
                // This path runs only if something before or during BeginInvoke throws. It clears
                // the busy mark and completes the deferral, ignoring any error from that. It then
                // rethrows so the caller sees the original failure.
                guia.Visor.ConcluirDialogoScript();
                try
                {
                    adiamento.Complete();
                }
                catch (Exception) { }
                throw;
            }
        }

        /// <summary>Pergunta usuário e senha quando o site exige login próprio.</summary>
        public static void Autenticar(JanelaPrincipal janela, CoreWebView2BasicAuthenticationRequestedEventArgs e)
        {
            // Choosing OK fills in the response credentials. Any other result sets Cancel, which
            // refuses the login.
            CoreWebView2Deferral adiamento = e.GetDeferral();
            janela.BeginInvoke(new Action(delegate
            {
                try
                {
                    using (JanelaLogin caixa = new JanelaLogin(Enderecos.Origem(e.Uri), e.Challenge))
                    {
                        if (caixa.ShowDialog(janela) == DialogResult.OK)
                        {
                            e.Response.UserName = caixa.Usuario;
                            e.Response.Password = caixa.Senha;
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                }
                finally
                {
                    adiamento.Complete();
                }
            }));
        }
    }

    // ---------------------------------------------------- câmera, microfone e outras

    /// <summary>Câmera, microfone e outras permissões pedidas pelo site.</summary>
    internal static class Permissoes
    {
        /// <summary>
        /// Each supported kind is mapped to a storage key, a spoken description and the configured
        /// default. Any other kind returns without setting State, leaving the request to WebView2's
        /// own handling.
        /// </summary>
        public static void Solicitada(JanelaPrincipal janela, Guia guia, CoreWebView2PermissionRequestedEventArgs e)
        {
            string tipo;
            string descricao;
            Configuracoes cfg = App.Atual.Config;
            int padrao;
            switch (e.PermissionKind)
            {
                case CoreWebView2PermissionKind.Camera:
                    tipo = "camera"; descricao = "usar a câmera"; padrao = cfg.PermCamera; break;
                case CoreWebView2PermissionKind.Microphone:
                    tipo = "microfone"; descricao = "usar o microfone"; padrao = cfg.PermMicrofone; break;
                case CoreWebView2PermissionKind.Geolocation:
                    tipo = "localizacao"; descricao = "saber a sua localização"; padrao = cfg.PermLocalizacao; break;
                case CoreWebView2PermissionKind.Notifications:
                    tipo = "notificacoes"; descricao = "mostrar notificações"; padrao = cfg.PermNotificacoes; break;
                case CoreWebView2PermissionKind.ClipboardRead:
                    tipo = "areatransferencia"; descricao = "ler a área de transferência"; padrao = cfg.PermAreaTransferencia; break;
                default:
                    return;
            }
            string origem = Enderecos.Origem(e.Uri);
            // Private tabs skip saved decisions. Their dialog is also created with remembering
            // disabled, so private browsing neither reads nor writes the per-site list.
            PermissaoSite conhecida = guia.Anonimo ? null :
                App.Atual.Config.PermissoesSites.FirstOrDefault(
                    delegate(PermissaoSite p) { return p.Origem == origem && p.Tipo == tipo; });
            if (conhecida != null)
            {
                e.State = conhecida.Permitido
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                return;
            }
            // A default of 1 allows silently and 2 denies with a spoken notice. Any other value
            // falls through and asks the user.
            if (padrao == 1)
            {
                e.State = CoreWebView2PermissionState.Allow;
                return;
            }
            if (padrao == 2)
            {
                e.State = CoreWebView2PermissionState.Deny;
                App.Atual.Anunciar("Bloqueado: " + origem + " pediu para " + descricao + ".", false);
                return;
            }
            // Pergunta à parte para não travar o aplicativo enquanto o usuário decide.
            CoreWebView2Deferral adiamento = e.GetDeferral();
            janela.BeginInvoke(new Action(delegate
            {
                try
                {
                    using (JanelaPermissao caixa = new JanelaPermissao(origem, descricao, !guia.Anonimo))
                    {
                        // Only Yes allows. Any other close of the box denies.
                        bool permitir = caixa.ShowDialog(janela) == DialogResult.Yes;
                        e.State = permitir ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                        if (caixa.Lembrar)
                        {
                            // Removing the old entry before adding the new one keeps at most one
                            // saved decision per origin and kind.
                            cfg.PermissoesSites.RemoveAll(
                                delegate(PermissaoSite p) { return p.Origem == origem && p.Tipo == tipo; });
                            cfg.PermissoesSites.Add(new PermissaoSite { Origem = origem, Tipo = tipo, Permitido = permitir });
                            App.Atual.SalvarConfiguracoes();
                        }
                        App.Atual.Anunciar(permitir ? "Permitido." : "Negado.", false);
                    }
                }
                finally
                {
                    adiamento.Complete();
                }
            }));
        }
    }
}
