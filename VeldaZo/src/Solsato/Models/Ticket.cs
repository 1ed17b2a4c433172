/*
 * Holds a name, a description and an Interactive string that defaults to "0".
 */
namespace Solsato.Models
{
    public class Ticket
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Interactive { get; set; } = "0";
    }
}
