using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace IP_CAM_TUNNING
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(defaultValue: false);
                Application.Run(new Form1());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string name = args.Name.Substring(0, args.Name.IndexOf(',')) + ".dll";
            var resourceNames = from s in executingAssembly.GetManifestResourceNames()
                                where s.EndsWith(name)
                                select s;
            if (resourceNames.Count() > 0)
            {
                string resourceName = resourceNames.First();
                using (Stream stream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        byte[] assemblyBytes = new byte[stream.Length];
                        stream.Read(assemblyBytes, 0, assemblyBytes.Length);
                        Console.WriteLine("Dll file load : " + resourceName);
                        return Assembly.Load(assemblyBytes);
                    }
                }
            }

            return null;
        }
    }
}
namespace IP_CAM_TUNNING.Properties
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager resourceManager = new ResourceManager("IP_CAM_TUNNING.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = resourceManager;
                }

                return resourceMan;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static byte[] AxInterop_GFFX2Lib
        {
            get
            {
                object obj = ResourceManager.GetObject("AxInterop_GFFX2Lib", resourceCulture);
                return (byte[])obj;
            }
        }

        internal static byte[] Interop_GFFX2Lib
        {
            get
            {
                object obj = ResourceManager.GetObject("Interop_GFFX2Lib", resourceCulture);
                return (byte[])obj;
            }
        }

        internal Resources()
        {
        }
    }
}
namespace IP_CAM_TUNNING
{
    internal class Global
    {
        public static bool isAdvancedMode = false;

        public static bool isTCP = true;

        public static bool isSetNetOnly = false;
    }

    internal class Utillity
    {
        private static readonly Regex validIpV4AddressRegex = new Regex("^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$", RegexOptions.IgnoreCase);

        public static string Base64Encoding(string EncodingText, Encoding oEncoding)
        {
            if (oEncoding == null)
                oEncoding = Encoding.UTF8;
            byte[] bytes = oEncoding.GetBytes(EncodingText);
            return Convert.ToBase64String(bytes);
        }

        public static bool IsValidMacAddress(string address)
        {
            return new Regex("^[0-9a-fA-F]{2}(((:[0-9a-fA-F]{2}){5})|((:[0-9a-fA-F]{2}){5}))$").IsMatch(address);
        }

        public static bool IsIpV4AddressValid(string address)
        {
            uint addressBits;
            try
            {
                IPAddress ipAddress = IPAddress.Parse(address);
                addressBits = BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);
            }
            catch (Exception)
            {
                return false;
            }

            if (!validIpV4AddressRegex.IsMatch(address.Trim()))
            {
                return false;
            }

            if ((addressBits & 4278190080u) == 0 || (addressBits & 0xFFu) == 0 || (addressBits & 4278190080u) == 4278190080u)
            {
                return false;
            }

            return true;
        }

        public static bool readFileToStringList(string filename, List<string> list)
        {
            StreamReader streamReader = null;
            try
            {
                streamReader = new StreamReader(filename);
                string item;
                while ((item = streamReader.ReadLine()) != null)
                {
                    if (item.Length != 0)
                    {
                        list.Add(item);
                    }
                }

                streamReader.Close();
                return true;
            }
            catch (Exception ex)
            {
                if (streamReader != null)
                    streamReader.Close();
                Console.WriteLine("Can't read file({0}) : {1}", filename, ex.Message);
                File.Delete(filename);
                return false;
            }
        }

        public static bool writeStringListToFile(string filename, List<string> list)
        {
            UTF8Encoding utf8Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            Console.WriteLine("path: {0}", filename);
            try
            {
                FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write);
                foreach (string item in list)
                {
                    byte[] bytes = utf8Encoding.GetBytes(item + "\r\n");
                    fileStream.Write(bytes, 0, bytes.Length);
                }

                fileStream.Flush();
                fileStream.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }

