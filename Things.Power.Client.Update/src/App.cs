/*
 * Keeps one updater instance running that periodically checks a remote JSON descriptor for a newer
 * client build, downloads it as a zip, stops the client, extracts the archive beside the client
 * executable and restarts the client. Two background loops start after a one-minute delay. One
 * polls for updates every 10 to 20 minutes and makes up to three extraction attempts; the other
 * relaunches the client every 30 seconds when it is not running. The static isUpdate flag is
 * shared by both loops so the watchdog does not relaunch the client while files are being
 * replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Things.Power.Client.UpdateServices;

namespace Things.Power.Client.Update
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        #region 程序启动
        public const string ClientProcessName = "Things.Power.Client";
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Runs before either loop starts, so a second updater instance exits with code -2
            // instead of running duplicate loops.
            CheckSingleApplication();

            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1 * 60 * 1000);
                while (true)
                {
                    var data = CheckUpdate();
                    // Tries i = 0, 1, 2 with the same downloaded bytes; a failed extraction waits
                    // 10 seconds before the next try, so there are at most three tries per check.
                    for (var i = 0; i < 3; i += 1)
                    {
                        var flag = unzip(data, i);
                        if (flag) break;
                        else Thread.Sleep(10 * 1000);
                    }
                    // Waits between 600 and 1199 seconds, because the upper bound of Next is
                    // exclusive; this spreads checks over time.
                    Thread.Sleep(new Random().Next(10 * 60, 20 * 60) * 1000);
                }
            });

            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1 * 60 * 1000);
                while (true)
                {
                    // Skipped while the update loop has set isUpdate, so the client is not started
                    // against half-written files.
                    if (!isUpdate)
                        StartClient();
                    Thread.Sleep(30 * 1000);
                }
            });
        }

        #region 更新处理
        /// <summary>
        /// 更新检查
        /// </summary>
        private byte[] CheckUpdate()
        {
            try
            {
                var result = JsonConvert.DeserializeObject<UpdateServiceModel>(
                    HttpHelper.Get($"{Things.Power.Client.Update.Properties.Settings.Default.ApiRoot}/configs/power/client-update.json"));
                // Only a strictly greater remote version triggers a download; an equal or older
                // version returns null, meaning nothing to install.
                if (result.GetVersion() > Things.Power.Client.Update.Properties.Settings.Default.Version)
                {
                    var data = HttpHelper.DownloadData(result.Url);
                    return data;
                }
                return null;
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 解压
        /// </summary>
        private bool unzip(byte[] data, int index)
        {
            // Null or empty data means no update: the client is started if absent, and returning
            // true ends the retry loop.
            if (data == null || !data.Any())
            {
                StartClient();
                return true;
            }
            try
            {
                isUpdate = true;
                // The client is killed before its files are overwritten, since files of a running
                // executable can be locked.
                CloseClient();
                using (var zipStream = new ZipInputStream(new MemoryStream(data)))
                {
                    ZipEntry theEntry;
                    while ((theEntry = zipStream.GetNextEntry()) != null)
                    {
                        var clientLocation = Things.Power.Client.Update.Properties.Settings.Default.ClientLocation;
                        // Builds the target path by replacing the executable name in the
                        // configured location; for example, dir\Things.Power.Client.exe with entry
                        // lib\a.dll gives dir\lib\a.dll.
                        var targetPath = clientLocation.Replace("Things.Power.Client.exe", theEntry.Name);
                        // Skips entries that resolve outside the client folder, for example
                        // through "..".
                        if (!IsInsideFolder(Path.GetDirectoryName(clientLocation), targetPath))
                            continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                        if (theEntry.IsDirectory)
                            continue;
                        // The buffer is sized from the entry header, and the loop reads until the
                        // buffer is full or the stream ends.
                        var buffer = new byte[theEntry.Size];
                        var count = 0;
                        int read;
                        while (count < buffer.Length && (read = zipStream.Read(buffer, count, buffer.Length - count)) > 0)
                            count += read;
                        File.WriteAllBytes(targetPath, buffer);
                    }
                    zipStream.Close();
                }
                Things.Power.Client.Update.Properties.Settings.Default.ResetVersion();
                StartClient();
                isUpdate = false;
                return true;
            }
            catch (Exception ex)
            {
                // Clearing the flag lets the watchdog restart the client after a failed attempt.
                isUpdate = false;
                return false;
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // Appending the separator stops a sibling folder such as "App2" from matching the root
            // "App".
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            // Uses a case-insensitive comparison to match Windows path semantics.
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public void CheckSingleApplication()
        {
            try
            {
                var current = Process.GetCurrentProcess();
                var existingProcess = Process.GetProcessesByName(current.ProcessName).FirstOrDefault(p => p.Id != current.Id);
                if (existingProcess != null)
                {
                    Environment.Exit(-2);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// 关闭客户端
        /// </summary>
        private void CloseClient()
        {
            try
            {
                var processes = Process.GetProcessesByName(ClientProcessName);
                if (processes.Any())
                {
                    foreach (var item in processes)
                    {
                        // WaitForExit follows Kill so file handles are released before extraction
                        // writes files.
                        item.Kill();
                        item.WaitForExit();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// 启动客户端
        /// </summary>
        private void StartClient()
        {
            try
            {
                var processes = Process.GetProcessesByName(ClientProcessName);
                // Starts the client only when no process with the client name exists, so repeated
                // calls from both loops do not create duplicates.
                if (!processes.Any())
                {
                    var process = new Process
                    {
                        StartInfo = { FileName = Things.Power.Client.Update.Properties.Settings.Default.ClientLocation }
                    };
                    process.Start();
                }
            }
            catch (Exception ex)
            {

            }
        }
        #endregion
        /// <summary>
        /// Shared by the update loop and the watchdog loop.
        /// </summary>
        private static bool isUpdate = false;
        #endregion
    }
}
