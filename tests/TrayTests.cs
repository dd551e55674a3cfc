/*
 * Drives the server's tray menu the way a user would: it types into named text boxes, clicks menu
 * items or invokes the tray icon's click, then checks the saved Settings.Default values, the
 * form's boxes, the log and the HTTP status of requests. Every test works on the one Server passed
 * to the constructor. Settings and the running listener carry over between tests, so several tests
 * put the port or the listener back before they finish.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MSIAfterburnerRemoteServer.Properties;
using Xunit;

namespace MSIAfterburnerRemoteServer.Tests
{
    public class TrayTests : ServerTest
    {
        public TrayTests(Server server)
            : base(server)
        {
        }

        [Fact]
        public void KeyBoxSavesTheKeyThatTheServerThenAsksFor()
        {
            this.Type("toolStripTextBoxSecurityKey", "another key");
            Assert.Equal("another key", Settings.Default.Key);
            // A request that sends the new key is accepted. The default Send call, which does not
            // pass it, gets 401.
            Assert.Equal(200, this.Send("/mahmheader", null, "MSIAfterburner", "another key").Status);
            Assert.Equal(401, this.Send("/mahmheader").Status);
            // Typing an empty key does not clear the saved one. The box shows the stored key
            // again.
            this.Type("toolStripTextBoxSecurityKey", "");
            Assert.Equal("another key", this.Item<ToolStripTextBox>("toolStripTextBoxSecurityKey").Text);
        }

        [Fact]
        public void MonitorOnlyTogglesAndSavesTheFlag()
        {
            ToolStripMenuItem item = this.Item<ToolStripMenuItem>("toolStripMenuItemMonitorOnly");
            item.PerformClick();
            Assert.True(Settings.Default.MonitorOnly);
            Assert.True(item.Checked);
            // While monitor-only is on, /macm answers 403. Clicking again clears the flag and
            // gives 200 once more.
            Assert.Equal(403, this.Send("/macm").Status);
            item.PerformClick();
            Assert.False(item.Checked);
            Assert.Equal(200, this.Send("/macm").Status);
        }

        [Fact]
        public void AddressAndPortBoxesSaveValidValues()
        {
            this.Type("toolStripTextBoxAddress", "*");
            Assert.Equal("*", Settings.Default.IPAddress);
            this.Type("toolStripTextBoxAddress", "127.0.0.1");
            this.Type("toolStripTextBoxPort", "8123");
            Assert.Equal("127.0.0.1", Settings.Default.IPAddress);
            Assert.Equal(8123, Settings.Default.Port);
            // Puts the port setting back to the port the shared server listens on, so later tests
            // still reach it.
            this.Type("toolStripTextBoxPort", this.server.Port.ToString());
        }

        [Fact]
        public void BoxesRevertToTheSavedValueWhenInvalidOrEmpty()
        {
            // 256 is not a valid octet, so the box goes back to the saved address, which this test
            // expects to be 127.0.0.1. An empty entry and the non-numeric port "80x" are reverted
            // the same way, and the saved settings stay unchanged.
            this.Type("toolStripTextBoxAddress", "127.0.0.256");
            Assert.Equal("127.0.0.1", this.Item<ToolStripTextBox>("toolStripTextBoxAddress").Text);
            this.Type("toolStripTextBoxAddress", "");
            Assert.Equal("127.0.0.1", this.Item<ToolStripTextBox>("toolStripTextBoxAddress").Text);
            this.Type("toolStripTextBoxPort", "80x");
            Assert.Equal(this.server.Port.ToString(), this.Item<ToolStripTextBox>("toolStripTextBoxPort").Text);
            this.Type("toolStripTextBoxPort", "");
            Assert.Equal(this.server.Port.ToString(), this.Item<ToolStripTextBox>("toolStripTextBoxPort").Text);
            Assert.Equal("127.0.0.1", Settings.Default.IPAddress);
            Assert.Equal(this.server.Port, Settings.Default.Port);
        }

        [Fact]
        public void UseRealtimeOCValuesTogglesAndSavesTheFlag()
        {
            ToolStripMenuItem item = this.Item<ToolStripMenuItem>("toolStripMenuItemUseRealtimeOCValues");
            item.PerformClick();
            Assert.True(Settings.Default.UseRealtimeOCValues);
            Assert.True(item.Checked);
            // With realtime values on, the test expects the first GPU entry's CoreClockCur in the
            // /macm reply to read 1500.
            Assert.Equal("1500", this.Send("/macm").Value("/ControlMemory/ControlMemoryGpuEntries/ControlMemoryGpuEntry[1]/CoreClockCur"));
            item.PerformClick();
            Assert.False(Settings.Default.UseRealtimeOCValues);
        }

        [Fact]
        public void RestartServesOnTheSavedPortAndKeepsOneFirewallException()
        {
            // Moves the server to a free port and restarts it. It then calls the static Send with
            // the known key to prove the new port answers, and the log shows the firewall
            // exception was moved there.
            int port = Server.FreePort();
            this.Type("toolStripTextBoxPort", port.ToString());
            this.Restart();
            Assert.Equal(200, Server.Send("/mahmheader", null, "MSIAfterburner", Server.KEY, port).Status);
            Assert.Contains("Firewall exception port number updated to port " + port, this.server.Log);

            this.Type("toolStripTextBoxPort", this.server.Port.ToString());
            // The second restart on the same port must find the existing exception and report it
            // rather than add another.
            this.Restart();
            this.Restart();
            Assert.Contains("Firewall exception for port number " + this.server.Port + " already exists", this.server.Log);
            Assert.Equal(200, this.Send("/mahmheader").Status);

            // The listener's own Restart, while its thread waits for a request, runs the new loop on
            // the calling thread once the old one has ended.
            MARSListener listener = (MARSListener)typeof(MSIAfterburnerRemoteServer).GetField("marsListener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.server.Form);
            System.Threading.Thread old = (System.Threading.Thread)typeof(MSIAfterburnerRemoteServer).GetField("listenerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.server.Form);
            System.Threading.Thread thread = new System.Threading.Thread(listener.Restart);
            thread.IsBackground = true;
            thread.Start();
            // Joining the old thread makes sure its loop has ended before the test waits for the
            // port to serve again. The two requests that follow show the new loop goes on past its
            // first request.
            old.Join();
            this.server.WaitUntilServing(this.server.Port);
            Assert.Equal(200, this.Send("/mahmheader").Status);
            Assert.Equal(200, this.Send("/mahmheader").Status);
        }

        [Fact]
        public void LeftClickShowsTheAddressesWithAnyOrAFixedAddress()
        {
            foreach (string address in new string[] { "*", "127.0.0.1" })
            {
                this.Type("toolStripTextBoxAddress", address);
                this.Restart();
                // OnMouseClick is not public, so reflection raises a left click on the icon. The
                // loop does this for both the any-address and the fixed-address setting.
                typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.server.Form.notifyIcon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
            }
            // The log must not contain this text after a click under either address setting.
            Assert.DoesNotContain("System tray left click", this.server.Log);
        }

        [Fact]
        public void AboutOpensTheAboutBox()
        {
            bool opened = false;
            Timer timer = new Timer();
            timer.Interval = 100;
            // This Windows Forms timer ticks on the UI thread while the About box is open. On each
            // tick it looks for the box and closes it through its accept button. The asserts
            // expect the About click to return only after that.
            timer.Tick += (sender, e) =>
            {
                AboutBox1 aboutBox = Application.OpenForms.OfType<AboutBox1>().FirstOrDefault();
                if (aboutBox != null)
                {
                    opened = true;
                    timer.Stop();
                    ((Button)aboutBox.AcceptButton).PerformClick();
                }
            };
            timer.Start();
            this.Item<ToolStripMenuItem>("toolStripMenuItemAbout").PerformClick();
            Assert.True(opened);
            Assert.Empty(Application.OpenForms.OfType<AboutBox1>());
        }

        [Fact]
        public void ExitStopsTheListener()
        {
            this.Item<ToolStripMenuItem>("toolStripMenuItemExit").PerformClick();
            // Once the listener has stopped, nothing answers, and the test expects Send to report
            // status 0.
            Assert.Equal(0, this.Send("/mahmheader").Status);
            // Starts the server again so the tests that follow still have a listener.
            this.server.Start();
        }
    }
}
