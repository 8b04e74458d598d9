/*
 * Demonstrates the pipe server in one process: Main starts a Server and prints its events, then
 * opens one Client per name. Each client registers and runs a background reader that prints every
 * packet and swaps in a new id list whenever an AppData packet arrives. Main waits for the lists,
 * sends one direct and one broadcast packet, and blocks on a shared countdown that the readers
 * decrement. It then tries a duplicate name and stops the server, whose closed pipes end the
 * reader loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace brarenex.pipe.Example
{
    /// <summary>
    /// A host starts the server; one client a name connects and registers; the first sends to the second,
    /// the last to BROADCAST, a second client with the first name is refused; then the host stops.
    /// </summary>
    internal static class Program
    {
        private const string PipeName = "brarenex-example";
        /// <summary>
        /// Readers signal it once per Send packet they receive; Main resets it to the expected
        /// count just before sending.
        /// </summary>
        private static readonly CountdownEvent _delivered = new CountdownEvent(1);

        private static void Main(string[] args)
        {
            var names = args.Length >= 2 ? args : new[] { "alice", "bob" };
            var server = new Server(PipeName);
            server.ConnectionListChange += (sender, list) => Console.WriteLine("server: connected " + string.Join(", ", list.Select(d => d.ConnectionName + " (" + d.ConnectionId + ")")));
            server.PacketReceive += (sender, e) => Console.WriteLine($"server: received {e.Header.PacketType}/{e.Header.Category} from {e.Header.IdSender}, {e.ByteLength} bytes");
            server.PacketSend += (sender, e) => Console.WriteLine($"server: sent {e.Header.PacketType}/{e.Header.Category} to {e.ClientConnectionInfoData.ConnectionName}, {e.ByteLength} bytes");
            server.PipeError += (sender, error) => Console.WriteLine("server: error " + error);
            server.Start();

            var clients = names.Select(name => new Client(name)).ToList();
            // Each list holds one entry per name plus two more, the server's own and BROADCAST, as
            // the tests' expected lists show.
            SpinWait.SpinUntil(() => clients.All(c => c.Info.AppDataList.Count == names.Length + 2), 10000);

            // One packet goes to names[1], and the broadcast reaches every client but its sender,
            // so 1 + (n - 1) = n signals; with two names that is 1 + 1 = 2.
            _delivered.Reset(names.Length);
            clients[0].Send(names[1], "hello " + names[1]);
            clients.Last().Send("BROADCAST", "hello everyone");
            _delivered.Wait(10000);

            // This duplicate is refused and its pipe closed, so its reader ends and Join returns.
            new Client(names[0]).Reader.Join(10000);
            server.Stop();
            clients.ForEach(c => c.Reader.Join(10000));
        }

        private class Client
        {
            private readonly NamedPipeClientStream _pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            public readonly ClientConnectionInfo Info;
            public readonly Thread Reader;

            public Client(string name)
            {
                Info = new ClientConnectionInfo(name);
                _pipe.Connect(5000);
                Reader = new Thread(Read) { IsBackground = true };
                Reader.Start();
                // The empty receiver is written as 255; the sender resolves through the still
                // empty list to this side's own entry, id 0.
                var registration = new Packet("", PacketType.Registration, Category.Setting, name, DataType.String, null);
                Write(registration.GetBytes(Info));
            }

            public void Send(string receiver, string text)
            {
                Write(new Packet(receiver, PacketType.Send, Category.Info, "text", DataType.String, Encoding.UTF8.GetBytes(text)).GetBytes(Info));
            }

            private void Write(byte[] bytes)
            {
                _pipe.Write(bytes, 0, bytes.Length);
            }

            private void Read()
            {
                var reader = new BinaryReader(_pipe);
                byte[] headerBytes;
                // A short read means the pipe closed.
                while ((headerBytes = reader.ReadBytes(11)).Length == 11)
                {
                    // Data is parsed before the header so an AppData list is already in place when
                    // GetHeader maps this packet's ids to names.
                    var data = Packet.GetData(reader.ReadBytes(BitConverter.ToInt32(headerBytes, 7)));
                    var text = Encoding.UTF8.GetString(data.Data);
                    if (data.DataInfo == "AppData")
                    {
                        Info.AppDataList.Clear();
                        Info.AppDataList.AddRange(JsonConvert.DeserializeObject<List<ClientConnectionInfoData>>(text));
                    }
                    var header = Packet.GetHeader(headerBytes, Info);
                    Console.WriteLine($"{Info.ThisAppData.ConnectionName}: {header.PacketType}/{header.Category} from {header.IdSender} to {header.IdReceiver}: {data.DataInfo} {text}");
                    if (header.PacketType == PacketType.Send)
                        _delivered.Signal();
                }
                Console.WriteLine($"{Info.ThisAppData.ConnectionName}: pipe closed");
            }
        }
    }
}
