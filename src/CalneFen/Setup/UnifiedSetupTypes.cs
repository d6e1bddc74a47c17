/*
 * Plain mutable records hold the installed setup state: one current-state object carries the
 * version, build, environment, trust and maintenance counters, and a map of component states, each
 * with its own version, package hash and file map.
 */
using System.Collections.Generic;

namespace CalneFen.Setup
{
    internal sealed class UnifiedCurrentState
    {
        public string environment { get; set; }
        public int schema { get; set; }
        public string version { get; set; }
        public string gameBuild { get; set; }
        public string previousVersion { get; set; }
        public string activatedUtc { get; set; }
        public int trustedKeyEpoch { get; set; }
        public int highestTrustedReleaseSequence { get; set; }
        public int maintenanceEpoch { get; set; }
        /// <summary>
        /// This starts null, because nothing here creates the dictionary.
        /// </summary>
        public Dictionary<string, UnifiedComponentState> components { get; set; }
    }

    internal sealed class UnifiedComponentState
    {
        public string version { get; set; }
        public string packageSha256 { get; set; }
        public Dictionary<string, string> files { get; set; }
    }
}
