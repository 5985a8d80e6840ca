// Stand-in for the network cameras that IP_CAM_TUNNING finds and sets up. It is no camera firmware:
// it plays one camera per address given, answering the search and setnet packets (UDP 60123 and 20011,
// TCP 60123) and the HTTP pages the program reads, always from each camera's current settings.
// Usage: mono FakeCamera.exe <httpport> <ip> [<ip>...]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FakeCamera
{
    internal class Camera
    {
        public Dictionary<string, string> settings = new Dictionary<string, string>();

        public UdpClient reply;

        public int frame = 0;
    }

    public class FakeCameras
    {
        private readonly List<Camera> cameras = new List<Camera>();

        private readonly List<UdpClient> udpClients = new List<UdpClient>();

        private TcpListener tcpListener;

        private HttpListener httpListener;

        public static void Main(string[] args)
        {
            Start(args);
            Console.WriteLine("Cameras on {0}, HTTP port {1}", string.Join(" ", args.Skip(1)), args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static FakeCameras Start(string[] args)
        {
            FakeCameras fake = new FakeCameras();
            for (int i = 1; i < args.Length; i++)
            {
                Camera camera = new Camera();
                camera.settings["mac"] = string.Format("00:11:22:33:44:{0:X2}", i);
                camera.settings["ip"] = args[i];
                camera.settings["netmask"] = "255.0.0.0";
                camera.settings["gateway"] = "127.0.0.1";
                camera.settings["httpport"] = args[0];
                camera.settings["biosversion"] = "bios v 1.0." + i;
                camera.settings["kernelversion"] = "fake kernel v 3.10." + i;
                camera.settings["softwareversion"] = "fake camera software build 2.4." + i + " (stand-in)";
                camera.reply = new UdpClient(new IPEndPoint(IPAddress.Parse(args[i]), 0));
                fake.cameras.Add(camera);
            }

            foreach (int port in new int[] { 60123, 20011 })
            {
                UdpClient udp = new UdpClient(port);
                fake.udpClients.Add(udp);
                run(() => fake.listenUdp(udp));
            }

            fake.tcpListener = new TcpListener(IPAddress.Any, 60123);
            fake.tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            fake.tcpListener.Start();
            run(fake.listenTcp);
            fake.httpListener = new HttpListener();
            fake.httpListener.Prefixes.Add("http://*:" + args[0] + "/");
            fake.httpListener.Start();
            run(fake.listenHttp);
            return fake;
        }

        public void Stop()
        {
            foreach (UdpClient udp in udpClients)
                udp.Close();
            foreach (Camera camera in cameras)
                camera.reply.Close();
            tcpListener.Stop();
            httpListener.Close();
        }

        private static void run(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        private static string lines(Camera camera, string end, IEnumerable<string> keys)
        {
            return string.Concat(keys.Select(key => key + "=" + camera.settings[key] + end));
        }

        private List<KeyValuePair<Camera, string>> answer(byte[] data, int length)
        {
            Dictionary<string, string> request = new Dictionary<string, string>();
            foreach (string line in Encoding.ASCII.GetString(data, 0, length).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = line.IndexOf('=');
                if (index > 0)
                    request[line.Substring(0, index)] = line.Substring(index + 1);
            }

            List<KeyValuePair<Camera, string>> answers = new List<KeyValuePair<Camera, string>>();
            lock (cameras)
            {
                foreach (Camera camera in cameras)
                {
                    if (request["cmd"] == "search")
                    {
                        answers.Add(new KeyValuePair<Camera, string>(camera, lines(camera, "\r\n", new string[] { "mac", "ip", "netmask", "gateway", "httpport" })));
                    }
                    else if (request["cmd"] == "setnet" && camera.settings["mac"] == request["mac"])
                    {
                        foreach (string key in new string[] { "ip", "netmask", "gateway" })
                            camera.settings[key] = request[key];
                        camera.settings["mac"] = request["newmac"];
                        answers.Add(new KeyValuePair<Camera, string>(camera, "result=ok\r\n"));
                    }
                }
            }

            return answers;
        }

        private void listenUdp(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint sender = null;
                byte[] data;
                try
                {
                    data = udp.Receive(ref sender);
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    foreach (KeyValuePair<Camera, string> pair in answer(data, data.Length))
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(pair.Value);
                        pair.Key.reply.Send(bytes, bytes.Length, sender);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("UDP from {0} : {1}", sender, ex.Message);
                }
            }
        }

        private void listenTcp()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = tcpListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] data = new byte[1024];
                    int length = stream.Read(data, 0, data.Length);
                    foreach (KeyValuePair<Camera, string> pair in answer(data, length))
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(pair.Value);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("TCP : " + ex.Message);
                }

                client.Close();
            }
        }

        private void listenHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = httpListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    serve(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("HTTP : " + ex.Message);
                }
            }
        }

        private void serve(HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] body = new byte[0];
            string path = request.Url.AbsolutePath;
            lock (cameras)
            {
                Camera camera = cameras.FirstOrDefault(c => c.settings["ip"] == request.LocalEndPoint.Address.ToString());
                if (camera == null)
                    response.StatusCode = 404;
                else if (path == "/snapshot.jpg")
                    body = snapshot(camera);
                else if (path == "/ini.htm" && request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:PASSWORD")))
                    response.StatusCode = 401;
                else if (path == "/ini.htm")
                    body = Encoding.UTF8.GetBytes(lines(camera, "<br>", camera.settings.Keys));
                else if (path == "/ini_nex.htm")
                    body = Encoding.UTF8.GetBytes(lines(camera, "\r\n", new string[] { "biosversion", "kernelversion", "softwareversion" }));
                else
                    response.StatusCode = 404;
            }

            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static byte[] snapshot(Camera camera)
        {
            using (Bitmap bitmap = new Bitmap(320, 240))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 14f))
            using (MemoryStream stream = new MemoryStream())
            {
                camera.frame++;
                graphics.Clear(Color.DarkSlateBlue);
                graphics.FillEllipse(Brushes.Orange, camera.frame * 7 % 300, 200, 20, 20);
                graphics.DrawString("ip " + camera.settings["ip"] + "\nmac " + camera.settings["mac"] + "\nframe " + camera.frame, font, Brushes.White, 10, 10);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
    }
}
