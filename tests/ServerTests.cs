using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace brarenex.pipe.Tests
{
    // One class: xunit runs its tests one after another, and MaxPacketsInBuffer is static.
    public class ServerTests : IDisposable
    {
        private const int Timeout = 20000;
        private readonly string _pipeName = "brx" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Server _server;
        private readonly List<IDisposable> _pipes = new List<IDisposable>();
        private readonly BlockingCollection<string> _lists = new BlockingCollection<string>();
        private readonly BlockingCollection<string> _errors = new BlockingCollection<string>();

        public ServerTests()
        {
            _server = new Server(_pipeName);
            _server.ConnectionListChange += (sender, list) => _lists.Add(Names(list));
            _server.PipeError += (sender, error) => _errors.Add(error);
            _server.Start();
        }

        public void Dispose()
        {
            _pipes.ForEach(p => p.Dispose());
            _server.Stop();
        }

        private static string Names(IEnumerable<ClientConnectionInfoData> list)
        {
            return string.Join(",", list.Select(d => d.ConnectionName + ":" + d.ConnectionId));
        }

        private static string Expect(BlockingCollection<string> queue, Func<string, bool> match)
        {
            while (queue.TryTake(out var item, Timeout))
                if (match(item))
                    return item;
            throw new TimeoutException("nothing matched");
        }

        private string List(params string[] names)
        {
            return _pipeName + ":0,BROADCAST:255" + string.Concat(names.Select(n => "," + n));
        }

        /// <summary>A program on the other end of the pipe: reads every packet into Received, keeps its list up to date.</summary>
        private class Client : IDisposable
        {
            public readonly NamedPipeClientStream Pipe;
            public readonly ClientConnectionInfo Info;
            public readonly BlockingCollection<Tuple<IPacketHeader, IPacketData, byte[]>> Received = new BlockingCollection<Tuple<IPacketHeader, IPacketData, byte[]>>();

            public Client(string pipeName, string name, bool read = true)
            {
                Pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                Pipe.Connect(Timeout);
                Info = new ClientConnectionInfo(name);
                if (read)
                    Task.Run(() => ReadAll());
                Send("", PacketType.Registration, Category.Setting, name);
            }

            public byte[] Send(string receiver, PacketType type, Category category, string dataInfo, byte[] data = null)
            {
                var bytes = new Packet(receiver, type, category, dataInfo, DataType.String, data).GetBytes(Info);
                Pipe.Write(bytes, 0, bytes.Length);
                return bytes;
            }

            public Tuple<IPacketHeader, IPacketData, byte[]> Next()
            {
                Assert.True(Received.TryTake(out var packet, Timeout), "no packet");
                return packet;
            }

            /// <summary>Waits for the list packet with these names.</summary>
            public void ExpectList(string names)
            {
                while (Names(ParseList(Next().Item2)) != names)
                {
                }
            }

            private void ReadAll()
            {
                var header = new byte[11];
                while (ReadExactly(header))
                {
                    var data = new byte[BitConverter.ToInt32(header, 7)];
                    ReadExactly(data);
                    var packet = Tuple.Create(Packet.GetHeader(header, Info), Packet.GetData(data), header.Concat(data).ToArray());
                    if (packet.Item2.DataInfo == "AppData")
                    {
                        Info.AppDataList.Clear();
                        Info.AppDataList.AddRange(ParseList(packet.Item2));
                    }
                    Received.Add(packet);
                }
                Received.Add(null);
            }

            private bool ReadExactly(byte[] buffer)
            {
                for (var offset = 0; offset < buffer.Length;)
                {
                    var read = Pipe.Read(buffer, offset, buffer.Length - offset);
                    if (read == 0)
                        return false;
                    offset += read;
                }
                return true;
            }

            public void Dispose()
            {
                Pipe.Dispose();
            }
        }

        private static List<ClientConnectionInfoData> ParseList(IPacketData data)
        {
            return JsonConvert.DeserializeObject<List<ClientConnectionInfoData>>(Encoding.UTF8.GetString(data.Data));
        }

        private Client Connect(string name, bool read = true)
        {
            var client = new Client(_pipeName, name, read);
            _pipes.Add(client);
            return client;
        }

        private (Client, Client, Client) ThreeClients()
        {
            var clients = new[] { Connect("alice"), Connect("bob"), Connect("carol") };
            foreach (var client in clients)
                client.ExpectList(List("alice:1", "bob:2", "carol:3"));
            return (clients[0], clients[1], clients[2]);
        }

        [Fact]
        public void ClientsRegisterAndEveryOneGetsTheList()
        {
            var sent = new BlockingCollection<string>();
            _server.PacketSend += (sender, args) => sent.Add(args.ClientConnectionInfoData.ConnectionName + " " + args.Header.PacketType + "/" + args.Header.Category);
            var alice = Connect("alice");
            var bob = Connect("bob");

            Expect(_lists, l => l == List("alice:1", "bob:2"));
            alice.ExpectList(List("alice:1", "bob:2"));
            bob.ExpectList(List("alice:1", "bob:2"));
            Expect(sent, s => s == "bob Registration/Setting");
        }

        [Fact]
        public void ADuplicateNameIsRefusedAndItsPipeClosed()
        {
            Connect("alice");
            Expect(_lists, l => l == List("alice:1"));
            var again = Connect("alice");

            var refusal = again.Next();
            Assert.Equal((PacketType.Registration, Category.Error, "client name exist, connect with another name"), (refusal.Item1.PacketType, refusal.Item1.Category, refusal.Item2.DataInfo));
            Assert.Null(again.Next());
            Connect("carol");
            Assert.Equal(List("alice:1", "carol:2"), Expect(_lists, l => l.Contains("carol")));
        }

        [Fact]
        public void APacketForANameReachesThatClientAlone()
        {
            var events = new BlockingCollection<string>();
            _server.PacketReceive += (sender, args) => events.Add("receive " + args.ClientConnectionInfoData.ConnectionName + " " + args.ByteLength);
            _server.PacketSend += (sender, args) => events.Add("send " + args.ClientConnectionInfoData.ConnectionName + " " + args.ByteLength);
            var (alice, bob, carol) = ThreeClients();

            var bytes = alice.Send("bob", PacketType.Send, Category.Command, "hello", new byte[] { 1, 2, 3 });
            Assert.Equal(bytes, bob.Next().Item3);
            Expect(events, e => e == "receive alice " + bytes.Length);
            Expect(events, e => e == "send bob " + bytes.Length);
            alice.Send("carol", PacketType.Send, Category.Command, "marker");
            Assert.Equal("marker", carol.Next().Item2.DataInfo);
        }

        [Fact]
        public void ABroadcastReachesEveryOtherClient()
        {
            var (alice, bob, carol) = ThreeClients();

            var fromAlice = alice.Send("", PacketType.Send, Category.Info, "to all");
            Assert.Equal(fromAlice, bob.Next().Item3);
            Assert.Equal(fromAlice, carol.Next().Item3);
            var fromBob = bob.Send("BROADCAST", PacketType.Send, Category.Info, "to all");
            Assert.Equal(fromBob, alice.Next().Item3);
            Assert.Equal(fromBob, carol.Next().Item3);
            var fromCarol = carol.Send("bob", PacketType.Send, Category.Info, "to bob");
            Assert.Equal(fromCarol, bob.Next().Item3);
        }

        [Fact]
        public void AClosedClientIsDroppedFromTheList()
        {
            var alice = Connect("alice");
            var bob = Connect("bob");
            alice.ExpectList(List("alice:1", "bob:2"));
            Expect(_lists, l => l == List("alice:1", "bob:2"));

            bob.Dispose();
            alice.ExpectList(List("alice:1"));
            Expect(_lists, l => l == List("alice:1"));
        }

        [Fact]
        public void WritesToAClientThatDoesNotReadStopAtTheLimit()
        {
            var max = _server.MaxPacketsInBuffer;
            _server.MaxPacketsInBuffer = 2;
            try
            {
                var alice = Connect("alice");
                Connect("lazy", read: false);
                alice.ExpectList(List("alice:1", "lazy:2"));

                for (var i = 0; i < 6; i++)
                    alice.Send("lazy", PacketType.Send, Category.Transfer, "big", new byte[1 << 20]);
                Assert.StartsWith("lazy", Expect(_errors, e => e.Contains("write buffer is full")));
            }
            finally
            {
                _server.MaxPacketsInBuffer = max;
            }
        }

        [Fact]
        public void StopClosesEveryPipeAndStartWorksAgain()
        {
            new Server(_pipeName + "x").Stop();
            var alice = Connect("alice");
            var bob = Connect("bob");
            bob.ExpectList(List("alice:1", "bob:2"));

            _server.Stop();
            Assert.False(_server.IsEnabled);
            while (alice.Next() != null)
            {
            }
            Assert.Null(bob.Next());
            Assert.Throws<TimeoutException>(() => new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut).Connect(1000));

            _server.Start();
            Connect("carol");
            Expect(_lists, l => l == List("carol:1"));
        }
    }
}
