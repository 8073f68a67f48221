/*
 * Plain records that Newtonsoft.Json fills from the mod store's package listings, plus one cache
 * record that ties a BepInEx plugin GUID to the package matched for it. They hold no logic, and
 * property names follow the JSON keys except where an attribute maps or ignores one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HardAntiCheat
{
    public class ThunderstorePackageV1
    {
        public string uuid4 { get; set; }
        /// <summary>
        /// The JSON key namespace is a C# keyword, so it is mapped onto namespace_name.
        /// </summary>
        [JsonProperty("namespace")]
        public string namespace_name { get; set; }
        public string name { get; set; }
        public string full_name { get; set; }
        public string owner { get; set; }
        /// <summary>
        /// Ignored by Newtonsoft.Json, so it is neither read from nor written to JSON.
        /// </summary>
        [JsonIgnore]
        public string latest { get; set; }
        public bool is_deprecated { get; set; }
        [JsonProperty("is_flagged")]
        public bool is_flagged { get; set; }
        public string date_created { get; set; }
        public string date_updated { get; set; }
        public int downloads { get; set; }
    }

    public class ThunderstorePackageDetail
    {
        public string uuid4 { get; set; }
        [JsonProperty("namespace")]
        public string namespace_name { get; set; }
        public string name { get; set; }
        public string full_name { get; set; }
        public string owner { get; set; }
        [JsonIgnore]
        public string latest { get; set; }
        public bool is_deprecated { get; set; }
        [JsonProperty("is_flagged")]
        public bool is_flagged { get; set; }
        public List<string> dependencies { get; set; }
        public string date_created { get; set; }
        public string date_updated { get; set; }
    }

    public class ThunderstoreModCache
    {
        /// <summary>
        /// Not filled from JSON by these types; the fields are set by whatever code builds the
        /// cache entry.
        /// </summary>
        public string BepInExGUID { get; set; }
        public string ThunderstoreUUID { get; set; }
        public string Namespace { get; set; }
        public string Name { get; set; }
        public bool IsDeprecated { get; set; }
        public bool IsFlagged { get; set; }
        public DateTime LastVerified { get; set; }
        public DateTime FirstSeen { get; set; }
    }

    public class ThunderstoreSearchResponse
    {
        /// <summary>
        /// results holds one page of packages; next and previous are kept as raw strings.
        /// </summary>
        public string next { get; set; }
        public string previous { get; set; }
        public List<ThunderstorePackageV1> results { get; set; }
    }
}
