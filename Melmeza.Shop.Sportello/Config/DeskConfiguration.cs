/*
 * Holds the desk's unique id and server URL; Code is obsolete and defaults to empty.
 */
using System;

namespace Melmeza.Shop.Sportello.Config;

public class DeskConfiguration
{
    public Guid? UniqueId { get; set; }

    [Obsolete]
    public string Code { get; set; } = string.Empty;

    public string ServerUrl { get; set; } = string.Empty;
}
