/*
 * System.Text.Json shapes for a hardware and environment report that combines CPU, memory, GPU
 * list and NPU, hardware-check flags, user name and version. CpuInfoDTO and NpuInfoDTO declare no
 * properties. Any fields inside their JSON objects are dropped on deserialization and only empty
 * instances remain. Reference properties have no initializers, so they are null when their key is
 * missing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AISuperBuild.DTOs
{
    public class SystemInfoDTO
    {
        [JsonPropertyName("CPUInfo")] public CpuInfoDTO CpuInfo { get; set; }


        [JsonPropertyName("MemoryInfo")] public MemoryInfoDTO MemoryInfo { get; set; }

        /// <summary>
        /// A list, so a machine with several adapters yields one entry per GPU.
        /// </summary>
        [JsonPropertyName("GpuInfo")] public List<GpuInfoDTO> GpuInfo { get; set; }

        [JsonPropertyName("NpuInfo")] public NpuInfoDTO NpuInfo { get; set; }

        [JsonPropertyName("IsMinHWReqMet")] public bool IsMinHWReqMet { get; set; }

        [JsonPropertyName("IsLnL")] public bool IsLnL { get; set; }

        [JsonPropertyName("IsNpuDriverCompatible")]
        public bool IsNpuDriverCompatible { get; set; }

        [JsonPropertyName("UserName")] public string UserName { get; set; }

        [JsonPropertyName("CurrentVersion")] public string CurrentVersion { get; set; }
    }

    public class MemoryInfoDTO
    {
        [JsonPropertyName("CapacityInGB")] public int CapacityInGB { get; set; }

        /// <summary>
        /// Nullable, so a missing or null frequency stays null, while a missing CapacityInGB reads
        /// as 0.
        /// </summary>
        [JsonPropertyName("FreqInMHz")] public int? FreqInMHz { get; set; }
    }

    public class GpuInfoDTO
    {
        [JsonPropertyName("Name")] public string Name { get; set; }

        [JsonPropertyName("DriverVersion")] public string DriverVersion { get; set; }

        [JsonPropertyName("Processor")] public string Processor { get; set; }

        [JsonPropertyName("MemoryInGB")] public int MemoryInGB { get; set; }
    }

    public class CpuInfoDTO
    {
    }

    public class NpuInfoDTO
    {
    }
}
