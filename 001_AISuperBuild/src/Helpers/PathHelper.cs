/*
 * Builds paths under an "AISuperBuild" folder in the user's roaming application data, for example
 * %APPDATA%\AISuperBuild\assistants.json. Every getter except GetAppFolderPath creates that folder
 * first, so callers can write the returned file at once. The files themselves, and the "evaluate"
 * subfolder, are only named, not created.
 */
using System.IO;

namespace AISuperBuild.Helpers
{
    public static class PathHelper
    {
        /// <summary>
        /// 获取应用程序数据文件夹路径
        /// </summary>

        public static string GetAppFolderPath()
        {
            // Does not create the folder, so callers that write here directly must create it
            // themselves or use one of the other getters.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AISuperBuild");
        }

        /// <summary>
        /// 获取最新assistants配置的路径
        /// </summary>
        public static string GetAssistantsConfigPath()
        {
            var roamingPath = GetAppFolderPath();
            // Directory.CreateDirectory does nothing when the folder already exists, so calling it
            // on every request is harmless.
            Directory.CreateDirectory(roamingPath);
            return Path.Combine(roamingPath, "assistants.json");
        }

        /// <summary>
        /// 获取CurrentAssistantMode配置路径
        /// </summary>
        public static string GetCurrentAssistantModeConfigPath()
        {
            var roamingPath = GetAppFolderPath();
            Directory.CreateDirectory(roamingPath);
            return Path.Combine(roamingPath, "cur_assistant_mode.json");
        }

        /// <summary>
        /// 获取Agent模式下选中服务器配置路径
        /// </summary>
        public static string GetAgentAvailableConfigPath()
        {
            string folderPath = GetAppFolderPath();
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            return Path.Combine(GetAppFolderPath(), "mcp_agent_settings.json");
        }

        /// <summary>
        /// 获取本地配置文件路径
        /// </summary>
        public static string GetLocalConfigPath()
        {
            var roamingPath = GetAppFolderPath();
            Directory.CreateDirectory(roamingPath);
            return Path.Combine(roamingPath, "local_settings.json");
        }

        /// <summary>
        /// 获取评估报告保存路径
        /// </summary>
        public static string GetEvaluateReportPath()
        {
            var roamingPath = GetAppFolderPath();
            Directory.CreateDirectory(roamingPath);
            // Returns a directory path, not a file. The "evaluate" folder itself is not created
            // here.
            return Path.Combine(roamingPath, "evaluate");
        }

        public static string GetModelInfoPath()
        {
            var roamingPath = GetAppFolderPath();
            Directory.CreateDirectory(roamingPath);
            return Path.Combine(roamingPath, "model_info.json");
        }
    }
}
