using System;
using System.Globalization;
using System.Linq;
using System.Reactive.Subjects;
using System.Text;
using Microsoft.Extensions.Logging;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Shop.Sportello.Config;
using System.Speech.Synthesis;

namespace Melmeza.Shop.Sportello.Service;

/// <summary>
/// Motore di sintesi vocale italiana: se le voci italiane non sono installate sul PC
/// la voce resta disattivata.
/// </summary>
public sealed class SpeechEngine : IDisposable
{
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    private readonly ILogger _logger;
    private SpeechSynthesizer? _synthesizer;
    private readonly object _lock = new object();

    /// <param name="logger">logger su cui riversare gli eventi di sintesi vocale</param>
    public SpeechEngine(ILogger logger)
    {
        _logger = logger;
        SpeechSynthesizer? synthesizer = null;
        try
        {
            synthesizer = new SpeechSynthesizer();
            // Holds all enabled voices. The culture filter is applied next.
            var enabledVoices = synthesizer.GetInstalledVoices()
                .Where(v => v.Enabled)
                .ToList();
            // The first enabled voice whose culture name matches "it-IT", ignoring case, is used.
            var voice = enabledVoices.FirstOrDefault(v => v.VoiceInfo.Culture.Name.Equals(Italian.Name, StringComparison.OrdinalIgnoreCase));
            if (voice is null)
            {
                var available = enabledVoices.Count == 0
                    ? "nessuna"
                    : string.Join(", ", enabledVoices.Select(v => $"{v.VoiceInfo.Name} ({v.VoiceInfo.Culture.Name})"));
                _logger.LogWarning("Sintesi vocale: nessuna voce it-IT installata, la voce è disattivata. Voci disponibili: {Voices}", available);
                // _synthesizer stays null, so Speak does nothing.
                synthesizer.Dispose();
                return;
            }

            synthesizer.SelectVoice(voice.VoiceInfo.Name);
            synthesizer.SetOutputToDefaultAudioDevice();
            synthesizer.Volume = 100;
            synthesizer.Rate = 0;
            // Assigned only after every setting succeeded, so a failure part-way leaves the engine
            // disabled.
            _synthesizer = synthesizer;
            _logger.LogInformation("Sintesi vocale: voce selezionata '{Voice}' ({Culture})", voice.VoiceInfo.Name, voice.VoiceInfo.Culture.Name);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sintesi vocale non disponibile, la voce è disattivata");
            synthesizer?.Dispose();
            _synthesizer = null;
        }
    }

    /// <summary>
    /// Costruisce la frase da pronunciare sostituendo i segnaposto {code} e {desk} del modello:
    /// il primo numero del codice è preceduto da '!' per forzare la lettura in cifre.
    /// </summary>
    public static string BuildSentence(string pattern, TicketModel ticket)
    {
        var codeOut = new StringBuilder();
        var numberStarted = false;
        // "A12" becomes "A!12" and "A07" becomes "A!07". Only the first digit gets '!', so "A12B3"
        // becomes "A!12B3". A null code gives an empty code.
        foreach (var ch in ticket.Code ?? string.Empty)
        {
            if (!numberStarted && ch >= '0' && ch <= '9')
            {
                numberStarted = true;
                codeOut.Append('!');
            }
            codeOut.Append(ch);
        }
        var desk = ticket.DeskName ?? string.Empty;
        // Any casing of "cup" is replaced.
        if (desk.Equals("cup", StringComparison.OrdinalIgnoreCase))
            desk = "Qup";
        // Placeholders are case-sensitive, and every occurrence is replaced.
        return pattern.Replace("{code}", codeOut.ToString()).Replace("{desk}", desk);
    }

    /// <summary>Pronuncia la frase; ignorato se la voce non è disponibile.</summary>
    public void Speak(string sentence)
    {
        // Shares the lock with Dispose so a disposed synthesizer is never used. SpeakAsync queues
        // the prompt and returns, so the lock is held only briefly and calls play in order.
        lock (_lock)
        {
            if (_synthesizer is null)
                return;

            try
            {
                _logger.LogDebug("Sintesi vocale: '{Sentence}'", sentence);
                var prompt = new PromptBuilder(Italian);
                prompt.AppendText(sentence);
                _synthesizer.SpeakAsync(prompt);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Errore della sintesi vocale per '{Sentence}'", sentence);
            }
        }
    }

    /// <summary>Interrompe la pronuncia in corso e rilascia il motore.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_synthesizer is null)
                return;

            try
            {
                // Drop queued prompts before disposing. _synthesizer is cleared even on error, so
                // a second Dispose does nothing.
                _synthesizer.SpeakAsyncCancelAll();
                _synthesizer.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Errore alla chiusura della sintesi vocale");
            }
            _synthesizer = null;
        }
    }
}
