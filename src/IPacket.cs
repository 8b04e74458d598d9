/*
 * Defines the packet contract: the header that Server reads for routing (receiver name, packet
 * type, category), the data whose DataInfo carries a registration name, and enums for categories,
 * security modes, packet types and data formats.
 */
namespace brarenex.pipe
{
    public interface IPacketHeader
    {
        byte Version { get; }
        string IdReceiver { get; set; }
        string IdSender { get; }
        PacketType PacketType { get; set; }
        Category Category { get; set; }
        ushort PacketId { get; set; }
        int DataLength { get; }
    }

    public enum Category
    {
        Setting,
        /// <summary>
        /// The explicit 1 matches the next implicit value, so Window is 2 and the members after it
        /// continue from there.
        /// </summary>
        Settingmode = 1,
        Window,
        Program,
        License,
        Command,
        CommandDataInfo,
        Transfer,
        Log,
        Error,
        Warning,
        Info
    }

    public interface IPacketData
    {
        Security Security { get; set; }
        string DataInfo { get; set; }
        DataType DataType { get; set; }
        byte[] Data { get; set; }
    }

    public enum Security
    {
        None,
        Compressed,
        Encrypted,
        CompressedEncrypted
    }

    public enum PacketType
    {
        Req,
        Send,
        Ack,
        Res,
        Registration
    }

    public enum DataType
    {
        String,
        Json,
        Xml,
        Byte
    }
}
