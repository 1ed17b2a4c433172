/*
 * Describes one named, typed variable with its data, a required flag and a MetaDataItem list.
 * Strings start empty and the list starts non-null.
 */
using System.Collections.Generic;

namespace Solsato.Models
{
    public class TicketVariable
    {
        public bool bRequired { get; set; }
        public string Id { get; set; } = "";
        public string varName { get; set; } = "";
        public string varType { get; set; } = "";
        public string varData { get; set; } = "";
        public List<MetaDataItem> metaData { get; set; } = new List<MetaDataItem>();
    }
}
