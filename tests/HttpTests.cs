/*
 * Exercises the running server over HTTP. Each test sends authenticated requests and checks the
 * status, the XML reply and, after commits, the control memory file. The ServerTest constructor
 * rewrites both memory files and the settings before each test, so every expected number below
 * traces back to the CONTROL and MONITOR templates.
 */
using System.IO;
using System.Threading;
using MSIAfterburnerRemoteServer.Properties;
using Xunit;

namespace MSIAfterburnerRemoteServer.Tests
{
    public class HttpTests : ServerTest
    {
        public HttpTests(Server server)
            : base(server)
        {
        }

        [Fact]
        public void StartBeginsTheLogOpensTheFirewallAndServes()
        {
            // StartLog is read once, at fixture start, and the log's first 25 characters come
            // before the message, so the assertion skips them.
            Assert.StartsWith("Creating MARS Log File", this.server.StartLog.Substring(25));
            Assert.Contains("localaddress: 127.0.0.1", this.server.StartLog);
            Assert.Contains("port: " + this.server.Port, this.server.StartLog);
            Assert.Contains("Firewall exception created for port number " + this.server.Port, this.server.StartLog);
            // A 200 shows the listener is up on the configured address and port.
            Assert.Equal(200, this.Send("/mahmheader").Status);
        }

        [Fact]
        public void MacmAnswersEveryGpuEntryWithItsDevice()
        {
            Reply reply = this.Send("/macm");
            Assert.Equal(200, reply.Status);
            // XPath positions are one-based, so [1] is GPU 0 with CoreClockCur 1500. The control
            // file has no device attributes; the reply's values match the monitor memory's Device
            // names, in order.
            Assert.Equal("1500", reply.Value("/ControlMemory/ControlMemoryGpuEntries/ControlMemoryGpuEntry[1]/CoreClockCur"));
            Assert.Equal("GPU One", reply.Value("/ControlMemory/ControlMemoryGpuEntries/ControlMemoryGpuEntry[1]/@device"));
            Assert.Equal("GPU Two", reply.Value("/ControlMemory/ControlMemoryGpuEntries/ControlMemoryGpuEntry[2]/@device"));
        }

        [Fact]
        public void MacmheaderAnswersTheHeader()
        {
            Assert.Equal("2", this.Send("/macmheader").Value("/ControlMemoryHeader/GpuEntryCount"));
        }

        [Fact]
        public void MacmgpuentryAnswersOneGpu()
        {
            // gpu is zero-based, so gpu=1 answers the second entry, 1600.
            Assert.Equal("1600", this.Send("/macmgpuentry?gpu=1").Value("/ControlMemoryGpuEntry/CoreClockCur"));
        }

        [Fact]
        public void SetmacmCommitsNumbersDefaultsAndAutoFan()
        {
            // The trailing digit picks the GPU: coreClock1=100 takes GPU 1 from 1600 to 100,
            // fanSpeed0=auto sets GPU 0's fan flags to auto, and powerLimit0=default copies
            // PowerLimitDef 100 over 90.
            Reply reply = this.Send("/setmacm", "coreClock1=100&fanSpeed0=auto&powerLimit0=default");
            Assert.Equal("Setting applied successfully", reply.Value("/info/message"));
            Assert.Equal("100", this.Control(1, "CoreClockCur"));
            Assert.Equal("MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG_AUTO", this.Control(0, "FanFlagsCur"));
            Assert.Equal("100", this.Control(0, "PowerLimitCur"));
            // A later read answers the committed 100, not 1600.
            Assert.Equal("100", this.Send("/macmgpuentry?gpu=1").Value("/ControlMemoryGpuEntry/CoreClockCur"));
        }

        [Fact]
        public void SetmacmWithAValueThatDoesNotParseLeavesTheMemoryAsItWas()
        {
            string before = File.ReadAllText(this.ControlFile);
            // coreClock0=100 parses but fanSpeed1=fast does not, so the whole request fails with
            // 500 and the file is unchanged: nothing commits until every value parses.
            Reply reply = this.Send("/setmacm", "coreClock0=100&fanSpeed1=fast");
            Assert.Equal(500, reply.Status);
            Assert.Contains("Process aborted", reply.Text);
            Assert.Equal(before, File.ReadAllText(this.ControlFile));
        }

