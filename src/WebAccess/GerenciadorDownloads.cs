/*
 * Intercepts WebView2 download starts, optionally asks the user to confirm program or script files
 * and to pick the save path, then tracks each accepted download as an ItemDownload. The starting
 * event is deferred and its handling is posted to the main window's thread. The deferral is
 * completed in a finally block on every path, including cancellation. Progress and state events
 * from the download operation update the shared item and raise Alterado, which lets the downloads
 * window opened by MostrarJanela refresh from Itens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WebAccess
{
    /// <summary>
    /// One tracked download; the event handlers in GerenciadorDownloads write its fields, and
    /// ToString reads them for display.
    /// </summary>
    internal sealed class ItemDownload
    {
        public CoreWebView2DownloadOperation Operacao;
        public string Arquivo = "";
        public string Url = "";
        public string Situacao = "Iniciando";
        public DateTime Inicio = DateTime.Now;
        // Bytes recebidos e total, copiados da operação a cada aviso de progresso.
        public long Recebidos;
        public long Total;

        public override string ToString()
        {
            // A percentage is shown only when the total is known. For example, 512000 of 1024000
            // bytes gives " — 50% de 1000 KB". With an unknown total, only the received size
            // appears, and with no bytes yet, nothing is added.
            string progresso = Total > 0 ? " — " + (Recebidos * 100 / Math.Max(1L, Total)) + "% de " + Tamanho(Total)
                : Recebidos > 0 ? " — " + Tamanho(Recebidos) : "";
            return Path.GetFileName(Arquivo) + ": " + Situacao + progresso;
        }

        /// <summary>
        /// Uses 1024-based units, with one decimal for MB and GB: 1610612736 bytes gives 1.5 GB,
        /// with the decimal mark taken from the current culture. KB uses integer division with a
        /// floor of 1, so 500 bytes shows "1 KB".
        /// </summary>
        public static string Tamanho(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            return Math.Max(1, bytes / 1024) + " KB";
        }
    }

    /// <summary>Gerencia os downloads: escolha de onde salvar e aviso de arquivos perigosos.</summary>
    internal sealed class GerenciadorDownloads
    {
        /// <summary>
        /// Matched against the extension after ToLowerInvariant, so entries must be lowercase and
        /// include the dot.
        /// </summary>
        private static readonly string[] Executaveis = { ".exe", ".msi", ".bat", ".cmd", ".ps1", ".scr",
            ".vbs", ".js", ".jar", ".com", ".msix", ".appx", ".reg", ".hta", ".lnk" };

        /// <summary>
        /// Newest first, since new items are inserted at index 0.
        /// </summary>
        public readonly List<ItemDownload> Itens = new List<ItemDownload>();
        private JanelaDownloads janela;

        public event Action Alterado;

        public void Iniciando(JanelaPrincipal dono, CoreWebView2DownloadStartingEventArgs e)
        {
            // The deferral keeps WebView2 waiting while the dialogs run on the UI thread. Complete
            // in the finally block releases it with whatever Cancel, ResultFilePath and Handled
            // hold by then.
            CoreWebView2Deferral adiamento = e.GetDeferral();
            dono.BeginInvoke(new Action(() =>
            {
                try
                {
                    Configuracoes config = App.Atual.Config;
                    string arquivo = e.ResultFilePath;
                    string extensao = Path.GetExtension(arquivo).ToLowerInvariant();

                    if (config.ConfirmarExecutaveis && Executaveis.Contains(extensao))
                    {
                        if (Dialogos.Perguntar(dono, "O arquivo " + Path.GetFileName(arquivo)
                            + " é um programa ou script e pode danificar o computador se vier de uma fonte não confiável. Deseja baixá-lo mesmo assim?",
                            "Download de programa") != DialogResult.Yes)
                        {
                            e.Cancel = true;
                            App.Atual.Anunciar("Download cancelado.", true);
                            return;
                        }
                    }

                    if (config.PerguntarOndeSalvar)
                    {
                        using (SaveFileDialog dialogo = new SaveFileDialog())
                        {
                            dialogo.Title = "Salvar download";
                            dialogo.FileName = Path.GetFileName(arquivo);
                            // The dialog starts in the folder and name WebView2 proposed.
                            dialogo.InitialDirectory = Path.GetDirectoryName(arquivo);
                            if (dialogo.ShowDialog(dono) != DialogResult.OK)
                            {
                                e.Cancel = true;
                                App.Atual.Anunciar("Download cancelado.", true);
                                return;
                            }
                            // The chosen path replaces the proposed one, so the item built below
                            // records the path the user picked.
                            e.ResultFilePath = dialogo.FileName;
                        }
                    }

                    // Handled = true suppresses WebView2's own download UI.
                    e.Handled = true;
                    ItemDownload item = new ItemDownload
                    {
                        Operacao = e.DownloadOperation,
                        Arquivo = e.ResultFilePath,
                        Url = e.DownloadOperation.Uri,
                        Situacao = "Baixando"
                    };
                    Itens.Insert(0, item);

                    var op = e.DownloadOperation;
                    int ultimoAviso = 0;
                    op.BytesReceivedChanged += (a, b) =>
                    {
                        item.Recebidos = Convert.ToInt64(op.BytesReceived);
                        item.Total = Convert.ToInt64(op.TotalBytesToReceive ?? 0);
                        // The byte counts update on every event, but Alterado is raised at most
                        // about once per second, timed with Environment.TickCount.
                        if (Environment.TickCount - ultimoAviso > 1000) { ultimoAviso = Environment.TickCount; Avisar(); }
                    };
                    op.StateChanged += (a, b) =>
                    {
                        switch (op.State)
                        {
                            case CoreWebView2DownloadState.Completed:
                                item.Situacao = "Concluído";
                                item.Recebidos = Convert.ToInt64(op.BytesReceived);
                                App.Atual.Anunciar("Download concluído: " + Path.GetFileName(item.Arquivo) + ". Ctrl+J abre a lista de downloads.", false);
                                break;
                            case CoreWebView2DownloadState.Interrupted:
                                item.Situacao = "Interrompido";
                                App.Atual.Anunciar("Download interrompido: " + Path.GetFileName(item.Arquivo) + ".", false);
                                break;
                            // Any other state, such as a resumed download, goes back to
                            // "Baixando".
                            default:
                                item.Situacao = "Baixando";
                                break;
                        }
                        Avisar();
                    };
                    App.Atual.Anunciar("Download iniciado: " + Path.GetFileName(item.Arquivo) + ".", false);
                    Avisar();
                }
                finally
                {
                    adiamento.Complete();
                }
            }));
        }

        private void Avisar()
        {
            if (Alterado != null) Alterado();
        }

        public void MostrarJanela(JanelaPrincipal dono)
        {
            // Only one downloads window exists at a time; a live one is brought forward instead of
            // opening another.
            if (janela != null && !janela.IsDisposed) { janela.Activate(); return; }
            janela = new JanelaDownloads(this);
            janela.Show(dono);
        }

        public static void Abrir(ItemDownload item)
        {
            try { Process.Start(new ProcessStartInfo(item.Arquivo) { UseShellExecute = true }); }
            catch (Exception erro) { Dialogos.Erro(null, "Não foi possível abrir: " + erro.Message, "WebAccess"); }
        }

        public static void MostrarNaPasta(ItemDownload item)
        {
            // Explorer's /select switch opens the folder with the file highlighted, and the quotes
            // keep paths with spaces intact. Failures are ignored.
            try { Process.Start("explorer.exe", "/select,\"" + item.Arquivo + "\""); }
            catch (Exception) { }
        }
    }
}
