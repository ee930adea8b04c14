/*
 * Collects the ids touched by a sync, grouped by entity kind. Each list starts empty and cannot be
 * replaced, only filled.
 */
using System.Collections.Generic;


namespace Melmeza.Shop.Business.Impl
{
    public class DataSyncChanges
    {
        public List<Guid> Shops { get; private set; } = [];

        public List<Guid> Services { get; private set; } = [];

        public List<Guid> Desks { get; private set; } = [];

        public List<Guid> Monitors { get; private set; } = [];

        public List<Guid> Totems { get; private set; } = [];

        public List<Guid> Playlists { get; private set; } = [];
    }
}
