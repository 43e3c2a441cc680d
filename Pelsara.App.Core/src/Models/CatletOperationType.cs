/*
 * Catlet operation kinds; anything but create, update, delete, start or stop is Other.
 */
namespace Pelsara.App.Models;

public enum CatletOperationType
{
    Create,
    Update,
    Delete,
    Start,
    Stop,
    Other
}
