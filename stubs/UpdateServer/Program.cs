// Stand-in for the update and licence server that UpdateManager and the licence prompt ask
// (the real one cannot be had here). Being a licence server's stand-in, it always refuses:
// every request gets {"licensed": false, "error": ...}. It listens on 127.0.0.1 only and prints
// each request's path and form fields. WelneMex reaches it through http_proxy.
// Usage: mono UpdateServer.exe [port]   (default 8080)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UpdateServer
{
    class Program
    {
        const string Refusal = "{\"licensed\": false, \"error\": \"This license is not valid.\"}";

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Update server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Request failed -- " + ex.Message);
                    }
                }
            }
        }

        static void Answer(NetworkStream stream)
        {
            string requestLine = ReadLine(stream);
            int length = 0;
            bool expectContinue = false;
            for (string header = ReadLine(stream); header != ""; header = ReadLine(stream))
            {
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(header.Substring(15).Trim());
                else if (header.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
                    expectContinue = true;
            }
            if (expectContinue)
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");

            var body = new byte[length];
            for (int read = 0; read < length;)
                read += stream.Read(body, read, length - read);

            var parts = requestLine.Split(' ');
            Console.WriteLine(parts[0] + " " + new Uri(new Uri("http://localhost"), parts[1]).PathAndQuery);
            foreach (var field in Encoding.UTF8.GetString(body).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = field.Split('=');
                Console.WriteLine("  " + Decode(pair[0]) + " = " + (pair.Length > 1 ? Decode(pair[1]) : ""));
            }

            Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + Refusal.Length
                + "\r\nConnection: close\r\n\r\n" + Refusal);
        }

        static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
            {
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
