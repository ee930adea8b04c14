/*
 * Plain record of one configured playlist: its name, identifier and optional last change time.
 */
using System;

namespace Melmeza.Shop.Totem.Win.Config
{
    public class PlaylistConfig
    {
        public string Name { get; set; } = string.Empty;
        public Guid Id { get; set; }
        public DateTime? LastChange { get; set; }
    }
}
