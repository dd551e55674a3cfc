/*
 * Runs a hidden tray form that hosts a MARSListener on a background thread and lets the user edit
 * the listening address, port, key and two flags, which are saved to the application settings. A
 * static logger writes timestamped lines to a log file in the TEMP folder and swallows its own
 * write errors. Every stop follows the same order: call StopListening, abort the thread if it is
 * still alive, then null both fields. A restart repeats that order and builds a fresh listener and
 * thread. The text boxes are checked when they lose focus and revert to the saved value when they
 * are empty or invalid.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using MSIAfterburnerRemoteServer.Properties;

namespace MSIAfterburnerRemoteServer
{    
    /************************************************************************************
    *  Simple logger
    ************************************************************************************/
    class MARSLogger
    {
        /// <summary>
        /// If TEMP is unset, the null concatenates as empty and the path becomes \MARS.log at the
        /// root of the current drive.
        /// </summary>
        static readonly string LOG_FILENAME = Environment.GetEnvironmentVariable("TEMP") + @"\MARS.log";
        static bool isDebug = false;

        public static bool IsDebug
        {
            get { return isDebug; }
            set { isDebug = value; }
        }

        /**
         * Clear log
         */
        public static void ClearLog()
        {
            // Lines share one format: a local timestamp to the millisecond, a colon, the text,
            // then CRLF.
            string msg = String.Format("{0}: {1}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), "Creating MARS Log File");
            try
            {
                // WriteAllText replaces any earlier file, so each successful start begins a fresh
                // log. Write failures are ignored so that logging never throws back into the
                // caller.
                File.WriteAllText(LOG_FILENAME, msg);
            } catch (Exception)
            {
                //SWALLOW ERRORS
            }
        }

        /**
         * Log message
         */ 
        public static void LogMessage(string msg)
        {
            msg = String.Format("{0}: {1}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), msg);
            try
            {
                // AppendAllText creates the file if it is missing, so logging still works when
                // ClearLog never ran or failed.
                File.AppendAllText(LOG_FILENAME, msg);
            }
            catch (Exception)
            {
                //SWALLOW ERRORS
            }
        }

        /**
         * Log error
         */ 
        public static void LogError(Exception ex)
        {
            // Only the first inner exception's message is written, not deeper levels of the chain.
            // Each part is written as its own timestamped line.
            LogMessage(ex.Message);
            if (ex.InnerException != null)
            {
                LogMessage(ex.InnerException.Message);
            }
            if (ex.StackTrace != null)
            {
                LogMessage(ex.StackTrace);
            }
        }

        /**
         * Log error with message
         */
        public static void LogError(Exception ex, string msg)
        {
            // The caller's context text is written first so that the exception lines that follow
            // can be traced to where they were caught.
            LogMessage(msg);
            LogMessage(ex.Message);
            if (ex.InnerException != null)
            {
                LogMessage(ex.InnerException.Message);
            }
            if (ex.StackTrace != null)
            {
                LogMessage(ex.StackTrace);
            }
        }
    }

    public partial class MSIAfterburnerRemoteServer : Form
    {
        /// <summary>
        /// A null value means no listener is running; the tray click handler and the stop sequences
        /// test for it.
        /// </summary>
        MARSListener marsListener;
        Thread listenerThread;

        public MSIAfterburnerRemoteServer()
        {
            InitializeComponent();


            toolStripTextBoxAddress.Text = Settings.Default.IPAddress;
            toolStripTextBoxPort.Text = Settings.Default.Port.ToString();
            toolStripTextBoxSecurityKey.Text = Settings.Default.Key;
            // Reassigning each flag to itself sets it through the settings object before Save
            // runs; the values do not change.
            Settings.Default.NormalizeXMLResponse = Settings.Default.NormalizeXMLResponse;
            Settings.Default.UseRealtimeOCValues = Settings.Default.UseRealtimeOCValues;
            Settings.Default.Save();
            if (Settings.Default.MonitorOnly)
            {
                this.toolStripMenuItemMonitorOnly.Checked = true;
            }
            if (Settings.Default.UseRealtimeOCValues)
            {
                this.toolStripMenuItemUseRealtimeOCValues.Checked = true;
            }

            try
            {
                // If the listener constructor throws, ClearLog is skipped, so older log lines stay
                // behind the new error entry. The log is begun before the thread starts, so that
                // the listener's first lines are not lost. The form keeps running without a
                // listener.
                this.marsListener = new MARSListener(this);
                this.listenerThread = new Thread(new ThreadStart(marsListener.StartListening));
                MARSLogger.ClearLog();
                this.listenerThread.Start();
            }
            catch (Exception ex)
            {
                MARSLogger.LogError(ex, "MARS Initialization");
                MessageBox.Show(@"Error initializing server.  See log for more details.", @"MSI Afterburner Remote Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MSIAfterburnerRemoteServer_OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.marsListener != null)
            {
                // The listener is asked to stop first. Abort is only the fallback for a thread
                // that is still running afterwards.
                this.marsListener.StopListening();
            }
            if (this.listenerThread != null && this.listenerThread.IsAlive)
            {
                this.listenerThread.Abort();
            }
            this.listenerThread = null;
            this.marsListener = null;
        }

        private void toolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            if (this.marsListener != null)
            {
                this.marsListener.StopListening();
            }
            if (this.listenerThread != null && this.listenerThread.IsAlive)
            {
                this.listenerThread.Abort();
            }
            this.listenerThread = null;
            this.marsListener = null;
            // Both fields are already null, so any later pass through the same stop sequence finds
            // nothing to stop.
            this.Close();
        }

        private void toolStripTextBoxAddress_LostFocus(object sender, EventArgs e)
        {
            if (this.toolStripTextBoxAddress.Text == String.Empty)
            {
                this.toolStripTextBoxAddress.Text = Settings.Default.IPAddress;
                return;
            }
            try
            {
                // "*" is accepted as the wildcard without parsing. Any other text must parse as an
                // IP address; text like "abc" throws and reverts. The parsed value is thrown away,
                // and the running listener is not changed here.
                if (this.toolStripTextBoxAddress.Text != "*")
                {
                    IPAddress.Parse(this.toolStripTextBoxAddress.Text);
                }
                Settings.Default.IPAddress = this.toolStripTextBoxAddress.Text;
                Settings.Default.Save();
            }
            catch (Exception)
            {
                this.toolStripTextBoxAddress.Text = Settings.Default.IPAddress;
            }
        }

        private void toolStripTextBoxPort_LostFocus(object sender, EventArgs e)
        {
            if (this.toolStripTextBoxPort.Text == String.Empty)
            {
                this.toolStripTextBoxPort.Text = Settings.Default.Port.ToString();
                return;
            }
            try
            {
                // Convert.ToInt32 throws on text like "80x" or on numbers outside the int range,
                // and the box reverts. Any value that fits in an int is saved as it is.
                Settings.Default.Port = Convert.ToInt32(this.toolStripTextBoxPort.Text);
                Settings.Default.Save();
            }
            catch (Exception)
            {
                this.toolStripTextBoxPort.Text = Settings.Default.Port.ToString();
            }            
        }

        private void toolStripTextBoxSecurityKey_LostFocus(object sender, EventArgs e)
        {
            // An empty box reverts to the stored key, so the key cannot be cleared from here. The
            // designer limits the key to 64 characters.
            if (this.toolStripTextBoxSecurityKey.Text == String.Empty)
            {
                this.toolStripTextBoxSecurityKey.Text = Settings.Default.Key;
                return;
            }

            // Save security key
            try
            {
                Settings.Default.Key = this.toolStripTextBoxSecurityKey.Text;
                Settings.Default.Save();
            }
            catch (Exception)
            {
                this.toolStripTextBoxSecurityKey.Text = Settings.Default.Key;
            }
        }

        private void toolStripMenuItemRestart_Click(object sender, EventArgs e)
        {

            // Stop the current thread
            if (this.marsListener != null)
            {
                // Restart uses the same stop order as Exit, then always builds a new listener,
                // even if the old one was never created. Unlike the constructor, this method does
                // not catch failures.
                this.marsListener.StopListening();
            }
            if (this.listenerThread != null && this.listenerThread.IsAlive)
            {
                this.listenerThread.Abort();
            }
            this.listenerThread = null;
            this.marsListener = null;

            // Start up the new thread
            this.marsListener = new MARSListener(this);
            this.listenerThread = new Thread(new ThreadStart(marsListener.StartListening));
            this.listenerThread.Start();
        }

        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // A right click is left to the context menu that the designer attaches to the icon.
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                return;
            }

            if (this.marsListener != null)
            {
                try
                {
                    String port = marsListener.Port.ToString();
                    // The loopback URL is always listed first.
                    String addresses = "Server listening for requests on: \n" + "http://127.0.0.1:" + port + "/";
                    if (marsListener.GetPrefixes().StartsWith("http://*:"))
                    {
                        // Only adapters that are up are checked, and from them only DNS-eligible
                        // IPv4 unicast addresses. For example, one such address on port 8080 gives
                        // a balloon with two URLs: loopback, then that address.
                        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            if (adapter.OperationalStatus == OperationalStatus.Up)
                            {
                                IPInterfaceProperties ipProps = adapter.GetIPProperties();
                                foreach (IPAddressInformation uniCast in ipProps.UnicastAddresses)
                                {
                                    if (uniCast.IsDnsEligible)
                                    {
                                        if (uniCast.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            addresses += "\nhttp://" + uniCast.Address + ":" + port + "/";
                                        }
                                    }
                                }
                            }
                        }
                        this.notifyIcon.ShowBalloonTip(100, Application.ProductName, addresses, ToolTipIcon.Info);
                    } else {
                        // With a fixed address, the text comes from the listener's own GetPrefixes
                        // instead of an adapter scan.
                        this.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Server listening for requests on: \n" + marsListener.GetPrefixes(), ToolTipIcon.Info);
                    }
                }
                catch (Exception ex)
                {
                    MARSLogger.LogError(ex, "System tray left click");
                }
            } else {
                // An error balloon appears when the listener was never created or has been
                // cleared.
                this.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Server not listening", ToolTipIcon.Error);
            }
        }

        private void toolStripMenuItemAbout_Click(object sender, EventArgs e)
        {
            AboutBox1 aboutBox = new AboutBox1();
            aboutBox.ShowDialog();
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
            // by hand.
            aboutBox.Dispose();
        }

        private void toolStripMenuItemMonitorOnly_Click(object sender, EventArgs e)
        {
            // Toggle the stored flag, save it, then set the check mark from the stored value so
            // the menu and settings stay in step.
            Settings.Default.MonitorOnly = !Settings.Default.MonitorOnly;
            Settings.Default.Save();
            toolStripMenuItemMonitorOnly.Checked = Settings.Default.MonitorOnly;
        }

        private void toolStripMenuItemUseRealtimeOCValues_Click(object sender, EventArgs e)
        {
            // Same toggle, save and check-mark pattern as Monitor Only.
            Settings.Default.UseRealtimeOCValues = !Settings.Default.UseRealtimeOCValues;
            Settings.Default.Save();
            toolStripMenuItemUseRealtimeOCValues.Checked = Settings.Default.UseRealtimeOCValues;
        }

        /**
        Unhandled exception handler
        */
        public void UnhandledExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            // The signature matches ThreadExceptionEventHandler. After logging and showing the
            // message box, the application keeps running.
            MARSLogger.LogError(e.Exception);
            MessageBox.Show(@"An unknown error has occurred.  Please see log for more details.", @"MSI Afterburner Remote Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
