/*
 * Options holder with a single Debug flag, false unless set.
 */
using System.ComponentModel.DataAnnotations;

namespace Melmeza.Shop.Sportello.Options
{
  public class AppOptions
  {
    public bool Debug { get; set; }
  }
}
