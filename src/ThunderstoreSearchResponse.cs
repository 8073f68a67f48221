using System.Collections.Generic;

namespace HardAntiCheat
{
    public class ThunderstoreSearchResponse
    {
        public string next { get; set; }
        
        public string previous { get; set; }
        
        public List<ThunderstorePackageV1> results { get; set; }
    }
}
