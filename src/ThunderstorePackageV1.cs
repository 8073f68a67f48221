using Newtonsoft.Json;

namespace HardAntiCheat
{
    public class ThunderstorePackageV1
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
        
        public string date_created { get; set; }
        
        public string date_updated { get; set; }

        public int downloads { get; set; }
    }
}
