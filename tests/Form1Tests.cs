using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FakeCamera;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IP_CAM_TUNNING.Tests
{
    // Each job of the main window, through the real Form1 and the camera stand-in on 127.0.0.2 and 127.0.0.3.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// Cameras are made per test, so a setnet done in one test does not carry over. The MACs
        /// end in 01 and 02 in argument order.
        /// </summary>
        private readonly FakeCameras cameras = FakeCameras.Start(new string[] { "8080", "127.0.0.2", "127.0.0.3" });

        private readonly Form1 form;

        public Form1Tests()
        {
            // These are set before Form1 is built because InitializeComponent copies them into the
            // check boxes.
            Global.isTCP = true;
            Global.isAdvancedMode = false;
            Global.isSetNetOnly = false;
            form = new Form1();
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            cameras.Stop();
        }

        /// <summary>
        /// Searches nested controls by the names given in InitializeComponent; a name that is not
        /// found throws on [0].
        /// </summary>
        private T find<T>(string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// DoEvents runs the queued BeginInvoke work. The final check is returned, so a timeout
        /// gives false, and waitFor(() =&gt; false, n) serves as a pumped pause.
        /// </summary>
        private static bool waitFor(Func<bool> condition, int milliseconds = 8000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }

            return condition();
        }

        private ListView search()
        {
            find<ComboBox>("comboLocalIP").Text = "127.0.0.1";
            find<Button>("buttonSearch").PerformClick();
            ListView list = find<ListView>("listCamera");
            Assert.True(waitFor(() => list.Items.Count == 2));
            return list;
        }

        private string[] listed(ListView list)
        {
            // Sorted "mac ip" strings, so the order in which the cameras answer does not matter.
            return list.Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[1].Text).OrderBy(text => text).ToArray();
        }

        /// <summary>
        /// Selecting raises SelectedIndexChanged, and the wait ends once textIP shows the chosen
        /// address.
        /// </summary>
        private ListViewItem select(ListView list, string ip)
        {
            ListViewItem item = list.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == ip);
            item.Selected = true;
            Assert.True(waitFor(() => find<TextBox>("textIP").Text == ip));
            return item;
        }

        private FlowLayoutJPEG[] tiles()
        {
            return find<FlowLayoutPanel>("panelJPEG").Controls.OfType<FlowLayoutJPEG>().ToArray();
        }

        [Fact]
        public void StartListsTheLocalAddressesAndPreselectsTheOneChosenLast()
        {
            ComboBox combo = find<ComboBox>("comboLocalIP");
            Assert.Contains("127.0.0.1", combo.Items.Cast<string>());
            combo.Text = "127.0.0.5";
            form.Close();
            using (Form1 next = new Form1())
            {
                next.Show();
                Assert.Equal("127.0.0.5", next.Controls.Find("comboLocalIP", true)[0].Text);
                next.Close();
            }
        }

        [Fact]
        public void SearchListsEachCameraOnce()
        {
            find<ComboBox>("comboLocalIP").Text = "127.0.0.1";
            find<Button>("buttonSearch").PerformClick();
            // Two searches bring two answers from each camera. The second wait must stay false for
            // a second, because duplicate MACs are dropped.
            find<Button>("buttonSearch").PerformClick();
            ListView list = find<ListView>("listCamera");
            Assert.True(waitFor(() => list.Items.Count == 2));
            Assert.False(waitFor(() => list.Items.Count > 2, 1000));
            Assert.Equal(new string[] { "00:11:22:33:44:01 127.0.0.2", "00:11:22:33:44:02 127.0.0.3" }, listed(list));
        }

        [Fact]
        public void SnapshotsShowUntilTheCameraIsGone()
        {
            search();
            FlowLayoutJPEG[] shown = tiles();
            Assert.Equal(2, shown.Length);
            Assert.True(waitFor(() => shown.All(tile => ((PictureBox)tile.Controls[0]).Image != null)));
            // With the cameras gone, every fetch fails, so the first tile's retry count must rise.
            cameras.Stop();
            Assert.True(waitFor(() => shown[0].RefreshRetryCount > 0));
        }

        [Fact]
        public void SetNetOnlyFetchesNoSnapshot()
        {
            find<CheckBox>("checkSetNetOnly").Checked = true;
            search();
            Assert.False(find<FlowLayoutPanel>("panelJPEG").Visible);
            // Tiles are still created, but for 2.5 seconds none of them may receive an image.
            Assert.False(waitFor(() => tiles().Any(tile => ((PictureBox)tile.Controls[0]).Image != null), 2500));
        }

        [Fact]
        public void SelectingACameraShowsItsVersionsAndInAdvancedModeItsSettings()
        {
            find<CheckBox>("checkAdvanced").Checked = true;
            select(search(), "127.0.0.3");
            // Only the trailing number of the fake's version strings is expected, for example
            // "bios v 1.0.2" becomes "1.0.2".
            Assert.Equal("BIOS: 1.0.2", find<Label>("labelBios").Text);
            Assert.Equal("Kernel: 3.10.2", find<Label>("labelKernel").Text);
            Assert.Equal("Software: 2.4.2", find<Label>("labelSoftware").Text);
            Assert.Contains("mac=00:11:22:33:44:02", find<ListBox>("listIni").Items.Cast<string>());
            Assert.False(find<TextBox>("textMAC").ReadOnly);
        }

        [Theory]
        [InlineData(true, "127.0.0.12")]
        [InlineData(false, "127.0.0.13")]
        public void SetNetworkChangesTheCameraIp(bool isTCP, string ip)
        {
            // Covers both transports with different new addresses. Success shows as the re-search
            // that an "ok" result starts, listing MAC 01 at its new IP.
            find<CheckBox>("checkTCP").Checked = isTCP;
            ListView list = search();
            select(list, "127.0.0.2");
            find<TextBox>("textIP").Text = ip;
            find<Button>("buttonSet").PerformClick();
            Assert.True(waitFor(() => list.Items.Count == 2 && listed(list)[0] == "00:11:22:33:44:01 " + ip));
        }

        [Fact]
        public void SetRefusesABadIpOrMacAndSendsNothing()
        {
            find<CheckBox>("checkAdvanced").Checked = true;
            ListView list = search();
            select(list, "127.0.0.2");
            find<TextBox>("textIP").Text = "127.0.0.0";
            find<Button>("buttonSet").PerformClick();
            Assert.Equal("Invalid IP address", find<Label>("labelStatus").Text);
            find<TextBox>("textIP").Text = "127.0.0.12";
            find<TextBox>("textMAC").Text = "00-11-22-33-44-01";
            find<Button>("buttonSet").PerformClick();
            Assert.Equal("Invalid MAC address", find<Label>("labelStatus").Text);
            waitFor(() => false, 1000);
            search();
            Assert.Equal(new string[] { "00:11:22:33:44:01 127.0.0.2", "00:11:22:33:44:02 127.0.0.3" }, listed(list));
        }
    }
}
