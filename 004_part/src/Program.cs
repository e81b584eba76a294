/*
 * Installs or removes a bundled server folder from the command line. "install" extracts a zip
 * archive that sits next to the program into that same folder, then grants Everyone
 * read-and-execute access to the whole tree. "uninstall" deletes the extracted dev_server folder
 * and the helplog.txt file. Each step reports through Log.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.AccessControl;

class Program
{
    // 设置权限
    private static void SetPermissions(string targetDir)
    {
        // Missing or empty paths are skipped silently, so recursive calls need no checks of their
        // own.
        if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
        {
            return;
        }

        try
        {
            var dirInfo = new DirectoryInfo(targetDir);
            var ds = dirInfo.GetAccessControl();
            // The inherit flags mark this rule as inheritable by child folders and files.
            ds.AddAccessRule(new FileSystemAccessRule("Everyone",
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            dirInfo.SetAccessControl(ds);
            Log("Set permissions successed, " + targetDir);

            // 递归处理子目录
            var subDirs = dirInfo.GetDirectories();
            foreach (var subDir in subDirs)
            {
                // Each recursive call has its own try block, so a failing subfolder is logged
                // without stopping its siblings. A failure at this level skips the remaining
                // subfolders and every file.
                SetPermissions(subDir.FullName);
            }

            // 对文件也设置权限
            var files = dirInfo.GetFiles();
            foreach (var file in files)
            {
                var fs = file.GetAccessControl();
                fs.AddAccessRule(new FileSystemAccessRule("Everyone",
                    FileSystemRights.ReadAndExecute,
                    AccessControlType.Allow));
                file.SetAccessControl(fs);
            }
        }
        catch (Exception ex)
        {
            Log("Set permissions failed: " + ex.Message);
        }
    }

    private static void Main(string[] args)
    {
        // Any first argument other than install or uninstall does nothing, not even logging.
        if (args.Length < 1)
        {
            Log("unzipper install or uninstall");
            return;
        }

        string cmd = args[0];
        // The path of the executing assembly is used when it ends in .exe, otherwise the entry
        // assembly's path; its folder holds both the zip and the extraction target.
        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location.EndsWith(".exe") ? Assembly.GetExecutingAssembly().Location : Assembly.GetEntryAssembly().Location);
        string zip = dir + "\\dev_server_v003.zip";
        string targetDir = dir + "\\";
        if (cmd.Equals("install"))
        {
            try
            {
                Log("unzip: " + zip + " to " + targetDir);
                // This overload throws if an extracted file already exists, so a repeated install
                // sets exit code 1.
                ZipFile.ExtractToDirectory(zip, targetDir);
                Log("unzip done！");
            }
            catch (Exception ex)
            {
                Log("unzip failed: " + ex.Message);
                Environment.ExitCode = 1;
            }

            // Permissions are applied even when extraction failed.
            SetPermissions(dir);
        }
        else if (cmd.Equals("uninstall"))
        {
            string name = targetDir + "dev_server\\";
            string helplog = targetDir + "helplog.txt";
            Log("Do delete: " + name);
            if (Directory.Exists(name))
            {
                Directory.Delete(name, true);
                Log("delete：" + name + " successed");
            }

            if (File.Exists(helplog))
            {
                File.Delete(helplog);
            }
        }
    }

    // 日志记录方法
    private static void Log(string message)
    {
        // The log goes under AppContext.BaseDirectory, not the folder computed in Main.
        var logFilePath = Path.Combine(AppContext.BaseDirectory, "helplog.txt");
        var logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}";
        File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
    }
}
