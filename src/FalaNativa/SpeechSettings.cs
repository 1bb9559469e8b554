namespace FalaNativa
{
    /// <summary>Ajustes da fala nativa, guardados com as configurações do programa.</summary>
    public sealed class SpeechSettings
    {
        public bool Enabled { get; set; }
        /// <summary>Id da voz; vazio é a voz padrão.</summary>
        public string Voice { get; set; } = "";
        /// <summary>Velocidade de -10 a 10.</summary>
        public int Rate { get; set; }
        /// <summary>Tonalidade de -5 a 5.</summary>
        public int Pitch { get; set; }
        public bool EchoWords { get; set; } = true;
        public bool ActivationAsked { get; set; }
    }

    public sealed class SpeechVoice
    {
        public SpeechVoice(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
    }
}
