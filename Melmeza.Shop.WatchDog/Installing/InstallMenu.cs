namespace Melmeza.Shop.WatchDog.Installing;

/// <summary>
/// Menu interattivo dell'installer sulle scelte del catalogo: selezione delle app (al più una per
/// gruppo esclusivo), codici dispositivo delle app nuove, password di uscita, ripristino,
/// disinstallazione. La fine dell'input vale come uscita.
/// </summary>
public sealed class InstallMenu
{
    private readonly IReadOnlyList<AppChoice> _apps;
    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly bool _exitPasswordSet;
    private readonly Func<string?> _readSecret;

    public InstallMenu(IReadOnlyList<AppChoice> apps, TextReader input, TextWriter output, bool exitPasswordSet, Func<string?> readSecret)
    {
        _apps = apps;
        _input = input;
        _output = output;
        _exitPasswordSet = exitPasswordSet;
        _readSecret = readSecret;
    }

    /// <summary>L'azione scelta; null per uscire senza modifiche.</summary>
    public MenuAction? Run(string root)
    {
        _output.WriteLine($"Radice dell'installazione: {root}");
        for (var i = 0; i < _apps.Count; i++)
        {
            var app = _apps[i];
            _output.WriteLine($"  {i + 1}) {app.Name} ({app.Id})" +
                              (app.Installed ? " [installata]" : "") +
                              (string.IsNullOrWhiteSpace(app.ExclusiveGroup) ? "" : $" [gruppo {app.ExclusiveGroup}]"));
        }

        while (true)
        {
            _output.Write("[I] installa o cambia le app, [R] ripristina un'app, [D] disinstalla, [E] esci: ");
            switch (_input.ReadLine()?.Trim().ToUpperInvariant())
            {
                case null or "E":
                    return null;
                case "I":
                    return AskInstall();
                case "R":
                    if (AskReset() is { } reset)
                        return reset;
                    break;
                case "D":
                    if (string.Equals(Ask("Le app vengono fermate e il WatchDog non parte più all'accesso. Confermi? (s/N): "), "s", StringComparison.OrdinalIgnoreCase))
                        return new MenuAction.Uninstall();
                    break;
                default:
                    _output.WriteLine("Scelta non valida.");
                    break;
            }
        }
    }

    private MenuAction? AskInstall()
    {
        List<AppChoice>? selected;
        while (true)
        {
            var answer = Ask("App da installare (numeri o id separati da virgole; Invio = quelle installate): ");
            if (answer is null)
                return null;
            selected = answer.Length == 0 ? _apps.Where(a => a.Installed).ToList() : Resolve(answer);
            if (selected is null)
                continue;
            if (AppSelection.IsValid(selected.Select(a => (a.Id, a.ExclusiveGroup)).ToList(), out var error))
                break;
            _output.WriteLine(error);
        }

        var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in selected.Where(a => !a.Installed))
        {
            var code = Ask($"Codice dispositivo per {app.Name} (Invio: lo chiede l'app al primo avvio): ");
            if (!string.IsNullOrEmpty(code))
                codes[app.Id] = code;
        }

        _output.Write("Password per chiudere il WatchDog dall'icona (Invio: nessuna modifica" +
                      (_exitPasswordSet ? ", \"-\": toglie quella impostata" : "") + "): ");
        var password = _readSecret();
        string? exitPassword = string.IsNullOrEmpty(password) ? null
            : _exitPasswordSet && password == "-" ? ""
            : password;

        return new MenuAction.Install(selected.Select(a => a.Id).ToList(),
            new InstallSettings { DeviceCodes = codes, ExitPassword = exitPassword });
    }

    private MenuAction? AskReset()
    {
        var installed = _apps.Where(a => a.Installed).ToList();
        if (installed.Count == 0)
        {
            _output.WriteLine("Nessuna app installata da ripristinare.");
            return null;
        }
        var answer = Ask("App da ripristinare (numero o id): ");
        var app = answer is null ? null : Resolve(answer)?.FirstOrDefault(a => a.Installed);
        if (app is null)
            _output.WriteLine("App non installata.");
        return app is null ? null : new MenuAction.Reset(app.Id);
    }

    /// <summary>Voci indicate per numero o per id; null, dopo averlo detto, se una è sconosciuta.</summary>
    private List<AppChoice>? Resolve(string answer)
    {
        var result = new List<AppChoice>();
        foreach (var token in answer.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var app = int.TryParse(token, out var n) && n >= 1 && n <= _apps.Count
                ? _apps[n - 1]
                : _apps.FirstOrDefault(a => string.Equals(a.Id, token, StringComparison.OrdinalIgnoreCase));
            if (app is null)
            {
                _output.WriteLine($"App sconosciuta: {token}");
                return null;
            }
            if (!result.Contains(app))
                result.Add(app);
        }
        return result;
    }

    private string? Ask(string prompt)
    {
        _output.Write(prompt);
        return _input.ReadLine()?.Trim();
    }
}
