/*
 * Holds an identifier, a required name and four on/off flags, and can produce a separate copy of
 * itself.
 */
using System;

namespace Melmeza.Shop.Sportello
{
    public class ServiceItem
    {
        public required Guid Id { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Speak { get; set; } = true;
        public required string Name { get; set; }
        public bool Notify { get; set; } = false;
        public bool NoTicket { get; set; } = false;

        public ServiceItem Clone()
        {
            // Shallow field copy; with only Guid, bool and string members, changing the copy's
            // properties leaves this instance untouched.
            return (ServiceItem)this.MemberwiseClone();
        }
    }
}
