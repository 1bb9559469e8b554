/*
 * Replaces WebView2's built-in page context menu with a WinForms ContextMenuStrip that the
 * keyboard and screen readers can reach. Mostrar adds its own entries first: spelling fixes from
 * CorretorPaginas on editable targets, emoji, link and image actions. Preencher then flattens the
 * engine's items into the same menu. Choices are recorded in local variables while the menu is
 * open. When it closes, a chosen engine command id is handed back to WebView2 through the deferred
 * event args, and any action of this menu stored in depois runs after the cleanup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using CorretorOrtografico;

namespace WebAccess
{
    /// <summary>Menu de contexto acessível da página.</summary>
    internal static class MenuContextoPagina
    {
        /// <summary>
        /// Declared async void because it is an event handler. The deferral is taken at once so
        /// WebView2 waits for SelectedCommandId across the await and until the menu closes.
        /// </summary>
        public static async void Mostrar(JanelaPrincipal janela, Guia guia, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            CoreWebView2Deferral adiamento = e.GetDeferral();
            // Handled = true stops WebView2 from showing its own menu.
            e.Handled = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Renderer = new RenderizadorMenu();
            menu.Font = Tema.Fonte(0, System.Drawing.FontStyle.Regular);
            // escolhido holds the CommandId of a chosen engine item, or -1 if none. acaoPropria
            // marks that an entry built here was clicked, which keeps escolhido from being sent.
            // depois holds work to run after the menu is torn down.
            int escolhido = -1;
            bool acaoPropria = false;
            Action depois = null;

            var alvo = e.ContextMenuTarget;
            bool sugestoesProprias = false;

            if (alvo.IsEditable && CorretorPaginas.Ligado)
            {
                Dictionary<string, object> palavra = null;
                try
                {
                    // Asks the page script for the word at the caret. Any failure leaves palavra
                    // null, and the spelling entries are simply skipped.
                    palavra = await guia.ChamarAsync("palavraNoCursor");
                }
                catch (Exception)
                {
                }
                SpellingWord errada = null;
                object posValor;
                // The position must parse as an integer from whatever type the script returned;
                // only then is the word checked.
                if (palavra != null && palavra.TryGetValue("pos", out posValor) && int.TryParse(Convert.ToString(posValor), out int posicao))
                    errada = CorretorPaginas.PalavraErrada(Guia.Texto(palavra, "texto"), posicao);
                if (errada != null)
                {
                    sugestoesProprias = true;
                    SpellingWord encontrada = errada;
                    string[] sugestoes = CorretorPaginas.Sugestoes(encontrada.Value);
                    for (int indice = 0; indice < sugestoes.Length; indice++)
                    {
                        string corrigida = sugestoes[indice];
                        // Ampersands are doubled because ToolStrip treats a single & as a mnemonic
                        // marker. Only the first suggestion names the misspelled word.
                        string texto = (indice == 0 ? "Corrigir “" + encontrada.Value + "” para: " : "Corrigir para: ") + corrigida.Replace("&", "&&");
                        Adicionar(menu.Items, texto, "", () =>
                        {
                            acaoPropria = true;
                            // The replacement is stored in depois, so it reaches the page only
                            // after the menu has closed and the deferral is complete.
                            depois = async () =>
                            {
                                string resultado = null;
                                JavaScriptSerializer serializador = new JavaScriptSerializer();
                                // Each value is serialized to a JavaScript literal, so quotes in
                                // the word or the suggestion cannot break the script. The start,
                                // length and original word travel with the correction.
                                string args = serializador.Serialize(encontrada.Start) + "," + serializador.Serialize(encontrada.Length) + "," + serializador.Serialize(encontrada.Value) + "," + serializador.Serialize(corrigida);
                                try
                                {
                                    resultado = await guia.ExecutarScriptAsync(
                                        "(function(){try{return window.__webaccess ? window.__webaccess.substituirPalavra(" + args + ") : false;}catch(e){return false;}})()");
                                }
                                catch (Exception)
                                {
                                }
                                // ExecuteScriptAsync returns the result as JSON, so a boolean true
                                // arrives as the string "true". A false result, null or an
                                // exception all lead to the "text changed" message.
                                if (resultado == "true") App.Atual.Anunciar("Corrigido: " + corrigida + ".", true);
                                else App.Atual.Anunciar("O texto mudou. Confira a palavra e abra o menu de novo.", true);
                            };
                        });
                    }
                    if (sugestoes.Length == 0)
                        menu.Items.Add(new ToolStripMenuItem("Sem sugestões para “" + encontrada.Value.Replace("&", "&&") + "”") { Enabled = false });
                    // Ignore and add run immediately inside the click. They still set acaoPropria,
                    // so no engine command is sent.
                    Adicionar(menu.Items, "Ignorar “" + encontrada.Value.Replace("&", "&&") + "” nesta sessão", "", () =>
                    {
                        acaoPropria = true;
                        CorretorPaginas.Ignorar(encontrada.Value);
                    });
                    Adicionar(menu.Items, "Adicionar “" + encontrada.Value.Replace("&", "&&") + "” ao dicionário", "", () =>
                    {
                        acaoPropria = true;
                        CorretorPaginas.Adicionar(encontrada.Value);
                    });
                    menu.Items.Add(new ToolStripSeparator());
                }
            }

            if (alvo.IsEditable)
            {
                Adicionar(menu.Items, "Inserir &emoji...", "Ctrl+Alt+I", () =>
                {
                    acaoPropria = true;
                    depois = () => janela.InserirEmoji();
                });
                menu.Items.Add(new ToolStripSeparator());
            }

            if (alvo.HasLinkUri)
            {
                string link = alvo.LinkUri;
                Adicionar(menu.Items, "Abrir link em nova &guia", "", () =>
                {
                    acaoPropria = true;
                    janela.NovaGuia(link);
                });
                Adicionar(menu.Items, "Abrir link em janela anô&nima", "", () =>
                {
                    acaoPropria = true;
                    App.Atual.NovaJanela(new[] { link }, true);
                });
                menu.Items.Add(new ToolStripSeparator());
            }
            // Shown for image targets and for any target that has a source address.
            if (alvo.Kind == CoreWebView2ContextMenuTargetKind.Image || alvo.HasSourceUri)
            {
                Adicionar(menu.Items, "&Descrever imagem com IA", "Ctrl+Alt+Shift+D", () =>
                {
                    acaoPropria = true;
                    janela.Descrever(false);
                });
                menu.Items.Add(new ToolStripSeparator());
            }

            // Endereço para compartilhar: o do link, se houver; senão, o da página.
            string enderecoCompartilhar = alvo.HasLinkUri ? alvo.LinkUri : guia.Endereco;
            // Engine share entries are swapped for an item that copies enderecoCompartilhar.
            // sugestoesProprias drops the engine's own spelling entries when suggestions are
            // already listed above.
            Preencher(menu.Items, e.MenuItems, id => escolhido = id, () =>
            {
                acaoPropria = true;
                depois = () =>
                {
                    try
                    {
                        if (string.IsNullOrEmpty(enderecoCompartilhar))
                        {
                            App.Atual.Anunciar("Não há endereço para compartilhar.", true);
                            return;
                        }
                        // O endereço vai para a área de transferência; de lá segue para a mensagem
                        // ou o aplicativo em que o usuário deseja compartilhar.
                        Clipboard.SetText(enderecoCompartilhar);
                        App.Atual.Anunciar("Endereço copiado. Cole na mensagem ou no aplicativo em que deseja compartilhar.", true);
                    }
                    catch (Exception erro)
                    {
                        App.RegistrarErro(erro);
                        App.Atual.Anunciar("Não foi possível copiar o endereço. Tente novamente.", true);
                    }
                };
            }, sugestoesProprias);

            // Um separador no fim do menu sobra.
            if (menu.Items.Count > 0 && menu.Items[menu.Items.Count - 1] is ToolStripSeparator)
                menu.Items.RemoveAt(menu.Items.Count - 1);

            // The cleanup is posted with BeginInvoke instead of running inside Closed, so it runs
            // on a later turn of the message loop and reads the values the Click handlers set.
            menu.Closed += (a, b) => janela.BeginInvoke(new Action(() =>
            {
                try
                {
                    // A command id is sent only when an engine item was clicked and no own entry
                    // was; WebView2 runs it once the deferral completes.
                    if (!acaoPropria && escolhido >= 0)
                    {
                        e.SelectedCommandId = escolhido;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Undoes the menu attachment and focus hold made before Show, before the
                    // deferral is released.
                    guia.Visor.ContextMenuStrip = null;
                    guia.Visor.SegurarFoco = false;
                    menu.Dispose();
                    try
                    {
                        adiamento.Complete();
                    }
                    catch (Exception erro)
                    {
                        App.RegistrarErro(erro);
                    }
                    // O foco volta para a página se o visor da guia atual ainda o tem.
                    if (!janela.IsDisposed && !guia.IsDisposed)
                        janela.BeginInvoke(new Action(() =>
                        {
                            // The focus is returned only if this tab is still current, the window
                            // is active, and the viewer holds focus without a new hold.
                            if (!guia.IsDisposed && janela.GuiaAtual == guia && Form.ActiveForm == janela
                                && guia.Visor.Focused && !guia.Visor.SegurarFoco)
                                guia.Visor.FocarPagina(CoreWebView2MoveFocusReason.Programmatic);
                        }));
                    // depois runs last, after the deferral is complete and the focus return is
                    // queued. Its exceptions are swallowed, so the cleanup already done stands.
                    if (depois != null)
                        try
                        {
                            depois();
                        }
                        catch (Exception)
                        {
                        }
                }
            }));
            // O menu abre na página; o foco fica no visor até o menu fechar.
            RegistroFoco.Anotar("menu de contexto da página: foco no painel para o teclado chegar ao menu");
            // SegurarFoco stays true while the menu is open and is cleared in the Closed cleanup.
            guia.Visor.SegurarFoco = true;
            guia.Visor.Focus();
            guia.Visor.ContextMenuStrip = menu;
            menu.Show(guia.Visor, new Point(e.Location.X, e.Location.Y));
            // Selects the first usable item, so arrow keys and screen readers start on a real
            // entry rather than a separator or a disabled line.
            foreach (ToolStripItem item in menu.Items)
                if (item.Enabled && item.Available && !(item is ToolStripSeparator))
                {
                    item.Select();
                    break;
                }
        }

        /// <summary>
        /// tecla only fills ShortcutKeyDisplayString, which shows the key text but binds nothing;
        /// the action runs on Click.
        /// </summary>
        private static void Adicionar(ToolStripItemCollection itens, string texto, string tecla, Action acao)
        {
            var item = new ToolStripMenuItem(texto) { ShortcutKeyDisplayString = tecla };
            item.Click += (a, b) => acao();
            itens.Add(item);
        }

        /// <summary>
        /// Recursively copies engine items into one flat level. Submenu children are added beside
        /// the other items with the parent's label as a prefix: a submenu "&amp;Abrir com" puts
        /// "Abrir com — " before each child. A disabled parent disables all its children through
        /// grupoHabilitado.
        /// </summary>
        private static void Preencher(ToolStripItemCollection destino, IList<CoreWebView2ContextMenuItem> origem, Action<int> escolher, Action compartilhar, bool semOrtografiaDoMotor = false, string grupo = "", bool grupoHabilitado = true)
        {
            foreach (CoreWebView2ContextMenuItem item in origem)
            {
                // When suggestions of this menu are present, engine items whose Name contains
                // "spell" or "dictionary", in any case, are dropped to avoid duplicates.
                if (semOrtografiaDoMotor && item.Name != null
                    && (item.Name.IndexOf("spell", StringComparison.OrdinalIgnoreCase) >= 0
                        || item.Name.IndexOf("dictionary", StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                if (item.Kind == CoreWebView2ContextMenuItemKind.Separator)
                {
                    // A separator is added only after a non-separator, so none leads the menu and
                    // none repeat. A trailing one is trimmed in Mostrar.
                    if (destino.Count > 0 && !(destino[destino.Count - 1] is ToolStripSeparator))
                        destino.Add(new ToolStripSeparator());
                    continue;
                }
                // Inspect element appears only when the developer tools setting is on.
                if (item.Name == "inspectElement" && !App.Atual.Config.FerramentasDesenvolvedor) continue;
                if (item.Kind == CoreWebView2ContextMenuItemKind.Submenu)
                {
                    Preencher(destino, item.Children, escolher, compartilhar, semOrtografiaDoMotor, grupo + (item.Label ?? "").Replace("&", "") + " — ", grupoHabilitado && item.IsEnabled);
                    continue;
                }
                string nome = (item.Name ?? "").ToLowerInvariant();
                string texto = (item.Label ?? "").Replace("&", "");
                // Share is matched by name, or by a Portuguese or English label after the mnemonic
                // & signs are stripped.
                if (nome.IndexOf("share", StringComparison.Ordinal) >= 0
                    || texto.StartsWith("Compartilhar", StringComparison.OrdinalIgnoreCase)
                    || texto.StartsWith("Share", StringComparison.OrdinalIgnoreCase))
                {
                    var itemCompartilhar = new ToolStripMenuItem(grupo + "Copiar endereço para compartilhar")
                    { Enabled = grupoHabilitado && item.IsEnabled };
                    itemCompartilhar.Click += (a, b) => compartilhar();
                    destino.Add(itemCompartilhar);
                    continue;
                }
                // Unlike the share test, this label keeps its & signs, so the engine's mnemonic
                // carries over to the WinForms item.
                var menuItem = new ToolStripMenuItem(grupo + item.Label)
                {
                    Enabled = grupoHabilitado && item.IsEnabled,
                    ShortcutKeyDisplayString = item.ShortcutKeyDescription ?? ""
                };
                if (item.Kind == CoreWebView2ContextMenuItemKind.CheckBox || item.Kind == CoreWebView2ContextMenuItemKind.Radio)
                    menuItem.Checked = item.IsChecked;
                int id = item.CommandId;
                // Click only records the CommandId through escolher; the command itself runs after
                // the menu closes.
                menuItem.Click += (a, b) => escolher(id);
                destino.Add(menuItem);
            }
        }
    }
}