        [Fact]
        public void ResetSetsEverySupportedValueOfEveryGpuToItsDefault()
        {
            // gpu=-1 resets every GPU: GPU 0 goes 1500 to 1400, 70 to 40 and 90 to 100, and GPU 1
            // goes 1600 to 1450.
            Assert.Equal("Values sucessfully reset", this.Send("/reset", "gpu=-1").Value("/info/message"));
            Assert.Equal("1400", this.Control(0, "CoreClockCur"));
            Assert.Equal("40", this.Control(0, "FanSpeedCur"));
            Assert.Equal("100", this.Control(0, "PowerLimitCur"));
            Assert.Equal("1450", this.Control(1, "CoreClockCur"));
        }

        [Fact]
        public void ResetOfOneGpuLeavesUnsupportedValuesAnAutoFanAndTheOtherGpus()
        {
            // Only core clock control is supported here, so GPU 0 moves 1500 to 1400 but keeps fan
            // 70 and power limit 90, and GPU 1 keeps 1600.
            this.WriteControl("MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_CLOCK_CONTROL_SUPPORTED", FAN_NONE);
            Assert.Equal(200, this.Send("/reset", "gpu=0").Status);
            Assert.Equal("1400", this.Control(0, "CoreClockCur"));
            Assert.Equal("70", this.Control(0, "FanSpeedCur"));
            Assert.Equal("90", this.Control(0, "PowerLimitCur"));
            Assert.Equal("1600", this.Control(1, "CoreClockCur"));

            // The template is restored with every flag but an auto fan, so the fan speed stays 70
            // while the power limit goes to 100.
            this.WriteControl(ALL_FLAGS, "MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG_AUTO");
            Assert.Equal(200, this.Send("/reset", "gpu=0").Status);
            Assert.Equal("70", this.Control(0, "FanSpeedCur"));
            Assert.Equal("100", this.Control(0, "PowerLimitCur"));
        }

        [Fact]
        public void LaunchafterburnerStartsTheHost()
        {
            // An empty body still makes a POST; with no profile the expected log is "started "
            // with nothing after it.
            Assert.Equal(200, this.Send("/launchafterburner", "").Status);
            Assert.Equal("started ", this.AfterburnerLog());
        }

        [Fact]
        public void ApplyprofileStartsTheHostWithTheProfile()
        {
            Assert.Equal("Profile command sucessfully sent to host", this.Send("/applyprofile", "profile=3").Value("/info/message"));
            // profile=3 reaches the log as the argument /profile3.
            Assert.Equal("started /profile3", this.AfterburnerLog());
        }

