using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using AjudaGuiada;
using FalaNativa;

namespace WebAccess
{
    /// <summary>Todas as configurações do WebAccess, com os valores padrão.</summary>
    internal sealed class Configuracoes
    {
        // ----- geral
        public string PaginaInicial { get; set; } = "https://webaccess.local/inicio.html";
        /// <summary>0 abre a página inicial, 1 a última sessão, 2 uma página em branco.</summary>
        public int AoAbrir { get; set; }
        public List<string> UltimaSessao { get; set; } = new List<string>();
        public string Buscador { get; set; } = Buscadores.Modelos[0];
        /// <summary>Pasta escolhida para os downloads; vazia segue a pasta padrão.</summary>
        public string PastaDownloads { get; set; } = "";
        public bool PerguntarOndeSalvar { get; set; }
        public bool ConfirmarExecutaveis { get; set; } = true;
        /// <summary>0 nunca, 1 ao abrir, 2 por dia, 3 por semana, 4 por mês.</summary>
        public int FrequenciaAtualizacoes { get; set; } = 2;
        public bool VerificarAtualizacoes { get; set; } = true;
        public DateTime UltimaVerificacaoAtualizacao { get; set; }
        public string VersaoIgnorada { get; set; } = "";
        /// <summary>0 igual ao sistema, 1 claro, 2 escuro, 3 alto contraste.</summary>
        public int Tema { get; set; }
        public float TamanhoFonte { get; set; } = 11f;
        public int ZoomPadrao { get; set; } = 100;
        public bool BarraFavoritos { get; set; } = true;
        public bool ConfirmarFecharGuias { get; set; } = true;
        public bool AssistenteOferecido { get; set; }
        public List<AplicativoWeb> Aplicativos { get; set; } = new List<AplicativoWeb>();

        // ----- acessibilidade
        public SpeechSettings Fala { get; set; } = new SpeechSettings();
        public GuidedHelpOptions Ajuda { get; set; } = new GuidedHelpOptions();
        public bool AjudaPerguntada { get; set; }
        public bool PerguntarFalaAoAbrir { get; set; } = true;
        public bool PerguntarAjudaAoAbrir { get; set; } = true;
        public bool DicasGenericas { get; set; } = true;
        public bool EcoDigitacaoPaginas { get; set; } = true;
        public bool NavegacaoRapida { get; set; } = true;
        public bool NavegacaoCursor { get; set; }
        public bool AnunciarCarregamento { get; set; } = true;
        public bool LerPaginaAoCarregar { get; set; }
        public bool FalarLegendas { get; set; } = true;
        public bool LerRespostasIa { get; set; } = true;
        public bool CorretorOrtografico { get; set; } = true;
        public bool CorretorComNvda { get; set; }
        public bool PerguntarCorretorNvda { get; set; } = true;

        // ----- descrição de imagens
        public string ModeloPrincipal { get; set; } = "qwen2.5vl:7b";
        public string ModeloReserva { get; set; } = "gemma3:4b";
        /// <summary>0 local e depois on-line, 1 só local, 2 só on-line, 3 on-line e depois local.</summary>
        public int ModoDescricao { get; set; }
        public string ModeloOnline { get; set; } = "gemini-flash-latest, gemini-flash-lite-latest";
        public string ChaveGeminiProtegida { get; set; } = "";
        public bool ConsentimentoOnline { get; set; }
        /// <summary>Segundos que a descrição pode levar.</summary>
        public int TempoLimiteIa { get; set; } = 180;
        public bool DescricaoDetalhada { get; set; } = true;
        public bool LerDescricaoInteira { get; set; } = true;
        public bool PrepararIaAoAbrir { get; set; }
        public bool IaOferecida { get; set; }

