using System;
using System.IO.Compression;
using System.Net.Http;
using System.Windows.Forms;

namespace WebAccess {
    // Resultado de uma descrição: o texto e se o modelo de reserva atendeu.
    internal sealed class ResultadoIa {
        /// <summary>
        /// Never null by default, so callers can read the length without a check.
        /// </summary>
        public string Texto = "";
        public bool UsouReserva;
        public bool SemIa;
        public bool Online;
        public TimeSpan Duracao;
        public string Modelo = "";
    }
}
