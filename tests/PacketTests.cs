/*
 * Checks that bytes Packet writes on one side read back on the other, using lists built by Info
 * with fixed ids for hub, BROADCAST, alice and bob. Writer and reader use different own names, as
 * the two ends of a pipe would.
 */
using System.Linq;
using Xunit;

namespace brarenex.pipe.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// The own name gets id 0 through ThisAppData, but a list entry with the same name is found
        /// first, so Info("alice") writes alice as 1.
        /// </summary>
        private static ClientConnectionInfo Info(string name, bool withBroadcast = true)
        {
            var info = new ClientConnectionInfo(name);
            info.AppDataList.Add(new ClientConnectionInfoData() { ConnectionName = "hub", ConnectionId = 0 });
            if (withBroadcast)
                info.AppDataList.Add(new ClientConnectionInfoData() { ConnectionName = "BROADCAST", ConnectionId = 255 });
            info.AppDataList.Add(new ClientConnectionInfoData() { ConnectionName = "alice", ConnectionId = 1 });
            info.AppDataList.Add(new ClientConnectionInfoData() { ConnectionName = "bob", ConnectionId = 2 });
            return info;
        }

        [Fact]
        public void PacketForANameReadsBackOnTheOtherSide()
        {
            var data = new byte[] { 1, 2, 3, 250 };
            var bytes = new Packet("bob", PacketType.Send, Category.Command, "grüße", DataType.Byte, data) { PacketId = 513 }.GetBytes(Info("alice"));

            var header = Packet.GetHeader(bytes.Take(11).ToArray(), Info("bob"));
            var packData = Packet.GetData(bytes.Skip(11).ToArray());

            // Version 1, receiver bob as 2, and sender alice as 1 from the writer's list rather
            // than its own entry.
            Assert.Equal(new byte[] { 1, 2, 1 }, bytes.Take(3));
            Assert.Equal(("bob", "alice", PacketType.Send, Category.Command, (ushort)513), (header.IdReceiver, header.IdSender, header.PacketType, header.Category, header.PacketId));
            Assert.Equal(bytes.Length, header.DataLength + 11);
            Assert.Equal(("grüße", DataType.Byte), (packData.DataInfo, packData.DataType));
            Assert.Equal(data, packData.Data);
        }

        [Fact]
        public void EmptyReceiverIsBroadcastAndUnknownIdsStayNumbers()
        {
            // Sender "7" is in no list, so GetId parses it as the number 7.
            var bytes = new Packet("", PacketType.Send, Category.Info, "x", DataType.String, null) { IdSender = "7" }.GetBytes(Info("alice"));

            Assert.Equal(new byte[] { 255, 7 }, bytes.Skip(1).Take(2));
            Assert.Equal("BROADCAST", Packet.GetHeader(bytes, Info("bob")).IdReceiver);
            // Without a BROADCAST entry, GetName falls back to the decimal ids.
            var header = Packet.GetHeader(bytes, Info("bob", withBroadcast: false));
            Assert.Equal(("255", "7"), (header.IdReceiver, header.IdSender));
        }

        [Fact]
        public void StaticGetBytesBuildsAStringPacketWithoutData()
        {
            // The hub writes as sender, resolving to 0, and the data section carries only the
            // DataInfo text.
            var bytes = Packet.GetBytes(Info("hub"), "alice", PacketType.Registration, Category.Error, "client name exist, connect with another name");

            var header = Packet.GetHeader(bytes.Take(11).ToArray(), Info("alice"));
            var packData = Packet.GetData(bytes.Skip(11).ToArray());
            Assert.Equal(("alice", "hub", PacketType.Registration, Category.Error), (header.IdReceiver, header.IdSender, header.PacketType, header.Category));
            Assert.Equal(("client name exist, connect with another name", DataType.String), (packData.DataInfo, packData.DataType));
            Assert.Empty(packData.Data);
        }
    }
}
