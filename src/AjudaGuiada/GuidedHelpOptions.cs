using System;

namespace AjudaGuiada
{
    /// <summary>Ajustes da ajuda guiada, guardados com as configurações do programa.</summary>
    public sealed class GuidedHelpOptions
    {
        public bool Enabled { get; set; }
        /// <summary>A escolha foi feita pela pessoa (e não é só o valor padrão).</summary>
        public bool Initialized { get; set; }
        /// <summary>Quanto o foco precisa ficar parado antes da orientação.</summary>
        public int DelayMilliseconds { get; set; } = 1000;

        /// <summary>Traz a espera para o intervalo aceito, de 100 a 5000 milissegundos.</summary>
        public void Normalize() { DelayMilliseconds = Math.Max(100, Math.Min(5000, DelayMilliseconds)); }
    }
}
