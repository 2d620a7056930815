/*
 * Extension helpers that list a BepInEx config file's distinct section names in sorted order and
 * fetch every entry in one section.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ModConfigManager
{
    public static class ConfigExtensions
    {
        /// <summary>
        /// The HashSet drops repeated section names before they are sorted.
        /// </summary>
        public static List<string> GetConfigSections(this ConfigFile config) => 
            new List<string>(new HashSet<string>(config.Keys.Select(k => k.Section)).OrderBy(s => s));

        /// <summary>
        /// Section matching is exact and case-sensitive, and an unknown section gives an empty
        /// list.
        /// </summary>
        public static List<ConfigEntryBase> GetConfigEntriesInSection(this ConfigFile config, string section) => 
            new List<ConfigEntryBase>(config.Keys.Where(k => k.Section == section).Select(k => config[k]));
    }
}
