// Stub: sostituisce NReco.Logging.File (non servito dal registro), con il solo AddFile usato da
// monitor (002), sportello (003) e totem (007) nei loro App.xaml.cs. La scrittura su file passa a
// Serilog.Extensions.Logging.File.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NReco.Logging.File;

public class FileLoggerOptions
{
    /// <summary>Livello minimo scritto su file.</summary>
    public LogLevel MinLevel { get; set; } = LogLevel.Information;
}

public static class FileLoggerExtensions
{
    /// <summary>
    /// Aggiunge il log su file. Dalla sezione data legge "File:Path" (relativo alla cartella del
    /// programma; {Date} diventa la data del giorno) e "File:MinLevel".
    /// </summary>
    public static ILoggingBuilder AddFile(this ILoggingBuilder builder, IConfiguration configuration, Action<FileLoggerOptions>? configure = null)
    {
        var options = new FileLoggerOptions { MinLevel = configuration.GetValue("File:MinLevel", LogLevel.Information) };
        configure?.Invoke(options);
        var path = Path.Combine(AppContext.BaseDirectory, configuration["File:Path"] ?? Path.Combine("storage", "logs", "log-{Date}.txt"));
        return builder.AddFile(path, options.MinLevel);
    }
}