        /// <summary>
        /// Waits up to 50 tries 100 ms apart, about 5 seconds, for the file; if it never appears,
        /// ReadAllText throws.
        /// </summary>
        private string AfterburnerLog()
        {
            string path = Path.Combine(this.server.Folder, "afterburner.log");
            for (int i = 0; i < 50 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(path).Trim('\n');
        }

        [Fact]
        public void MahmAnswersEveryEntryAsTheMemoryHoldsIt()
        {
            Reply reply = this.Send("/mahm");
            // Entries keep file order; the float 12.5 comes back as 12.5.
            Assert.Equal("GPU2 temperature", reply.Value("/HardwareMonitor/Entries/HardwareMonitorEntry[3]/srcName"));
            Assert.Equal("°C", reply.Value("/HardwareMonitor/Entries/HardwareMonitorEntry[1]/srcUnits"));
            Assert.Equal("12.5", reply.Value("/HardwareMonitor/Entries/HardwareMonitorEntry[2]/data"));
        }

        [Fact]
        public void NormalizeXMLResponseTurnsDegreesIntoC()
        {
            // The setting is read per request: on, °C becomes C in /mahm's localized units and
            // /mahmentry's units; off, °C returns.
            Settings.Default.NormalizeXMLResponse = true;
            Assert.Equal("C", this.Send("/mahm").Value("/HardwareMonitor/Entries/HardwareMonitorEntry[1]/localizedSrcUnits"));
            Assert.Equal("C", this.Send("/mahmentry?index=0").Value("/HardwareMonitorEntry/srcUnits"));
            Settings.Default.NormalizeXMLResponse = false;
            Assert.Equal("°C", this.Send("/mahmentry?index=0").Value("/HardwareMonitorEntry/srcUnits"));
        }

        [Fact]
        public void MahmheaderAnswersTheHeader()
        {
            Assert.Equal("3", this.Send("/mahmheader").Value("/HardwareMonitorHeader/EntryCount"));
        }

        [Fact]
        public void MahmentryAnswersOneEntry()
        {
            // index is zero-based: index=2 is the third entry, 55.
            Assert.Equal("55", this.Send("/mahmentry?index=2").Value("/HardwareMonitorEntry/data"));
        }

        [Fact]
        public void MahmgpuentryAnswersOneGpu()
        {
            Assert.Equal("GPU Two", this.Send("/mahmgpuentry?gpu=1").Value("/HardwareMonitorGpuEntry/Device"));
        }

        [Fact]
        public void AWrongUserOrKeyIsDenied()
        {
            // Right user with a wrong key, then a wrong user with the right key; both must give
            // 401 and the same message.
            foreach (Reply reply in new Reply[] { this.Send("/mahm", null, "MSIAfterburner", "wrong"), this.Send("/mahm", null, "someone", Server.KEY) })
            {
                Assert.Equal(401, reply.Status);
                Assert.Equal("Access denied", reply.Value("/error/message"));
            }
        }

        [Fact]
        public void MonitorOnlyForbidsEveryControlJobButNotTheMonitor()
        {
            // Every control job answers 403 without acting: the file keeps 1500 and no host
            // starts, while monitor jobs still answer 200.
            Settings.Default.MonitorOnly = true;
            Assert.Equal(403, this.Send("/macm").Status);
            Assert.Equal(403, this.Send("/macmheader").Status);
            Assert.Equal(403, this.Send("/macmgpuentry?gpu=0").Status);
            Assert.Equal(403, this.Send("/setmacm", "coreClock0=100").Status);
            Assert.Equal(403, this.Send("/reset", "gpu=0").Status);
            Assert.Equal(403, this.Send("/launchafterburner", "").Status);
            Assert.Equal(403, this.Send("/applyprofile", "profile=1").Status);
            Assert.Equal("1500", this.Control(0, "CoreClockCur"));
            Assert.False(File.Exists(Path.Combine(this.server.Folder, "afterburner.log")));
            Assert.Equal(200, this.Send("/mahm").Status);
            Assert.Equal(200, this.Send("/mahmgpuentry?gpu=0").Status);
        }

        [Fact]
        public void MissingOrBadArgumentsAreBadRequests()
        {
            // The first five lack their argument or name the wrong one; of the last three, with
            // two GPUs, gpu=2 is past the end, -2 is below -1 (every GPU) and first is not a
            // number.
            Assert.Equal(400, this.Send("/macmgpuentry").Status);
            Assert.Equal(400, this.Send("/mahmentry?gpu=1").Status);
            Assert.Equal(400, this.Send("/mahmgpuentry").Status);
            Assert.Equal(400, this.Send("/applyprofile", "gpu=1").Status);
            Assert.Equal(400, this.Send("/reset", "profile=1").Status);
            Assert.Equal(400, this.Send("/reset", "gpu=2").Status);
            Assert.Equal(400, this.Send("/reset", "gpu=-2").Status);
            Assert.Equal(400, this.Send("/reset", "gpu=first").Status);
        }

        [Fact]
        public void WithoutTheHostTheMemoryIsUnavailableAndUnknownPathsAreNotFound()
        {
            File.Delete(this.ControlFile);
            File.Delete(Path.Combine(this.server.Folder, "MAHMSharedMemory.xml"));
            foreach (string path in new string[] { "/macm", "/macmheader", "/macmgpuentry?gpu=0", "/mahm", "/mahmheader", "/mahmentry?index=0", "/mahmgpuentry?gpu=0" })
            {
                Assert.Equal(503, this.Send(path).Status);
            }
            Assert.Equal(503, this.Send("/setmacm", "coreClock0=1").Status);
            Assert.Equal(503, this.Send("/reset", "gpu=0").Status);
            // /macms begins with /macm but is not a known path, so it is 404, not 503.
            Assert.Equal(404, this.Send("/macms").Status);
        }
    }
}
