/*
 * Runs an HTTP server that exposes GPU control and hardware-monitor shared memory as XML, behind
 * Basic authentication, and applies overclock, reset, profile and launch commands. StartListening
 * reads the address and port from settings, makes sure a firewall port exception exists, and then
 * handles requests one at a time on the calling thread until shouldListen goes false. Each
 * authenticated request goes to ProcessRequestData, which dispatches on the URL path. It builds a
 * ControlMemory or HardwareMonitor view, serializes it or changes it, writes a UTF-8 XML body and
 * disconnects the views. Restart and StopListening stop the listener from another thread, which
 * ends the blocking loop.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using MSI.Afterburner;
using MSI.Afterburner.Exceptions;
using MSIAfterburnerRemoteServer.Properties;
using System.Web;
using System.Threading;
using System.Security.Principal;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace MSIAfterburnerRemoteServer
{
    /// <summary>
    /// Owns the HttpListener and its request loop. The shouldListen flag, the server reference and
    /// the listening thread are shared between the loop and the Restart and StopListening callers.
    /// Only one loop is meant to run at a time, and Restart waits for the old loop before starting
    /// a new one.
    /// </summary>
    class MARSListener
    {
        private const int RequestThreadAbortedException = 995; //Error code to check against HttpListenerException.ErrorCode on the thread abort exception that occurs when stopping the HttpListener
        /// <summary>
        /// Message texts placed inside the XML error or info bodies, and also used as the HTTP
        /// status description through setResponseStatus.
        /// </summary>
        private const string ERR_INVALID_ARGS = "Invalid Arguments";
        private const string ERR_UNKNOWN_COMMAND = "Unknown Command";
        private const string ERR_ACCESS_DENIED = "Access denied";
        /// <summary>
        /// The literal values processMACMSetting accepts in place of a number: DEFAULT copies the
        /// entry's default value, and AUTO, for fan speed only, switches the fan flag to automatic.
        /// </summary>
        private const string DEFAULT = "default";
        private const string AUTO = "auto";
        private const string SETTINGS_SUCCESSFUL = "Setting applied successfully";
        private const string PROCESS_ABORTED = "Command could not complete sucessfully.  Process aborted.";
        private const string PROFILE_APPLIED = "Profile command sucessfully sent to host";
        private const string RESET_APPLIED = "Values sucessfully reset";
        private const string LAUNCH_SUCCESSFUL = "MSI Afterburner launched successfully";

        /// <summary>
        /// Volatile because StopListening and Restart write it from another thread while the loop
        /// thread reads it on each pass.
        /// </summary>
        private volatile bool shouldListen = true; //Loop stops when set to false.  Can be set to false on errors or user choice.
        /// <summary>
        /// Used only for its notifyIcon, to show balloon tips on start, restart and request errors.
        /// </summary>
        private MSIAfterburnerRemoteServer systray; //Reference to the Systray form.
        /// <summary>
        /// A new instance is created on every StartListening call. Restart and StopListening set it
        /// to null, and GetPrefixes treats null as not running.
        /// </summary>
        private HttpListener server; //Instance of the HttpListener.  Listens for requests.
        /// <summary>
        /// Holds the thread that called StartListening, because that method runs its loop on the
        /// caller's own thread.
        /// </summary>
        private Thread listeningThread; //The thread that runs the request loop.  Restart waits for it to end.
        /// <summary>
        /// Set only in StartListening, so it stays 0 until the first start.
        /// </summary>
        private int port;

        /// <summary>
        /// Constructor takes a reference to the systray form as it will be used to display balloon tips.
        /// </summary>
        /// <param name="mainForm"></param>
        public MARSListener(MSIAfterburnerRemoteServer mainForm)
        {
            // Keeps only the reference; nothing is shown until the first start or restart.
            systray = mainForm;
        }

        /// <summary>
        /// Reading Property for the port number.
        /// </summary>
        public int Port
        {
            // Returns the port from the last StartListening call, or 0 before any call.
            get { return port; }
        }

        /// <summary>
        /// Starts the listening on a defined IP address and port.  Will listen on all if the IP address is not specified.
        /// </summary>
        public void StartListening()
        {
            // The setting "*" binds the prefix to every local address. Any other value must parse
            // as an IP address.
            string IPAddress = Settings.Default.IPAddress;
            if (IPAddress != "*")
            {
                try
                {
                    // Parsing and formatting turn the setting into the address's standard text
                    // form. Text that is not an address throws FormatException, which is caught
                    // below.
                    IPAddress = System.Net.IPAddress.Parse(Settings.Default.IPAddress).ToString();
                    MARSLogger.LogMessage("localaddress: " + IPAddress);
                }
                catch (System.FormatException fx)
                {
                    // The method returns before any listener is created, so server stays null and
                    // GetPrefixes reports "Not Available". shouldListen is left unchanged.
                    systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Error starting server: " + fx.Message, ToolTipIcon.Error);
                    MARSLogger.LogError(fx, "Error starting server");
                    return;
                }
                catch (Exception gx)
                {
                    systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "An error occured: " + gx.Message, ToolTipIcon.Error);
                    MARSLogger.LogError(gx, "An error occured");
                    return;
                }
            }
            else
            {
                MARSLogger.LogMessage("localaddress: *");
            }

            try
            {
                // Reading the setting is guarded, and if the read throws, the fixed fallback below
                // is used instead.
                port = Settings.Default.Port;
            }
            catch
            {
                port = 82;
            }
            MARSLogger.LogMessage("port: " + port.ToString());

            MARSLogger.LogMessage("Checking Windows firewall for an exception for port: " + port.ToString());
            // Runs before the listener starts. Any firewall failure is logged inside OpenFirewall
            // and does not stop the server from starting.
            OpenFirewall(port);

            server = new System.Net.HttpListener();
            server.Prefixes.Add("http://" + IPAddress + ":" + port.ToString() + "/");
            try
            {
                // Start can fail, for example if the port is already taken or the process lacks
                // rights to the prefix. Any failure shows a tip and returns with the loop flag
                // off.
                server.Start();
                // Only Basic authentication is enabled, so the identity on each context is an
                // HttpListenerBasicIdentity that carries the plain password checked below.
                server.AuthenticationSchemes = AuthenticationSchemes.Basic;
                // Write errors from clients that disconnect mid-response are ignored instead of
                // thrown into the loop.
                server.IgnoreWriteExceptions = true;
            }
            catch (Exception ex)
            {
                systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Error starting server: " + ex.Message, ToolTipIcon.Error);
                shouldListen = false;
                return;
            }

            // From here on this call blocks until shouldListen is false, so the caller must run
            // StartListening on a thread it can spare.
            listeningThread = Thread.CurrentThread;
            while (shouldListen)
            {
                try
                {
                    // Blocks until a request arrives. Calling Stop or Close from another thread
                    // makes it throw, and that is how the loop is woken up to exit.
                    HttpListenerContext context = server.GetContext();
                    try
                    {
                        HttpListenerRequest request = context.Request;
                        HttpListenerResponse response = context.Response;
                        HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;

                        // Both the fixed user name and the password from the Key setting must
                        // match. Any mismatch gets a 401 with an XML error body.
                        if (identity.Name == "MSIAfterburner" && identity.Password == Settings.Default.Key)
                        {
                            ProcessRequestData(request, response);
                        }
                        else
                        {
                            String response_message_access_denied = sendError(ERR_ACCESS_DENIED);
                            setResponseStatus(response, HttpStatusCode.Unauthorized, response_message_access_denied);

                            // The body is encoded once so that ContentLength64 matches the exact
                            // number of bytes written.
                            byte[] outboundBytes = Encoding.UTF8.GetBytes(response_message_access_denied);
                            response.ContentLength64 = outboundBytes.LongLength;
                            Stream outputStream = response.OutputStream;
                            outputStream.Write(outboundBytes, 0, outboundBytes.Length);
                            outputStream.Close();
                        }
                        try
                        {
                            // Runs for both the processed and the denied paths. Any failure here
                            // is ignored because the body has already been written or the client
                            // is gone.
                            context.Response.Close(); //Close the response to ensure the results are sent to the client
                        }
                        catch { }
                    }
                    catch (HttpListenerException he)
                    {
                        // Other listener errors during a request only show a tip, and the loop
                        // goes on to the next request.
                        if (he.ErrorCode != MARSListener.RequestThreadAbortedException) //If the error isn't the aborted exception we received when the request.. errr.. aborted, then.. raise the error
                        {
                            systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Error processing request: " + he.Message, ToolTipIcon.Error);
                        }
                    }
                    catch (ThreadAbortException)
                    { }
                    catch (Exception ex)
                    {
                        // Any other failure during a request is reported to the client as a 500
                        // with the exception message in the XML body.
                        systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Error processing request: " + ex.Message, ToolTipIcon.Error);

                        HttpListenerResponse response = context.Response;
                        String response_message = sendError(ex);
                        setResponseStatus(response, HttpStatusCode.InternalServerError, response_message);
                        byte[] outboundBytes = Encoding.UTF8.GetBytes(response_message);
                        response.ContentLength64 = outboundBytes.LongLength;
                        Stream outputStream = response.OutputStream;
                        outputStream.Write(outboundBytes, 0, outboundBytes.Length);
                        outputStream.Close();
                    }
                }
                catch (HttpListenerException hx)
                {
                    // At this outer level, code 995 means GetContext was interrupted because the
                    // listener stopped, so the loop ends. Other listener error codes leave the
                    // flag set and the loop keeps waiting.
                    if (hx.ErrorCode == MARSListener.RequestThreadAbortedException) //2017-09-28 Fix for #43 - System stops listening for HTTP requests
                    {
                        shouldListen = false;
		            }
                }
                catch (ThreadAbortException)
                { }
                catch (Exception ex)
                {
                    // Any other exception from GetContext, for example after the listener has been
                    // closed, ends the loop and is logged.
                    shouldListen = false;
                    MARSLogger.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Stops the current listener and starts a fresh one with the current settings, on the
        /// calling thread.
        /// </summary>
        public void Restart()
        {
            systray.notifyIcon.ShowBalloonTip(100, Application.ProductName, "Restarting server", ToolTipIcon.Info);
            if (server != null)
            {
                // Stopping the listener makes the old loop's blocked GetContext throw, so that
                // thread can leave its loop.
                server.Stop();
                server = null;
            }
            // Waits for the old loop to exit before the new one starts. If Restart runs on the
            // listening thread itself, there is nothing to join.
            if (listeningThread != null && listeningThread != Thread.CurrentThread)
            {
                listeningThread.Join();
            }
            // The old loop may have cleared the flag on its way out, so it is set again before the
            // new loop is entered.
            shouldListen = true;
            // Blocks this thread in the new request loop until the next stop or restart.
            StartListening();
        }

        /// <summary>
        /// Called when exiting the application in order to stop the server from continuing to listen.
        /// </summary>
        public void StopListening()
        {
            // The flag is cleared first so that, when the stopped listener makes GetContext throw,
            // the loop ends and does not wait again.
            shouldListen = false;
            if (server != null)
            {
                try
                {
                    // Stop ends listening, Abort drops pending requests, and Close releases the
                    // listener.
                    server.Stop();
                    server.Abort();
                    server.Close();
                }
                finally
                {
                    // The reference is cleared even if one of the calls above throws, so a later
                    // stop or GetPrefixes does not reuse the disposed listener.
                    server = null;
                }
            }
        }

        public string GetPrefixes()
        {
            if (server != null)
            {
                String prefixes = "";
                foreach (String prefix in server.Prefixes)
                {
                    prefixes += prefix;
                }
                return prefixes;
            }
            return "Not Available";
        }

        /// <summary>
        /// Makes sure the current firewall profile has a globally open TCP port entry under a fixed
        /// name for the given port. An existing entry with that name is reused, and its port is
        /// changed if it differs, so repeated starts do not add duplicates.
        /// </summary>
        private void OpenFirewall(int port)
        {
            try
            {
                string strProcessName = "MSI Afterburner Remote Server";

                // Creates the firewall manager through COM and reads the current profile through
                // its local policy.
                NetFwTypeLib.INetFwMgr firewallManager = (NetFwTypeLib.INetFwMgr)GetFWInstance("INetFwMgr");

                NetFwTypeLib.INetFwPolicy firewallPolicy = firewallManager.LocalPolicy;
                NetFwTypeLib.INetFwProfile firewallProfile = firewallPolicy.CurrentProfile;

                // Only the profile is needed after this point, so the manager and policy
                // references are dropped.
                firewallManager = null;
                firewallPolicy = null;

                NetFwTypeLib.INetFwOpenPorts firewallPorts = firewallProfile.GloballyOpenPorts;
                // Entries are matched by name only. The first entry with the fixed name decides
                // the outcome, and the method returns straight away.
                foreach (NetFwTypeLib.INetFwOpenPort foundOpenPort in firewallPorts)
                {
                    if (foundOpenPort.Name == strProcessName)
                    {
                        if (foundOpenPort.Port == port)
                        {
                            MARSLogger.LogMessage("Firewall exception for port number " + port.ToString() + " already exists");
                            return;
                        }
                        else
                        {
                            // A port change in settings moves the existing entry to the new port
                            // instead of adding another entry.
                            foundOpenPort.Port = port;
                            MARSLogger.LogMessage("Firewall exception port number updated to port " + port.ToString());
                            return;
                        }
                    }
                }

                // No entry with the fixed name exists, so a new TCP entry is built and added to
                // the profile's open ports.
                NetFwTypeLib.INetFwOpenPort openPort = (NetFwTypeLib.INetFwOpenPort)GetFWInstance("INetOpenPort");
                openPort.Port = port;
                openPort.Protocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                openPort.Name = strProcessName;

                firewallPorts.Add(openPort);
                MARSLogger.LogMessage("Firewall exception created for port number " + port.ToString());
                firewallPorts = null;
            }
            catch (Exception ex)
            {
                // Any COM or permission failure is only logged. The server still starts even if
                // the port stays blocked.
                MARSLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Creates a COM object from the CLSID registered for the given interface key, through
        /// Type.GetTypeFromCLSID and Activator.CreateInstance.
        /// </summary>
        object GetFWInstance(string typeName)
        {
            if (typeName == "INetFwMgr")
            {
                Type objectType = Type.GetTypeFromCLSID(new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
                return Activator.CreateInstance(objectType);
            }

            if (typeName == "INetAuthApp")
            {
                Type objectType = Type.GetTypeFromCLSID(new Guid("{EC9846B3-2762-4A6B-A214-6ACB603462D2}"));
                return Activator.CreateInstance(objectType);
            }

            if (typeName == "INetOpenPort")
            {
                Type objectType = Type.GetTypeFromCLSID(new Guid("{0CA545C6-37AD-4A6C-BF92-9F7610067EF5}"));
                return Activator.CreateInstance(objectType);
            }

            // Any other key returns null.
            return null;
        }

        /// <summary>
        /// Main logic for processing server requests and setting the response stream.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        private void ProcessRequestData(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Builds exactly one XML body per request in responseXML. Each path sets either a
            // success body or an error body, along with a non-200 status. The shared tail then
            // writes it, closes the response and disconnects any shared-memory views.
            String responseXML = "";
            // The query string carries the parameters for the GET-style read paths. The write
            // paths read form-encoded data from the request body instead.
            NameValueCollection getCollection = request.QueryString;
            // Declared outside the switch so that the cleanup after the switch can disconnect
            // whichever view a path opened, even if that path failed.
            ControlMemory macm = null;
            HardwareMonitor mahm = null;
            // Only the path is matched, so query strings do not affect routing. Any path not
            // listed falls through to a 404.
            switch (request.Url.LocalPath)
            {
                #region ControlMemory methods
                case "/macm": //Request for all GPU entries in control memory
                    /* Example Url: http://localhost:82/macm */
                    try
                    {
                        // In monitor-only mode every control-memory path answers 403, while the
                        // hardware-monitor paths stay open.
                        if (Settings.Default.MonitorOnly)
                        {
                            responseXML = sendError(ERR_ACCESS_DENIED);
                            setResponseStatus(response, HttpStatusCode.Forbidden, responseXML);
                        }
                        else
                        {
                            macm = new ControlMemory();
                            // When realtime OC values are enabled, this reloads the control memory
                            // before it is serialized, and adds at least a 2 second delay.
                            forceInitOnOCRead(macm);
                            XmlSerializer serializer = new XmlSerializer(typeof(ControlMemory));
                            MemoryStream target = new MemoryStream();
                            XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
                            serializer.Serialize(writer, macm);
                            writer.Close();
                            target.Close();
                            // GetBuffer returns the whole internal buffer, which can include
                            // unused zero bytes past the written data. formatResponse trims the
                            // decoded text to run from the first '<' to the last '>'.
                            responseXML = Encoding.UTF8.GetString(target.GetBuffer());
                            responseXML = formatResponse(responseXML);

                            try
                            {
                                // A second view, of the hardware monitor, is opened only to add a
                                // device attribute to each control-memory GPU entry.
                                mahm = new HardwareMonitor();
                                int i = 0;
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(responseXML);
                                XmlNodeList nodeList = doc.SelectNodes("/ControlMemory/ControlMemoryGpuEntries/ControlMemoryGpuEntry");
                                foreach (XmlNode node in nodeList)
                                {
                                    XmlAttribute attribute = doc.CreateAttribute("device");
                                    // Pairs entries by position, so the i-th control-memory GPU
                                    // gets the device of the i-th monitor GPU. This relies on both
                                    // lists being in the same order and of at least equal length.
                                    attribute.InnerText = mahm.GpuEntries[i].Device;
                                    node.Attributes.Append(attribute);
                                    i++;
                                }
                                mahm.Disconnect();
                                mahm = null;
                                // The annotated XML replaces the plain one only if every step
                                // succeeded. If any step throws, the empty catch keeps the
                                // unannotated serialization.
                                responseXML = doc.OuterXml;
                            }
                            catch { }
                        }
                    }
                    catch (SharedMemoryNotFound smNotFoundException)
                    {
                        // The shared-memory view could not be opened, so the request gets 503
                        // instead of the generic 500.
                        responseXML = sendError(smNotFoundException);
                        setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                    }
                    catch (Exception ex)
                    {
                        responseXML = sendError(ex);
                        setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                    }
                    break;
                case "/macmheader": //Request for only the header of the Control Memory entries
                    /* Example Url: http://localhost:82/macmheader */
                    try
                    {
                        if (Settings.Default.MonitorOnly)
                        {
                            responseXML = sendError(ERR_ACCESS_DENIED);
                            setResponseStatus(response, HttpStatusCode.Forbidden, responseXML);
                        }
                        else
                        {
                            macm = new ControlMemory();
                            forceInitOnOCRead(macm);
                            // Serializes only the header object, not the GPU entries, so the
                            // response is smaller.
                            XmlSerializer serializer = new XmlSerializer(typeof(ControlMemoryHeader));
                            MemoryStream target = new MemoryStream();
                            XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
                            serializer.Serialize(writer, macm.Header);
                            writer.Close();
                            target.Close();
                            responseXML = Encoding.UTF8.GetString(target.GetBuffer());
                            responseXML = formatResponse(responseXML);

                            
                        }
                    }
                    catch (SharedMemoryNotFound smNotFoundException)
                    {
                        responseXML = sendError(smNotFoundException);
                        setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                    }
                    catch (Exception ex)
                    {
                        responseXML = sendError(ex);
                        setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                    }
                    break;
                case "/macmgpuentry": //Request for a specific GPU entry
                    /* Example Urls:
                     * http://localhost:82/macmgpuentry?gpu=0
                     *      - return entry for gpu at index 0
                     *      
                     * http://localhost:82/macmgpuentry?gpu=1
                     *      - return entry for gpu at index 1
                     */
                    if (getCollection.Count == 0 || getCollection.Get("gpu") == null)
                    {
                        // A missing gpu parameter gets 400. A present but non-numeric value is not
                        // rejected here; it falls back to index 0 below.
                        responseXML = sendError(ERR_INVALID_ARGS);
                        setResponseStatus(response, HttpStatusCode.BadRequest, responseXML);
                    }
                    else
                    {
                        try
                        {
                            if (Settings.Default.MonitorOnly)
                            {
                                responseXML = sendError(ERR_ACCESS_DENIED);
                                setResponseStatus(response, HttpStatusCode.Forbidden, responseXML);
                            }
                            else
                            {
                                int gpu;
                                try
                                {
                                    // For example, "gpu=abc" gives 0, so the first GPU is returned
                                    // and no error is reported.
                                    gpu = int.Parse(getCollection.Get("gpu"));
                                }
                                catch { gpu = 0; }

                                macm = new ControlMemory();
                                forceInitOnOCRead(macm);
                                XmlSerializer serializer = new XmlSerializer(typeof(ControlMemoryGpuEntry));
                                MemoryStream target = new MemoryStream();
                                XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
                                // An index outside the GPU list throws here, and the generic
                                // handler turns it into a 500.
                                serializer.Serialize(writer, macm.GpuEntries[gpu]);
                                writer.Close();
                                target.Close();
                                responseXML = Encoding.UTF8.GetString(target.GetBuffer());
                                responseXML = formatResponse(responseXML);
                            }
                        }
                        catch (SharedMemoryNotFound smNotFoundException)
                        {
                            responseXML = sendError(smNotFoundException);
                            setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                        }
                        catch (Exception ex)
                        {
                            responseXML = sendError(ex);
                            setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                        }
                    }
                    break;
                case "/setmacm":
                    /* Example Url: http://localhost:82/setmacm
                     * Request Body (POST): coreClock0=0&coreClock1=0
                     *      - the request body will contain all of the clock settings to set on each GPU respectively using the GPU index 
                     */
                    if (Settings.Default.MonitorOnly)
                    {
                        responseXML = sendError(ERR_ACCESS_DENIED);
                        setResponseStatus(response, HttpStatusCode.Forbidden, responseXML);
                    }
                    else
                    {
                        try
                        {
                            // Becomes false if any single setting fails, so the whole batch is
                            // then discarded and not partly committed.
                            bool OCSuccess = true;
                            macm = new ControlMemory();

                            StreamReader reader = new StreamReader(request.InputStream);
                            string postMessage = reader.ReadToEnd();
                            // The raw body is logged with the caller's endpoint before it is
                            // parsed.
                            MARSLogger.LogMessage(request.RemoteEndPoint.ToString() + " setmacm: " + postMessage);

                            NameValueCollection postData = HttpUtility.ParseQueryString(postMessage);
                            for (int i = 0; i < postData.Count; i++)
                            {
                                String postKey = postData.GetKey(i);
                                // The last character of each key is the GPU index and the rest is
                                // the setting name. For example, "coreClock1" gives "coreClock"
                                // and index 1. A key whose last character is not a digit makes
                                // int.Parse throw, which gives a 500 with no commit.
                                String postType = postKey.Substring(0, postKey.Length - 1);
                                int gpuIndex = int.Parse(postKey.Substring(postKey.Length - 1));
                                // The first value of each key is used. The loop still runs over
                                // the remaining keys after a failure, but their changes are
                                // discarded below.
                                if (!processMACMSetting(postType, gpuIndex, postData.GetValues(i)[0], macm)) OCSuccess = false;
                            }
                            if (OCSuccess)
                            {
                                // All values were accepted, so the changes are written back to
                                // shared memory in one commit.
                                macm.CommitChanges();
                                responseXML = sendMessage(SETTINGS_SUCCESSFUL);
                            }
                            else
                            {
                                // Reloads the shared memory, which drops the values already set in
                                // this loop so that none of them reach the hardware.
                                macm.Reinitialize();
                                responseXML = sendError(PROCESS_ABORTED);
                                setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                            }
                        }
                        catch (SharedMemoryNotFound smNotFoundException)
                        {
                            responseXML = sendError(smNotFoundException);
                            setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                        }
                        catch (Exception ex)
                        {
                            responseXML = sendError(ex);
                            setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                        }
                    }
                    break;
                case "/launchafterburner":
                    if (Settings.Default.MonitorOnly)
                    {
                        responseXML = sendError(ERR_ACCESS_DENIED);
                        setResponseStatus(response, HttpStatusCode.Forbidden, responseXML);
                    }
                    else
                    {
                        try
                        {
                            // Starts the executable found by getAfterburnerPath. A missing file
                            // makes Process.Start throw, which gives a 500.
                            Process.Start(getAfterburnerPath());
                            responseXML = sendMessage(LAUNCH_SUCCESSFUL);
                        }
                        catch(Exception e)
                        {
                            responseXML = sendError(e);
                            setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                        }
                    }
                    break;
                case "/applyprofile":
                    /* Example Url: http://localhost:82/applyprofile
                    * Request Body (POST): profile=1
                    *      - the request body will include the profile number to apply
                    */
                    if (Settings.Default.MonitorOnly)
                    {
                        responseXML = sendError(ERR_ACCESS_DENIED);
                        setResponseStatus(response, HttpStatusCode.Forbidden, responseXML);
                    }
                    else
                    {
                        try
                        {
                            StreamReader reader = new StreamReader(request.InputStream);
                            string postMessage = reader.ReadToEnd();
                            MARSLogger.LogMessage(request.RemoteEndPoint.ToString() + " applyprofile: " + postMessage);

                            NameValueCollection postData = HttpUtility.ParseQueryString(postMessage);
                            // The body must hold exactly one key, and that key must be "profile".
                            // Anything else gets 400.
                            if (postData.Count != 1 || postData.GetKey(0) != "profile")
                            {
                                responseXML = sendMessage(ERR_INVALID_ARGS);
                                setResponseStatus(response, HttpStatusCode.BadRequest, responseXML);
                                // This break leaves the switch, not just the try block, so the
                                // shared tail still writes the 400 body.
                                break;
                            }
                            // For example, "profile=3" starts the executable with the argument
                            // "/profile3". A non-numeric value throws and gives a 500.
                            int profile = int.Parse(postData.GetValues(0)[0]);
                            Process.Start(getAfterburnerPath(), "/profile" + profile);
                            responseXML = sendMessage(PROFILE_APPLIED);
                        }
                        catch (Exception ex)
                        {
                            responseXML = sendError(ex);
                            setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                        }
                    }
                    break;

                case "/reset": //Reset settings changed by MARS
                    /* Example Url: http://localhost:82/reset
                     * Request Body (POST): gpu=1
                     *      - the request body will include the gpu index to reset. Will reset all gpus if 'gpu=-1'.
                     * 
                     * NOTES: This reset function will reset only the values factory settings if no delta doesn't exist.
                     *          If a delta exists, the delta will be used for the reset value.
                     *        - For example, a reset would typically set Core Clock to 0 (factory settings), but if OC Scanner has set
                     *          +100 for delta, the reset will set the Core Clock to +100 instead of 0.
                     *        - MSI AB does not have a reset function, but it does have a function to set an entry to it's delta value.
                     *          What this function will do is act as that function with at least one exception.  If no delta is set,
                     *          then it will revert to the factory setting, many times 0.
                     */

                    try
                    {
                        if (Settings.Default.MonitorOnly)
                        {
                            responseXML = sendError(ERR_ACCESS_DENIED);
                            setResponseStatus(response, HttpStatusCode.Forbidden, responseXML);
                        }
                        else
                        {
                            // Opened before the body is validated, so that the GPU count in the
                            // header is available for the range check.
                            macm = new ControlMemory();

                            StreamReader reader = new StreamReader(request.InputStream);
                            string postMessage = reader.ReadToEnd();
                            MARSLogger.LogMessage(request.RemoteEndPoint.ToString() + " reset: " + postMessage);

                            NameValueCollection postData = HttpUtility.ParseQueryString(postMessage);
                            // The body must hold exactly one key, and that key must be "gpu".
                            if (postData.Count != 1 || postData.GetKey(0) != "gpu")
                            {
                                responseXML = sendMessage(ERR_INVALID_ARGS);
                                setResponseStatus(response, HttpStatusCode.BadRequest, responseXML);
                                break;
                            }

                            int gpuIndex;
                            try
                            {
                                gpuIndex = int.Parse(postData.GetValues(0)[0]); 
                            }
                            catch
                            {
                                responseXML = sendMessage(ERR_INVALID_ARGS);
                                setResponseStatus(response, HttpStatusCode.BadRequest, responseXML);
                                break;
                            }
                            // Valid values run from -1 up to the GPU count minus 1. With 2 GPUs,
                            // for example, -1, 0 and 1 pass, while 2 and -2 get 400.
                            if (gpuIndex < -1 || gpuIndex > macm.Header.GpuEntryCount - 1)
                            {
                                responseXML = sendMessage(ERR_INVALID_ARGS);
                                setResponseStatus(response, HttpStatusCode.BadRequest, responseXML);
                                break;
                            }

                            int start, end;
                            // -1 selects every GPU. With 2 GPUs this gives start 0 and end 1; any
                            // other valid index selects just that GPU.
                            if (gpuIndex == -1)
                            {
                                start = 0;
                                end = (int)macm.Header.GpuEntryCount - 1;
                            }
                            else
                            {
                                start = gpuIndex;
                                end = gpuIndex;
                            }

                            for (int i = start; i <= end; i++)
                            {
                                // Each value is copied from its default only if the entry's flags
                                // say that control is supported, so unsupported fields are left
                                // untouched.
                                ControlMemoryGpuEntry cgpu = macm.GpuEntries[i];
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_AUX_VOLTAGE_BOOST_CURVE_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_AUX_VOLTAGE_BOOST_CURVE_SUPPORTED)
                                    cgpu.AuxVoltageBoostCur = cgpu.AuxVoltageBoostDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_AUX_VOLTAGE_CONTROL_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_AUX_VOLTAGE_CONTROL_SUPPORTED)
                                    cgpu.AuxVoltageCur = cgpu.AuxVoltageDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_CLOCK_CONTROL_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_CLOCK_CONTROL_SUPPORTED)
                                    cgpu.CoreClockCur = cgpu.CoreClockDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_VOLTAGE_BOOST_CURVE_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_VOLTAGE_BOOST_CURVE_SUPPORTED)
                                    cgpu.CoreVoltageBoostCur = cgpu.CoreVoltageBoostDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_CORE_VOLTAGE_CONTROL_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_CORE_VOLTAGE_CONTROL_SUPPORTED)
                                    cgpu.CoreVoltageCur = cgpu.CoreVoltageDef;
                                // Fan flags are reset first and without any flag check, so the
                                // fan-speed check below looks at the default flags. If the default
                                // is automatic, the speed is left as it is.
                                cgpu.FanFlagsCur = cgpu.FanFlagsDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_FAN_SPEED_CONTROL_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_FAN_SPEED_CONTROL_SUPPORTED 
                                    && cgpu.FanFlagsCur != MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG_AUTO)
                                    cgpu.FanSpeedCur = cgpu.FanSpeedDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_CLOCK_CONTROL_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_CLOCK_CONTROL_SUPPORTED)
                                    cgpu.MemoryClockCur = cgpu.MemoryClockDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_VOLTAGE_BOOST_CURVE_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_VOLTAGE_BOOST_CURVE_SUPPORTED)
                                    cgpu.MemoryVoltageBoostCur = cgpu.MemoryVoltageBoostDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_MEMORY_VOLTAGE_CONTROL_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_MEMORY_VOLTAGE_CONTROL_SUPPORTED)
                                    cgpu.MemoryVoltageCur = cgpu.MemoryVoltageDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_SHADER_CLOCKS_CONTROL_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_SHADER_CLOCKS_CONTROL_SUPPORTED)
                                    cgpu.ShaderClockCur = cgpu.ShaderClockDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_POWER_LIMIT_CONTROL_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_POWER_LIMIT_CONTROL_SUPPORTED)
                                    cgpu.PowerLimitCur = cgpu.PowerLimitDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_CLOCK_BOOST_CURVE_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_CLOCK_BOOST_CURVE_SUPPORTED)
                                    cgpu.CoreClockBoostCur = cgpu.CoreClockBoostDef;
                                if ((cgpu.Flags & MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_CLOCK_BOOST_CURVE_SUPPORTED) == MACM_SHARED_MEMORY_GPU_ENTRY_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_CLOCK_BOOST_CURVE_SUPPORTED)
                                    cgpu.MemoryClockBoostCur = cgpu.MemoryClockBoostDef;
                            }

                            //Commit the changes back to MSI AB, and have it flush them to hardware.
                            if (gpuIndex == -1)
                                macm.CommitChanges();
                            else
                                macm.CommitChanges(gpuIndex);

                            // This message is set only after the commit returns. A failed commit
                            // throws into the handlers below instead.
                            responseXML = sendMessage(RESET_APPLIED);
                        }
                    }
                    catch (SharedMemoryNotFound smNotFoundException)
                    {
                        responseXML = sendError(smNotFoundException);
                        setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                    }
                    catch (Exception ex)
                    {
                        responseXML = sendError(ex);
                        setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                    }
                    break;
                #endregion
                #region HardwareMonitor methods
                case "/mahm": //Request for all entries in hardware monitor
                    /* Example Url: http://localhost:82/mahm */
                    try
                    {
                        // The hardware-monitor paths have no monitor-only check, so they stay
                        // readable in either mode.
                        mahm = new HardwareMonitor();
                        XmlSerializer serializer = new XmlSerializer(typeof(HardwareMonitor));
                        MemoryStream target = new MemoryStream();
                        XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
                        serializer.Serialize(writer, mahm);
                        writer.Close();
                        target.Close();
                        responseXML = Encoding.UTF8.GetString(target.GetBuffer());
                        responseXML = formatResponse(responseXML);
                        // Optional rewrite of the units and decimal separators. If the XML cannot
                        // be parsed, normalizeXML returns it unchanged.
                        if (Settings.Default.NormalizeXMLResponse) responseXML = normalizeXML(responseXML);
                    }
                    catch (SharedMemoryNotFound smNotFoundException)
                    {
                        responseXML = sendError(smNotFoundException);
                        setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                    }
                    catch (Exception ex)
                    {
                        responseXML = sendError(ex);
                        setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                    }
                    break;
                case "/mahmheader": //Request for only the header of the Hardware Monitor
                    /* Example Url: http://localhost:82/mahmheader */
                    try
                    {
                        mahm = new HardwareMonitor();
                        XmlSerializer serializer = new XmlSerializer(typeof(HardwareMonitorHeader));
                        MemoryStream target = new MemoryStream();
                        XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
                        // Only the header is serialized, without the entries.
                        serializer.Serialize(writer, mahm.Header);
                        writer.Close();
                        target.Close();
                        responseXML = Encoding.UTF8.GetString(target.GetBuffer());
                        responseXML = formatResponse(responseXML);
                    }
                    catch (SharedMemoryNotFound smNotFoundException)
                    {
                        responseXML = sendError(smNotFoundException);
                        setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                    }
                    catch (Exception ex)
                    {
                        responseXML = sendError(ex);
                        setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                    }
                    break;
                case "/mahmentry": //Request for a specific Hardware Monitor Entry
                    /* Example Urls:
                     * http://localhost:82/mahmentry?index=4
                     *      - return entry at index 4
                     *      
                     * http://localhost:82/mahmentry?index=12
                     *      - return entry at index 12
                     */
                    if (getCollection.Count == 0 || getCollection.Get("index") == null)
                    {
                        responseXML = sendError(ERR_INVALID_ARGS);
                        setResponseStatus(response, HttpStatusCode.BadRequest, responseXML);
                    }
                    else
                    {
                        try
                        {
                            int index;
                            try
                            {
                                // A non-numeric index falls back to 0. An index past the end
                                // throws below, which gives a 500.
                                index = int.Parse(getCollection.Get("index"));
                            }
                            catch
                            {
                                index = 0;
                            }

                            mahm = new HardwareMonitor();
                            XmlSerializer serializer = new XmlSerializer(typeof(HardwareMonitorEntry));
                            MemoryStream target = new MemoryStream();
                            XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
                            // Entries are indexed in the order the monitor lists them, across all
                            // GPUs.
                            serializer.Serialize(writer, mahm.Entries[index]);
                            writer.Close();
                            target.Close();
                            responseXML = Encoding.UTF8.GetString(target.GetBuffer());
                            responseXML = formatResponse(responseXML);
                            if (Settings.Default.NormalizeXMLResponse) responseXML = normalizeXML(responseXML);
                        }
                        catch (SharedMemoryNotFound smNotFoundException)
                        {
                            responseXML = sendError(smNotFoundException);
                            setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                        }
                        catch (Exception ex)
                        {
                            responseXML = sendError(ex);
                            setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                        }
                    }
                    break;
                case "/mahmgpuentry": //Request for a specific GPU entry
                    /* Example Urls:
                     * http://localhost:82/mahmgpuentry?gpu=0
                     *      - return entry for gpu at index 0
                     *      
                     * http://localhost:82/mahmgpuentry?gpu=1
                     *      - return entry for gpu at index 1
                     */
                    if (getCollection.Count == 0 || getCollection.Get("gpu") == null)
                    {
                        responseXML = sendError(ERR_INVALID_ARGS);
                        setResponseStatus(response, HttpStatusCode.BadRequest, responseXML);
                    }
                    else
                    {
                        try
                        {
                            int gpu;
                            try
                            {
                                // Same fallback as the other index parameters: text that does not
                                // parse selects GPU 0.
                                gpu = int.Parse(getCollection.Get("gpu"));
                            }
                            catch
                            {
                                gpu = 0;
                            }

                            mahm = new HardwareMonitor();
                            XmlSerializer serializer = new XmlSerializer(typeof(HardwareMonitorGpuEntry));
                            MemoryStream target = new MemoryStream();
                            XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
                            // Returns the monitor's per-GPU entry. An index past the end gives a
                            // 500.
                            serializer.Serialize(writer, mahm.GpuEntries[gpu]);
                            writer.Close();
                            target.Close();
                            responseXML = Encoding.UTF8.GetString(target.GetBuffer());
                            responseXML = formatResponse(responseXML);
                        }
                        catch (SharedMemoryNotFound smNotFoundException)
                        {
                            responseXML = sendError(smNotFoundException);
                            setResponseStatus(response, HttpStatusCode.ServiceUnavailable, responseXML);
                        }
                        catch (Exception ex)
                        {
                            responseXML = sendError(ex);
                            setResponseStatus(response, HttpStatusCode.InternalServerError, responseXML);
                        }
                    }
                    break;
                #endregion
                default:
                    // Unknown paths get 404 with an XML error body. No shared-memory view is
                    // opened for them.
                    responseXML = sendError(ERR_UNKNOWN_COMMAND);
                    setResponseStatus(response, HttpStatusCode.NotFound, responseXML);
                    break;
            }
            // Every branch ends here, so each request, including error responses, is written once
            // with an exact byte length.
            byte[] outboundBytes = Encoding.UTF8.GetBytes(responseXML);
            response.ContentLength64 = outboundBytes.LongLength;
            Stream outputStream = response.OutputStream;
            outputStream.Write(outboundBytes, 0, outboundBytes.Length);
            outputStream.Close();
            // Closing the response here means the loop's later Close call finds it already closed,
            // and that call's errors are ignored there.
            response.Close();
            // The views are disconnected only after the response is sent. A view that failed
            // partway is still disconnected here, because the reference was assigned before the
            // failure.
            if (macm != null)
            {
                macm.Disconnect();
                macm = null;
            }
            if (mahm != null)
            {
                mahm.Disconnect();
                mahm = null;
            }
        }

        private String formatResponse(String responseString)
        {
            responseString = responseString.Substring(responseString.IndexOf('<'));
            return responseString.Substring(0, responseString.LastIndexOf('>') + 1);
        }

        private void setResponseStatus(HttpListenerResponse response, HttpStatusCode statusCode, String description)
        {
            // The description is set to the full XML body text, the same text the client receives
            // as the body.
            response.StatusCode = (int)statusCode;
            response.StatusDescription = description;
        }

        /// <summary>
        /// Puts an exception message into a serialized string to place inside of the response taking the exception message as paramater
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private string sendError(Exception e)
        {
            // Builds a document of the form <?xml ...?><error><message>text</message></error>. A
            // second innerMessage element is added only when there is an inner exception.
            MemoryStream target = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
            writer.WriteStartDocument();
            writer.WriteStartElement("error");
            writer.WriteElementString("message", e.Message);
            if (e.InnerException != null) writer.WriteElementString("innerMessage", e.InnerException.Message);
            writer.WriteEndElement();
            writer.Flush();
            // Flush pushes the writer's output into the stream, and Seek rewinds it so the reader
            // starts at the beginning. With encoding detection on, the reader consumes the UTF-8
            // byte-order mark, so the string starts at "<?xml".
            StreamReader s = new StreamReader(target, System.Text.Encoding.UTF8, true);
            target.Seek(0, SeekOrigin.Begin);
            return s.ReadToEnd();
        }

        /// <summary>
        /// Puts an exception message into a serialized string to place inside of the response taking the exception message as paramater
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private string sendError(string errorMessage)
        {
            // Same layout as the exception overload, with the given text as the message and no
            // inner message.
            MemoryStream target = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
            writer.WriteStartDocument();
            writer.WriteStartElement("error");
            writer.WriteElementString("message", errorMessage);
            writer.WriteEndElement();
            writer.Flush();
            StreamReader s = new StreamReader(target, System.Text.Encoding.UTF8, true);
            target.Seek(0, SeekOrigin.Begin);
            return s.ReadToEnd();
        }

        /// <summary>
        /// Puts an informational message into a serialized string to place inside of the response taking the message as paramater
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private string sendMessage(string message)
        {
            // Same layout as sendError, but the root element is info, which marks a success
            // message.
            MemoryStream target = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(target, System.Text.Encoding.UTF8);
            writer.WriteStartDocument();
            writer.WriteStartElement("info");
            writer.WriteElementString("message", message);
            writer.WriteEndElement();
            writer.Flush();
            StreamReader s = new StreamReader(target, System.Text.Encoding.UTF8, true);
            target.Seek(0, SeekOrigin.Begin);
            return s.ReadToEnd();
        }

        /// <summary>
        /// Automatically process individual settings when receiving set requests.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="gpuIndex"></param>
        /// <param name="value"></param>
        /// <param name="macm"></param>
        /// <returns></returns>
        private bool processMACMSetting(string type, int gpuIndex, string value, ControlMemory macm)
        {
            // Applies one setting to one GPU entry in the given ControlMemory without committing
            // it. It returns false when the value does not parse or the index is out of range, so
            // the caller can discard the batch. A setting name with no matching case changes
            // nothing and still returns true.
            try
            {
                switch (type)
                {
                    #region automatically process individual settings
                    case "coreClock":
                        // Unsigned fields use uint.Parse, so a negative value such as "-5" throws
                        // OverflowException and the method returns false.
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].CoreClockCur = macm.GpuEntries[gpuIndex].CoreClockDef;
                        else
                            macm.GpuEntries[gpuIndex].CoreClockCur = uint.Parse(value);
                        break;
                    case "shaderClock":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].ShaderClockCur = macm.GpuEntries[gpuIndex].ShaderClockDef;
                        else
                            macm.GpuEntries[gpuIndex].ShaderClockCur = uint.Parse(value);
                        break;
                    case "memoryClock":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].MemoryClockCur = macm.GpuEntries[gpuIndex].MemoryClockDef;
                        else
                            macm.GpuEntries[gpuIndex].MemoryClockCur = uint.Parse(value);
                        break;
                    case "fanSpeed":
                        // "default" restores only the speed and leaves the fan flag as it is.
                        // "auto" sets only the flag. A number switches the flag to manual and then
                        // sets the speed.
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].FanSpeedCur = macm.GpuEntries[gpuIndex].FanSpeedDef;
                        else if (value == AUTO)
                            macm.GpuEntries[gpuIndex].FanFlagsCur = MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG_AUTO;
                        else
                        {
                            // The flag is cleared before the speed is written. If the value then
                            // fails to parse, the flag change stays in memory, but the caller
                            // discards the batch.
                            macm.GpuEntries[gpuIndex].FanFlagsCur = MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG.MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG_NONE;
                            macm.GpuEntries[gpuIndex].FanSpeedCur = uint.Parse(value);
                        }
                        break;
                    case "coreVoltage":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].CoreVoltageCur = macm.GpuEntries[gpuIndex].CoreVoltageDef;
                        else
                            macm.GpuEntries[gpuIndex].CoreVoltageCur = uint.Parse(value);
                        break;
                    case "memoryVoltage":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].MemoryVoltageCur = macm.GpuEntries[gpuIndex].MemoryVoltageDef;
                        else
                            macm.GpuEntries[gpuIndex].MemoryVoltageCur = uint.Parse(value);
                        break;
                    case "auxVoltage":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].AuxVoltageCur = macm.GpuEntries[gpuIndex].AuxVoltageDef;
                        else
                            macm.GpuEntries[gpuIndex].AuxVoltageCur = uint.Parse(value);
                        break;
                    // The boost, power-limit and clock-boost fields are signed, so negative values
                    // such as "-50" are accepted.
                    case "coreVoltageBoost":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].CoreVoltageBoostCur = macm.GpuEntries[gpuIndex].CoreVoltageBoostDef;
                        else
                            macm.GpuEntries[gpuIndex].CoreVoltageBoostCur = int.Parse(value);
                        break;
                    case "memoryVoltageBoost":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].MemoryVoltageBoostCur = macm.GpuEntries[gpuIndex].MemoryVoltageBoostDef;
                        else
                            macm.GpuEntries[gpuIndex].MemoryVoltageBoostCur = int.Parse(value);
                        break;
                    case "auxVoltageBoost":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].AuxVoltageBoostCur = macm.GpuEntries[gpuIndex].AuxVoltageBoostDef;
                        else
                            macm.GpuEntries[gpuIndex].AuxVoltageBoostCur = int.Parse(value);
                        break;
                    case "powerLimit":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].PowerLimitCur = macm.GpuEntries[gpuIndex].PowerLimitDef;
                        else
                            macm.GpuEntries[gpuIndex].PowerLimitCur = int.Parse(value);
                        break;
                    case "coreClockBoost":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].CoreClockBoostCur = macm.GpuEntries[gpuIndex].CoreClockBoostDef;
                        else
                            macm.GpuEntries[gpuIndex].CoreClockBoostCur = int.Parse(value);
                        break;
                    case "memoryClockBoost":
                        if (value == DEFAULT)
                            macm.GpuEntries[gpuIndex].MemoryClockBoostCur = macm.GpuEntries[gpuIndex].MemoryClockBoostDef;
                        else
                            macm.GpuEntries[gpuIndex].MemoryClockBoostCur = int.Parse(value);
                        break;
                        #endregion
                }
            }
            catch
            {
                // Any exception, whether a bad number or an index past the GPU list, is reported
                // as a false result and not thrown.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Return the path to MSI Afterburner EXE on this computer
        /// </summary>
        /// <returns></returns>
        string getAfterburnerPath()
        {
            // The install location is read first from the 64-bit-independent HKLM registry key. If
            // the key is missing, a default folder under Program Files is used.
            RegistryKey localMachine = Registry.LocalMachine;
            RegistryKey msiab = localMachine.OpenSubKey("SOFTWARE\\MSI\\Afterburner");
            if (msiab != null)
            {
                using (msiab)
                {
                    // The registry value is used as it is for the executable path. If the value is
                    // absent, ToString on null throws, and the calling path reports a 500.
                    return msiab.GetValue("InstallPath").ToString();
                }
            }
            else
            {
                // A 64-bit process, or a 32-bit process on 64-bit Windows (where
                // PROCESSOR_ARCHITEW6432 is set), looks under ProgramFiles(x86). Only a 32-bit
                // process on 32-bit Windows uses ProgramFiles.
                if (IntPtr.Size == 8 || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                {
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)") + "\\MSI Afterburner\\MSIAfterburner.exe";
                }
                return Environment.GetEnvironmentVariable("ProgramFiles") + "\\MSI Afterburner\\MSIAfterburner.exe";
            }
        }

        /// <summary>
        /// Rewrites the monitor XML so that clients can parse it without knowing the locale. The
        /// degree sign is dropped from the unit strings, and commas in data values become dots. Any
        /// failure returns the input unchanged.
        /// </summary>
        private string normalizeXML(string XML)
        {
            try {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(XML);
                // Matches srcUnits under any HardwareMonitorEntry at any depth, so it works for
                // both a full monitor and a single entry.
                XmlNodeList nodes = doc.SelectNodes("descendant::HardwareMonitorEntry/srcUnits");
                replaceInnerXMLText(nodes, @"°C", "C");
                nodes = doc.SelectNodes("descendant::HardwareMonitorEntry/localizedSrcUnits");
                replaceInnerXMLText(nodes, @"°C", "C");
                nodes = doc.SelectNodes("descendant::HardwareMonitorEntry/data");
                // Every comma in the data text is replaced, so a value such as "45,5" becomes
                // "45.5".
                replaceInnerXMLText(nodes, @",", ".");
                return doc.OuterXml;
            }
            catch { return XML; }
        }

        /// <summary>
        /// Replaces each occurrence of the search text in the text of every given node. Nodes that
        /// do not contain it are not rewritten.
        /// </summary>
        private void replaceInnerXMLText(XmlNodeList nodes, string find, string replace)
        {
            foreach (XmlNode node in nodes)
            {
                // The Contains check avoids resetting InnerText on nodes that would not change.
                if (node.InnerText.Contains(find))
                {
                    node.InnerText = node.InnerText.Replace(find, replace);
                }
            }
        }

        /// <summary>
        /// Only when the realtime setting is on: reinitializes the control memory, waits, and then
        /// reloads every entry so that the read sees current values. Because requests are handled
        /// one at a time, this 2 second wait also holds up every other request.
        /// </summary>
        private void forceInitOnOCRead(ControlMemory macm)
        {
            if (Settings.Default.UseRealtimeOCValues)
            {
                macm.Reinitialize();
                // The fixed 2 second pause comes between the reinitialize and the reload, before
                // anything is read back.
                Thread.Sleep(2000);
                macm.ReloadAll();
            }
        }

    }
}
