// Stand-in for the Windows speech engine (System.Speech.Synthesis), a device that Mono lacks.
// It makes no sound: each utterance is written as one line to the file named by the environment
// variable WEBACCESS_FALA (or to standard error when it is not set). It has two voices, and keeps
// the rate, the volume and the voice as they are set.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Speech.Synthesis
{
    public sealed class VoiceInfo
    {
        public string Name { get; internal set; }
        public string Id { get; internal set; }
        public CultureInfo Culture { get; internal set; }
    }

    public sealed class InstalledVoice
    {
        public VoiceInfo VoiceInfo { get; internal set; }
        public bool Enabled { get; set; } = true;
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        static readonly object trava = new object();
        static readonly VoiceInfo[] vozes =
        {
            new VoiceInfo { Name = "Voz feminina (substituta)", Id = "SUBSTITUTA_F_PT_BR", Culture = new CultureInfo("pt-BR") },
            new VoiceInfo { Name = "Voz masculina (substituta)", Id = "SUBSTITUTA_M_PT_BR", Culture = new CultureInfo("pt-BR") }
        };
        int rate, volume = 100;

        public VoiceInfo Voice { get; private set; } = vozes[0];
        public int Rate { get { return rate; } set { if (value < -10 || value > 10) throw new ArgumentOutOfRangeException("value"); rate = value; } }
        public int Volume { get { return volume; } set { if (value < 0 || value > 100) throw new ArgumentOutOfRangeException("value"); volume = value; } }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return vozes.Select(v => new InstalledVoice { VoiceInfo = v }).ToList().AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            var voz = vozes.FirstOrDefault(v => v.Name == name);
            if (voz == null) throw new ArgumentException("Voz não instalada: " + name);
            Voice = voz;
        }

        public void SetOutputToDefaultAudioDevice() { }

        public void SpeakAsync(string textToSpeak) { Registrar(textToSpeak); }

        /// <summary>SSML: the text of the document is spoken; prosody and the like only shape the voice.</summary>
        public void SpeakSsmlAsync(string textToSpeak) { Registrar(XDocument.Parse(textToSpeak).Root.Value); }

        public void SpeakAsyncCancelAll() { }

        void Registrar(string texto)
        {
            string linha = (texto ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (linha.Length == 0) return;
            string arquivo = Environment.GetEnvironmentVariable("WEBACCESS_FALA");
            lock (trava)
            {
                if (string.IsNullOrEmpty(arquivo)) Console.Error.WriteLine(linha);
                else File.AppendAllText(arquivo, linha + Environment.NewLine);
            }
        }

        public void Dispose() { }
    }
}
