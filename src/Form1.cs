/*
 * Finds cameras by sending "cmd=search" through a UDPer bound to a chosen local IPv4 address,
 * lists each answering camera by MAC, and keeps a snapshot tile per camera that a background
 * thread refreshes once a second. Selecting a camera fills the detail fields, and Set sends
 * "cmd=setnet" over TCP or UDP to change that camera's address settings. Answers arrive on socket
 * threads, are parsed into key=value dictionaries and passed to the UI thread with BeginInvoke.
 * Each dictionary is stored in both the list item's Tag and the tile's Tag, and selection, refresh
 * and setnet all read it from there. The Global flags mirror the three check boxes, and the
 * settings file carries the last local IP from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IP_CAM_TUNNING
{
    public class Form1 : Form
    {
        /// <summary>
        /// Port for the TCP setnet connection; it is also reported as the source port when a TCP
        /// answer is handed to udper_Receive.
        /// </summary>
        private const int SETNET_PORT_NUMBER = 60123;

        /// <summary>
        /// The first line holds the local IP last typed or chosen; it is read in Form1_Load and
        /// rewritten on closing.
        /// </summary>
        private readonly string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.txt");

        private ComboBox comboLocalIP;

        private Button buttonSearch;

        private CheckBox checkTCP;

        private CheckBox checkAdvanced;

        private CheckBox checkSetNetOnly;

        private ListView listCamera;

        private FlowLayoutPanel panelJPEG;

        private TextBox textIP;

        private TextBox textNetmask;

        private TextBox textGateway;

        private TextBox textMAC;

        private Label labelBios;

        private Label labelKernel;

        private Label labelSoftware;

        private ListBox listIni;

        private Label labelStatus;

        private UDPer udper = null;

        /// <summary>
        /// The address the running UDPer was built for. It stays null while none is running or
        /// while a new one is being started, so a failed start makes the next search try again.
        /// </summary>
        private string udperIP = null;

        private TCPer tcper = null;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The combo gets the IPv4 unicast address of every interface. The saved address is put
        /// into Text even when it is not one of the items, and otherwise the first item is chosen.
        /// The refresh thread is a background thread so it does not keep the process alive after
        /// the window closes.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicastAddress in item.GetIPProperties().UnicastAddresses)
                {
                    if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                        comboLocalIP.Items.Add(unicastAddress.Address.ToString());
                }
            }

            List<string> settings = new List<string>();
            if (Utillity.readFileToStringList(settingsFile, settings) && settings.Count > 0)
                comboLocalIP.Text = settings[0];
            else if (comboLocalIP.Items.Count > 0)
                comboLocalIP.SelectedIndex = 0;

            Thread thread = new Thread(refreshImages);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Sockets are stopped before the combo text is saved; the text is saved even when it is
        /// empty.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (udper != null)
                udper.Stop();
            if (tcper != null)
                tcper.Stop();
            Utillity.writeStringListToFile(settingsFile, new List<string> { comboLocalIP.Text });
        }

        /// <summary>
        /// One handler serves all three boxes, and InitializeComponent calls it once so that the
        /// starting Global values take effect. The MAC can be edited only in advanced mode.
        /// </summary>
        private void checkBox_CheckedChanged(object sender, EventArgs e)
        {
            Global.isTCP = checkTCP.Checked;
            Global.isAdvancedMode = checkAdvanced.Checked;
            Global.isSetNetOnly = checkSetNetOnly.Checked;
            textMAC.ReadOnly = !Global.isAdvancedMode;
            listIni.Visible = Global.isAdvancedMode;
            panelJPEG.Visible = !Global.isSetNetOnly;
        }

        /// <summary>
        /// A new UDPer is made only when the local address has changed, so repeated searches from
        /// one address reuse the same socket. The list and the tiles are cleared before sending, so
        /// only answers to this search fill them again.
        /// </summary>
        private void buttonSearch_Click(object sender, EventArgs e)
        {
            try
            {
                if (udperIP != comboLocalIP.Text)
                {
                    if (udper != null)
                        udper.Stop();
                    udperIP = null;
                    udper = new UDPer(comboLocalIP.Text, udper_Receive, 0);
                    udper.Start();
                    udperIP = comboLocalIP.Text;
                }

                listCamera.Items.Clear();
                panelJPEG.Controls.Clear();
                panelJPEG.ScrollToTop();
                udper.Send(Encoding.ASCII.GetBytes("cmd=search\r\n"));
                labelStatus.Text = "Searching from " + udperIP;
            }
            catch (Exception ex)
            {
                labelStatus.Text = "Can't search: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs on the receiving thread. Lines split on CRLF, a line with no '=' or starting with
        /// '=' is skipped, and a repeated key keeps its last value. For example "a=b=c" gives key
        /// "a" and value "b=c". A parse failure only goes to the console.
        /// </summary>
        private void udper_Receive(byte[] data, string ip, int port)
        {
            try
            {
                Dictionary<string, string> answer = new Dictionary<string, string>();
                foreach (string line in Encoding.ASCII.GetString(data).Split(new string[] { "\r\n" }, StringSplitOptions.None))
                {
                    int index = line.IndexOf('=');
                    if (index > 0)
                        answer[line.Substring(0, index)] = line.Substring(index + 1);
                }

                BeginInvoke((MethodInvoker)delegate { showAnswer(answer); });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Can't show answer from {0} : {1}", ip, ex.Message);
            }
        }

        /// <summary>
        /// The connection is stopped after its first data, and the answer then goes through the
        /// same parsing as a UDP one, with "TCP" as its source.
        /// </summary>
        private void tcper_Receive(byte[] data)
        {
            tcper.Stop();
            udper_Receive(data, "TCP", SETNET_PORT_NUMBER);
        }

        /// <summary>
        /// A "result" answer is a setnet reply, and "ok" starts a new search so the list shows the
        /// changed address. A camera answer is keyed by its MAC, so a repeated answer from the same
        /// camera adds neither a row nor a tile. The answer must carry ip as well as mac.
        /// </summary>
        private void showAnswer(Dictionary<string, string> answer)
        {
            if (answer.ContainsKey("result"))
            {
                labelStatus.Text = "Set network: " + answer["result"];
                if (answer["result"] == "ok")
                    buttonSearch_Click(this, EventArgs.Empty);
            }
            else if (answer.ContainsKey("mac") && !listCamera.Items.ContainsKey(answer["mac"]))
            {
                ListViewItem item = listCamera.Items.Add(answer["mac"], answer["mac"], -1);
                item.SubItems.Add(answer["ip"]);
                item.Tag = answer;
                FlowLayoutJPEG tile = new FlowLayoutJPEG(null, 320, 240);
                tile.Name = answer["mac"];
                tile.Tag = answer;
                panelJPEG.Controls.Add(tile);
            }
        }

        /// <summary>
        /// The tile list is read on the UI thread through Invoke, and it is empty in set-net-only
        /// mode. Images are fetched on this thread and each one is handed back with BeginInvoke.
        /// Any exception, for example Invoke after the form is gone, ends the loop for good.
        /// </summary>
        private void refreshImages()
        {
            try
            {
                while (true)
                {
                    FlowLayoutJPEG[] tiles = null;
                    Invoke((MethodInvoker)delegate
                    {
                        tiles = Global.isSetNetOnly ? new FlowLayoutJPEG[0] : panelJPEG.Controls.OfType<FlowLayoutJPEG>().ToArray();
                    });
                    foreach (FlowLayoutJPEG tile in tiles)
                    {
                        Dictionary<string, string> camera = (Dictionary<string, string>)tile.Tag;
                        Image image = WebInterface.getImage(camera["ip"], camera["httpport"]);
                        BeginInvoke((MethodInvoker)delegate { updateTile(tile, image); });
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Stop refreshing images : " + ex.Message);
            }
        }

        /// <summary>
        /// A null image counts as a failed fetch and raises the tile's retry count; a good image
        /// resets the count to 0. The tile is resized only when the image size differs from it.
        /// </summary>
        private void updateTile(FlowLayoutJPEG tile, Image image)
        {
            if (image == null)
            {
                tile.RefreshRetryCount++;
                tile.Refresh();
                return;
            }

            if (tile.Size != image.Size)
                tile.resizeComponent(image.Width, image.Height);
            // a 32 bpp copy: Mono's PictureBox shows nothing of a 24 bpp JPEG
            tile.updateImage(new Bitmap(image));
            tile.RefreshRetryCount = 0;
        }

        /// <summary>
        /// The fields come from the stored answer dictionary. The version labels are written
        /// whether or not the read succeeded, and the ini list is filled only in advanced mode and
        /// only when the read succeeds.
        /// </summary>
        private void listCamera_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listCamera.SelectedItems.Count == 0)
                return;
            Dictionary<string, string> camera = (Dictionary<string, string>)listCamera.SelectedItems[0].Tag;
            textIP.Text = camera["ip"];
            textNetmask.Text = camera["netmask"];
            textGateway.Text = camera["gateway"];
            textMAC.Text = camera["mac"];
            string[] versions = new string[3];
            if (!WebInterface.getNetcamVersion(camera["ip"], camera["httpport"], versions))
                labelStatus.Text = "Can't read the versions of " + camera["ip"];
            labelBios.Text = "BIOS: " + versions[0];
            labelKernel.Text = "Kernel: " + versions[1];
            labelSoftware.Text = "Software: " + versions[2];
            listIni.Items.Clear();
            Dictionary<string, string> ini = new Dictionary<string, string>();
            if (Global.isAdvancedMode && WebInterface.getIni(camera["ip"], camera["httpport"], ini))
            {
                foreach (KeyValuePair<string, string> pair in ini)
                    listIni.Items.Add(pair.Key + "=" + pair.Value);
            }
        }

        private void buttonSet_Click(object sender, EventArgs e)
        {
            if (listCamera.SelectedItems.Count == 0)
            {
                labelStatus.Text = "Select a camera first";
                return;
            }

            // Checks run in the order IP, Gateway, MAC, and only the first failure is named.
            string invalid = !Utillity.IsIpV4AddressValid(textIP.Text) ? "IP" : !Utillity.IsIpV4AddressValid(textGateway.Text) ? "Gateway" : !Utillity.IsValidMacAddress(textMAC.Text) ? "MAC" : null;
            if (invalid != null)
            {
                labelStatus.Text = "Invalid " + invalid + " address";
                return;
            }

            Dictionary<string, string> camera = (Dictionary<string, string>)listCamera.SelectedItems[0].Tag;
            // "mac" carries the address stored from the search, so the camera is found by its old
            // MAC while "newmac" carries the edited one.
            byte[] message = Encoding.ASCII.GetBytes("cmd=setnet\r\nmac=" + camera["mac"] + "\r\nnewmac=" + textMAC.Text + "\r\nip=" + textIP.Text + "\r\nnetmask=" + textNetmask.Text + "\r\ngateway=" + textGateway.Text + "\r\n");
            try
            {
                // Rows exist only after a search, so udper is set on the UDP path. On the TCP path
                // each Set opens a new connection to the camera's current IP after stopping the
                // previous one, and its reply comes back through tcper_Receive.
                if (Global.isTCP)
                {
                    if (tcper != null)
                        tcper.Stop();
                    tcper = new TCPer(camera["ip"], SETNET_PORT_NUMBER, tcper_Receive, null);
                    tcper.Start();
                    tcper.SendMessage(message);
                }
                else
                {
                    udper.SendUnicast(camera["ip"], message);
                }

                labelStatus.Text = "Set network sent to " + camera["ip"];
            }
            catch (Exception ex)
            {
                labelStatus.Text = "Can't set network: " + ex.Message;
            }
        }

        /// <summary>
        /// Sets Name, which Controls.Find uses to look the control up, and returns the control
        /// typed as T so the caller can keep setting it.
        /// </summary>
        private static T add<T>(Control parent, T control, string name, string text) where T : Control
        {
            control.Name = name;
            control.Text = text;
            parent.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Adds an auto-sized label "label"+name and a 200-pixel text box "text"+name to the
        /// parent.
        /// </summary>
        private static TextBox addField(Control parent, string name)
        {
            add(parent, new Label(), "label" + name, name).AutoSize = true;
            TextBox textBox = add(parent, new TextBox(), "text" + name, "");
            textBox.Width = 200;
            return textBox;
        }

        /// <summary>
        /// The Fill panel is added first, and WinForms docks later-added controls first, so the
        /// Fill panel gets the space left by the others. The check boxes take their states from
        /// Global before the shared handler is attached, and that handler is then called once by
        /// hand.
        /// </summary>
        private void InitializeComponent()
        {
            panelJPEG = add(this, new FlowLayoutPanel(), "panelJPEG", "");
            panelJPEG.Dock = DockStyle.Fill;
            panelJPEG.AutoScroll = true;
            FlowLayoutPanel panelDetail = add(this, new FlowLayoutPanel(), "panelDetail", "");
            panelDetail.Dock = DockStyle.Right;
            panelDetail.Width = 240;
            panelDetail.FlowDirection = FlowDirection.TopDown;
            listCamera = add(this, new ListView(), "listCamera", "");
            listCamera.Dock = DockStyle.Left;
            listCamera.Width = 260;
            listCamera.View = View.Details;
            listCamera.FullRowSelect = true;
            listCamera.MultiSelect = false;
            listCamera.HideSelection = false;
            listCamera.Columns.Add("MAC", 140);
            listCamera.Columns.Add("IP", 110);
            listCamera.SelectedIndexChanged += listCamera_SelectedIndexChanged;
            Utillity.SetDoubleBuffered(listCamera);
            FlowLayoutPanel panelTop = add(this, new FlowLayoutPanel(), "panelTop", "");
            panelTop.Dock = DockStyle.Top;
            panelTop.AutoSize = true;
            labelStatus = add(this, new Label(), "labelStatus", "Pick the local IP and press Search");
            labelStatus.Dock = DockStyle.Bottom;

            comboLocalIP = add(panelTop, new ComboBox(), "comboLocalIP", "");
            comboLocalIP.Width = 140;
            buttonSearch = add(panelTop, new Button(), "buttonSearch", "Search");
            buttonSearch.Click += buttonSearch_Click;
            checkTCP = add(panelTop, new CheckBox(), "checkTCP", "TCP");
            checkTCP.Checked = Global.isTCP;
            checkAdvanced = add(panelTop, new CheckBox(), "checkAdvanced", "Advanced");
            checkAdvanced.Checked = Global.isAdvancedMode;
            checkSetNetOnly = add(panelTop, new CheckBox(), "checkSetNetOnly", "Set net only");
            checkSetNetOnly.Checked = Global.isSetNetOnly;

            textIP = addField(panelDetail, "IP");
            textNetmask = addField(panelDetail, "Netmask");
            textGateway = addField(panelDetail, "Gateway");
            textMAC = addField(panelDetail, "MAC");
            add(panelDetail, new Button(), "buttonSet", "Set").Click += buttonSet_Click;
            labelBios = add(panelDetail, new Label(), "labelBios", "BIOS:");
            labelBios.AutoSize = true;
            labelKernel = add(panelDetail, new Label(), "labelKernel", "Kernel:");
            labelKernel.AutoSize = true;
            labelSoftware = add(panelDetail, new Label(), "labelSoftware", "Software:");
            labelSoftware.AutoSize = true;
            listIni = add(panelDetail, new ListBox(), "listIni", "");
            listIni.Size = new Size(220, 240);

            foreach (CheckBox checkBox in new CheckBox[] { checkTCP, checkAdvanced, checkSetNetOnly })
                checkBox.CheckedChanged += checkBox_CheckedChanged;
            checkBox_CheckedChanged(this, EventArgs.Empty);
            ClientSize = new Size(1180, 640);
            Text = "IP_CAM_TUNNING";
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
        }
    }
}
