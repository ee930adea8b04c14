/*
 * Cloud endpoint settings; DataSync uses Url as the REST base address, and every value defaults to
 * empty or zero.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Melmeza.Shop.Sportello.Options
{
  public class CloudOptions
  {
    public string Url { get; set; } = String.Empty;

    public string VersionUrl { get; set; } = String.Empty;

    public string UpdateUrl { get; set; } = String.Empty;
    public TimeSpan UpdateCheckInterval { get; set; } = TimeSpan.Zero;
  }
}
