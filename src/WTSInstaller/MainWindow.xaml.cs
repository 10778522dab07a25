/*
 * Runs a WPF installer and updater window. On load, a pending link file in the cache directory
 * starts an update at once; otherwise the Install button starts a first install from a fixed
 * package URL. The work is a fixed chain of awaited steps: download a zip, kill the running main
 * application by process name, then unpack either a database update into the cache or a software
 * update over the installer's own folder. After that it deletes the zip and link file, moves a
 * bundled database and engine archive into the cache on a first install, and launches the main
 * application, which ends this process. The path fields and DownloadUrl, DownloadType and
 * FirstTime are shared state, set before the chain and read by its steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace WTSInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One client serves the whole run; DownloadStart adds its progress handler each time it is
        /// called.
        /// </summary>
        WebClient wc = new WebClient();
        /// <summary>
        /// Marker files that StartApplication writes after an update that is not a first install,
        /// one for each DownloadType.
        /// </summary>
        string SoftwareUpdateFilePath = CacheDirectory + @"\software.st";
        string DatabaseUpdateFilePath = CacheDirectory + @"\database.st";
        /// <summary>
        /// Download target and source of both extraction steps; DeleteUpdate removes it once
        /// extraction is done.
        /// </summary>
        string UpdateZipFilePath = CacheDirectory + @"\update.zip";
        /// <summary>
        /// Holds "url;type". If it exists, Window_Loaded updates without user input, and
        /// DeleteUpdate removes it so the next start does not repeat the update.
        /// </summary>
        string DownloadLinkFilePath = CacheDirectory + @"\dl.msb";
        string DatabaseExtractionPath = CacheDirectory;
        /// <summary>
        /// Read only by ExtractDatabaseUpdate, which overwrites it with a single timestamped
        /// message instead of logging through WriteLog.
        /// </summary>
        string UpdateLogPath = AppDomain.CurrentDomain.BaseDirectory + @"\updater.log";
        string DatabasePath = CacheDirectory + @"\database.dat";
        string DownloadUrl = string.Empty;
        string DownloadType = string.Empty;
        /// <summary>
        /// Set whenever the fixed package URL is chosen. It turns on the database and engine moves
        /// and turns off the marker files.
        /// </summary>
        bool FirstTime = false;
        /// <summary>
        /// Static, so the instance field initializers above can already build paths from it. It
        /// points to a folder under the machine-wide application data folder.
        /// </summary>
        private static string CacheDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Waredot Total Security";
        /// <summary>
        /// Latest progress snapshot as (time, total bytes, bytes received); only the two byte
        /// counts are read, for the status label.
        /// </summary>
        Tuple<DateTime, long, long> DownloadingProgress = new Tuple<DateTime, long, long>(DateTime.MinValue, 0L, 0L);

        DispatcherTimer dispatcherTimer = new DispatcherTimer();

        int TaskNumber = 0;

        Random rn = new Random();
        /// <summary>
        /// Seconds since the last slide change; dispatcherTimer_Tick resets it at 3.
        /// </summary>
        int SliderCount = 0;

        int ScanningCount = 0;

        /// <summary>
        /// Slide that the next change shows, cycling between 1 and 2.
        /// </summary>
        int ActiveSlide = 1;

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A pending link file means an update was requested. The window goes straight to the
            // progress grid and runs the same chain as btnInstall_Click.
            if (File.Exists(DownloadLinkFilePath))
            {
                grdUpdate.Visibility = Visibility.Visible;
                grdInstall.Visibility = Visibility.Hidden;

                if (File.Exists(DownloadLinkFilePath))
                {
                    string downloadLinkData = File.ReadAllText(DownloadLinkFilePath);

                    if (!string.IsNullOrEmpty(downloadLinkData) && downloadLinkData.Contains(";"))
                    {
                        // Only the first two ';' fields are used, so "u;database" yields URL "u"
                        // and type "database". An empty URL part, as in ";x", falls back to the
                        // full package and marks a first install.
                        DownloadUrl = downloadLinkData.Split(';')[0];
                        DownloadType = downloadLinkData.Split(';')[1];

                        if (string.IsNullOrEmpty(DownloadUrl))
                        {
                            DownloadUrl = "https://updates.vendor.example/upload/updates/WTSF.zip";
                            DownloadType = "software";
                            FirstTime = true;
                        }
                    }
                }
                else
                {
                    Directory.Delete(CacheDirectory, true);

                    Directory.CreateDirectory(CacheDirectory);

                    DownloadUrl = "https://updates.vendor.example/upload/updates/WTSF.zip";
                    DownloadType = "software";
                    FirstTime = true;
                }

                // Text without ';' leaves DownloadUrl empty, so the run ends with the message
                // below.
                if (!string.IsNullOrEmpty(DownloadUrl))
                {
                    pbUpdater.IsIndeterminate = false;
                    pbUpdater.Maximum = 100;

                    // Order matters. The zip must exist before extraction, the main application
                    // must be gone before its files are deleted or replaced, and the link file is
                    // removed before the restart.
                    await DownloadStart();

                    lblDownloadStatus.Content = "Closing Main Application...";

                    await CloseApplication();

                    lblDownloadStatus.Content = "Updating...";

                    if (DownloadType == "database")
                    {
                        await ExtractDatabaseUpdate();
                    }
                    else
                    { 
                        await ExtractSoftwareUpdate();
                    }

                    await DeleteUpdate();

                    lblDownloadStatus.Content = "Starting Main Application...";
                    
                    if(FirstTime)
                    {
                        await MoveDatabase();
                        await MoveAndExtractClamAV();
                    }
                    // StartApplication does not return, because RunApplication exits the process
                    // on both success and failure.
                    await StartApplication();

                    lblDownloadStatus.Content = "All Done";
                }
                else
                {
                    MessageBox.Show("No Update Found!");
                    Environment.Exit(0);
                }
            }

            // The slide timer is only reached when no link file exists, since the update chain
            // above ends the process.
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Replaces the cached database.dat with the one in the base directory. File.Move throws
        /// when the target exists, hence the delete first.
        /// </summary>
        private async Task MoveDatabase()
        {
            await Task.Run(() => 
            {
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\database.dat"))
                {
                    if (File.Exists(DatabasePath))
                        File.Delete(DatabasePath);

                    File.Move(AppDomain.CurrentDomain.BaseDirectory + @"\database.dat", DatabasePath);
                }
            });
        }

        /// <summary>
        /// Unpacks engine.zip from the base directory into the cache, overwriting files the archive
        /// contains, then deletes the archive.
        /// </summary>
        private async Task MoveAndExtractClamAV()
        {
            await Task.Run(() =>
            {
                if(File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\engine.zip"))
                {
                    ExtractToDirectoryReplacing(AppDomain.CurrentDomain.BaseDirectory + @"\engine.zip", CacheDirectory);

                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"\engine.zip");
                }
            });
        }

        /// <summary>
        /// Kills every process with the main application's name, then waits three seconds so the
        /// killed processes can release files before extraction touches them.
        /// </summary>
        private async Task CloseApplication()
        {
            await Task.Run(() =>
            {
                foreach (var process in Process.GetProcessesByName("Lanbevik Total Security"))
                {
                    process.Kill();
                }
            });
            await Task.Delay(3000);
        }

        /// <summary>
        /// Outside a first install, writes "OK" to the marker file matching DownloadType.
        /// RunApplication then exits the process, so the trailing delay is not reached.
        /// </summary>
        private async Task StartApplication()
        {
            await Task.Run(() => 
            {
                if (!FirstTime)
                {
                    if (!string.IsNullOrEmpty(DownloadType) && DownloadType == "software")
                        File.WriteAllText(SoftwareUpdateFilePath, "OK");

                    if (!string.IsNullOrEmpty(DownloadType) && DownloadType == "database")
                        File.WriteAllText(DatabaseUpdateFilePath, "OK");
                }
            });

            await Task.Run(() => 
            {
                RunApplication();
            });

            await Task.Delay(3000);
        }

        /// <summary>
        /// A failure is logged and ends the process. A link file that cannot be removed therefore
        /// stops the run before the main application is launched.
        /// </summary>
        private async Task DeleteUpdate() 
        {
            await Task.Run(() => 
            {
                try
                {
                    if (File.Exists(UpdateZipFilePath))
                        File.Delete(UpdateZipFilePath);

                    if (File.Exists(DownloadLinkFilePath))
                        File.Delete(DownloadLinkFilePath);
                }
                catch (Exception ex)
                {
                    WriteLog.WriteLogs(ex.Message);
                    Environment.Exit(0);
                }
            });
        }

        /// <summary>
        /// Empties the base directory except files whose names contain "WTSInstaller" or "unins",
        /// which keeps the running installer, then unpacks the zip there. Each file or folder that
        /// fails to delete is only logged and left in place. Any other failure, such as enumerating
        /// the folder, is logged and exits.
        /// </summary>
        private async Task ExtractSoftwareUpdate() 
        {
            await Task.Run(() => 
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

                    foreach (FileInfo file in di.EnumerateFiles())
                    {
                        try
                        {
                            if (file.Name.Contains("WTSInstaller") || file.Name.Contains("unins"))
                                continue;

                            file.Delete();
                        }
                        catch (Exception ex)
                        {
                            WriteLog.WriteLogs(ex.Message);
                        }
                    }

                    foreach (DirectoryInfo dir in di.EnumerateDirectories())
                    {
                        try
                        {
                            dir.Delete(true);
                        }
                        catch (Exception ex)
                        {
                            WriteLog.WriteLogs(ex.Message);
                        }
                    }

                    ExtractToDirectoryReplacing(UpdateZipFilePath, AppDomain.CurrentDomain.BaseDirectory);
                }
                catch (Exception ex)
                {
                    WriteLog.WriteLogs(ex.Message);
                    Environment.Exit(0);
                }
            });
            await Task.Delay(3000);
        }

        /// <summary>
        /// Extracts every entry under directory, overwriting existing files and logging and
        /// skipping any entry that fails. root ends in exactly one backslash so the prefix test
        /// only matches paths inside it: with root C:\app\, entry ..\x resolves to C:\x and is
        /// rejected, and C:\app2\x fails the prefix too. An entry whose Name is empty is a folder
        /// entry and only creates its directory.
        /// </summary>
        private static void ExtractToDirectoryReplacing(string zipPath, string directory)
        {
            string root = Path.GetFullPath(directory).TrimEnd('\\') + @"\";

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    try
                    {
                        string target = Path.GetFullPath(root + entry.FullName);
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Zip entry is outside the target directory: " + entry.FullName);

                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (entry.Name.Length > 0)
                            entry.ExtractToFile(target, true);
                    }
                    catch (Exception ex)
                    {
                        WriteLog.WriteLogs(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the cached database.dat first, because ZipFile.ExtractToDirectory throws when a
        /// target file already exists. Any failure overwrites UpdateLogPath with one timestamped
        /// line and exits.
        /// </summary>
        private async Task ExtractDatabaseUpdate()
        {
            await Task.Run(() =>
            {
                try
                {
                    if (File.Exists(DatabasePath))
                    {
                        File.Delete(DatabasePath);
                    }

                    ZipFile.ExtractToDirectory(UpdateZipFilePath, DatabaseExtractionPath);
                }
                catch (Exception ex)
                {
                    File.WriteAllText(UpdateLogPath, DateTime.Now.ToString() + ": " + ex.Message);
                    Environment.Exit(0);
                }
            });
            await Task.Delay(3000);

        }

        /// <summary>
        /// Any download failure is logged and exits, so the later steps only run with a completely
        /// downloaded zip.
        /// </summary>
        private async Task DownloadStart() 
        {            
            try
            {
                wc.DownloadProgressChanged += DownloadProgressChanged;

                await wc.DownloadFileTaskAsync(DownloadUrl, UpdateZipFilePath);
            }
            catch(Exception ex) 
            {
                WriteLog.WriteLogs(ex.Message);

                Environment.Exit(0);
            }
        }

        /// <summary>
        /// WebClient raises this on the context that started the download, here the UI thread, so
        /// controls are updated directly. Example label: "Downloading software: 42% - 12.3 MB /
        /// 29.0 MB".
        /// </summary>
        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadingProgress = new Tuple<DateTime, long, long>(DateTime.Now, e.TotalBytesToReceive, e.BytesReceived);

            lblDownloadStatus.Content = "Downloading " + DownloadType + ": " + e.ProgressPercentage.ToString() + "% - " + BytesToString(DownloadingProgress.Item3) + " / " + BytesToString(DownloadingProgress.Item2);

            pbUpdater.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Starts the main executable by file name with the base directory as working directory. It
        /// exits this process whether or not the start succeeded.
        /// </summary>
        public void RunApplication()
        {
            try
            {
                var procStartInfo = new ProcessStartInfo();
                procStartInfo.FileName = "Lanbevik Total Security.exe";
                procStartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                Process.Start(procStartInfo);
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                WriteLog.WriteLogs(ex.Message);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1, moving one suffix up each
        /// time. For 1,572,864: 1536 (KB), then 1.5 (MB), gives "1.5 MB". Rounding moves to a
        /// larger unit early: 1000 bytes rounds 0.977 to 1 and prints "1.0 KB". Values past PB
        /// index beyond the table, so the error is logged and null is returned.
        /// </summary>
        public string BytesToString(long bytes)
        {
            try
            {
                string[] suf = { "Bytes", "KB", "MB", "GB", "TB", "PB" };

                int place = 0;

                decimal num = bytes;

                while (Math.Round(num / 1024) >= 1)
                {
                    num = num / 1024;
                
                    place++;
                }

                return string.Format("{0:n1} {1}", num, suf[place]);
            }
            catch(Exception ex)
            {
                WriteLog.WriteLogs(ex.Message);
            }
            return null;
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void imgMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Same chain as Window_Loaded. Without a link file, an existing cache directory is wiped
        /// only when sc query reports that the queried Windows service does not exist, so the cache
        /// of an installed service is kept.
        /// </summary>
        private async void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            grdUpdate.Visibility = Visibility.Visible;
            grdInstall.Visibility = Visibility.Hidden;

            if(File.Exists(DownloadLinkFilePath))
            {
                string downloadLinkData = File.ReadAllText(DownloadLinkFilePath);

                if(!string.IsNullOrEmpty(downloadLinkData) && downloadLinkData.Contains(";"))
                {
                    DownloadUrl = downloadLinkData.Split(';')[0];
                    DownloadType = downloadLinkData.Split(';')[1];

                    if(string.IsNullOrEmpty(DownloadUrl))
                    {
                        DownloadUrl = "https://updates.vendor.example/upload/updates/WTSF.zip";
                        DownloadType = "software";
                        FirstTime = true;
                    }
                }
            }
            else
            {
                if (Directory.Exists(CacheDirectory))
                {
                    string serviceQuery = RunCommand("sc query EndpointProtectionService");
                    if (serviceQuery.Contains("does not exist"))
                    {
                        Directory.Delete(CacheDirectory, true);

                        Directory.CreateDirectory(CacheDirectory);
                    }
                }
                else
                {
                    Directory.CreateDirectory(CacheDirectory);
                }

                DownloadUrl = "https://updates.vendor.example/upload/updates/WTSF.zip";
                DownloadType = "software";
                FirstTime = true;
            }

            if (!string.IsNullOrEmpty(DownloadUrl))
            {
                pbUpdater.IsIndeterminate = false;
                pbUpdater.Maximum = 100;

                await DownloadStart();

                lblDownloadStatus.Content = "Closing Main Application...";

                await CloseApplication();

                lblDownloadStatus.Content = "Updating...";

                if (DownloadType == "database")
                {
                    await ExtractDatabaseUpdate();
                }
                else
                {
                    await ExtractSoftwareUpdate();
                }

                await DeleteUpdate();

                lblDownloadStatus.Content = "Starting Main Application...";

                if (FirstTime)
                {
                    await MoveDatabase();
                    await MoveAndExtractClamAV();
                }
                await StartApplication();

                lblDownloadStatus.Content = "All Done";
            }
            else
            {
                MessageBox.Show("No Update Found!");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Every third tick shows ActiveSlide and moves on in the order 1, 2, 1, so each slide
        /// stays up for about three seconds.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            SliderCount += 1;
            ScanningCount += 1;

            if (SliderCount > 2)
            {
                ShowSlider(ActiveSlide);
                ActiveSlide += 1;
                if (ActiveSlide > 2)
                {
                    ActiveSlide = 1;
                }

                SliderCount = 0;
            }
            if (ScanningCount > rn.Next(5, 20))
            {
                if (TaskNumber > 0)
                {
                    ScanningCount = 0;
                }
            }
        }

        /// <summary>
        /// Any number other than 1 or 2 leaves both slides as they are.
        /// </summary>
        private void ShowSlider(int number)
        {
            if (number == 1)
            {
                Slide1.Visibility = Visibility.Visible;
                Slide2.Visibility = Visibility.Hidden;
            }
            if (number == 2)
            {
                Slide1.Visibility = Visibility.Hidden;
                Slide2.Visibility = Visibility.Visible;
            }
        }

        private void btnLicenseAgreement_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor.example/software-license");
        }

        /// <summary>
        /// Install is enabled only while the terms box is checked. The "blue1" and "blue" styles
        /// are found through FindResource.
        /// </summary>
        private void chkTCAccept_Checked(object sender, RoutedEventArgs e)
        {
            btnInstall.Style = (Style)FindResource("blue1");
            btnInstall.IsEnabled = true;
        }

        private void chkTCAccept_Unchecked(object sender, RoutedEventArgs e)
        {
            btnInstall.Style = (Style)FindResource("blue");
            btnInstall.IsEnabled = false;
        }

        /// <summary>
        /// DragMove throws InvalidOperationException when the left button is no longer pressed; the
        /// empty catch ignores it.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs the command through "cmd /c" with no window and returns all of its standard output,
        /// read after the process exits. If starting fails, the error is logged and null is
        /// returned.
        /// </summary>
        public static string RunCommand(string command, string workingDirectory = null)
        {
            try
            {
                using (var proc = new Process())
                {
                    var procStartInfo = new ProcessStartInfo("cmd.exe", "/c " + command);
                    procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procStartInfo.RedirectStandardOutput = true;
                    procStartInfo.UseShellExecute = false;
                    procStartInfo.Verb = "runas";

                    if (workingDirectory != null)
                    {
                        procStartInfo.WorkingDirectory = workingDirectory;
                    }

                    procStartInfo.CreateNoWindow = true;
                    proc.StartInfo = procStartInfo;
                    proc.Start();
                    proc.WaitForExit();
                    return proc.StandardOutput.ReadToEnd();
                }
            }
            catch(Exception ex)
            {
                WriteLog.WriteLogs(ex.Message);
            }
            return null;
        }
    }
}
