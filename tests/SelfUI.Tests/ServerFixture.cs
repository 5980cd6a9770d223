/*
 * Creates the single ApiServer that every test class in the "server" collection uses. It copies
 * devices.json from the test output's data folder into a temp folder named after the port, so the
 * server starts each run from the same device list. It then empties LocalDBHandler's folder of
 * device.json and records.json, and it stops the server on Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SelfUI.Handlers;
using SelfUI.Server;
using Xunit;

namespace SelfUI.Tests
{
    /// <summary>Starts the server stand-in on a free loopback port and points ApiHandler at it.</summary>
    public class ServerFixture : IDisposable
    {
        public ApiServer Server { get; }
        public string Address { get; }

        public ServerFixture()
        {
            // Port 0 asks the OS for any free port. The probe is stopped right away so the
            // ApiServer can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Address = $"http://127.0.0.1:{port}/api/";
            // CreateDirectory returns the existing folder if one is already there, so a folder
            // left over from a run on the same port is reused.
            string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selfui-server-" + port)).FullName;
            // Overwriting replaces any left-over copy with the fresh devices.json.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "devices.json"), Path.Combine(data, "devices.json"), true);
            Server = new ApiServer(Address, data);
            Server.Start();
            // BaseAddress is static, so every ApiHandler and LocalDBHandler call in the run goes
            // to this server.
            ApiHandler.BaseAddress = Address;

            // LocalDBHandler's store starts empty: no saved device, no pending records.
            string local = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI")).FullName;
            // File.Delete does nothing when the file is absent, and the folder was just created,
            // so a clean machine does not throw.
            File.Delete(Path.Combine(local, "device.json"));
            File.Delete(Path.Combine(local, "records.json"));
        }

        public void Dispose() => Server.Stop();
    }

    /// <summary>
    /// Ties the name "server" to ServerFixture: xUnit creates one instance before the first test of
    /// the collection and disposes it after the last.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
