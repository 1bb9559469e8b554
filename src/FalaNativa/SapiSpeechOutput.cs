using System;
using System.Linq;
using System.Security;
using System.Speech.Synthesis;

namespace FalaNativa
{
    /// <summary>A voz do sistema (System.Speech), criada na primeira fala.</summary>
    public sealed class SapiSpeechOutput : IDisposable
    {
        private SpeechSynthesizer synthesizer;

        private SpeechSynthesizer Synthesizer
        {
            get
            {
                if (synthesizer == null) { synthesizer = new SpeechSynthesizer(); synthesizer.SetOutputToDefaultAudioDevice(); }
                return synthesizer;
            }
        }

        public SpeechVoice[] Voices()
        {
            return Synthesizer.GetInstalledVoices().Where(v => v.Enabled).Select(v => new SpeechVoice(v.VoiceInfo.Id, v.VoiceInfo.Name)).ToArray();
        }

        /// <summary>Fala com a voz (id; vazio é a padrão), a velocidade (-10 a 10) e a tonalidade (-5 a 5). Falso se a voz não pôde ser usada.</summary>
        public bool Speak(string text, string voice, int rate, int pitch, bool interrupt)
        {
            try
            {
                var s = Synthesizer;
                if (interrupt) s.SpeakAsyncCancelAll();
                if (!string.IsNullOrEmpty(voice) && s.Voice.Id != voice)
                {
                    var chosen = Voices().FirstOrDefault(v => v.Id == voice);
                    if (chosen == null) return false;
                    s.SelectVoice(chosen.Name);
                }
                s.Rate = Math.Max(-10, Math.Min(10, rate));
                // The pitch goes in SSML prosody, ten percent a step: 2 gives "+20%".
                int percent = Math.Max(-5, Math.Min(5, pitch)) * 10;
                s.SpeakSsmlAsync("<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"pt-BR\"><prosody pitch=\""
                    + (percent >= 0 ? "+" : "") + percent + "%\">" + SecurityElement.Escape(text ?? "") + "</prosody></speak>");
                return true;
            }
            catch (Exception) { return false; }
        }

        public void Stop()
        {
            try { if (synthesizer != null) synthesizer.SpeakAsyncCancelAll(); } catch (Exception) { }
        }

        /// <summary>Descarta a voz; a próxima fala cria outra com a voz escolhida.</summary>
        public void Reset()
        {
            if (synthesizer == null) return;
            try { synthesizer.Dispose(); } catch (Exception) { }
            synthesizer = null;
        }

        public void Dispose() { Reset(); }
    }
}
