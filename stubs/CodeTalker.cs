// Stand-in for CodeTalker, the library that carries the plug-in's own packets between the host and
// its clients over Steam. A sent packet is serialized and kept in Outbox with its target; the host's
// part hands an incoming packet from a given Steam ID to the listeners of its signature, which get a
// fresh packet deserialized from the bytes.
using System;
using System.Collections.Generic;
using CodeTalker.Packets;

namespace CodeTalker.Packets
{
    public abstract class BinaryPacketBase
    {
        public abstract string PacketSignature { get; }
        public abstract byte[] Serialize();
        public abstract void Deserialize(byte[] data);
    }
}

namespace CodeTalker.Networking
{
    public class PacketHeader
    {
        public PacketHeader(ulong senderId)
        {
            SenderID = senderId;
        }

        public ulong SenderID { get; }
    }

    public delegate void BinaryPacketListener(PacketHeader header, BinaryPacketBase packet);

    public class SentPacket
    {
        // 0 when the packet went to every peer.
        public ulong TargetSteamID { get; internal set; }
        public string Signature { get; internal set; }
        public byte[] Data { get; internal set; }

        public T Read<T>() where T : BinaryPacketBase, new()
        {
            var packet = new T();
            packet.Deserialize(Data);
            return packet;
        }
    }

    public static class CodeTalkerNetwork
    {
        private static readonly Dictionary<string, (Func<BinaryPacketBase> Create, List<BinaryPacketListener> Listeners)> registry =
            new Dictionary<string, (Func<BinaryPacketBase>, List<BinaryPacketListener>)>();

        public static List<SentPacket> Outbox { get; } = new List<SentPacket>();

        public static void RegisterBinaryListener<T>(BinaryPacketListener listener) where T : BinaryPacketBase, new()
        {
            string signature = new T().PacketSignature;
            if (!registry.TryGetValue(signature, out var entry))
                registry[signature] = entry = (() => new T(), new List<BinaryPacketListener>());
            entry.Listeners.Add(listener);
        }

        // To the peer that owns the player object.
        public static void SendNetworkPacket(Player player, BinaryPacketBase packet)
        {
            ulong.TryParse(player._steamID, out ulong target);
            Send(target, packet);
        }

        // To every peer.
        public static void SendNetworkPacket(BinaryPacketBase packet) => Send(0, packet);

        private static void Send(ulong target, BinaryPacketBase packet)
        {
            Outbox.Add(new SentPacket { TargetSteamID = target, Signature = packet.PacketSignature, Data = packet.Serialize() });
        }

        // The host's part: a packet arrives from the given Steam ID.
        public static void Deliver(ulong senderSteamId, BinaryPacketBase packet)
        {
            if (!registry.TryGetValue(packet.PacketSignature, out var entry))
                return;
            byte[] data = packet.Serialize();
            foreach (BinaryPacketListener listener in entry.Listeners.ToArray())
            {
                BinaryPacketBase received = entry.Create();
                received.Deserialize(data);
                listener(new PacketHeader(senderSteamId), received);
            }
        }
    }
}
