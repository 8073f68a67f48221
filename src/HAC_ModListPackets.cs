/*
 * Defines the three binary messages of the mod-list check: a request naming a target Steam ID with
 * a challenge nonce, a response that echoes the nonce with the client's mods, and a kick message
 * carrying a reason. Each type writes its fields with BinaryWriter in a fixed order and reads them
 * back in that same order, with length-prefixed strings, so Serialize and Deserialize must change
 * together. The signature strings tell CodeTalker which packet type it has, so both sides must use
 * the same values.
 */
using CodeTalker.Packets;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HardAntiCheat
{
    public class HAC_ModListRequest : BinaryPacketBase
    {
        public override string PacketSignature => "HAC_Request_V7";
        public ulong TargetSteamID { get; set; }
        public ulong ChallengeNonce { get; set; }

        public override byte[] Serialize()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                // Fixed 16-byte layout: two 8-byte unsigned integers, the target first and then
                // the nonce.
                writer.Write(TargetSteamID);
                writer.Write(ChallengeNonce);
                return ms.ToArray();
            }
        }

        public override void Deserialize(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                TargetSteamID = reader.ReadUInt64();
                ChallengeNonce = reader.ReadUInt64();
            }
        }
    }

    public class HAC_ModListResponse : BinaryPacketBase
    {
        public override string PacketSignature => "HAC_Response_V7";
        public ulong ChallengeNonce { get; set; }
        public List<string> ClientModGUIDs { get; set; }
        public List<string> ClientModNames { get; set; }
        public List<string> ClientModVersions { get; set; }

        public override byte[] Serialize()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(ChallengeNonce);
                // The count comes from ClientModGUIDs alone, so ClientModNames and
                // ClientModVersions must hold at least as many entries or indexing throws; a null
                // GUID list sends zero entries.
                int count = ClientModGUIDs?.Count ?? 0;
                writer.Write(count);
                for (int i = 0; i < count; i++)
                {
                    // Null strings are written as empty strings, so they come back empty, not
                    // null.
                    writer.Write(ClientModGUIDs[i] ?? string.Empty);
                    writer.Write(ClientModNames[i] ?? string.Empty);
                    writer.Write(ClientModVersions[i] ?? string.Empty);
                }
                return ms.ToArray();
            }
        }

        public override void Deserialize(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                ChallengeNonce = reader.ReadUInt64();
                int count = reader.ReadInt32();
                // Each entry holds three strings, and each string takes at least one length byte.
                if (count < 0 || count > (ms.Length - ms.Position) / 3)
                    throw new InvalidDataException($"Mod list count {count} does not fit the packet.");
                // The lists are pre-sized only after the check above. Example: with 30 bytes left
                // after the count, at most 10 entries are accepted.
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
        public override string PacketSignature => "HAC_Kick_V7";
        public string Reason { get; set; }

        public override byte[] Serialize()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                // A null reason is sent as an empty string.
                writer.Write(Reason ?? string.Empty);
                return ms.ToArray();
            }
        }

        public override void Deserialize(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                Reason = reader.ReadString();
            }
        }
    }
}
