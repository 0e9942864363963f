/*
 * Plain mutable record of one subscription source with no behaviour of its own; its property
 * initializers supply the values a new instance starts with.
 */
using System;

namespace TelriRel.Services
{
    // A subscription source.
    internal class HbSubItem
    {
        public string Guid { get; set; } = "";
        public string Remarks { get; set; } = "";
        public string Url { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public long AddedTime { get; set; }
        /// <summary>
        /// Starts at -1 and the update interval at 1440 until they are assigned.
        /// </summary>
        public long LastUpdated { get; set; } = -1L;
        public bool AutoUpdate { get; set; } = true;        // default-on
        public long UpdateInterval { get; set; } = 1440L;
        public string? PrevProfile { get; set; }
        public string? NextProfile { get; set; }
        public string? Filter { get; set; }
        public bool AllowInsecureUrl { get; set; }
        public string? UserAgent { get; set; }
        public string? RequestHeaders { get; set; }
    }
}