            return true;
        }

        public static void SetDoubleBuffered(Control control)
        {
            typeof(Control).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, control, new object[1]
            {
                true
            });
        }
    }

    internal class UDPer
    {
        public delegate void receiveDelegate(byte[] data, string ip, int port);

        private const int BROADCAST_PORT_NUMBER = 60123;

        private int port;

        private UdpClient udpClient;

        private IPAddress localIP;

        private receiveDelegate receiveCallback = null;

        public UDPer(string ipAddress, receiveDelegate callback, int port)
        {
            localIP = IPAddress.Parse(ipAddress);
            this.port = port;
            receiveCallback = callback;
        }

        public void Start()
        {
            IPEndPoint localEP = new IPEndPoint(localIP, port);
            try
            {
                do
                {
                    udpClient = null;
                    udpClient = new UdpClient(localEP);
                    Console.WriteLine("local Address: {0}", udpClient.Client.LocalEndPoint);
                }
                while (((IPEndPoint)udpClient.Client.LocalEndPoint).Port == BROADCAST_PORT_NUMBER);
            }
            catch (SocketException ex)
            {
                throw new SocketException(ex.ErrorCode);
            }

            Console.WriteLine("Started listening from {0}", udpClient.Client.LocalEndPoint);
            udpClient.EnableBroadcast = true;
            StartListening();
        }

        public void Stop()
        {
            try
            {
                udpClient.Close();
                Console.WriteLine("Stop listening");
            }
            catch
            {
            }
        }

        public void StartListening()
        {
            udpClient.BeginReceive(Receive, new object());
        }

        private void Receive(IAsyncResult ar)
        {
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, BROADCAST_PORT_NUMBER);
            try
            {
                byte[] data = udpClient.EndReceive(ar, ref remoteEP);
                if (!localIP.Equals(remoteEP.Address))
                {
                    receiveCallback(data, remoteEP.Address.ToString(), remoteEP.Port);
                    Console.WriteLine("Receive from {0}", remoteEP);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Receive error: " + ex.Message);
            }

            try
            {
                StartListening();
            }
            catch
            {
            }
        }

        public void Send(byte[] buffer)
        {
            IPEndPoint remoteEP;
            if (buffer.Length < 100)
            {
                remoteEP = new IPEndPoint(IPAddress.Broadcast, BROADCAST_PORT_NUMBER);
                udpClient.Send(buffer, buffer.Length, remoteEP);
                return;
            }

            remoteEP = new IPEndPoint(IPAddress.Broadcast, 20011);
            udpClient.Send(buffer, buffer.Length, remoteEP);
        }

        public void SendUnicast(string ip, byte[] buffer)
        {
            IPEndPoint remoteEP;
            if (buffer.Length < 100)
            {
                remoteEP = new IPEndPoint(IPAddress.Parse(ip), BROADCAST_PORT_NUMBER);
                udpClient.Send(buffer, buffer.Length, remoteEP);
                return;
            }

            remoteEP = new IPEndPoint(IPAddress.Parse(ip), 20011);
            udpClient.Send(buffer, buffer.Length, remoteEP);
        }

        private IPAddress GetLocalIPv4(NetworkInterfaceType networkInterfaceType)
        {
            var interfaces = from i in NetworkInterface.GetAllNetworkInterfaces()
                             where i.NetworkInterfaceType == networkInterfaceType && i.OperationalStatus == OperationalStatus.Up
                             select i;
            foreach (NetworkInterface item in interfaces)
            {
                IPInterfaceProperties ipProperties = item.GetIPProperties();
                if (ipProperties.GatewayAddresses.FirstOrDefault() == null)
                    continue;
                foreach (UnicastIPAddressInformation unicastAddress in item.GetIPProperties().UnicastAddresses)
                {
                    if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return unicastAddress.Address;
                    }
                }
            }

            return null;
        }
    }

    internal class TCPer
    {
        public delegate void receiveDelegate(byte[] data);

        public delegate void closeDelegate();

        private TcpClient tcp;

        private string ip;

        private int port;

        private bool tcperStarted = false;

        private AsyncCallback callback = null;

        private NetworkStream stream = null;

        private receiveDelegate receiveCallback = null;

        private closeDelegate closeCallback = null;

        private byte[] buffer = null;

        public TCPer(string ip, int port, receiveDelegate rCallback, closeDelegate cCallback)
        {
            this.ip = ip;
            this.port = port;
            receiveCallback = rCallback;
            closeCallback = cCallback;
            buffer = new byte[65536];
        }

        public void Start()
        {
            if (tcperStarted)
            {
                throw new Exception("Already started, stop first");
            }

            try
            {
                Connect();
            }
            catch (SocketException ex)
            {
                throw new SocketException(ex.ErrorCode);
            }
        }

        private void Connect()
        {
            Console.WriteLine("Connecting TCP client {0}:{1}", ip, port);
            try
            {
                tcp = new TcpClient();
                tcp.SendTimeout = 2000;
                IAsyncResult asyncResult = tcp.BeginConnect(ip, port, null, null);
                WaitHandle asyncWaitHandle = asyncResult.AsyncWaitHandle;
                try
                {
                    if (!asyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2.0), exitContext: false))
                    {
                        tcp.Close();
                        tcp = null;
                        throw new TimeoutException();
                    }

                    tcp.EndConnect(asyncResult);
                    stream = tcp.GetStream();
                    if (receiveCallback != null)
                        StartListening();
                    tcperStarted = true;
                    Console.WriteLine("Connect success to {0}", ip);
                }
                catch
                {
                    asyncWaitHandle.Close();
                    throw;
                }
            }
            catch (SocketException ex)
            {
                Console.WriteLine("Connect failed({0})", ex.Message);
                throw new SocketException(ex.ErrorCode);
            }
        }

        public void Stop()
        {
            try
            {
                stream.Close();
                tcp.Close();
                tcp = null;
                stream = null;
                if (closeCallback != null)
                    closeCallback();
                Console.WriteLine("Stop TCP client");
            }
            catch
            {
            }

            tcperStarted = false;
        }

        public void StartListening()
        {
            callback = OnRead;
            stream.BeginRead(buffer, 0, buffer.Length, callback, null);
        }

        public void SendMessage(byte[] buffer)
        {
            try
            {
                if (stream != null)
                {
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Flush();
                }
            }
            catch (SocketException ex)
            {
                Console.WriteLine("Send exception: " + ex.Message);
                Stop();
                throw new SocketException(ex.ErrorCode);
            }
        }

        private void OnRead(IAsyncResult result)
        {
            int bytesRead = 0;
            try
            {
                bytesRead = stream.EndRead(result);
                if (bytesRead == 0)
                {
                    Stop();
                    return;
                }

                byte[] data = new byte[bytesRead];
                Array.Copy(buffer, data, bytesRead);
                if (receiveCallback != null)
                    receiveCallback(data);
                if (tcperStarted)
                    StartListening();
            }
            catch (Exception ex)
            {
                Console.WriteLine("recv error.\n(" + ex.Message + ")");
                Stop();
            }
        }
    }

    public static class PanelExtension
    {
        public static void ScrollToTop(this Panel p)
        {
            using (Control control = new Control())
            {
                control.Parent = p;
                control.Dock = DockStyle.Top;
                p.ScrollControlIntoView(control);
                control.Parent = null;
            }
        }

        public static void ScrollToLeft(this Panel p)
        {
            using (Control control = new Control())
            {
                control.Parent = p;
                control.Dock = DockStyle.Left;
                p.ScrollControlIntoView(control);
                control.Parent = null;
            }
        }

        public static void ScrollToBottom(this Panel p)
        {
            using (Control control = new Control())
            {
                control.Parent = p;
                control.Dock = DockStyle.Bottom;
                p.ScrollControlIntoView(control);
                control.Parent = null;
            }
        }

        public static void ScrollToRight(this Panel p)
        {
            using (Control control = new Control())
            {
                control.Parent = p;
                control.Dock = DockStyle.Right;
                p.ScrollControlIntoView(control);
                control.Parent = null;
            }
        }

        public static void ScrollToXY(this Panel p, int x, int y)
        {
            using (Control control = new Control())
            {
                control.Parent = p;
                control.Height = 1;
                control.Top = p.ClientSize.Height + y;
                p.ScrollControlIntoView(control);
                control.Parent = null;
            }

            using (Control control2 = new Control())
            {
                control2.Parent = p;
                control2.Width = 1;
                control2.Left = p.ClientSize.Width + x;
                p.ScrollControlIntoView(control2);
                control2.Parent = null;
            }
        }
    }

    internal class WebInterface
    {
        public static bool webRequest(string requestString, StringBuilder responseData, bool isAuth)
        {
            try
            {
                WebRequest webRequest = WebRequest.Create(requestString);
                if (isAuth)
                    webRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + Utillity.Base64Encoding("admin:PASSWORD", Encoding.UTF8));
                webRequest.Timeout = 2000;
                using (WebResponse response = webRequest.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    responseStream.ReadTimeout = 2000;
                    MemoryStream memoryStream = new MemoryStream();
                    responseStream.CopyTo(memoryStream);
                    responseData.Append(Encoding.UTF8.GetString(memoryStream.ToArray()));
                    responseStream.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Can't get response.\n" + ex.Message);
                return false;
            }
        }

        public static Image getImage(string ip, string port)
        {
            string requestUriString = "http://" + ip + ":" + port + "/snapshot.jpg";
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUriString);
                httpWebRequest.Timeout = 2000;
                httpWebRequest.ReadWriteTimeout = 2000;
                using (WebResponse response = httpWebRequest.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    responseStream.ReadTimeout = 2000;
                    MemoryStream memoryStream = new MemoryStream();
                    responseStream.CopyTo(memoryStream);
                    Image result = Image.FromStream(memoryStream);
                    responseStream.Close();
                    return result;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Can't get image.\n" + ex.Message);
                return null;
            }
        }

        public static bool getIni(string ip, string port, Dictionary<string, string> iniDictionary)
        {
            string requestString = "http://" + ip + ":" + port + "/ini.htm";
            StringBuilder stringBuilder = new StringBuilder();
            if (!webRequest(requestString, stringBuilder, isAuth: true))
            {
                return false;
            }

            try
            {
                string[] lines = Regex.Split(stringBuilder.ToString(), "<br>");
                foreach (string text in lines)
                {
                    if (text.Contains("="))
                    {
                        string[] keyValue = text.Split(new char[] { '=' }, 2);
                        iniDictionary[keyValue[0]] = keyValue[1];
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Can't get ini.\n" + ex.Message);
                return false;
            }
        }

        public static bool getIniNex(string ip, string port, Dictionary<string, string> iniDictionary)
        {
            string requestString = "http://" + ip + ":" + port + "/ini_nex.htm";
            StringBuilder stringBuilder = new StringBuilder();
            if (!webRequest(requestString, stringBuilder, isAuth: false))
            {
                return false;
            }

            try
            {
                string[] lines = Regex.Split(stringBuilder.ToString(), "\r\n");
                foreach (string text in lines)
                {
                    if (text.Contains("="))
                    {
                        string[] keyValue = text.Split(new char[] { '=' }, 2);
                        iniDictionary[keyValue[0]] = keyValue[1];
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Can't get ini nex.\n" + ex.Message);
                return false;
            }
        }

        public static bool getNetcamVersion(string ip, string port, string[] versions)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            if (!getIniNex(ip, port, dictionary))
            {
                return false;
            }

            if (dictionary.ContainsKey("biosversion") && dictionary["biosversion"].Length > 6)
            {
                versions[0] = dictionary["biosversion"].Substring(7);
            }
            else
            {
                versions[0] = "unknown";
            }

            if (dictionary.ContainsKey("kernelversion") && dictionary["kernelversion"].Length > 13)
            {
                versions[1] = dictionary["kernelversion"].Substring(14);
            }
            else
            {
                versions[1] = "unknown";
            }

            if (dictionary.ContainsKey("softwareversion") && dictionary["softwareversion"].Length > 26)
            {
                versions[2] = Regex.Split(dictionary["softwareversion"].Substring(27), " ")[0];
            }
            else
            {
                versions[2] = "unknown";
            }

            return true;
        }
    }
}
namespace IP_CAM_TUNNING
{
    public class FlowLayoutJPEG : Panel
    {
        private PictureBox pictureBox = null;

        private int refreshRetryCount = 0;

        private IContainer components = null;

        public int RefreshRetryCount
        {
            get
            {
                return refreshRetryCount;
            }
            set
            {
                refreshRetryCount = value;
            }
        }

        public FlowLayoutJPEG()
        {
            InitializeComponent();
        }

        public FlowLayoutJPEG(Image img, int w, int h)
        {
            base.BorderStyle = BorderStyle.FixedSingle;
            base.Size = new Size(w, h);
            pictureBox = new PictureBox();
            pictureBox.Image = img;
            pictureBox.Location = new Point(0, 0);
            pictureBox.Size = new Size(w, h);
            pictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
            Controls.Add(pictureBox);
            base.Paint += FlowLayoutJPEG_Paint;
            pictureBox.Paint += pictureBox_Paint;
            InitializeComponent();
        }

        public void updateImage(Image img)
        {
            pictureBox.Image = img;
        }

        public void resizeComponent(int w, int h)
        {
            base.Size = new Size(w, h);
            pictureBox.Location = new Point(0, 0);
            pictureBox.Size = new Size(w, h);
        }

        private void FlowLayoutJPEG_Paint(object sender, PaintEventArgs e)
        {
            pictureBox.Refresh();
        }

        private void pictureBox_Paint(object sender, PaintEventArgs e)
        {
            if (refreshRetryCount > 0)
            {
                string s = $"Can't load JPEG image, retry count {refreshRetryCount}";
                Rectangle layoutRectangle = new Rectangle(20, pictureBox.Height - 40, pictureBox.Width - 50, 20);
                using (Font font = new Font("Arial", 12f, FontStyle.Bold, GraphicsUnit.Point))
                    e.Graphics.DrawString(s, font, Brushes.White, layoutRectangle);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
