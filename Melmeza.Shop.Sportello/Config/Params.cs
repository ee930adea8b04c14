/*
 * Root settings object for the application. Save writes the object as indented JSON to the path
 * given to the internal constructor, replacing that file. Nested sections and the service list
 * start as non-null defaults.
 */
using Newtonsoft.Json;
using Melmeza.Cloud.Domain.Shared.WebApi;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melmeza.Shop.Sportello.Config
{
    public class Params
    {
        private string _jsonPath;

        internal Params(string jsonPath)
        {
            _jsonPath = jsonPath;
        }

        /// <summary>
        /// The {code} and {desk} placeholders appear literally in this default text.
        /// </summary>
        public string VoicePattern { get; set; } = "Serviamo il numero {code}, banco {desk}";

        public WindowConfiguration Window { get; set; } = new WindowConfiguration();

        public ParentWindowConfiguration Parent { get; set; } = new ParentWindowConfiguration();

        public DeskConfiguration Desk { get; set; } = new DeskConfiguration();

        public IList<ServiceConfiguration> Services { get; set; } = new List<ServiceConfiguration>();

        public string? Code { get; set; }

        public DeskSettingsConfiguration? Settings { get; set; }

        /// <summary>
        /// Settings wins when present. Otherwise the result is Beep if any service has Beep set:
        /// two services with one beeping give Beep, and an empty list gives None.
        /// </summary>
        public DeskBeepMode CurrentBeepMode()
        {
            if (Settings != null) return Settings.BeepMode;
            return Services.Any(s => s.Beep) ? DeskBeepMode.Beep : DeskBeepMode.None;
        }

        public void Save()
        {
            File.WriteAllText(_jsonPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
