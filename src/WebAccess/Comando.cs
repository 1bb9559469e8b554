using System;
using System.Windows.Forms;

namespace WebAccess
{
    // Um comando do WebAccess (do menu principal), com as teclas que o acionam.
    internal sealed class Comando
    {
        public string Id;
        public string Texto;                   // texto do menu, com & de acesso
        /// <summary>
        /// "&amp;Abrir..." gives "Abrir".
        /// </summary>
        public string Nome { get { return (Texto ?? "").Replace("&", "").Replace("...", ""); } }
        public Keys[] Teclas;                  // combinações que acionam o comando
        public string TeclaExibida;
        public string Descricao;
        public Action<JanelaPrincipal> Executar;
        public bool Suave;
        public string Categoria;
    }
}
