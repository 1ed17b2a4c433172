/*
 * Pairs a MenuItemType value, held as Id, with a Title string.
 */
namespace VeldaZo.Models
{
    public class HomeMenuItem
    {
        public MenuItemType Id { get; set; }

        public string Title { get; set; }
    }
}
