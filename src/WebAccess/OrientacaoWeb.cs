/*
 * Builds the spoken usage hint for a web element from its role id. ParaBase gives the fixed text
 * for each role, and Rapida adds navigation-mode help that depends on whether speech and quick
 * navigation are on. Para adds a note about browse or edit mode for editable roles. TeclaDeAcesso
 * turns a configured letter or digit into a WinForms key.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WebAccess
{
    // Navegação rápida, orientações por elemento e atalhos de cabeçalho, no estilo
    // do NVDA e do VoiceOver.

    /// <summary>Textos de orientação por tipo de elemento, falados junto com a descrição.</summary>
    internal static class OrientacaoWeb
    {
        /// <summary>
        /// When there is no app, speech is off or quick navigation is off, the base text is
        /// returned unchanged. Only the editable roles listed below get the extra mode sentence.
        /// </summary>
        public static string Para(ElementoWeb el)
        {
            string texto = ParaBase(el);
            App app = App.Atual;
            if (app == null || !app.FalaAtiva || !app.Config.NavegacaoRapida)
            {
                return texto;
            }
            switch (el.PapelId)
            {
                case "edicao":
                case "numero":
                case "multilinha":
                case "busca":
                case "senha":
                case "combo":
                case "lista":
                case "data":
                    // With no active window or tab, editando stays false, so the browse-mode
                    // sentence is used.
                    Guia guia = app.JanelaAtiva != null ? app.JanelaAtiva.GuiaAtual : null;
                    bool editando = guia != null && guia.ModoEdicao;
                    return texto + (editando
                        ? " Você está no modo de edição: as teclas vão para o controle. Insert+Espaço, ou Tab até um controle que não seja de edição, volta ao modo de navegação."
                        : " Você está no modo de navegação: Enter ou Insert+Espaço entra no modo de edição para digitar ou escolher.");
                default:
                    return texto;
            }
        }

        private static string ParaBase(ElementoWeb el)
        {
            // The AI description hint is appended only to the link and button texts. The image
            // role already includes it.
            string extraImagem = el.TemImagem
                ? " Ctrl+Alt+Shift+D descreve a imagem com inteligência artificial."
                : "";
            switch (el.PapelId)
            {
                case "link":
                    return "Link. Enter abre o endereço. Shift+F10 abre o menu de contexto, com a opção de abrir em nova guia. Tab vai ao próximo link ou controle e Shift+Tab volta." + extraImagem;
                case "botao":
                    return "Botão. Enter ou Espaço aciona. Tab segue e Shift+Tab volta." + extraImagem;
                case "alternar":
                    return "Botão de alternar. Espaço ou Enter liga ou desliga. Tab segue.";
                case "edicao":
                    return "Campo de edição. Digite o texto; Enter costuma enviar o formulário. Tab segue para o próximo campo e Shift+Tab volta.";
                case "busca":
                    return "Campo de pesquisa. Digite os termos e pressione Enter para pesquisar. Seta para baixo pode mostrar sugestões do site.";
                case "multilinha":
                    return "Campo de várias linhas. Enter cria uma nova linha. As setas leem linha por linha. Tab sai do campo.";
                case "senha":
                    return "Campo de senha. Digite ou cole a senha; o conteúdo não é falado nem incluído nas orientações. Tab segue.";
                case "numero":
                    return "Campo numérico. Digite o número ou use as setas para cima e para baixo para ajustar. Tab segue.";
                case "data":
                    return "Campo de data ou hora. Setas para cima e para baixo mudam a parte escolhida; setas para a direita e esquerda passam às outras partes. Tab segue.";
                case "caixa":
                    return "Caixa de seleção. Espaço marca ou desmarca. Tab segue para o próximo controle.";
                case "opcao":
                    return "Botão de opção. As setas escolhem outra opção do mesmo grupo. Tab sai do grupo.";
                case "combo":
                    return "Caixa combinada. Setas para cima e para baixo trocam a opção; Alt+Seta para baixo abre a lista e Enter confirma. Tab segue.";
                case "lista":
                    return "Lista. As setas escolhem um item; Ctrl+Espaço pode selecionar vários, quando o site permite. Tab segue.";
                case "deslizante":
                    return "Controle deslizante. As setas ajustam o valor; Home e End vão aos limites. Tab segue.";
                case "arquivo":
                    return "Envio de arquivo. Enter ou Espaço abre a caixa para escolher o arquivo no computador.";
                case "aba":
                    return "Guia da página. As setas escolhem outra guia; Enter ou Espaço ativa. Tab entra no conteúdo da guia.";
                case "menuitem":
                    return "Item de menu do site. As setas percorrem o menu; Enter escolhe e Esc fecha.";
                case "arvore":
                    return "Item de árvore. Setas para cima e para baixo navegam; direita expande e esquerda recolhe.";
                case "imagem":
                    return "Imagem. Ctrl+Alt+Shift+D descreve a imagem com inteligência artificial.";
                case "cabecalho":
                    // The level is spoken only when Nivel is above 0. Example: Nivel 2 gives
                    // "Cabeçalho de nível 2. ".
                    return "Cabeçalho" + (el.Nivel > 0 ? " de nível " + el.Nivel : "") + ". " + Rapida();
                case "texto":
                    return "Trecho de texto. " + Rapida();
                case "tabela":
                    return "Tabela. " + Rapida() + " Tab segue para os links e campos da tabela.";
                case "video":
                    return "Vídeo ou áudio. Espaço ou K costumam pausar e retomar, conforme o site. Tab chega aos controles do reprodutor. Se houver legendas, elas são faladas junto com o vídeo; Ctrl+F6 liga e desliga a leitura.";
                case "documento":
                // Unknown role ids fall through to the same text as "documento".
                default:
                    return "Área da página. Tab percorre links e campos; Ctrl+L vai à barra de endereço. Ctrl+Alt+Shift+D descreve o conteúdo visível. " + Rapida();
            }
        }

        /// <summary>
        /// Returns one of three texts: with speech off, with quick navigation off, or with the full
        /// list of single-letter navigation keys.
        /// </summary>
        private static string Rapida()
        {
            App app = App.Atual;
            if (app == null || !app.FalaAtiva)
            {
                return "A lista de elementos do seu leitor de telas (Insert+F7) mostra cabeçalhos, links e campos.";
            }
            if (!app.Config.NavegacaoRapida)
            {
                return "O modo de navegação está desligado nas configurações. Insert+F7 lista os elementos.";
            }
            return "Modo de navegação: H vai ao próximo cabeçalho, K ao próximo link, U ao link não visitado, B ao botão, E ao campo de edição, N ao texto fora de links; com Shift volta. Setas para baixo e para cima leem o texto. Insert+F7 lista os elementos; Insert+Espaço alterna para o modo de edição.";
        }

        /// <summary>
        /// Converte um atalho configurado como letra ou dígito na tecla
        /// correspondente; qualquer outro caractere dá Keys.None.
        /// </summary>
        public static Keys TeclaDeAcesso(string atalho)
        {
            if (string.IsNullOrWhiteSpace(atalho))
            {
                return Keys.None;
            }
            // Only the first non-space character counts. Keys values for A–Z and 0–9 equal their
            // uppercase character codes, so the cast is direct. Example: " k" becomes 'K', which
            // is Keys.K (75); "é" becomes 'É', which is out of range and gives Keys.None.
            char e = char.ToUpperInvariant(atalho.Trim()[0]);
            if (e >= 'A' && e <= 'Z')
            {
                return (Keys)e;
            }
            if (e >= '0' && e <= '9')
            {
                return (Keys)e;
            }
            return Keys.None;
        }
    }

}
