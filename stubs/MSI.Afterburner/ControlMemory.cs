/*
 * Stand-in for the GPU host's control memory (clocks, voltages, fan and power limit of each GPU),
 * kept in MACMSharedMemory.xml: see SharedMemory.cs.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace MSI.Afterburner
{
    public class ControlMemory
    {
        private const string FILE_NAME = "MACMSharedMemory.xml";

        /// <summary>
        /// Connects to the control memory and reads it.
        /// </summary>
        public ControlMemory()
        {
            this.Reinitialize();
        }

        public ControlMemoryHeader Header { get; set; }

        [XmlArray("ControlMemoryGpuEntries")]
        public ControlMemoryGpuEntry[] GpuEntries { get; set; }

        /// <summary>
        /// Writes every GPU entry back to the control memory.
        /// </summary>
        public void CommitChanges()
        {
            SharedMemory.Write(FILE_NAME, this);
        }

        /// <summary>
        /// Writes back one GPU's entry; the memory keeps the other entries as they are.
        /// </summary>
        public void CommitChanges(int gpuIndex)
        {
            ControlMemory memory = new ControlMemory();
            memory.GpuEntries[gpuIndex] = this.GpuEntries[gpuIndex];
            memory.CommitChanges();
        }

        /// <summary>
        /// Drops what was not committed by reading the control memory again.
        /// </summary>
        public void Reinitialize()
        {
            XmlDocument memory = SharedMemory.Open(FILE_NAME);
            this.Header = SharedMemory.Read<ControlMemoryHeader>(memory.SelectSingleNode("/ControlMemory/Header"));
            this.GpuEntries = SharedMemory.ReadAll<ControlMemoryGpuEntry>(memory, "/ControlMemory/ControlMemoryGpuEntries/ControlMemoryGpuEntry");
        }

        /// <summary>
        /// Reads every GPU entry again.
        /// </summary>
        public void ReloadAll()
        {
            this.Reinitialize();
        }

        /// <summary>
        /// The file is not kept open between reads, so there is nothing to release.
        /// </summary>
        public void Disconnect()
        {
        }
    }

    public class ControlMemoryHeader
    {
        public uint GpuEntryCount { get; set; }
    }

    [Flags]
    public enum MACM_SHARED_MEMORY_GPU_ENTRY_FLAG : uint
    {
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_CLOCK_CONTROL_SUPPORTED = 0x1,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_SHADER_CLOCKS_CONTROL_SUPPORTED = 0x2,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_CLOCK_CONTROL_SUPPORTED = 0x4,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_FAN_SPEED_CONTROL_SUPPORTED = 0x8,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_CORE_VOLTAGE_CONTROL_SUPPORTED = 0x10,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_MEMORY_VOLTAGE_CONTROL_SUPPORTED = 0x20,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_AUX_VOLTAGE_CONTROL_SUPPORTED = 0x40,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_VOLTAGE_BOOST_CURVE_SUPPORTED = 0x80,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_VOLTAGE_BOOST_CURVE_SUPPORTED = 0x100,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_AUX_VOLTAGE_BOOST_CURVE_SUPPORTED = 0x200,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MSR_POWER_LIMIT_CONTROL_SUPPORTED = 0x400,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_CORE_CLOCK_BOOST_CURVE_SUPPORTED = 0x800,
        MACM_SHARED_MEMORY_GPU_ENTRY_FLAG_MEMORY_CLOCK_BOOST_CURVE_SUPPORTED = 0x1000
    }

    public enum MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG : uint
    {
        MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG_NONE = 0,
        MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG_AUTO = 1
    }

    /// <summary>
    /// One GPU's control values: the current ones (Cur) and the defaults (Def).
    /// </summary>
    public class ControlMemoryGpuEntry
    {
        public MACM_SHARED_MEMORY_GPU_ENTRY_FLAG Flags { get; set; }
        public uint CoreClockCur { get; set; }
        public uint CoreClockDef { get; set; }
        public uint ShaderClockCur { get; set; }
        public uint ShaderClockDef { get; set; }
        public uint MemoryClockCur { get; set; }
        public uint MemoryClockDef { get; set; }
        public uint FanSpeedCur { get; set; }
        public uint FanSpeedDef { get; set; }
        public MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG FanFlagsCur { get; set; }
        public MACM_SHARED_MEMORY_GPU_ENTRY_FAN_FLAG FanFlagsDef { get; set; }
        public uint CoreVoltageCur { get; set; }
        public uint CoreVoltageDef { get; set; }
        public uint MemoryVoltageCur { get; set; }
        public uint MemoryVoltageDef { get; set; }
        public uint AuxVoltageCur { get; set; }
        public uint AuxVoltageDef { get; set; }
        public int CoreVoltageBoostCur { get; set; }
        public int CoreVoltageBoostDef { get; set; }
        public int MemoryVoltageBoostCur { get; set; }
        public int MemoryVoltageBoostDef { get; set; }
        public int AuxVoltageBoostCur { get; set; }
        public int AuxVoltageBoostDef { get; set; }
        public int PowerLimitCur { get; set; }
        public int PowerLimitDef { get; set; }
        public int CoreClockBoostCur { get; set; }
        public int CoreClockBoostDef { get; set; }
        public int MemoryClockBoostCur { get; set; }
        public int MemoryClockBoostDef { get; set; }
    }
}
