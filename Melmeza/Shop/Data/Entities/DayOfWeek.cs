/*
 * Flags enum with one bit per member; Tutti sets all seven, giving 127.
 */
namespace Melmeza.Shop.Data.Entities
{
	[Flags]
	public enum DayOfWeek
	{
		Dom = 1,
		Lun = 2,
		Mar = 4,
		Mer = 8,
		Gio = 16,
		Ven = 32,
		Sab = 64,
		Tutti = Dom | Lun | Mar | Mer | Gio | Ven | Sab
	}
}
