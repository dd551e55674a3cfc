/*
 * Stand-in for the GPU host's hardware monitor memory (sensor readings), kept in
 * MAHMSharedMemory.xml: see SharedMemory.cs.
 */
using System.Xml;
using System.Xml.Serialization;

namespace MSI.Afterburner
{
    public class HardwareMonitor
    {
        private const string FILE_NAME = "MAHMSharedMemory.xml";

        /// <summary>
        /// Connects to the hardware monitor memory and reads it.
        /// </summary>
        public HardwareMonitor()
        {
            XmlDocument memory = SharedMemory.Open(FILE_NAME);
            this.Header = SharedMemory.Read<HardwareMonitorHeader>(memory.SelectSingleNode("/HardwareMonitor/Header"));
            this.Entries = SharedMemory.ReadAll<HardwareMonitorEntry>(memory, "/HardwareMonitor/Entries/HardwareMonitorEntry");
            this.GpuEntries = SharedMemory.ReadAll<HardwareMonitorGpuEntry>(memory, "/HardwareMonitor/GpuEntries/HardwareMonitorGpuEntry");
        }

        public HardwareMonitorHeader Header { get; set; }

        public HardwareMonitorEntry[] Entries { get; set; }

        public HardwareMonitorGpuEntry[] GpuEntries { get; set; }

        /// <summary>
        /// The file is not kept open between reads, so there is nothing to release.
        /// </summary>
        public void Disconnect()
        {
        }
    }

    public class HardwareMonitorHeader
    {
        public uint EntryCount { get; set; }
        public uint GpuEntryCount { get; set; }
    }

    /// <summary>
    /// One sensor reading: its source's name, its units and its value.
    /// </summary>
    public class HardwareMonitorEntry
    {
        [XmlElement("srcName")]
        public string SrcName { get; set; }

        [XmlElement("srcUnits")]
        public string SrcUnits { get; set; }

        [XmlElement("localizedSrcUnits")]
        public string LocalizedSrcUnits { get; set; }

        [XmlElement("data")]
        public float Data { get; set; }
    }

    public class HardwareMonitorGpuEntry
    {
        public string Device { get; set; }
    }
}
