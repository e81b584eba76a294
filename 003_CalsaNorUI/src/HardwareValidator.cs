using System;
using System.Management;
using Microsoft.Win32;

namespace CalsaNor.UI
{
    /// <summary>
    /// 安装包硬件准入、CPU 规格及驱动版本校验器
    /// </summary>
    public static class HardwareValidator
    {
        // NUC 14/15/16 系列型号白名单
        private static readonly string[] ModelWhitelist = new[]
        {
            // NUC 16 (2026) 系列
            "NUC16GDK", "NUC16GDB",
            // NUC 15 (2025) 系列
            "NUC15CRH", "NUC15CRK", "NUC15CRK-B", "NUC15CRS", "NUC15CRS-B",
            // NUC 14 (2024) 系列
            "NUC14RVK", "NUC14RVH", "NUC14RVH-B", "NUC14RVB", "NUC14RVS", "NUC14RVS-B", "NUC14LNK", "NUC14LNB", "NUC14LNS"
        };

        /// <summary>
        /// When true, IsHardwareCompatible returns true before any query runs; nothing here sets
        /// it, so the checks always run.
        /// </summary>
        private static bool debug = false;

        /// <summary>
        /// 综合准入校验：Intel Core Ultra 处理器 + BRIVERIA NUC 机型白名单 + Windows 11
        /// </summary>
        public static bool IsHardwareCompatible()
        {
            if(debug)
                return true;

            // -------------------------------------------------
            // 1. 检查处理器是否为 Intel Core Ultra
            // -------------------------------------------------
            if (!CheckCpuCoreUltra())
            {
                return false;
            }

            // -------------------------------------------------
            // 2. 检查 BRIVERIA NUC 整机机型白名单
            // -------------------------------------------------
            if (!CheckBriveriaNucModel())
            {
                return false;
            }

            // -------------------------------------------------
            // 3. 检查 Windows 11 操作系统版本
            // -------------------------------------------------
            if (!IsWindows11OrNewer())
            {
                return false;
            }

            // Reached only when all three checks have passed.
            return true;
        }

        /// <summary>
        /// 检测系统级 NPU 规格 (Intel AI Boost 设备)，无需依赖芯片名称硬编码
        /// </summary>
        public static string GetIntelNpuDriverVersion()
        {
            try
            {
                // The WQL LIKE wildcards match names with a vendor word followed by NPU or AI
                // Boost. The first match with a non-empty version wins, so with several devices
                // the result follows enumeration order.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT DeviceName, DriverVersion FROM Win32_PnPSignedDriver WHERE DeviceName LIKE '%Intel%NPU%' OR DeviceName LIKE '%Intel%AI Boost%'"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        string ver = obj["DriverVersion"]?.ToString();
                        if (!string.IsNullOrEmpty(ver))
                            return ver;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Returned when no device matches, none reports a version, or the query throws, so
            // callers cannot tell these cases apart.
            return "0.0.0.0";
        }

        /// <summary>
        /// 检测系统级集成显卡规格 (Intel Arc / Xe 核显)
        /// </summary>
        public static string GetIntelGpuDriverVersion()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name, DriverVersion FROM Win32_VideoController"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        string name = obj["Name"]?.ToString();
                        // Either substring is enough, case-insensitively, so any adapter whose
                        // name merely contains the second word also matches.
                        if (!string.IsNullOrEmpty(name) && (name.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 || 
                                                            name.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            string ver = obj["DriverVersion"]?.ToString();
                            if (!string.IsNullOrEmpty(ver))
                                return ver;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Same fallback as the neural-processor lookup when nothing usable is found or the
            // query fails.
            return "0.0.0.0";
        }

        /// <summary>
        /// BRIVERIA NUC 型号白名单校验
        /// </summary>
        private static bool CheckBriveriaNucModel()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        string model = obj["Model"]?.ToString();
                        if (!string.IsNullOrEmpty(model))
                        {
                            // This is a substring match, so a reported model passes if it merely
                            // contains an entry. Each entry ending in -B also contains its base
                            // entry, so the base entry alone already lets it through.
                            foreach (string up in ModelWhitelist)
                            {
                                // 机型名称包含白名单条目即通过，忽略大小写。
                                if (model.IndexOf(up, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Also false when the query throws or no model string is reported.
            return false;
        }

        private static bool CheckCpuCoreUltra()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        string cpuName = obj["Name"]?.ToString();
                        // All three words must appear somewhere in the name, in any order and
                        // case-insensitively. One matching processor is enough.
                        if (!string.IsNullOrEmpty(cpuName) && 
                            cpuName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 && 
                            cpuName.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0 && 
                            cpuName.IndexOf("Ultra", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool IsWindows11OrNewer()
        {
            try
            {
                // Registry.GetValue yields "0" if the value is missing, and null if the key is
                // missing; a null from the key lookup or a non-string value makes TryParse fail.
                if (int.TryParse(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild", "0") as string, out int build))
                {
                    // 22000 is the first Windows 11 build, so for example 22631 passes and 19045
                    // fails.
                    return build >= 22000;
                }
            }
            catch { }
            // Reached on a parse failure or an exception, and treated as not Windows 11.
            return false;
        }
    }
}
