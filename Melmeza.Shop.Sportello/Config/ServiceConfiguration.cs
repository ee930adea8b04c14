/*
 * Per-service options keyed by ServiceId, which an initializer must set. Enabled starts true, the
 * other bools start false, and ShowInMaxi starts null.
 */
using System;
using System.Windows;

namespace Melmeza.Shop.Sportello.Config;

public class ServiceConfiguration
{
    public required Guid ServiceId { get; set; }

    public bool Enabled { get; set; } = true;

    public bool Notify { get; set; } = false;

    public bool Beep { get; set; } = false;

    public bool Speak { get; set; } = false;

    public bool NoTicket { get; set; } = false;

    public bool? ShowInMaxi { get; set; }
}