        // ----- privacidade
        /// <summary>Nível de prevenção de rastreamento do motor: 0 desligada a 3 estrita.</summary>
        public int PrevencaoRastreamento { get; set; } = 2;
        public bool EnviarNaoRastrear { get; set; }
        public bool SalvarHistorico { get; set; } = true;
        public bool LimparAoSair { get; set; }
        /// <summary>Permissões: 0 perguntar, 1 permitir, 2 bloquear.</summary>
        public int PermCamera { get; set; }
        public int PermMicrofone { get; set; }
        public int PermLocalizacao { get; set; }
        public int PermNotificacoes { get; set; }
        public int PermAreaTransferencia { get; set; }
        public List<PermissaoSite> PermissoesSites { get; set; } = new List<PermissaoSite>();

        // ----- segurança
        public bool SmartScreen { get; set; } = true;
        public bool AvisarHttp { get; set; } = true;
        public bool BloquearPopups { get; set; } = true;
        public bool SalvarSenhas { get; set; } = true;
        public List<string> SitesSemSalvarSenha { get; set; } = new List<string>();
        public bool PreenchimentoAutomatico { get; set; } = true;
        public bool PreencherSenhasImportadas { get; set; } = true;
        public bool ExigirVerificacaoSenhas { get; set; } = true;

        // ----- avançado
        public bool FerramentasDesenvolvedor { get; set; }
        public bool AceleracaoHardware { get; set; } = true;
        public string AgenteUsuario { get; set; } = "";
        public string Proxy { get; set; } = "";
        public string ArgumentosExtras { get; set; } = "";

        /// <summary>A pasta de downloads em uso: a escolhida ou, sem escolha, a padrão.</summary>
        [ScriptIgnore]
        public string PastaDeDownloads { get { return string.IsNullOrWhiteSpace(PastaDownloads) ? Pastas.DownloadsPadrao : PastaDownloads; } }

        /// <summary>A frequência que vale: com a verificação desligada, 0 (nunca).</summary>
        public int FrequenciaAtualizacoesEfetiva() { return VerificarAtualizacoes ? FrequenciaAtualizacoes : 0; }
    }

    /// <summary>As configurações em configuracoes.json, na pasta de dados.</summary>
    internal sealed class ArmazenamentoConfiguracoes
    {
        public Configuracoes Atual { get; private set; } = new Configuracoes();
        private static string Arquivo { get { return Pastas.Arquivo("configuracoes.json"); } }

        /// <summary>Um arquivo ausente ou danificado dá os valores padrão.</summary>
        public void Carregar()
        {
            Atual = ArquivoJson.Ler<Configuracoes>(Arquivo) ?? new Configuracoes();
            if (Atual.Fala == null) Atual.Fala = new SpeechSettings();
            if (Atual.Ajuda == null) Atual.Ajuda = new GuidedHelpOptions();
            Atual.Ajuda.Normalize();
        }

        public void Salvar() { ArquivoJson.Gravar(Arquivo, Atual); }
    }

