/*
 * Holds one asset entry as settable properties with defaults: empty strings, LastUpdated -1,
 * Locked false, AddedTime 0.
 */
using System;

namespace TelriRel.Services
{
    internal class HbAssetEntry
    {
        public string Remarks { get; set; } = "";
        public string Url { get; set; } = "";
        public long LastUpdated { get; set; } = -1;
        public bool? Locked { get; set; } = false;
        public string Guid { get; set; } = "";
        public long AddedTime { get; set; } = 0;
    }
}
