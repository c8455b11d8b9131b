using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Stand-in for the maker's update page, which can't be reached here: an HTTP server on 127.0.0.1
// at a free port that answers every GET, a proxied `GET http://host/` too, with the page text it
// was given. Compiled into the tests, not into the library.
sealed class UpdatePage : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly byte[] page;

    public UpdatePage(string text)
    {
        page = Encoding.UTF8.GetBytes(text);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int Port
    {
        get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    bool isGet = reader.ReadLine().StartsWith("GET ");
                    string header;
                    while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                    {
                    }
                    byte[] body = isGet ? page : new byte[0];
                    byte[] head = Encoding.ASCII.GetBytes((isGet ? "HTTP/1.1 200 OK" : "HTTP/1.1 405 Method Not Allowed")
                        + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        listener.Stop();
    }
}
