/*
 * Result of saving desk settings: Saved, or one of four failure kinds.
 */
namespace Melmeza.Shop.Sportello.Services;

public enum DeskSettingsSaveResult
{
    Saved,

    Unreachable,

    Forbidden,

    NotFound,

    Failed,
}
