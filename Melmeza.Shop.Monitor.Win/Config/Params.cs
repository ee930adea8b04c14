using System.IO;
using Newtonsoft.Json;
using Melmeza.Cloud.Domain.Shared.WebApi;

namespace Melmeza.Shop.Monitor.Win.Config
{
    /// <summary>Impostazioni del monitor in storage\config\settings.json.</summary>
    public class Params
    {
        private readonly string _jsonPath;

        public Params(string jsonPath)
        {
            _jsonPath = jsonPath;
        }

        /// <summary>Codice di associazione mostrato finché il Cloud non associa il monitor.</summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>Null finché il monitor non è associato a un negozio.</summary>
        public MonitorModel? Monitor { get; set; }

        public IList<PlaylistConfig> Playlists { get; set; } = new List<PlaylistConfig>();

        /// <summary>Scrive tutte le proprietà pubbliche come JSON indentato, sostituendo il file.</summary>
        public void Save()
        {
            File.WriteAllText(_jsonPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
