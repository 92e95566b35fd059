// Stand-in for the game's time web service (http://time-service.example/Date.php), which can't be
// had here: a small server on loopback that answers any GET with the current time in UTC, in
// ISO 8601 and a newline. The game reaches it through http_proxy (see stubs/with-time-service.sh),
// so the request line may hold the full URL.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 18093);
listener.Start();
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            byte[] buffer = new byte[4096];
            string request = string.Empty;
            int read;
            while (!request.Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer)) > 0)
                request += Encoding.ASCII.GetString(buffer, 0, read);
            string body = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length +
                "\r\nConnection: close\r\n\r\n" + body));
        }
    });
}
