/*
 * Tests a command-line tool that sends a JSON file's contents to a WebSocket server. Each test
 * starts the built assembly with dotnet and compares its trimmed standard output. For the network
 * cases, a free loopback port is picked and an in-process HttpListener is started on it. That
 * listener accepts one message, then either completes the close handshake or aborts the response,
 * so a test can check that only a proper close yields success. A shared temporary JSON file is
 * written once in the static constructor.
 */
namespace PRILEREL.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class ProgramTests
    {
        /// <summary>
        /// Created once and shared by every test; it holds non-ASCII text, so the byte-for-byte
        /// comparison also covers UTF-8 encoding.
        /// </summary>
        private static readonly string Json = Path.GetTempFileName();

        static ProgramTests()
        {
            File.WriteAllText(Json, "{\"nombre\":\"año\",\"valores\":[1,2,3]}");
        }

        // Runs the built tool as its callers do, as its own process.
        private static string Run(params string[] args)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "PRILEREL.dll");
            // Prepend puts the assembly path first so the tool receives the caller's arguments
            // unchanged; ReadToEnd returns once the process closes its output.
            using (var process = Process.Start(new ProcessStartInfo("dotnet", args.Prepend(dll)) { RedirectStandardOutput = true }))
            {
                return process.StandardOutput.ReadToEnd().Trim();
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; it is released before returning, so it is
            // only likely still free when reused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Takes one message; then answers the close, or drops the connection.
        private static async Task<string> Serve(int port, bool answerClose)
        {
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var context = await listener.GetContextAsync();
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                // A single ReceiveAsync into 64 KiB means the whole file must arrive in one
                // receive.
                var buffer = new ArraySegment<byte>(new byte[65536]);
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (answerClose)
                {
                    // Waits for the client's close frame before replying to it.
                    await socket.ReceiveAsync(new byte[16], CancellationToken.None);
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
                else
                {
                    // Drops the connection without sending any close frame.
                    context.Response.Abort();
                }

                // Checked only after closing or dropping, so a failure surfaces when the test
                // awaits the server task.
                Assert.True(result.MessageType == WebSocketMessageType.Text && result.EndOfMessage);
                return Encoding.UTF8.GetString(buffer.Array, 0, result.Count);
            }
        }

        [Fact]
        public async Task SendsTheFileAsOneTextMessage()
        {
            int port = FreePort();
            // Not awaited yet; the listener is started before its first await, so it is listening
            // before Run launches the client.
            var server = Serve(port, true);

            Assert.Equal("{\"success\":true}", Run("127.0.0.1", port.ToString(), Json));
            Assert.Equal(File.ReadAllText(Json), await server);
        }

        [Fact]
        public void FewerThanThreeArgumentsPrintUsageAndNoJson()
        {
            string output = Run("127.0.0.1", "8080");

            Assert.StartsWith("<<ERROR>>", output);
            Assert.DoesNotContain("success", output);
        }

        [Fact]
        public void FailuresAreReportedAsJson()
        {
            // The first call names a missing file; the second targets a port with no listener.
            Assert.Equal("{\"success\":false}", Run("127.0.0.1", "8080", Json + ".no"));
            Assert.Equal("{\"success\":false}", Run("127.0.0.1", FreePort().ToString(), Json));
        }

        [Fact]
        public async Task DroppedConnectionInsteadOfCloseIsAFailure()
        {
            int port = FreePort();
            var server = Serve(port, false);

            Assert.Equal("{\"success\":false}", Run("127.0.0.1", port.ToString(), Json));
            // Awaiting runs the server's assertion and disposes the listener.
            await server;
        }
    }
}
