/*
 * Holds the console's port, shop code and shop name, and writes them as indented JSON to the file
 * path given to the constructor.
 */
using Newtonsoft.Json;
using System.IO;

namespace Melmeza.Shop.Console.Helpers
{
    public class Params
    {
        private string _jsonPath;
        public int Port { get; set; } = 80;

        public string ShopCode { get; set; } = string.Empty;

        public string ShopName { get; set; } = string.Empty;

        public Params(string jsonPath)
        {
            _jsonPath = jsonPath;
        }

        public void Save()
        {
            // By default Newtonsoft serializes only public properties, so the private path is not
            // written into the file.
            var content = JsonConvert.SerializeObject(this, Formatting.Indented);
            // WriteAllText replaces any existing file content.
            File.WriteAllText(_jsonPath, content);
        }

    }
}
