/*
 * Holds a group name, which starts empty, and an isSaved flag.
 */
namespace Solsato.Models
{
    public class VaultGroup
    {
        public bool isSaved { get; set; }
        public string Name { get; set; } = "";
    }
}
