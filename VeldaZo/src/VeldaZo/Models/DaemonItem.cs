/*
 * Carries five string properties for one item: Id, Name, Status, Description and Responsive.
 */
namespace VeldaZo.Models
{
    public class DaemonItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        public string Responsive { get; set; }
    }
}
