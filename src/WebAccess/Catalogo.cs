using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WebAccess
{
    /// <summary>Todos os comandos do WebAccess: texto do menu, atalho e ação.</summary>
    static class Catalogo
    {
        /// <summary>
        /// Every command in registration order, including menu-only ones. If an id is registered
        /// twice, both entries stay here, while porId keeps only the later one.
        /// </summary>
        public static readonly List<Comando> Todos = new List<Comando>();
        /// <summary>
        /// Maps one complete key value, modifiers included, to its command. Ctrl+T and a plain T
        /// are different keys here. Only K fills it, so X commands such as Alt+F4 or F2 are never
        /// found through PorTecla. A combination registered twice points to the command registered
        /// last.
        /// </summary>
        static readonly Dictionary<Keys, Comando> porTecla = new Dictionary<Keys, Comando>();
        /// <summary>
        /// Id to command. A repeated id is overwritten by the later registration.
        /// </summary>
        static readonly Dictionary<string, Comando> porId = new Dictionary<string, Comando>();

        static Catalogo()
        {
            // ===================== Arquivo =====================
            K("Arquivo", "nova-guia", "&Nova guia", "Abre uma nova guia com a página inicial.",
                j => j.NovaGuia(null), false, Keys.Control | Keys.T);
            // Same action target as the private-window entry below. The second argument, false
            // here and true there, is the only difference.
            K("Arquivo", "nova-janela", "Nova &janela", "Abre outra janela do WebAccess.",
                j => App.Atual.NovaJanela(null, false), false, Keys.Control | Keys.N);
            // Ctrl+Shift+N is a separate porTecla key from Ctrl+N, so the two window commands
            // never collide.
            K("Arquivo", "janela-anonima", "Nova janela &anônima",
                "Abre uma janela de navegação anônima. Histórico, cookies e dados dos sites são apagados quando todas as janelas anônimas forem fechadas.",
                j => App.Atual.NovaJanela(null, true), false, Keys.Control | Keys.Shift | Keys.N);
            // Bound to Ctrl+Shift+T; fechar-guia's description points users to this combination.
            K("Arquivo", "reabrir-guia", "&Reabrir guia fechada",
                "Reabre a última guia que você fechou nesta janela.",
                j => j.ReabrirGuia(), false, Keys.Control | Keys.Shift | Keys.T);
            // The sixth argument of K is stored as Comando.Suave; X never sets it, so menu-only
            // commands keep the default false.
            K("Arquivo", "abrir-arquivo", "A&brir arquivo...",
                "Abre um arquivo do computador, como uma página HTML, um PDF ou uma imagem.",
                j => j.AbrirArquivo(), true, Keys.Control | Keys.O);
            // Ctrl+S goes straight to the window's save routine; no key on this line is shared
            // with another command.
            K("Arquivo", "salvar-pagina", "&Salvar página como...",
                "Salva a página atual como PDF, HTML ou texto.", j => j.SalvarPagina(), true, Keys.Control | Keys.S);
            // Ctrl+P is the only shortcut bound to printing.
            K("Arquivo", "imprimir", "&Imprimir...", "Abre a caixa de impressão do Windows para a página atual.",
                j => j.Imprimir(), true, Keys.Control | Keys.P);
            // Two shortcuts for one command. Both go into porTecla, but only the first, Ctrl+W,
            // becomes TeclaExibida.
            K("Arquivo", "fechar-guia", "&Fechar guia", "Fecha a guia atual. Ctrl+Shift+T reabre.",
                j => j.FecharGuiaAtual(), false, Keys.Control | Keys.W, Keys.Control | Keys.F4);
            // Ctrl+Shift+W closes the window through Form.Close, the same call the menu-only sair
            // entry uses.
            K("Arquivo", "fechar-janela", "Fechar &janela", "Fecha esta janela com todas as suas guias.",
                j => j.Close(), false, Keys.Control | Keys.Shift | Keys.W);
            // Menu-only: "Alt+F4" is just display text. The key itself is not in porTecla, which
            // is why Explicar answers Alt+F4 with a fixed sentence.
            X("Arquivo", "sair", "Sai&r", "Fecha a janela atual.", j => j.Close(), "Alt+F4");

            // ===================== Editar =====================
            K("Editar", "inserir-emoji", "Inserir &emoji...",
                "Escolhe um emoji por categoria ou busca pelo nome e insere no campo da página. Esc cancela.",
                j => j.InserirEmoji(), false, Keys.Control | Keys.Alt | Keys.I);
            // Registered under the category "Arquivo" even though it sits in this block;
            // Comando.Categoria takes that string. The lambda does nothing when the window has no
            // current tab, so it never reads Endereco from null.
            K("Arquivo", "duplicar-guia", "&Duplicar guia", "Abre o endereço da guia atual em outra guia desta janela.",
                j => { if (j.GuiaAtual != null) j.NovaGuia(j.GuiaAtual.Endereco); }, false, Keys.Control | Keys.Shift | Keys.K);
            // Ctrl+F only shows the bar. The next two entries repeat the search forward and back
            // through Localizar's flag.
            K("Editar", "localizar", "&Localizar na página...",
                "Mostra a barra de localização. Enter vai à próxima ocorrência, Shift+Enter à anterior e Esc fecha.",
                j => j.MostrarLocalizar(), true, Keys.Control | Keys.F);
            // Localizar(false) searches forward; the previous-match entry passes true.
            K("Editar", "localizar-proximo", "Localizar &próximo", "Vai à próxima ocorrência do texto procurado.",
                j => j.Localizar(false), true, Keys.F3);
            // Shift+F3 is a separate porTecla key from F3, so Explicar finds the right command for
            // each.
            K("Editar", "localizar-anterior", "Localizar &anterior", "Volta à ocorrência anterior do texto procurado.",
                j => j.Localizar(true), true, Keys.Shift | Keys.F3);

            // ===================== Exibir =====================
            K("Exibir", "zoom-mais", "&Aumentar zoom", "Aumenta o tamanho da página.",
                j => j.Zoom(1), true, Keys.Control | Keys.Oemplus, Keys.Control | Keys.Add, Keys.Control | Keys.Shift | Keys.Oemplus);
            // Zoom takes a step: 1 enlarges (previous entry), -1 shrinks, and 0 restores the
            // default (next entry).
            K("Exibir", "zoom-menos", "&Diminuir zoom", "Diminui o tamanho da página.",
                j => j.Zoom(-1), true, Keys.Control | Keys.OemMinus, Keys.Control | Keys.Subtract);
            // Both the main-row 0 key and the numeric-keypad 0 with Ctrl are bound, so either
            // keyboard layout reaches it.
            K("Exibir", "zoom-padrao", "&Zoom padrão", "Volta a página ao tamanho padrão.",
                j => j.Zoom(0), true, Keys.Control | Keys.D0, Keys.Control | Keys.NumPad0);
            // F11 is the only shortcut bound to full screen.
            K("Exibir", "tela-cheia", "&Tela cheia", "Liga ou desliga a tela cheia.",
                j => j.AlternarTelaCheia(), false, Keys.F11);
            // Ctrl+Shift+B is bound to AlternarBarraFavoritos, which both shows and hides the bar.
            K("Exibir", "barra-favoritos", "&Barra de favoritos", "Mostra ou esconde a barra de favoritos.",
                j => j.AlternarBarraFavoritos(), true, Keys.Control | Keys.Shift | Keys.B);

            // ===================== Acessibilidade =====================
            X("Acessibilidade", "lista-elementos", "&Lista de elementos da página...",
                "Abre uma lista dos elementos da página: cabeçalhos, links, campos de formulário, botões, imagens, regiões e tabelas, como no NVDA. Escolha o tipo, digite para filtrar e pressione Enter para ir até o elemento. Com a fala nativa, Insert+F7 abre; com o NVDA ou o JAWS, Insert+F7 fica com o leitor de telas.",
                j => j.ListaElementos(), "Insert+F7");
            // The video-caption toggle lives on App.Atual, not on the window, so it applies to the
            // whole app instance.
            K("Acessibilidade", "legendas", "Falar as le&gendas dos vídeos",
                "Liga ou desliga a leitura das legendas dos vídeos, no YouTube e em outros sites com legenda, pela voz nativa ou pelo leitor de telas. Vem ligada.",
                j => App.Atual.AlternarLegendas(), false, Keys.Control | Keys.F6);
            // Uses three modifiers, Ctrl+Alt+Shift+N, to stay distinct from Ctrl+N and
            // Ctrl+Shift+N above.
            K("Acessibilidade", "notificacao-navegador", "Ir para a &notificação do navegador",
                "Leva o foco à notificação que o navegador abriu por cima da página (permissões, avisos de segurança e outras), que o leitor de telas não alcança pelo Tab. Com a fala nativa, lê o conteúdo e os botões; Tab percorre os botões e Esc fecha. O F6 também vai até ela, como no Chrome.",
                j => j.IrParaNotificacao(), false, Keys.Control | Keys.Alt | Keys.Shift | Keys.N);
            // Another app-wide toggle on App.Atual. Ctrl+Alt+Shift+R does not clash with the
            // reload keys Ctrl+R and Ctrl+Shift+R.
            K("Acessibilidade", "respostas-ia", "Ler as res&postas das IAs de chat",
                "Liga ou desliga a leitura automática das respostas do ChatGPT, do Claude, do Gemini e do Copilot: cada resposta é lida conforme chega, frase a frase, pela voz nativa ou pelo leitor de telas. Ctrl interrompe a fala. Vem ligada.",
                j => App.Atual.AlternarRespostasIa(), false, Keys.Control | Keys.Alt | Keys.Shift | Keys.R);
            // A window-level action, unlike the app-wide toggle above it.
            K("Acessibilidade", "ultima-resposta-ia", "Ler a última resposta da I&A",
                "Lê do começo a última resposta da IA de chat aberta na guia (ChatGPT, Claude, Gemini ou Copilot).",
                j => j.LerUltimaRespostaIa(), false, Keys.Control | Keys.Alt | Keys.Shift | Keys.L);
            // Menu-only. The text "Insert+Espaço" is for display; the Insert combinations are only
            // described, by the insert branch of Explicar.
            X("Acessibilidade", "navegacao-rapida", "Alternar modo de &navegação e de edição",
                "Alterna, na página, entre o modo de navegação, em que letras levam a partes da página como no NVDA (H cabeçalhos, K links, U não visitados, V visitados, B botões, E campos de edição, N texto fora de links; Shift volta), e o modo de edição, em que as teclas vão para o campo. O modo de edição liga sozinho ao entrar num campo de edição, caixa combinada, lista de seleção múltipla ou num menu, lista de opções ou árvore da página (que se navegam com as setas), e volta ao de navegação com Tab para outro controle. Funciona com a fala nativa ligada.",
                j => j.AlternarNavegacaoRapida(), "Insert+Espaço");
            // Display text Insert+T; Explicar has a matching fixed sentence for Insert plus T.
            X("Acessibilidade", "ler-titulo", "Ler &título e endereço", "Lê o título e o endereço da página atual.",
                j => j.LerTitulo(), "Insert+T");
            // Display text Insert+B, matched by the Insert plus B branch of Explicar.
            X("Acessibilidade", "resumo-pagina", "&Resumo da página",
                "Lê o título e quantos cabeçalhos, links, formulários e imagens a página possui.",
                j => j.ResumoPagina(), "Insert+B");
            // Display text "Insert+Seta para baixo", which Explicar also cites as its example.
            X("Acessibilidade", "ler-cursor", "Ler a partir do &cursor", "Lê a página a partir da posição atual. Ctrl interrompe.",
                j => j.LerAPartirDoCursor(), "Insert+Seta para baixo");

            // ===================== Navegação =====================
            K("Navegação", "voltar", "&Voltar", "Volta à página anterior.", j => j.Voltar(), false,
                Keys.Alt | Keys.Left, Keys.BrowserBack);
            // The media keys BrowserBack and BrowserForward are bound next to the Alt+arrow
            // combinations.
            K("Navegação", "avancar", "&Avançar", "Avança para a página seguinte.", j => j.Avancar(), false,
                Keys.Alt | Keys.Right, Keys.BrowserForward);
            // Three combinations, F5, Ctrl+R and the BrowserRefresh media key, all map to this
            // single command.
            K("Navegação", "recarregar", "&Recarregar", "Carrega a página novamente.", j => j.Recarregar(), false,
                Keys.F5, Keys.Control | Keys.R, Keys.BrowserRefresh);
            // Ctrl+F5 and Ctrl+Shift+R are distinct keys from plain F5 and Ctrl+R, so they reach
            // the no-cache reload.
            K("Navegação", "recarregar-sem-cache", "Re&carregar sem cache",
                "Carrega a página do zero, buscando tudo de novo no site em vez de usar as cópias guardadas no computador (o cache). Útil quando a página parece desatualizada ou com defeito.",
                j => j.RecarregarSemCache(), false, Keys.Control | Keys.F5, Keys.Control | Keys.Shift | Keys.R);
            // Plain Escape is bound to the window's Escape method, so PorTecla(Keys.Escape)
            // returns this command.
            K("Navegação", "parar", "&Parar carregamento", "Interrompe o carregamento. Na barra de endereço, desfaz o que foi digitado; na barra de localização, fecha a barra.",
                j => j.Escape(), true, Keys.Escape);
            // Alt+Home and the BrowserHome media key both go to PaginaInicial.
            K("Navegação", "inicio", "Página &inicial", "Abre a página inicial.", j => j.PaginaInicial(), false,
                Keys.Alt | Keys.Home, Keys.BrowserHome);
            // Ctrl+L and Alt+D both go to FocarEndereco.
            K("Navegação", "barra-endereco", "Ir para a barra de &endereço", "Coloca o foco na barra de endereço e seleciona o texto.",
                j => j.FocarEndereco(), false, Keys.Control | Keys.L, Keys.Alt | Keys.D);
            // F6 moves forward through the areas; the next entry uses Shift+F6 and passes true to
            // go back.
            K("Navegação", "alternar-area", "Percorrer as áreas da ja&nela",
                "Como no Chrome, leva o foco à próxima área da janela: barra de endereço, barra de favoritos (se estiver visível) e página. Shift+F6 volta à área anterior.",
                j => j.AlternarArea(false), false, Keys.F6);
            // Only the true argument differs from the F6 entry.
            K("Navegação", "alternar-area-anterior", "Área anterior da janela",
                "Leva o foco à área anterior da janela: página, barra de favoritos e barra de endereço.",
                j => j.AlternarArea(true), false, Keys.Shift | Keys.F6);
            // Ctrl+H opens the history window.
            K("Navegação", "historico", "&Histórico...", "Abre o histórico de navegação.", j => j.AbrirHistorico(), true,
                Keys.Control | Keys.H);
            // Ctrl+Shift+Delete is the only binding for clearing data.
            K("Navegação", "limpar-dados", "&Limpar dados de navegação...",
                "Apaga histórico, cookies, cache e outros dados escolhidos.", j => j.LimparDados(), false,
                Keys.Control | Keys.Shift | Keys.Delete);

            // ===================== Favoritos =====================
            K("Favoritos", "adicionar-favorito", "&Adicionar esta página aos favoritos...",
                "Adiciona a página atual aos favoritos ou edita o favorito existente.",
                j => j.AdicionarFavorito(), true, Keys.Control | Keys.D);
            // Ctrl+Shift+O; plain Ctrl+O belongs to abrir-arquivo.
            K("Favoritos", "gerenciar-favoritos", "&Gerenciar favoritos...", "Abre o organizador de favoritos.",
                j => j.GerenciarFavoritos(), true, Keys.Control | Keys.Shift | Keys.O);
            // An empty string as display text means no shortcut is shown for this entry.
            X("Favoritos", "organizar-favoritos", "&Organizar favoritos (assistente)...",
                "Abre o assistente que leva os favoritos importados para a barra e para Outros favoritos, remove os favoritos repetidos pelo endereço e apaga as pastas vazias. Antes, guarda uma cópia.",
                j => j.OrganizarFavoritos(), "");
            // Menu-only, with no shortcut text.
            X("Favoritos", "importar", "&Importar do Chrome, Firefox ou Edge...",
                "Importa favoritos e histórico de outro navegador instalado.", j => j.Importar(), "");

            // ===================== Ferramentas =====================
            K("Ferramentas", "descrever", "&Descrever imagem ou página",
                "Descreve, com inteligência artificial (local ou on-line, conforme as configurações), a imagem em foco ou, se não houver uma, a figura principal da tela (a maior imagem visível). Sem nenhuma figura, descreve o conteúdo visível da página. Aguarde a descrição.",
                j => j.Descrever(false), false, Keys.Control | Keys.Alt | Keys.Shift | Keys.D);
            // Descrever(true) describes the whole screen; the previous entry passes false.
            K("Ferramentas", "descrever-pagina", "Descrever a página t&oda",
                "Descreve tudo o que aparece na tela: textos, botões, avisos e imagens, e não só a figura principal.",
                j => j.Descrever(true), false, Keys.Control | Keys.Alt | Keys.Shift | Keys.P);
            X("Ferramentas", "assistente-inicial", "&Assistente inicial...",
                "Abre o assistente que, em poucas etapas, importa favoritos, histórico, página inicial e pasta de downloads do navegador que você usa, traz senhas e cookies de arquivos exportados, define a pasta de downloads e configura a voz da fala nativa e a ajuda guiada.",
                j => j.AssistenteInicial(), "");
            // PreencherSenha gets false from this shortcut. This catalog never passes any other
            // value.
            K("Ferramentas", "preencher-senha", "&Preencher senha salva",
                "Preenche, na página atual, o usuário e a senha salvos para este site. Se houver mais de uma conta, abre a lista para escolher; nos campos de usuário e senha, a seta para baixo ou para cima também abre a lista. Antes, pede o PIN, a digital ou a senha do Windows (a confirmação vale por 5 minutos, e nesse tempo uma conta única é preenchida sozinha).",
                j => j.PreencherSenha(false), false, Keys.Control | Keys.Alt | Keys.Shift | Keys.S);
            // Menu-only, with no display text.
            X("Ferramentas", "senhas", "&Senhas salvas...",
                "Mostra as senhas importadas de outros navegadores: copiar, remover, importar de um arquivo CSV e exportar para CSV.", j => j.GerenciarSenhas(), "");
            // Ctrl+J is bound to AbrirDownloads.
            K("Ferramentas", "downloads", "Do&wnloads...", "Mostra os downloads desta sessão.", j => j.AbrirDownloads(),
                true, Keys.Control | Keys.J);
            // "F2" is display text only. Explicar has a fixed answer for F2 because PorTecla
            // cannot find it.
            X("Ferramentas", "fala", "&Fala nativa",
                "Liga ou desliga a fala nativa. Com um leitor de telas ativo, a fala nativa fica suspensa para não sobrepor a voz.",
                j => App.Atual.AlternarFala(), "F2");
            // Like F2, the F4 shown here is unbound in porTecla and gets a fixed text in Explicar.
            X("Ferramentas", "ajuda-guiada", "A&juda guiada",
                "Liga ou desliga as orientações que acompanham o foco, com as teclas de atalho de cada controle.",
                j => App.Atual.Ajuda.Toggle(), "F4");
            K("Ferramentas", "treinamento", "&Treinamento de teclas de atalho...",
                "Abre o treinamento: cada tecla pressionada é explicada sem executar a função. F12 ou Esc duas vezes sai.",
                j => j.Treinamento(), false, Keys.F12);
            // AbrirConfiguracoes gets 0 here; no other value is used in this file.
            X("Ferramentas", "configuracoes", "&Configurações...",
                "Abre as configurações: geral, acessibilidade (fala nativa, ajuda guiada e descrição de imagens), privacidade, segurança e avançado.",
                j => j.AbrirConfiguracoes(0), "");
            // Same action as the next entry. The two are kept as separate commands, each with its
            // own id and key, so each combination has its own menu entry and text.
            K("Ferramentas", "devtools", "Ferramentas do desen&volvedor",
                "Abre as ferramentas do desenvolvedor do Chromium numa janela própria, como o F12 dos outros navegadores (no WebAccess, o F12 é o treinamento de teclas). Ctrl+Shift+I também abre. Se estiverem desativadas, o WebAccess oferece ativá-las.",
                j => j.FerramentasDesenvolvedor(), false, Keys.Control | Keys.F12);
            K("Ferramentas", "devtools-alternativo", "Ferramentas do desenvolvedor (Ctrl+Shift+I)",
                "Abre as ferramentas do desenvolvedor, como Ctrl+F12.",
                j => j.FerramentasDesenvolvedor(), false, Keys.Control | Keys.Shift | Keys.I);
            // Menu-only, with no shortcut.
            X("Ferramentas", "instalar-app", "Instalar este site como aplicativ&o...",
                "Instala o site da guia atual (Facebook, X, YouTube...) como aplicativo: um atalho na área de trabalho e no menu Iniciar abre o site numa janela própria, com o nome e o ícone dele. Links para outros sites abrem no WebAccess normal.",
                j => j.InstalarAplicativo(), "");
            // Menu-only, with no shortcut.
            X("Ferramentas", "aplicativos", "Aplicativos insta&lados...",
                "Lista os sites instalados como aplicativos, para abrir ou remover.",
                j => j.GerenciarAplicativos(), "");
            // Calls a static helper on JanelaInstalarIa, passing the window and false, instead of
            // a method of the window.
            X("Ferramentas", "instalar-complementos", "Instalar &complementos...",
                "Escolhe e instala os modelos de IA local, agora ou depois, sem precisar do instalador completo.",
                j => JanelaInstalarIa.Mostrar(j, false), "");
            // Menu-only, with no shortcut.
            X("Ferramentas", "extensoes", "&Extensões...",
                "Instala extensões do Chrome e do Edge (da loja, de um arquivo .crx ou .zip ou de uma pasta) e as próprias do WebAccess; ativa, desativa, remove e abre as opções e a janela de cada uma.",
                j => j.GerenciarExtensoes(), "");

            // ===================== Ajuda =====================
            K("Ajuda", "documentacao", "&Documentação do WebAccess", "Abre a documentação de ajuda em uma nova guia.",
                j => j.AbrirDocumentacao(), false, Keys.F1);
            // Opens a text file by name through JanelaTextoLongo; the second string is the window
            // title.
            X("Ajuda", "manual", "&Manual em texto simples",
                "Abre o manual completo do WebAccess numa janela de leitura, em texto simples.",
                j => JanelaTextoLongo.AbrirArquivo(j, "manual.txt", "Manual do WebAccess"), "");
            // Same helper as the manual, with a different file and title.
            X("Ajuda", "chave-gemini", "Como obter a chave &gratuita do Google Gemini",
                "Explica, passo a passo, como criar a chave gratuita do Google Gemini para a descrição de imagens on-line, se ela tem custo e os cuidados de privacidade.",
                j => JanelaTextoLongo.AbrirArquivo(j, "chave-gemini.txt", "Como obter a chave gratuita do Google Gemini"), "");
            // Menu-only, with no shortcut.
            X("Ajuda", "diagnostico-digitacao", "Salvar diagnóstico de &digitação...",
                "Salva os últimos eventos de teclado e edição para investigar falhas de digitação. Não registra o texto, os caracteres digitados nem o endereço da página.",
                j => j.SalvarDiagnosticoDigitacao(), "");
            // The toggle runs first, so the menu refresh that follows sees the new logging state.
            X("Ajuda", "registro-foco", "Registrar o &foco (diagnóstico)",
                "Liga ou desliga um registro de cada mudança de foco (quem pediu e onde caiu), no arquivo foco.log da pasta de dados. Use quando o leitor de telas perder o foco: ligue, repita o problema, desligue e envie o arquivo ao desenvolvedor.",
                j => { RegistroFoco.Alternar(); App.Atual.AtualizarMenus(); }, "");
            // Same helper as the manual, with a different file and title.
            X("Ajuda", "changelog", "&Histórico de versões",
                "Mostra as novidades e correções de cada versão do WebAccess.",
                j => JanelaTextoLongo.AbrirArquivo(j, "changelog.txt", "Histórico de versões do WebAccess"), "");
            // Atualizador.Verificar gets the window and true when the user asks for the check
            // here.
            X("Ajuda", "atualizacoes", "&Verificar atualizações...",
                "Procura uma nova versão do WebAccess e, se houver, mostra as novidades e oferece a instalação.",
                j => Atualizador.Verificar(j, true), "");
            // Menu-only, with no shortcut.
            X("Ajuda", "sobre", "&Sobre o WebAccess...", "Mostra a versão e os créditos.", j => j.Sobre(), "");

            // ===================== Guias =====================
            K("Guias", "proxima-guia", "Próxima guia", "Vai para a guia seguinte.", j => j.TrocarGuia(1), false,
                Keys.Control | Keys.Tab, Keys.Control | Keys.PageDown);
            // Ctrl+Tab and Ctrl+PageDown go forward with 1; this entry goes back with -1.
            K("Guias", "guia-anterior", "Guia anterior", "Vai para a guia anterior.", j => j.TrocarGuia(-1), false,
                Keys.Control | Keys.Shift | Keys.Tab, Keys.Control | Keys.PageUp);
            // Registers ids guia-1 to guia-8 bound to Ctrl+1 to Ctrl+8. Ctrl+9 is left for the
            // last-tab entry below.
            for (int n = 1; n <= 8; n++)
            {
                // A fresh local in each pass. The for variable n is one variable shared by every
                // pass, so a lambda capturing n would see 9 after the loop. With indice, pass n =
                // 3 captures 2.
                int indice = n - 1;
                // Keys.D0 + n gives the digit key: n = 3 yields Keys.D3, so id "guia-3" is bound
                // to Ctrl+3 and opens tab index 2.
                K("Guias", "guia-" + n, "Ir para a guia " + n, "Vai para a guia número " + n + ".",
                    j => j.IrParaGuia(indice), false, Keys.Control | (Keys.D0 + n));
            }
            // IrParaGuia gets -1, not an index, for the last tab.
            K("Guias", "ultima-guia", "Ir para a última guia", "Vai para a última guia.",
                j => j.IrParaGuia(-1), false, Keys.Control | Keys.D9);
        }

        /// <summary>Registra um comando com atalho.</summary>
        static void K(string categoria, string id, string texto, string descricao, Action<JanelaPrincipal> executar, bool suave, params Keys[] teclas)
        {
            // TeclaExibida names only the first key in teclas; with no keys it is the empty
            // string.
            Comando comando = new Comando
            {
                Id = id,
                Texto = texto,
                Descricao = descricao,
                Executar = executar,
                Suave = suave,
                Teclas = teclas,
                Categoria = categoria,
                TeclaExibida = teclas.Length > 0 ? NomesTeclas.Nome(teclas[0]) : ""
            };
            Todos.Add(comando);
            // Indexer assignment, not Add, so a repeated id silently replaces the earlier entry
            // instead of throwing.
            porId[id] = comando;
            // Each alternative combination gets its own entry pointing to the same command, so any
            // of them is found by PorTecla.
            foreach (Keys tecla in teclas) porTecla[tecla] = comando;
        }

        /// <summary>Registra um comando só do menu, com o atalho escrito no texto.</summary>
        static void X(string categoria, string id, string texto, string descricao, Action<JanelaPrincipal> executar, string exibida)
        {
            // Menu-only: Teclas is empty and TeclaExibida holds the caller's text as given, even
            // when it is empty.
            Comando comando = new Comando
            {
                Id = id,
                Texto = texto,
                Descricao = descricao,
                Executar = executar,
                Teclas = new Keys[0],
                TeclaExibida = exibida,
                Categoria = categoria
            };
            Todos.Add(comando);
            // Only porId is updated. porTecla stays untouched, so the displayed shortcut has no
            // binding here.
            porId[id] = comando;
        }

        /// <summary>
        /// Returns null for an unknown id. TryGetValue throws on a null id.
        /// </summary>
        public static Comando PorId(string id)
        {
            return porId.TryGetValue(id, out Comando comando) ? comando : null;
        }

        /// <summary>
        /// The key must match exactly, modifiers included. For example, Keys.Control | Keys.T finds
        /// nova-guia, while Keys.T alone returns null.
        /// </summary>
        public static Comando PorTecla(Keys teclas)
        {
            return porTecla.TryGetValue(teclas, out Comando comando) ? comando : null;
        }

        /// <summary>Explica o que uma tecla faz, para o treinamento.</summary>
        public static string Explicar(Keys teclas, bool insert)
        {
            // Splits the press into the base key and the Ctrl/Shift/Alt bits so each branch can
            // test them separately.
            Keys codigo = teclas & Keys.KeyCode;
            Keys modificadores = teclas & Keys.Modifiers;
            // The insert flag adds the "Insert+" prefix, since Insert is not one of the bits held
            // in Keys.
            string nome = (insert ? "Insert+" : "") + NomesTeclas.Nome(teclas);

            // Insert pressed alone, whether or not the flag is set, gets its own explanation
            // before anything else.
            if (codigo == Keys.Insert && modificadores == Keys.None)
                return "Insert: tecla de comandos de leitura. Segure Insert e pressione outra tecla, por exemplo Insert+Seta para baixo para ler a partir do cursor.";
            // A press of Ctrl, Alt or Shift by itself is answered here and never reaches the
            // catalog.
            if (NomesTeclas.SomenteModificador(codigo))
            {
                if (codigo == Keys.ControlKey || codigo == Keys.LControlKey || codigo == Keys.RControlKey)
                    return "Ctrl: interrompe a leitura da fala nativa e cancela a orientação pendente.";
                if (codigo == Keys.Menu || codigo == Keys.LMenu || codigo == Keys.RMenu)
                    return "Alt: ativa a barra de menus. Use as setas para percorrer os menus.";
                // Other modifier-only keys use NomesTeclas.Tecla's text when it is not empty;
                // otherwise they fall back to the Shift sentence.
                return NomesTeclas.Tecla(codigo) != "" ? NomesTeclas.Tecla(codigo)
                    : "Shift: tecla modificadora, usada junto com outras teclas.";
            }

            // While Insert is held, only the fixed sentences below apply, and the catalog is never
            // consulted.
            if (insert)
            {
                if (modificadores == Keys.None && codigo == Keys.Down)
                    return nome + ": lê a página ou o campo a partir do cursor.";
                if (modificadores == Keys.None && codigo == Keys.B)
                    return nome + ": na página, lê o resumo; nas janelas, lê a janela inteira.";
                if (modificadores == Keys.None && codigo == Keys.T)
                    return nome + ": lê o título e o endereço da página.";
                if (modificadores == Keys.None && codigo == Keys.F7)
                    return nome + ": liga ou desliga a navegação com o cursor, como no Chrome: as setas movem um cursor pelo texto da página. Com a fala nativa, Insert+F7 abre a lista de elementos.";
                if (modificadores == Keys.None && codigo == Keys.Space)
                    return nome + ": alterna, na página, entre o modo de navegação (letras navegam) e o modo de edição (teclas vão para o campo).";
                // Ctrl with Left or Right while holding Insert chooses which speech setting to
                // change.
                if (modificadores == Keys.Control && (codigo == Keys.Left || codigo == Keys.Right))
                    return nome + ": escolhe o ajuste da fala nativa: voz, velocidade ou tonalidade.";
                // Ctrl with Up or Down while holding Insert changes the value of the chosen
                // setting.
                if (modificadores == Keys.Control && (codigo == Keys.Up || codigo == Keys.Down))
                    return nome + ": muda o valor do ajuste escolhido da fala nativa.";
                // Reached only when Insert comes with modifiers, since Insert alone already
                // returned above.
                if (codigo == Keys.Insert)
                    return "Insert: tecla de comandos de leitura. Combine com outras teclas, por exemplo Insert+Seta para baixo.";
                // Any other key while Insert is held is reported as having no function.
                return nome + ": sem função no WebAccess.";
            }

            // F2, F4 and Alt+F4 are menu-only commands absent from porTecla, so they need these
            // fixed answers before the lookup.
            if (teclas == Keys.F2) return "F2: liga ou desliga a fala nativa.";
            if (teclas == Keys.F4) return "F4: liga ou desliga a ajuda guiada.";
            if (teclas == (Keys.Alt | Keys.F4)) return "Alt+F4: fecha a janela atual.";

            // Catalog lookups win over quick navigation. F3 and Shift+F3 are in the catalog and
            // come back here, while plain H is not and goes to NavegacaoRapida.
            Comando comando = PorTecla(teclas);
            if (comando != null)
                return nome + ": " + comando.Nome + ". " + comando.Descricao;

            // Quick-navigation letters work only with no modifier or with Shift alone; any Ctrl or
            // Alt combination skips this block.
            if (modificadores == Keys.None || modificadores == Keys.Shift)
            {
                // Computed before the switch, but used only in the default case. Tab, Enter,
                // Space, F10 and Apps always get their own sentences.
                string rapida = NavegacaoRapida(codigo, modificadores == Keys.Shift);
                switch (codigo)
                {
                    case Keys.Tab:
                        return modificadores == Keys.Shift ? "Shift+Tab: volta ao controle, link ou campo anterior." : "Tab: vai ao próximo controle, link ou campo.";
                    case Keys.Enter:
                        return modificadores == Keys.Shift ? "Shift+Enter: na barra de localização, vai à ocorrência anterior." : "Enter: abre o link ou aciona o botão em foco; na barra de endereço, abre o endereço ou pesquisa.";
                    case Keys.Space:
                        return "Espaço: aciona botões e marca caixas de seleção. Na página, rola a tela para baixo.";
                    case Keys.F10:
                        return modificadores == Keys.Shift ? "Shift+F10: abre o menu de contexto do item em foco." : "F10: ativa a barra de menus.";
                    case Keys.Apps:
                        return "Aplicativos: abre o menu de contexto do item em foco.";
                    default:
                        // When the key is not a quick-navigation key, rapida is empty and control
                        // falls through to the generic answer.
                        if (rapida.Length > 0) return nome + ": " + rapida;
                        break;
                }
            }

            // Also covers unknown keys with Ctrl or Alt and non-navigation keys with Shift.
            return nome + ": sem função no WebAccess.";
        }

        /// <summary>Texto de uma tecla da navegação rápida quando a tela está no modo de navegação, ou "" quando a tecla não faz isso.</summary>
        public static string NavegacaoRapida(Keys codigo, bool shift)
        {
            // Two word forms because Portuguese adjectives agree in gender: "próximo" goes with
            // masculine nouns (cabeçalho, link) and "próxima" with feminine ones (imagem, tabela).
            // "anterior" is the same for both.
            string ant = shift ? "anterior" : "próximo";
            string outro = shift ? "anterior" : "próxima";
            switch (codigo)
            {
                case Keys.H:
                    return "na página, com navegação rápida, vai ao cabeçalho " + ant + ".";
                case Keys.K:
                    return "na página, com navegação rápida, vai ao link " + ant + ".";
                case Keys.F:
                    return "na página, com navegação rápida, vai ao campo de formulário " + ant + ".";
                case Keys.E:
                    return "na página, com navegação rápida, vai ao campo de edição " + ant + ".";
                case Keys.B:
                    return "na página, com navegação rápida, vai ao botão " + ant + ".";
                case Keys.G:
                    // Feminine noun, so outro is used: G without Shift gives "vai à imagem
                    // próxima".
                    return "na página, com navegação rápida, vai à imagem " + outro + ".";
                case Keys.T:
                    return "na página, com navegação rápida, vai à tabela " + outro + ".";
                case Keys.L:
                    return "na página, com navegação rápida, vai à lista " + outro + ".";
                case Keys.D:
                    return "na página, com navegação rápida, vai à região " + outro + ", como menu de navegação, conteúdo principal ou rodapé.";
                case Keys.X:
                    return "na página, com navegação rápida, vai à caixa de seleção " + outro + ".";
                case Keys.C:
                    return "na página, com navegação rápida, vai à caixa combinada " + outro + ".";
                case Keys.U:
                    return "na página, com navegação rápida, vai ao link não visitado " + ant + ".";
                case Keys.V:
                    return "na página, com navegação rápida, vai ao link já visitado " + ant + ".";
                case Keys.R:
                    return "na página, com navegação rápida, vai ao botão de opção " + ant + ".";
                case Keys.N:
                    return "na página, com navegação rápida, vai ao " + ant + " texto fora de links, pulando menus e blocos de links.";
                case Keys.P:
                    return "na página, com navegação rápida, vai ao parágrafo " + ant + ".";
                case Keys.I:
                    return "na página, com navegação rápida, vai ao item de lista " + ant + ".";
                case Keys.Q:
                    return "na página, com navegação rápida, vai à citação " + outro + ".";
                case Keys.S:
                    return "na página, com navegação rápida, vai ao separador " + ant + ".";
                case Keys.M:
                    return "na página, com navegação rápida, vai ao quadro " + ant + ".";
                case Keys.O:
                    return "na página, com navegação rápida, vai ao objeto incorporado " + ant + ", como vídeo ou áudio.";
                case Keys.A:
                    return "na página, com navegação rápida, vai à anotação " + outro + ", como texto marcado, inserido ou excluído.";
                case Keys.Down:
                    // The reading and movement arrows and Home/End have no Shift form, so Shift
                    // returns an empty string, which Explicar treats as "sem função".
                    return shift ? "" : "na página, com navegação rápida, lê o próximo trecho.";
                case Keys.Up:
                    return shift ? "" : "na página, com navegação rápida, lê o trecho anterior.";
                case Keys.Home:
                    return shift ? "" : "na página, com navegação rápida, vai ao início da página.";
                case Keys.End:
                    return shift ? "" : "na página, com navegação rápida, vai ao fim da página.";
            }
            // Heading levels come from the digit keys. Keys.D3 - Keys.D0 = 3, so Shift+3 gives
            // "cabeçalho de nível 3 anterior". D7 to D9 and D0 fall through.
            if (codigo >= Keys.D1 && codigo <= Keys.D6)
                return "na página, com navegação rápida, vai ao cabeçalho de nível " + ((int)codigo - (int)Keys.D0) + " " + ant + ".";
            // The empty string is the signal Explicar checks through rapida.Length.
            return "";
        }
    }
}
