using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Speech.Synthesis;
using Melmeza.Business.Services;
using Microsoft.Extensions.Logging;

namespace Melmeza.Shop.Console.Business;

/// <summary>
/// Annunci vocali del server con la prima voce it-IT installata, come nello sportello: WAV per
/// <c>/api/speak</c> oppure lettura sull'uscita audio. Senza voce italiana il WAV è vuoto.
/// </summary>
[SupportedOSPlatform("windows")]
public class SpeechNotifyFactory : INotifyFactory
{
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");
    private readonly object _lock = new();
    private readonly ILogger _logger;

    public SpeechNotifyFactory(ILogger<SpeechNotifyFactory> logger)
    {
        _logger = logger;
    }

    public byte[] GetNotify(string text)
    {
        using var wav = new MemoryStream();
        Say(text, synthesizer => synthesizer.SetOutputToWaveStream(wav));
        return wav.ToArray();
    }

    public void Speak(string text) => Say(text, synthesizer => synthesizer.SetOutputToDefaultAudioDevice());

    /// <summary>Un sintetizzatore per chiamata, una chiamata alla volta (le richieste HTTP arrivano in parallelo).</summary>
    private void Say(string text, Action<SpeechSynthesizer> output)
    {
        lock (_lock)
        {
            using var synthesizer = new SpeechSynthesizer();
            var voice = synthesizer.GetInstalledVoices()
                .FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.Name.Equals(Italian.Name, StringComparison.OrdinalIgnoreCase));
            if (voice is null)
            {
                _logger.LogWarning("Sintesi vocale: nessuna voce it-IT installata, annuncio '{Text}' non generato", text);
                return;
            }

            synthesizer.SelectVoice(voice.VoiceInfo.Name);
            output(synthesizer);
            var prompt = new PromptBuilder(Italian);
            prompt.AppendText(text);
            synthesizer.Speak(prompt);
            // Chiude l'uscita: il WAV viene completato prima della lettura.
            synthesizer.SetOutputToNull();
        }
    }
}
