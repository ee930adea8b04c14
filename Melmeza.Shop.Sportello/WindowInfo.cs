/*
 * Holds a window's owning process id and name, its nint id and its title.
 */
namespace Melmeza.Shop.Sportello;

public class WindowInfo
{
    public uint ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public nint WindowId { get; set; }
    public string Title { get; set; } = string.Empty;
}
