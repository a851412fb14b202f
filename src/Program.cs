namespace PRILEREL
{
    using System;
    using System.IO;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    internal class Program
    {
        private static async Task Main(string[] args)
        {
            // Arguments past the third are ignored; too few gives a red error rather than JSON.
            if (args.Length < 3)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("<<ERROR>> Se requieren exactamente 3 parámetros: <Dirección IP> <Puerto> <Archivo JSON>");
                Console.ResetColor();
                return;
            }

            string ipAddress = args[0];
            string port = args[1];
            string jsonFilePath = args[2];

            string jsonPayload;
            try
            {
                // Any read failure yields success false; the contents are never checked as JSON.
                jsonPayload = File.ReadAllText(jsonFilePath);
            }
            catch (Exception)
            {
                Console.WriteLine("{\"success\":false}");
                return;
            }

            string uriString = $"ws://{ipAddress}:{port}";

            try
            {
                using (var webSocket = new ClientWebSocket())
                {
                    await webSocket.ConnectAsync(new Uri(uriString), CancellationToken.None);

                    if (webSocket.State == WebSocketState.Open)
                    {
                        var bytes = Encoding.UTF8.GetBytes(jsonPayload);
                        var segment = new ArraySegment<byte>(bytes);
                        await webSocket.SendAsync(segment, WebSocketMessageType.Text, true, CancellationToken.None);

                        await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Cierre de conexión solicitado", CancellationToken.None);

                        // Success means the close handshake finished; no server reply is read.
                        Console.WriteLine("{\"success\":true}");
                    }
                    else
                    {
                        Console.WriteLine("{\"success\":false}");
                    }
                }
            }
            catch (Exception)
            {
                // Connect, send and close failures all print the same false result.
                Console.WriteLine("{\"success\":false}");
            }
        }
    }
}
