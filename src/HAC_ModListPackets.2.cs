using System.Collections.Generic;
using System.IO;
using CodeTalker.Packets;

namespace HardAntiCheat
{
    public class HAC_ModListRequest : BinaryPacketBase
    {
        public override string PacketSignature => "HAC_Request_V6";
        
        public ulong TargetSteamID { get; set; }

        public override byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(TargetSteamID);
                return ms.ToArray();
            }
        }

        public override void Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                TargetSteamID = reader.ReadUInt64();
            }
        }
    }

    public class HAC_ModListResponse : BinaryPacketBase
    {
        public override string PacketSignature => "HAC_Response_V6";
        
        public List<string> ClientModGUIDs { get; set; }
        public List<string> ClientModNames { get; set; }
        public List<string> ClientModVersions { get; set; }

        public override byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                int count = ClientModGUIDs?.Count ?? 0;
                writer.Write(count);
                
                for (int i = 0; i < count; i++)
                {
                    writer.Write(ClientModGUIDs[i] ?? string.Empty);
                    writer.Write(ClientModNames[i] ?? string.Empty);
                    writer.Write(ClientModVersions[i] ?? string.Empty);
                }
                
                return ms.ToArray();
            }
        }

        public override void Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                int count = reader.ReadInt32();
                // Each entry holds three length-prefixed strings, so it takes at least three bytes.
                if (count < 0 || count > (ms.Length - ms.Position) / 3)
                    throw new InvalidDataException("Mod list entry count " + count + " does not fit the packet data.");
                ClientModGUIDs = new List<string>(count);
                ClientModNames = new List<string>(count);
                ClientModVersions = new List<string>(count);
                
                for (int i = 0; i < count; i++)
                {
                    ClientModGUIDs.Add(reader.ReadString());
                    ClientModNames.Add(reader.ReadString());
                    ClientModVersions.Add(reader.ReadString());
                }
            }
        }
    }

    public class HAC_KickMessage : BinaryPacketBase
    {
        public override string PacketSignature => "HAC_Kick_V6";
        public string Reason { get; set; }

        public override byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                writer.Write(Reason ?? string.Empty);
                return ms.ToArray();
            }
        }

        public override void Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var reader = new BinaryReader(ms))
            {
                Reason = reader.ReadString();
            }
        }
    }
}
