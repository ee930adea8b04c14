// Stub: sostituisce il pacchetto shortid (non servito dal registro), con i soli membri usati da
// monitor (002), server (006) e totem (007): genera un codice casuale della lunghezza richiesta.
using System.Security.Cryptography;
using shortid.Configuration;

namespace shortid
{
    public static class ShortId
    {
        private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        private const string Numbers = "0123456789";
        private const string Specials = "-_";

        public static string Generate(GenerationOptions options)
        {
            var chars = Letters + (options.UseNumbers ? Numbers : "") + (options.UseSpecialCharacters ? Specials : "");
            return RandomNumberGenerator.GetString(chars, options.Length);
        }
    }
}

namespace shortid.Configuration
{
    public class GenerationOptions
    {
        public GenerationOptions(bool useNumbers, bool useSpecialCharacters, int length)
        {
            UseNumbers = useNumbers;
            UseSpecialCharacters = useSpecialCharacters;
            Length = length;
        }

        public bool UseNumbers { get; }
        public bool UseSpecialCharacters { get; }
        public int Length { get; }
    }
}
