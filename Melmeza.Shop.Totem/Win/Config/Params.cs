/*
 * Holds the totem's settings (code, printer name, playlists, totem model and serial parameters)
 * and writes them back as indented JSON to the path given at construction.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using Melmeza.Cloud.Domain.Shared.WebApi;

namespace Melmeza.Shop.Totem.Win.Config
{
    public class Params
    {
        #region Private
        private string _jsonPath;
        #endregion

        public string Code { get; set; } = string.Empty;
        public virtual string Printer { get; set; } = string.Empty;
        public IList<PlaylistConfig> Playlists { get; set; } = new List<PlaylistConfig>();

        /// <summary>
        /// Being internal, only this assembly can create instances, and it fixes the file that Save
        /// overwrites.
        /// </summary>
        internal Params(string jsonPath)
        {
            _jsonPath = jsonPath;
        }


        public TotemModel Totem { get; set; }
        public SerialParams Serial { get; set; }

        public void Save()
        {
            // Newtonsoft serializes public members by default, so the private _jsonPath is left
            // out of the file.
            File.WriteAllText(_jsonPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
