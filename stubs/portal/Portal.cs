// Stand-in for the community portal simportal.example, which can't be had here. Not the real portal.
// It listens as an HTTP proxy on a loopback port (the companion reaches it through http_proxy), answers
// CONNECT simportal.example:443 as that host itself, over TLS with the certificate simportal.pfx (its
// public half simportal.crt must be trusted), serves the files of the folder given at its start, and takes
// chat photos sent with a token into <folder>/chat. It stands for a licence server too, so a licence code
// is always refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Portal
{
    internal static class Program
    {
        private static string root;
        private static X509Certificate2 certificate;

        // Portal.exe PORT FOLDER
        private static void Main(string[] args)
        {
            root = Path.GetFullPath(args[1]);
            certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "simportal.pfx"), "");
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Portal stand-in on 127.0.0.1:" + args[0] + ", serving " + root);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(delegate { Handle(client); });
            }
        }

        private static void Handle(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                Serve(stream);
            }
        }

        // One request; a CONNECT is answered by a TLS tunnel that carries the next one
        private static void Serve(Stream stream)
        {
            string[] request = ReadLine(stream).Split(' ');
            int length = 0;
            for (string header = ReadLine(stream); header.Length > 0; header = ReadLine(stream))
            {
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header.Substring(15).Trim());
            }
            byte[] body = new byte[length];
            for (int read = 0, n = 1; read < length && n > 0; read += n) n = stream.Read(body, read, length - read);

            if (request[0] == "CONNECT")
            {
                Console.WriteLine(request[0] + " " + request[1] + " -> 200");
                byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                stream.Write(established, 0, established.Length);
                using (SslStream tls = new SslStream(stream))
                {
                    tls.AuthenticateAsServer(certificate);
                    Serve(tls);
                }
                return;
            }

            int status = 200;
            string note = "";
            byte[] content;
            string path = new Uri(new Uri("http://simportal.example"), request[1]).AbsolutePath;
            string file = Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/'));
            if (request[0] == "POST" && path == "/api.php")
            {
                note = Api(Encoding.UTF8.GetString(body));
                content = Encoding.UTF8.GetBytes(note);
            }
            else if (File.Exists(file))
            {
                content = File.ReadAllBytes(file);
            }
            else
            {
                status = 404;
                content = Encoding.UTF8.GetBytes("not found");
            }
            Console.WriteLine(request[0] + " " + request[1] + " -> " + status + " " + note);

            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
        }

        // {"action":"chat_photo", "token" or "license_code", "image_b64"}
        private static string Api(string json)
        {
            Dictionary<string, object> req = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(json);
            object action, token, image;
            req.TryGetValue("action", out action);
            req.TryGetValue("token", out token);
            req.TryGetValue("image_b64", out image);
            if ((action as string) != "chat_photo") return "{\"ok\":false,\"error\":\"Unknown action.\"}";
            if (string.IsNullOrEmpty(token as string)) return "{\"ok\":false,\"error\":\"License code refused: open the chat in MSFS once to get a token.\"}";
            if (string.IsNullOrEmpty(image as string)) return "{\"ok\":false,\"error\":\"No image sent.\"}";

            byte[] jpeg = Convert.FromBase64String((string)image);
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".jpg";
            Directory.CreateDirectory(Path.Combine(root, "chat"));
            File.WriteAllBytes(Path.Combine(root, "chat", name), jpeg);
            return "{\"ok\":true,\"stored\":\"chat/" + name + "\"}";
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
            {
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
