/*
 * Provides the fixture and helpers the HTTP tests run on. Server builds the program's form once,
 * in this process, after pointing environment variables and settings at a temporary folder and a
 * free port, and xunit shares it across the Server collection. ServerTest resets the memory files
 * and settings before each test, Send and Reply carry a request and read its XML answer, and the
 * tray helpers reach menu items by name.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MSIAfterburnerRemoteServer.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSIAfterburnerRemoteServer.Tests
{
    /// <summary>
    /// The program as Main builds it, listening on 127.0.0.1 and a free port, with the stand-in
    /// host's memory files, MARS.log and afterburner.log in one temporary folder.
    /// </summary>
    public class Server
    {
        public const string KEY = "secret";
        /// <summary>
        /// A new Guid per fixture keeps runs from sharing files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mars-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public MSIAfterburnerRemoteServer Form;
        public string StartLog;

        public Server()
        {
            // Every variable and setting below is set before Start builds the form, so the form
            // starts with them.
            Directory.CreateDirectory(this.Folder);
            Environment.SetEnvironmentVariable("TEMP", this.Folder);
            // SharedMemory looks this variable up on every open, so the files ServerTest writes
            // into Folder are the memory the server reads.
            Environment.SetEnvironmentVariable("MSIAB_SHARED_MEMORY", this.Folder);
            // Points the program files lookup at stubs/ProgramFiles, four folders above the test
            // binary's base directory.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ProgramFiles")));
            Settings.Default.IPAddress = "127.0.0.1";
            Settings.Default.Port = this.Port;
            Settings.Default.Key = KEY;
            this.Start();
            // Captured right after startup, before any test adds to the log.
            this.StartLog = this.Log;
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(this.Folder, "MARS.log")); }
        }

        public void Start()
        {
            this.Form = new MSIAfterburnerRemoteServer();
            this.WaitUntilServing(this.Port);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener stops at once so the server
            // can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void WaitUntilServing(int port)
        {
            // Any answer, even 404 for /nothing, gives a nonzero status and ends the wait. After
            // 100 tries 100 ms apart, about 10 seconds, it returns without failing.
            for (int i = 0; i < 100 && Send("/nothing", null, "MSIAfterburner", KEY, port).Status == 0; i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends a request with Basic authentication; the status is 0 when nothing answers.
        /// </summary>
        public static Reply Send(string path, string body, string user, string key, int port)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            request.KeepAlive = false;
            request.Timeout = 10000;
            // A hand-written header sends the credentials on the first request instead of waiting
            // for a 401 challenge.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + key));
            HttpWebResponse response;
            try
            {
                // A null body makes a GET; any other, even empty, a POST.
                if (body != null)
                {
                    request.Method = "POST";
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // GetResponse throws on error statuses, so 4xx and 5xx replies come from the
                // exception, which has no response when nothing answered.
                response = (HttpWebResponse)ex.Response;
                if (response == null)
                {
                    return new Reply(0, null);
                }
            }
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                Reply reply = new Reply((int)response.StatusCode, reader.ReadToEnd());
                response.Close();
                return reply;
            }
        }
    }

    public class Reply
    {
        public readonly int Status;
        public readonly string Text;

        public Reply(int status, string text)
        {
            this.Status = status;
            this.Text = text;
        }

        /// <summary>
        /// Parses Text on each call and returns the first matching node's text, or null when
        /// nothing matches.
        /// </summary>
        public string Value(string xpath)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(this.Text);
            XmlNode node = document.SelectSingleNode(xpath);
            return node == null ? null : node.InnerText;
        }
    }

    /// <summary>
    /// xunit builds one Server for the collection and passes it to each test class's constructor.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<Server>
    {
    }

    /// <summary>
    /// Each test starts from the same memory files and settings, and reaches the tray menu's items
    /// by their names.
    /// </summary>
    [Collection("Server")]
    public abstract class ServerTest
    {
        /// <summary>
        /// {0} fills both entries' Flags and {1} GPU 0's current and default fan flags; GPU 0 has
        /// core clock, fan and power limit values, GPU 1 only core clock.
        /// </summary>
        public const string CONTROL = @"<ControlMemory><Header><GpuEntryCount>2</GpuEntryCount></Header><ControlMemoryGpuEntries>
<ControlMemoryGpuEntry><Flags>{0}</Flags><CoreClockCur>1500</CoreClockCur><CoreClockDef>1400</CoreClockDef><FanSpeedCur>70</FanSpeedCur><FanSpeedDef>40</FanSpeedDef>
<FanFlagsCur>{1}</FanFlagsCur><FanFlagsDef>{1}</FanFlagsDef><PowerLimitCur>90</PowerLimitCur><PowerLimitDef>100</PowerLimitDef></ControlMemoryGpuEntry>
<ControlMemoryGpuEntry><Flags>{0}</Flags><CoreClockCur>1600</CoreClockCur><CoreClockDef>1450</CoreClockDef></ControlMemoryGpuEntry></ControlMemoryGpuEntries></ControlMemory>";
        /// <summary>
        /// XmlSerializer reads a flags enum as member names separated by spaces, so this is all
        /// three flags.
        /// </summary>
        public const string ALL_FLAGS = "MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_CLOCK_CONTROL_SUPPORTED MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_FAN_SPEED_CONTROL_SUPPORTED MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_POWER_LIMIT_CONTROL_SUPPORTED";
        public const string FAN_NONE = "MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG_NONE";
        public const string MONITOR = @"<HardwareMonitor><Header><EntryCount>3</EntryCount><GpuEntryCount>2</GpuEntryCount></Header><Entries>
<HardwareMonitorEntry><srcName>GPU1 temperature</srcName><srcUnits>°C</srcUnits><localizedSrcUnits>°C</localizedSrcUnits><data>61</data></HardwareMonitorEntry>
<HardwareMonitorEntry><srcName>GPU1 usage</srcName><srcUnits>%</srcUnits><localizedSrcUnits>%</localizedSrcUnits><data>12.5</data></HardwareMonitorEntry>
<HardwareMonitorEntry><srcName>GPU2 temperature</srcName><srcUnits>°C</srcUnits><localizedSrcUnits>°C</localizedSrcUnits><data>55</data></HardwareMonitorEntry></Entries>
<GpuEntries><HardwareMonitorGpuEntry><Device>GPU One</Device></HardwareMonitorGpuEntry><HardwareMonitorGpuEntry><Device>GPU Two</Device></HardwareMonitorGpuEntry></GpuEntries></HardwareMonitor>";

        protected readonly Server server;

        /// <summary>
        /// xunit builds a new instance per test, so this runs before every test: memory rewritten,
        /// the host log removed so a test sees only its own launch, and changed settings set back.
        /// </summary>
        protected ServerTest(Server server)
        {
            this.server = server;
            this.WriteControl(ALL_FLAGS, FAN_NONE);
            File.WriteAllText(Path.Combine(server.Folder, "MAHMSharedMemory.xml"), MONITOR);
            File.Delete(Path.Combine(server.Folder, "afterburner.log"));
            Settings.Default.Key = Server.KEY;
            Settings.Default.MonitorOnly = false;
            Settings.Default.NormalizeXMLResponse = false;
            Settings.Default.UseRealtimeOCValues = false;
        }

        protected void WriteControl(string flags, string fanFlags)
        {
            File.WriteAllText(this.ControlFile, String.Format(CONTROL, flags, fanFlags));
        }

        protected string ControlFile
        {
            get { return Path.Combine(this.server.Folder, "MACMSharedMemory.xml"); }
        }

        /// <summary>
        /// A value of the control memory's file, as a commit left it.
        /// </summary>
        protected string Control(int gpu, string name)
        {
            XmlDocument document = new XmlDocument();
            document.Load(this.ControlFile);
            // SelectNodes indexes from zero, unlike the XPath positions in the tests.
            return document.SelectNodes("/ControlMemory/ControlMemoryGpuEntries/ControlMemoryGpuEntry")[gpu][name].InnerText;
        }

        protected Reply Send(string path, string body = null, string user = "MSIAfterburner", string key = Server.KEY)
        {
            return Server.Send(path, body, user, key, this.server.Port);
        }

        /// <summary>
        /// Returns null when no item has the name; an item of another type makes the cast throw.
        /// </summary>
        protected T Item<T>(string name) where T : ToolStripItem
        {
            return (T)Find(this.server.Form.notifyIcon.ContextMenuStrip.Items, name);
        }

        private static ToolStripItem Find(ToolStripItemCollection items, string name)
        {
            foreach (ToolStripItem item in items)
            {
                // Depth first: an item's own name is checked before its drop-down items, and only
                // menu items are searched into.
                ToolStripItem found = item.Name == name ? item : item is ToolStripMenuItem ? Find(((ToolStripMenuItem)item).DropDownItems, name) : null;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Types into a text box of the tray menu and leaves it.
        /// </summary>
        protected void Type(string name, string text)
        {
            ToolStripTextBox box = this.Item<ToolStripTextBox>(name);
            box.Text = text;
            // OnLostFocus is protected, so reflection invokes it, and whatever handles the box's
            // LostFocus runs as if the user had left it.
            typeof(ToolStripControlHost).GetMethod("OnLostFocus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
        }

        protected void Restart()
        {
            this.Item<ToolStripMenuItem>("toolStripMenuItemRestart").PerformClick();
            // Waits on the port the settings now hold, which a test may have changed, not the
            // fixture's Port.
            this.server.WaitUntilServing(Settings.Default.Port);
        }
    }
}
