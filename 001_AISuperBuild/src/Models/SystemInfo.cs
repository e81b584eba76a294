/*
 * Plain data holders for a hardware and software snapshot: a top-level SystemInfo with version,
 * Windows, device and disk strings and a hardware-requirement flag, plus nested CPU, GPU, memory
 * and NPU details.
 */
namespace AISuperBuild.Models
{
    public class SystemInfo
    {
        public bool IsMinHWReqMet { get; set; }
        public string CurrentVersion { get; set; }
        public string WindowsEdition { get; set; }
        public string WindowsVersion { get; set; }
        public string WindowsBuild { get; set; }
        public string DeviceModel { get; set; }
        /// <summary>
        /// Free disk space is held as a string, so comparing it numerically requires parsing it
        /// first.
        /// </summary>
        public string DiskFreeSpace { get; set; }
        public CpuInfo CpuInfo { get; set; }
        public GpuInfo GpuInfo { get; set; }
        public MemoryInfo MemoryInfo { get; set; }
        public NpuInfo NpuInfo { get; set; }
    }

    public class CpuInfo
    {
        public string Name { get; set; }
        public int NumberOfCores { get; set; }
        public int NumberOfLogicCores { get; set; }
    }

    public class GpuInfo
    {
        public string Name { get; set; }
        public string DriverVersion { get; set; }
        /// <summary>
        /// GPU memory here and capacity in MemoryInfo are whole-number gigabytes stored as int.
        /// </summary>
        public int MemoryInGB { get; set; }
    }

    public class MemoryInfo
    {
        public int CapacityInGB { get; set; }
    }

    public class NpuInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
