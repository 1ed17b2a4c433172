/*
 * Holds one vault entry with name, web, login, password and notes strings, all starting empty,
 * plus isSaved and isEdit flags. Group defaults to "Private".
 */
namespace Solsato.Models
{
    public class VaultPassword
    {
        public bool isSaved { get; set; }
        public bool isEdit { get; set; }
        public string Group { get; set; } = "Private";
        public string Name { get; set; } = "";
        public string Web { get; set; } = "";
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        public string Notes { get; set; } = "";
    }
}
