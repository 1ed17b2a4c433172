/*
 * Menu entries; members take values 0 to 7 in declared order.
 */
namespace VeldaZo.Models
{
    public enum MenuItemType
    {
        Info,
        Daemons,
        Monitor,
        Tickets,
        Vault,
        Servers,
        About,
        Exit
    }
}
