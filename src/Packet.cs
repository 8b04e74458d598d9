/*
 * Serializes a packet to the byte layout sent over the pipe and parses it back in two steps:
 * GetHeader reads the fixed 11-byte header and GetData the section whose length that header
 * carries. Names on the packet become one-byte ids through GetId on the way out, and ids become
 * names through GetName on the way in. Both look in the server's list first and then in the side's
 * own entry. Parsed packets come from the private constructor and are returned only as the header
 * or the data interface.
 */
using System;
using System.Linq;
using System.Text;

namespace brarenex.pipe
{
    /// <summary>
    /// A packet: an 11-byte header (version, receiver id, sender id, type, category, packet id, data length)
    /// and a data section (security, data type, length of DataInfo, DataInfo in UTF-8, Data).
    /// Names are mapped to the 1-byte connection ids through a ClientConnectionInfo.
    /// </summary>
    public class Packet : IPacketHeader, IPacketData
    {
        private int? _dataLength;

        public byte Version { get; private set; } = 1;
        public string IdReceiver { get; set; }
        public string IdSender { get; set; }
        public PacketType PacketType { get; set; }
        public Category Category { get; set; }
        public ushort PacketId { get; set; }
        /// <summary>
        /// Parsed headers report the length read from the wire; built packets compute it, which
        /// equals bytes.Length - 11 in GetBytes: for DataInfo "grüße" (7 UTF-8 bytes) and 4 data
        /// bytes, 4 + 7 + 4 = 15, in a 26-byte packet.
        /// </summary>
        public int DataLength => _dataLength ?? 4 + Encoding.UTF8.GetByteCount(DataInfo ?? "") + (Data?.Length ?? 0);

        public Security Security { get; set; }
        public string DataInfo { get; set; }
        public DataType DataType { get; set; }
        public byte[] Data { get; set; }

        private Packet()
        {
        }

        public Packet(string idReceiver, PacketType packetType, Category category, string dataInfo, DataType dataType, byte[] data)
        {
            IdReceiver = idReceiver;
            PacketType = packetType;
            Category = category;
            DataInfo = dataInfo;
            DataType = dataType;
            Data = data;
        }

        public static byte[] GetBytes(ClientConnectionInfo info, string idReceiver, PacketType packetType, Category category, string dataInfo)
        {
            return new Packet(idReceiver, packetType, category, dataInfo, DataType.String, null).GetBytes(info);
        }

        public byte[] GetBytes(ClientConnectionInfo info)
        {
            var dataInfo = Encoding.UTF8.GetBytes(DataInfo ?? "");
            var data = Data ?? new byte[0];
            // 15 fixed bytes: the 11-byte header, then security, data type and the two-byte
            // DataInfo length.
            var bytes = new byte[15 + dataInfo.Length + data.Length];
            bytes[0] = Version;
            // A null or empty receiver is written as 255; a null sender defaults to this side's
            // own name.
            bytes[1] = string.IsNullOrEmpty(IdReceiver) ? (byte)255 : GetId(info, IdReceiver);
            bytes[2] = GetId(info, IdSender ?? info.ThisAppData.ConnectionName);
            bytes[3] = (byte)PacketType;
            bytes[4] = (byte)Category;
            BitConverter.GetBytes(PacketId).CopyTo(bytes, 5);
            // Length of everything after the header, in BitConverter's machine byte order, which
            // the readers also use to decode it.
            BitConverter.GetBytes(bytes.Length - 11).CopyTo(bytes, 7);
            bytes[11] = (byte)Security;
            bytes[12] = (byte)DataType;
            // The DataInfo length must fit in 16 bits for GetData to find where Data starts.
            BitConverter.GetBytes((ushort)dataInfo.Length).CopyTo(bytes, 13);
            dataInfo.CopyTo(bytes, 15);
            data.CopyTo(bytes, 15 + dataInfo.Length);
            return bytes;
        }

        public static IPacketHeader GetHeader(byte[] headerBytes, ClientConnectionInfo info)
        {
            // Keeps the wire length, since a header-only packet has no DataInfo or Data to compute
            // it from; only the first 11 bytes are read, so a whole packet may be passed.
            return new Packet()
            {
                Version = headerBytes[0],
                IdReceiver = GetName(info, headerBytes[1]),
                IdSender = GetName(info, headerBytes[2]),
                PacketType = (PacketType)headerBytes[3],
                Category = (Category)headerBytes[4],
                PacketId = BitConverter.ToUInt16(headerBytes, 5),
                _dataLength = BitConverter.ToInt32(headerBytes, 7)
            };
        }

        public static IPacketData GetData(byte[] dataBytes)
        {
            // dataBytes starts at the security byte, that is, right after the 11-byte header.
            var dataInfoLength = BitConverter.ToUInt16(dataBytes, 2);
            return new Packet()
            {
                Security = (Security)dataBytes[0],
                DataType = (DataType)dataBytes[1],
                DataInfo = Encoding.UTF8.GetString(dataBytes, 4, dataInfoLength),
                Data = dataBytes.Skip(4 + dataInfoLength).ToArray()
            };
        }

        private static byte GetId(ClientConnectionInfo info, string name)
        {
            // A server list entry wins over the own entry, so a side whose own id is still 0 gets
            // its listed id once the list arrives. An unknown name is parsed as a number, "7"
            // giving 7; a non-numeric one leaves TryParse's 0.
            var entry = info.AppDataList.Append(info.ThisAppData).FirstOrDefault(d => d.ConnectionName == name);
            if (entry != null)
                return (byte)entry.ConnectionId;
            byte.TryParse(name, out var id);
            return id;
        }

        private static string GetName(ClientConnectionInfo info, byte id)
        {
            return info.AppDataList.Append(info.ThisAppData).FirstOrDefault(d => d.ConnectionId == id)?.ConnectionName ?? id.ToString();
        }
    }
}
