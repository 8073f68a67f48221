using System;

namespace HardAntiCheat
{
    public class ThunderstoreModCache
    {
        public string BepInExGUID { get; set; }
        public string ThunderstoreUUID { get; set; }
        public string Namespace { get; set; }
        public string Name { get; set; }
        public bool IsDeprecated { get; set; }
        public bool IsFlagged { get; set; }
        public DateTime LastVerified { get; set; }
        public DateTime FirstSeen { get; set; }
    }
}