    /// <summary>Os arquivos JSON da pasta de dados: configurações, favoritos e histórico.</summary>
    internal static class ArquivoJson
    {
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>Null quando o arquivo falta ou está danificado.</summary>
        public static T Ler<T>(string arquivo) where T : class
        {
            try { return File.Exists(arquivo) ? json.Deserialize<T>(File.ReadAllText(arquivo, Encoding.UTF8)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>Grava num arquivo ao lado e troca, para uma gravação interrompida não estragar o anterior.</summary>
        public static void Gravar(string arquivo, object dados)
        {
            string tmp = arquivo + ".novo";
            File.WriteAllText(tmp, json.Serialize(dados), new UTF8Encoding(false));
            if (File.Exists(arquivo)) File.Replace(tmp, arquivo, null); else File.Move(tmp, arquivo);
        }
    }

    /// <summary>As pastas e os arquivos do programa, criadas quando pedidas.</summary>
    internal static class Pastas
    {
        public static string Programa { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Dados { get { return Criar(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebAccess")); } }
        public static string Perfil { get { return Criar(Path.Combine(Dados, "Perfil")); } }
        public static string Scripts { get { return Path.Combine(Programa, "scripts"); } }
        public static string PaginasOriginais { get { return Path.Combine(Programa, "paginas"); } }
        public static string PaginasGeradas { get { return Criar(Path.Combine(Dados, "Paginas")); } }
        public static string IaUsuario { get { return Path.Combine(Dados, "IA"); } }
        public static string DownloadsPadrao { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); } }
        public static string Arquivo(string nome) { return Path.Combine(Dados, nome); }

        private static string Criar(string pasta) { Directory.CreateDirectory(pasta); return pasta; }
    }

    /// <summary>O que a barra de endereço faz com o que foi digitado, e como um endereço é mostrado.</summary>
    internal static class Enderecos
    {
        /// <summary>Endereço com esquema, host sem esquema (ganha https://) ou palavras para pesquisar.</summary>
        public static string Resolver(string texto, string buscador)
        {
            texto = (texto ?? "").Trim();
            if (texto.Length == 0) return "about:blank";
            Uri u;
            if (texto.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || (texto.Contains("://") && Uri.TryCreate(texto, UriKind.Absolute, out u))
                || ((texto.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || texto.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) && Uri.TryCreate(texto, UriKind.Absolute, out u)))
                return texto;
            // A host: no spaces, and a dot in the name (or localhost), with an optional port and path.
            if (!texto.Contains(" ") && Uri.TryCreate("http://" + texto, UriKind.Absolute, out u) && (u.Host.Contains(".") || u.Host == "localhost") && !u.Host.EndsWith(".") && !u.Host.StartsWith("."))
                return (u.IsLoopback || u.Host == "localhost" ? "http://" : "https://") + texto;
            return string.Format(buscador ?? Buscadores.Modelos[0], Uri.EscapeDataString(texto));
        }

        /// <summary>As páginas do próprio programa.</summary>
        public static bool Interno(string endereco)
        {
            Uri u;
            return Uri.TryCreate(endereco ?? "", UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps && u.Host.Equals("webaccess.local", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Páginas servidas sem cifra (http) fora deste computador.</summary>
        public static bool Inseguro(string endereco)
        {
            Uri u;
            return Uri.TryCreate(endereco ?? "", UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttp && !u.IsLoopback;
        }

        /// <summary>Esquema, host e porta: "https://exemplo.com".</summary>
        public static string Origem(string endereco)
        {
            Uri u;
            return Uri.TryCreate(endereco ?? "", UriKind.Absolute, out u) && !string.IsNullOrEmpty(u.Host) ? u.GetLeftPart(UriPartial.Authority) : (endereco ?? "");
        }

        /// <summary>Como o endereço aparece: sem about:blank e com os caracteres legíveis.</summary>
        public static string ParaExibir(string endereco)
        {
            if (string.IsNullOrEmpty(endereco) || endereco == "about:blank") return "";
            try { return Uri.UnescapeDataString(endereco); } catch (Exception) { return endereco; }
        }
    }

    /// <summary>Os mecanismos de pesquisa: nomes e modelos com {0} no lugar do texto.</summary>
    internal static class Buscadores
    {
        public static readonly string[] Nomes = { "Google", "Bing", "DuckDuckGo", "Yahoo" };
        public static readonly string[] Modelos =
        {
            "https://www.google.com/search?q={0}", "https://www.bing.com/search?q={0}",
            "https://duckduckgo.com/?q={0}", "https://search.yahoo.com/search?p={0}"
        };
    }

    /// <summary>A resposta lembrada a um pedido de permissão de um site.</summary>
    internal sealed class PermissaoSite
    {
        public string Origem { get; set; }
        /// <summary>camera, microfone, localizacao, notificacoes ou areatransferencia.</summary>
        public string Tipo { get; set; }
        public bool Permitido { get; set; }
    }
}
