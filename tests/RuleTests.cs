/*
 * Tests the validation and file helpers in Utillity, the failure and chunked-page cases of
 * WebInterface, and the TCPer and UDPer socket wrappers on loopback, all without a window. Servers
 * are stood up inline so each case controls exactly what the wrapper receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IP_CAM_TUNNING.Tests
{
    // The rules and error paths that the jobs of Form1 rest on.
    public class RuleTests
    {
        /// <summary>
        /// An address with a first octet of 0, or a last octet of 0 or 255, is refused, and so is
        /// anything that is not dotted numbers.
        /// </summary>
        [Theory]
        [InlineData("192.168.0.10", true)]
        [InlineData("0.168.0.10", false)]
        [InlineData("192.168.0.0", false)]
        [InlineData("192.168.0.255", false)]
        [InlineData("camera", false)]
        public void IsIpV4AddressValid(string address, bool valid)
        {
            Assert.Equal(valid, Utillity.IsIpV4AddressValid(address));
        }

        /// <summary>
        /// Only six colon-separated pairs pass; dashes or five pairs fail.
        /// </summary>
        [Theory]
        [InlineData("00:11:22:33:44:0a", true)]
        [InlineData("00-11-22-33-44-0a", false)]
        [InlineData("00:11:22:33:44", false)]
        public void IsValidMacAddress(string address, bool valid)
        {
            Assert.Equal(valid, Utillity.IsValidMacAddress(address));
        }

        [Fact]
        public void ReadFileToStringListSkipsBlankLinesAndFailsOnAFileItCantRead()
        {
            // The empty middle line is skipped. Once the file is deleted, the same call must
            // return false.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "127.0.0.1\r\n\r\nsecond\r\n");
            List<string> list = new List<string>();
            Assert.True(Utillity.readFileToStringList(file, list));
            Assert.Equal(new string[] { "127.0.0.1", "second" }, list);
            File.Delete(file);
            Assert.False(Utillity.readFileToStringList(file, list));
        }

        [Fact]
        public void WebInterfaceAnswersFalseWhenNoCameraAnswers()
        {
            Assert.False(WebInterface.getIni("127.0.0.9", "8089", new Dictionary<string, string>()));
            Assert.False(WebInterface.getNetcamVersion("127.0.0.9", "8089", new string[3]));
        }

        [Fact]
        public void GetNetcamVersionReadsAChunkedPageAndCallsAMissingVersionUnknown()
        {
            // A one-shot server on port 8091 sends a chunked body holding only biosversion; the
            // two missing versions must come back as "unknown".
            HttpListener camera = new HttpListener();
            camera.Prefixes.Add("http://127.0.0.1:8091/");
            camera.Start();
            Task.Run(() =>
            {
                HttpListenerResponse response = camera.GetContext().Response;
                response.SendChunked = true;
                byte[] body = Encoding.UTF8.GetBytes("biosversion=bios v 1.0.7\r\n");
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            });
            string[] versions = new string[3];
            Assert.True(WebInterface.getNetcamVersion("127.0.0.1", "8091", versions));
            Assert.Equal(new string[] { "1.0.7", "unknown", "unknown" }, versions);
            camera.Close();
        }

        [Fact]
        public void TcperHandsOnEachAnswerWholeAndReportsAConnectionThatFails()
        {
            // Port 0 lets the system pick a free port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            List<byte> received = new List<byte>();
            ManualResetEvent closed = new ManualResetEvent(false);
            // received is locked because the callback runs on the TCPer's thread; closed is set by
            // the failure callback.
            TCPer tcper = new TCPer("127.0.0.1", port, data => { lock (received) received.AddRange(data); }, () => closed.Set());
            tcper.Start();
            byte[] answer = Encoding.ASCII.GetBytes("cmd=setnet\r\nmac=00:11:22:33:44:01\r\nresult=ok\r\n");
            using (Socket camera = listener.AcceptSocket())
            {
                camera.Send(answer);
                // The pause lets the bytes arrive before the zero-linger close, which resets the
                // connection instead of closing it normally. The test expects that reset to reach
                // the second callback.
                Thread.Sleep(500);
                camera.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));
            }

            Assert.True(closed.WaitOne(5000));
            lock (received)
                Assert.Equal(answer, received.ToArray());
            listener.Stop();
            // With the listener stopped, the connection is refused and Start must throw.
            Assert.ThrowsAny<Exception>(() => new TCPer("127.0.0.1", port, null, null).Start());
        }

        [Fact]
        public void UdperKeepsListeningAfterAReceiveThatFails()
        {
            List<string> received = new List<string>();
            // The callback throws on every datagram; both texts being recorded shows that the
            // receive loop survives the exception.
            UDPer udper = new UDPer("127.0.0.1", (data, ip, port) =>
            {
                lock (received)
                    received.Add(Encoding.ASCII.GetString(data));
                throw new InvalidOperationException("bad answer");
            }, 50123);
            udper.Start();
            using (UdpClient camera = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                foreach (string text in new string[] { "first", "second" })
                {
                    camera.Send(Encoding.ASCII.GetBytes(text), text.Length, new IPEndPoint(IPAddress.Loopback, 50123));
                    // The pause keeps the two datagrams and their callbacks apart.
                    Thread.Sleep(300);
                }
            }

            udper.Stop();
            lock (received)
                Assert.Equal(new string[] { "first", "second" }, received);
        }
    }
}
