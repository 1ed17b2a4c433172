/*
 * Plain data holder for one monitored entry, with only string fields.
 */
using System;

namespace VeldaZo.Models
{
    public class MonitorItem
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string LastUpdate { get; set; }
        public string Info { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public string Members { get; set; }
        /// <summary>
        /// Name alone defaults to empty; the other properties stay null until set.
        /// </summary>
        public string Name { get; set; } = "";
    }
}
