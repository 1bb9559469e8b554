/*
 * Dialog that tidies the app's bookmark tree. It first copies favoritos.json to
 * favoritos-copia.json, then removes links whose normalized address was already seen and deletes
 * folders left empty. Finally it saves and announces both counts. The bar is walked before the
 * other bookmarks, so the link kept is the first one met in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WebAccess
{
    /// <summary>
    /// Organiza os favoritos (os importados já chegam à barra e a Outros favoritos pelo Importador):
    /// tira os repetidos pelo endereço e apaga as pastas vazias, guardando antes uma cópia.
    /// </summary>
    internal sealed class JanelaAssistenteFavoritos : FormularioBase
    {
        private readonly CheckBox repetidos = new CheckBox { Text = "Remover os favoritos &repetidos (mesmo endereço)", Checked = true, AutoSize = true };
        private readonly CheckBox vazias = new CheckBox { Text = "Apagar as pastas &vazias", Checked = true, AutoSize = true };

        public JanelaAssistenteFavoritos()
        {
            Text = "Organizar favoritos";
            ClientSize = new Size(520, 200);
            var miolo = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14) };
            miolo.Controls.Add(new Label { Text = "Antes de organizar, uma cópia dos favoritos é guardada na pasta de dados (favoritos-copia.json).", AutoSize = true, MaximumSize = new Size(480, 0) });
            miolo.Controls.Add(repetidos);
            miolo.Controls.Add(vazias);
            Button organizar = Botao("&Organizar"); organizar.Tag = "primaria";
            Button cancelar = Botao("Cancelar"); cancelar.DialogResult = DialogResult.Cancel;
            Controls.Add(miolo);
            Controls.Add(Rodape(organizar, cancelar));
            AcceptButton = organizar;
            CancelButton = cancelar;
            organizar.Click += (a, b) =>
            {
                var dados = App.Atual.Dados;
                string arquivo = Pastas.Arquivo("favoritos.json");
                // The backup is made only if the file exists, overwrites any earlier copy, and is
                // taken before any change.
                if (File.Exists(arquivo)) File.Copy(arquivo, Pastas.Arquivo("favoritos-copia.json"), true);
                var (removidos, apagadas) = Organizar(dados.Favoritos, repetidos.Checked, vazias.Checked);
                dados.SalvarFavoritos();
                App.Atual.Anunciar("Favoritos organizados: " + removidos + " repetidos removidos e " + apagadas + " pastas vazias apagadas.", true);
                DialogResult = DialogResult.OK;
            };
        }

        /// <summary>Tira os links repetidos (fica o primeiro) e as pastas vazias; devolve quantos de cada.</summary>
        public static (int, int) Organizar(ArvoreFavoritos arvore, bool repetidos, bool vazias)
        {
            // One set serves both roots, so a link in Outros that repeats one in the bar is
            // removed from Outros.
            var vistos = new HashSet<string>();
            int removidos = 0, apagadas = 0;
            foreach (var raiz in new[] { arvore.Barra, arvore.Outros })
                Limpar(raiz, vistos, repetidos, vazias, ref removidos, ref apagadas);
            return (removidos, apagadas);
        }

        /// <summary>
        /// Loops over a snapshot so items can be removed meanwhile. Subfolders are cleaned first,
        /// so a folder emptied by duplicate removal is itself deleted. Example: a bar with link A
        /// and folder F holding only A loses F's A and then F; removidos 1, apagadas 1. Addresses
        /// enter vistos even when repetidos is off.
        /// </summary>
        private static void Limpar(Favorito pasta, HashSet<string> vistos, bool repetidos, bool vazias, ref int removidos, ref int apagadas)
        {
            foreach (var f in pasta.Itens.ToList())
            {
                if (f.Pasta)
                {
                    Limpar(f, vistos, repetidos, vazias, ref removidos, ref apagadas);
                    if (vazias && f.Itens.Count == 0) { pasta.Itens.Remove(f); apagadas++; }
                }
                else if (!vistos.Add(DadosNavegacao.NormalizarEndereco(f.Url)) && repetidos) { pasta.Itens.Remove(f); removidos++; }
            }
        }
    }
}
