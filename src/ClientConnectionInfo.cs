using System.Collections.Generic;

namespace brarenex.pipe
{
    public class ClientConnectionInfoData
    {
        public int ConnectionId { get; set; }
        public string ConnectionName { get; set; }
    }

    /// <summary>
    /// The names and ids one side of the pipe knows: its own, and the list the server sends.
    /// </summary>
    public class ClientConnectionInfo
    {
        public ClientConnectionInfoData ThisAppData { get; }
        public List<ClientConnectionInfoData> AppDataList { get; } = new List<ClientConnectionInfoData>();

        public ClientConnectionInfo(string name)
        {
            ThisAppData = new ClientConnectionInfoData() { ConnectionName = name };
        }
    }
}
