/*
 * Runs a Windows Forms auto-updater and then launches the main application. Main shows a progress
 * form and runs two update passes: one against a fixed base URL and one against a host read from
 * etp.ini. Main waits for each pass by pumping messages until the shared Busy flag clears. Each
 * pass runs Th_CheckUpdate on a BackgroundWorker, which closes running ETP processes and then has
 * ProcessUpdate download a manifest and replace every listed file that is missing or older. Static
 * fields carry the form, the parsed settings and the RunServers flag between these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using AutoUpdate.My;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace AutoUpdate
{
    /// <summary>
    /// Module-style static class; all state lives in the static fields below and is shared by the
    /// UI thread and the worker thread.
    /// </summary>
    [StandardModule]
    internal sealed class Module1
    {
        internal static Form1 myForm;

        /// <summary>
        /// Base URL that both the manifest name and each file path are appended to, so it is
        /// expected to end with a slash.
        /// </summary>
        private static string RemoteUri;

        /// <summary>
        /// Default values; Th_CheckUpdate overwrites ExeFile, RemoteUri, ManifestFile and UserID on
        /// every pass.
        /// </summary>
        internal static string ExeFile = "etp.exe";

        private static string CommandLine;

        private static string NameUpdCat = "ETP";

        private static string manifestPath;

        private static string ManifestFile = "etp.xml";

        private static string UserID = "etp";

        /// <summary>
        /// Written only as the out target when a manifest date is parsed for a downloaded file.
        /// </summary>
        private static DateTime LastModified;

        /// <summary>
        /// Counts completed update passes; Th_CheckUpdate resets it to 0 when a pass throws.
        /// </summary>
        private static int myUpdate = 0;

        /// <summary>
        /// Set by CheckUpdate before the worker starts and cleared on completion; Main polls it to
        /// run the passes strictly one after another.
        /// </summary>
        private static bool Busy = false;

        /// <summary>
        /// Set by KillAppExe when it closes an ETP_server_default process, so Main can start the
        /// server again before launching the application.
        /// </summary>
        private static bool RunServers = false;

        [STAThread]
        public static void Main()
        {
            try
            {
                // Removes a manifest left behind by an earlier run, because ProcessUpdate deletes
                // it only after a fully successful pass.
                string text = (manifestPath = Path.Combine(Application.StartupPath, ManifestFile));
                if (File.Exists(text))
                {
                    File.Delete(text);
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(defaultValue: false);
                myForm = new Form1();
                // The GIF resource is written to a temp file so the PictureBox can load it by path
                // through ImageLocation; the FormClosed handler deletes that file.
                string tempimage = Path.Combine(Path.GetTempPath(), "download_FTP_00.gif");
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    My.Resources.Resources.download_FTP_00.Save(memoryStream, ImageFormat.Gif);
                    File.WriteAllBytes(tempimage, memoryStream.ToArray());
                }

                myForm.FormClosed += delegate
                {
                    try
                    {
                        if (File.Exists(tempimage))
                        {
                            File.Delete(tempimage);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                };
                myForm.PictureBox1.ImageLocation = tempimage;
                myForm.PictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
                myForm.Show();
                // The poll loop keeps the UI responsive and lets the worker's completion event,
                // which is delivered through this thread's message queue, clear Busy.
                CheckUpdate("https://files.example/Guest/" + NameUpdCat + "/");
                while (Busy)
                {
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
                string s_wifi = "";
                string text2 = Path.Combine(Application.StartupPath, "etp.ini");
                if (File.Exists(text2))
                {
                    string[] lines = File.ReadAllLines(text2);
                    // The third line of etp.ini (index 2), trimmed, is taken as a host name for
                    // the second pass; with fewer than three lines, or an empty third line, that
                    // pass is skipped.
                    if (lines.Length > 2)
                    {
                        s_wifi = lines[2].Trim();
                    }
                    if (!string.IsNullOrEmpty(s_wifi))
                    {
                        CheckUpdate("https://" + s_wifi + "/ETP/");
                        while (Busy)
                        {
                            Thread.Sleep(100);
                            Application.DoEvents();
                        }
                    }
                }
                // Only when a default server was closed by an update pass is it started again,
                // followed by a 10 second pause before the longer application start.
                if (RunServers)
                {
                    Process.Start("ETP_server_default.exe", "");
                    Thread.Sleep(10000);
                }
                Thread.Sleep(2000);
                // ExeFile may have been replaced by the first field of the command line during an
                // update pass.
                Process.Start(ExeFile, " /Login");
                Application.Exit();
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Sets Busy on the calling thread before the worker starts, so Main's wait loop cannot see
        /// false before the pass has begun.
        /// </summary>
        private static void CheckUpdate(string urlUpdate)
        {
            Busy = true;
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += delegate
            {
                Th_CheckUpdate(urlUpdate);
            };
            backgroundWorker.RunWorkerCompleted += delegate
            {
                Busy = false;
            };
            backgroundWorker.RunWorkerAsync();
        }

        private static void Th_CheckUpdate(string urlUpdate)
        {
            try
            {
                // Shows the form and resets the status text on the UI thread, marshalling through
                // Invoke when called from the worker.
                if (myForm.InvokeRequired)
                {
                    myForm.Invoke((MethodInvoker)delegate
                    {
                        myForm.Show();
                        myForm.Label1.Text = "Проверка новых обновлений, подождите!...";
                    });
                }
                else
                {
                    myForm.Show();
                    myForm.Label1.Text = "Проверка новых обновлений, подождите!...";
                }

                // With no command line, the defaults are used with the given URL. Otherwise the
                // command line is read as "exe|uri|manifest|user|", and then urlUpdate is ignored,
                // so both passes use the same RemoteUri. With fewer than four fields, the earlier
                // values stay as they were.
                if (string.IsNullOrEmpty(Interaction.Command()))
                {
                    ExeFile = "etp.exe";
                    RemoteUri = urlUpdate;
                    ManifestFile = "etp.xml";
                    UserID = "etp";
                    CommandLine = string.Format("{0}|{1}|{2}|{3}|", "etp.exe", urlUpdate, "etp.xml", "etp");
                }
                else
                {
                    string[] parts = Interaction.Command().Split('|');
                    if (parts.Length >= 4)
                    {
                        ExeFile = parts[0];
                        RemoteUri = parts[1];
                        ManifestFile = parts[2];
                        UserID = parts[3];
                        CommandLine = Interaction.Command();
                    }
                }
                // RemoteUri is still null on a first pass whose command line had fewer than four
                // fields, so nothing is closed or downloaded.
                if (string.IsNullOrEmpty(ExeFile) || string.IsNullOrEmpty(RemoteUri) || string.IsNullOrEmpty(ManifestFile))
                {
                    return;
                }

                // Running instances are closed before files are replaced so that their executables
                // are not locked during File.Copy.
                KillAppExe();
                ProcessUpdate();
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                myUpdate = 0;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Runs on the worker thread. It downloads the manifest next to the executable and then
        /// checks each /update/name entry. An entry is used only if it has a non-empty "file"
        /// attribute. Its first three child nodes are read as relative path, version and date.
        /// </summary>
        public static void ProcessUpdate()
        {
            string text;
            try
            {
                text = Path.Combine(Application.StartupPath, ManifestFile);
                using (WebClient webClient = new WebClient())
                {
                    UpdateLabel2("Проверка версий...");
                    webClient.DownloadFile(RemoteUri + ManifestFile, text);
                }
                UpdateLabel2("Проверка версий закончена.");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // A failed manifest download ends the pass with the error shown; no file is
                // touched.
                UpdateLabel2("Ошибка: " + ex.Message);
                ProjectData.ClearProjectError();
                return;
            }

            IEnumerator enumerator = default;

            XmlNodeList xmlNodeList;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver, the loader does not fetch external DTDs or entities that the
                // manifest refers to.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(text);
                xmlNodeList = xmlDocument.SelectNodes("/update/name");
                InitProgress(xmlNodeList.Count);
                using (WebClient webClient = new WebClient())
                {
                    {
                        enumerator = xmlNodeList.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            XmlNode current = (XmlNode)enumerator.Current;
                            if (!string.IsNullOrEmpty(current.Attributes?["file"]?.Value))
                            {
                                string path = current.ChildNodes[0]?.InnerText;
                                string version = current.ChildNodes[1]?.InnerText;
                                string date = current.ChildNodes[2]?.InnerText;
                                if (!string.IsNullOrEmpty(path))
                                {

                                    string localPath = Path.GetFullPath(Path.Combine(Application.StartupPath, path));
                                    // Entries whose path resolves outside the startup folder, such
                                    // as "..\x.dll", are skipped but still counted on the progress
                                    // bar.
                                    if (!IsWithinFolder(Application.StartupPath, localPath))
                                    {
                                        IncrementProgress();
                                        continue;
                                    }
                                    // The download goes to a GUID-named file in the same folder,
                                    // so a failed download leaves the target file as it was.
                                    string fileName = Path.Combine(Application.StartupPath, Guid.NewGuid().ToString("N"));
                                    bool flag = false;
                                    if (!File.Exists(localPath))
                                    {
                                        flag = true;
                                    }
                                    else if (!string.IsNullOrWhiteSpace(version))
                                    {
                                        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(localPath);
                                        string v = $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}.{versionInfo.FilePrivatePart}";
                                        flag = CompareVersion(version.Trim(), v) > 0;
                                        if (!flag && DateTime.TryParse(date, out var result))
                                        {
                                            flag = DateTime.Compare(result, File.GetLastWriteTimeUtc(localPath)) > 0;
                                        }
                                    }
                                    else
                                    {
                                        // Without a version, only an exact "dd.MM.yyyy H:mm:ss"
                                        // invariant-culture date newer than the file's UTC
                                        // last-write time triggers the download.
                                        flag = DateTime.TryParseExact(date.Trim(), "dd.MM.yyyy H:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) && DateTime.Compare(parsed, File.GetLastWriteTimeUtc(localPath)) > 0;
                                    }
                                    if (flag)
                                    {
                                        UpdateLabel2($"Обновление файла {path}...");
                                        webClient.DownloadFile(RemoteUri + path, fileName);
                                        try
                                        {
                                            File.Copy(fileName, localPath, overwrite: true);
                                            // Stamping the manifest date onto the file makes later
                                            // date comparisons see it as current.
                                            if (DateTime.TryParse(date, out LastModified))
                                            {
                                                File.SetLastWriteTimeUtc(localPath, LastModified);
                                            }
                                        }
                                        finally
                                        {
                                            // The temporary download is removed whether or not the
                                            // copy succeeded.
                                            if (File.Exists(fileName))
                                            {
                                                File.Delete(fileName);
                                            }
                                        }
                                    }
                                    IncrementProgress();
                                }
                            }
                        }
                    }
                }
                // Reached only when every entry was processed; any exception above skips the
                // manifest deletion and the pass counter.
                File.Delete(text);
                UpdateLabel1("Обновление приложения закончено!");
                Interlocked.Increment(ref myUpdate);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                UpdateLabel2("Ошибка при обновлении: " + ex.Message);
                ProjectData.ClearProjectError();
            }
            finally
            {
                // The non-generic enumerator may or may not be disposable, so it is disposed only
                // when it implements IDisposable.
                if (enumerator is IDisposable)
                {
                    (enumerator as IDisposable).Dispose();
                }
            }
        }

        /// <summary>
        /// Appends a separator to the root so that a sibling with a shared prefix fails. For folder
        /// "C:\App", root is "C:\App\", so "C:\AppData\x" is rejected and "C:\App\lib\x" passes.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static int CompareVersion(string v1, string v2)
        {
            int[] array = (from x in v1.Split('.')
                           select int.Parse(x ?? "0")).ToArray();
            int[] array2 = (from x in v2.Split('.')
                            select int.Parse(x ?? "0")).ToArray();
            int length = Math.Max(array.Length, array2.Length);
            Array.Resize(ref array, length);
            Array.Resize(ref array2, length);
            for (int i = 0; i < length; i++)
            {
                if (array[i] > array2[i])
                {
                    return 1;
                }
                if (array[i] < array2[i])
                {
                    return -1;
                }
            }
            return 0;
        }

        private static void UpdateLabel1(string text)
        {
            if (myForm.InvokeRequired)
            {
                myForm.Invoke((MethodInvoker)delegate
                {
                    myForm.Label1.Text = text;
                });
            }
            else
            {
                myForm.Label1.Text = text;
            }
        }

        /// <summary>
        /// Unlike the other UI helpers, this also checks IsHandleCreated and writes the label
        /// directly when no handle exists. After each update it sleeps 100 ms and calls DoEvents.
        /// </summary>
        private static void UpdateLabel2(string text)
        {
            if (myForm.IsHandleCreated && myForm.InvokeRequired)
            {
                myForm.Invoke((MethodInvoker)delegate
                {
                    myForm.Label2.Text = text;
                });
            }
            else
            {
                myForm.Label2.Text = text;
            }
            Thread.Sleep(100);
            Application.DoEvents();
        }

        private static void InitProgress(int lMax)
        {
            if (myForm.InvokeRequired)
            {
                myForm.Invoke((MethodInvoker)delegate
                {
                    myForm.ProgressBar1.Value = 0;
                    // Maximum is at least 1, so an empty manifest still gives a valid range; Value
                    // is reset first so it never lies outside the new range.
                    myForm.ProgressBar1.Maximum = Math.Max(1, lMax);
                });
            }
            else
            {
                myForm.ProgressBar1.Value = 0;
                myForm.ProgressBar1.Maximum = Math.Max(1, lMax);
            }
        }

        private static void IncrementProgress()
        {
            if (myForm.InvokeRequired)
            {
                myForm.Invoke((MethodInvoker)delegate
                {
                    ProgressBar progressBar = myForm.ProgressBar1;
                    // The guard stops Value from going past Maximum, which would throw.
                    if (progressBar.Value < progressBar.Maximum)
                    {
                        progressBar.Value++;
                    }
                });
            }
            else
            {
                ProgressBar progressBar = myForm.ProgressBar1;
                if (progressBar.Value < progressBar.Maximum)
                {
                    progressBar.Value++;
                }
            }
        }

        /// <summary>
        /// Closes the three ETP server processes and the application process. Each is asked to
        /// close its main window, and is killed if it has not exited within 5 seconds. The
        /// application's process name is ExeFile without ".exe".
        /// </summary>
        public static void KillAppExe()
        {
            try
            {
                string[] names = new string[4]
                {
                    "ETP_server_default",
                    "ETP_server_message",
                    "ETP_server_value",
                    Module1.ExeFile.Replace(".exe", "")
                };
                foreach (string name in names)
                {
                    foreach (Process process in Process.GetProcessesByName(name))
                    {
                        // Errors for one process are swallowed, so the remaining processes are
                        // still handled; RunServers is not set if the close or kill throws.
                        try
                        {
                            process.CloseMainWindow();
                            if (!process.WaitForExit(5000))
                            {
                                process.Kill();
                            }
                            if (name == "ETP_server_default")
                            {
                                RunServers = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
        }
    }
}
