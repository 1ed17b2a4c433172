/*
 * Pairs an Id with a Data string, both starting empty.
 */
namespace Solsato.Models
{
    public class MetaDataItem
    {
        public string Id { get; set; } = "";
        public string Data { get; set; } = "";
    }
}
