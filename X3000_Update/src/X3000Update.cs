/*
 * Brings every listed installation whose recorded version differs from the target up to that
 * version. Start optionally downloads the package zip first, then, for each outdated installation
 * in turn, optionally zips a backup and extracts every package file over the installation folder.
 * Progress and status text go out only through the two events, which SetMessage and SetProgress
 * raise synchronously while Start runs, so handlers must be attached before calling Start. Every
 * failure is written to a log file in the current working directory and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace X3000_Update
{
    /// <summary>
    /// Updates every installation of the settings whose version differs from NewVersionLong with the
    /// update package; logs into the file in the current directory that Update_EXE attaches after a fatal error.
    /// </summary>
    public class X3000Update
    {
        /// <summary>
        /// Line1 carries the overall step and Line2 the step inside the current installation; a
        /// slow handler delays the update itself.
        /// </summary>
        public event EventHandler<UpdateMessageChangedEventArgs> UpdateMessageChanged;
        /// <summary>
        /// Indeterminate with 0 while downloading, then one percentage per installation, and 100 at
        /// the end.
        /// </summary>
        public event EventHandler<ProgressBarChangedEventArgs> ProgressBarChanged;

        /// <summary>
        /// Returns NoUpdateNeeded without touching any file, or UpdateSuccessful once all outdated
        /// installations are done. An exception stops the loop: installations handled before it
        /// stay overwritten, and the rest are left untouched.
        /// </summary>
        public async Task<X3000UpdateResult> Start(X3000UpdateSettings settings)
        {
            Logger logger = new Logger(Path.Combine(Directory.GetCurrentDirectory(), "MELZERX3000_Update.log"), settings.IsLogLevelDebug ? Logger.LogLevel.Debug : Logger.LogLevel.Info);
            logger.Info("Update auf Version {0} wird gestartet", settings.NewVersionLong);
            try
            {
                foreach (X3000Properties kassa in settings.KassaProperties)
                    logger.Debug("Kasse {0}: Version {1}", kassa.Kassenverzeichnis, kassa.CurrentVersionLong);
                // This is an exact string inequality, so "5.1" differs from "5.1.0". An
                // installation newer than NewVersionLong is also selected and overwritten.
                List<X3000Properties> kassen = settings.KassaProperties.Where(k => k.CurrentVersionLong != settings.NewVersionLong).ToList();
                if (kassen.Count == 0)
                {
                    logger.Info("Kein Update notwendig, alle Kassen sind auf Version {0}", settings.NewVersionLong);
                    return X3000UpdateResult.NoUpdateNeeded;
                }

                // Used only when Download is false, in which case it must name an existing package
                // zip.
                string zipFile = settings.UpdateZipFileName;
                if (settings.Download)
                {
                    // Plain concatenation, so the UpdateUrl appSetting must end with "/". For
                    // example, a beta update to 5.1.0 requests UpdateUrl + "beta/5.1.0.zip".
                    string url = ConfigurationManager.AppSettings["UpdateUrl"] + (settings.IsBetaUpdate ? "beta/" : "") + settings.NewVersionLong + ".zip";
                    zipFile = Path.Combine(Directory.GetCurrentDirectory(), settings.NewVersionLong + ".zip");
                    SetMessage(UpdateStatusLine.Line1, "Update wird heruntergeladen");
                    SetProgress(true, 0);
                    logger.Info("Update wird heruntergeladen: {0}", url);
                    // A failed download throws here, before any installation is backed up or
                    // changed.
                    using (WebClient client = new WebClient())
                        await client.DownloadFileTaskAsync(url, zipFile);
                }

                for (int i = 0; i < kassen.Count; i++)
                {
                    string dir = Path.GetFullPath(kassen[i].Kassenverzeichnis);
                    SetMessage(UpdateStatusLine.Line1, "Kasse " + (i + 1) + " von " + kassen.Count + " wird aktualisiert");
                    SetProgress(false, i * 100 / kassen.Count);
                    if (settings.Backup)
                    {
                        // The backup sits beside the installation folder. For example, /cc/A at
                        // 5.0.0 gives /cc/Backup_A_5.0.0.zip.
                        string backup = Path.Combine(Path.GetDirectoryName(dir), "Backup_" + Path.GetFileName(dir) + "_" + kassen[i].CurrentVersionLong + ".zip");
                        SetMessage(UpdateStatusLine.Line2, "Sicherung wird erstellt");
                        logger.Info("Sicherung von {0} nach {1}", dir, backup);
                        // CreateFromDirectory throws if the target exists, so a backup left from
                        // an earlier run is removed first; Delete does nothing when there is no
                        // file.
                        File.Delete(backup);
                        ZipFile.CreateFromDirectory(dir, backup);
                    }
                    SetMessage(UpdateStatusLine.Line2, "Dateien werden entpackt");
                    // The package is reopened for every installation and closed before the next
                    // one starts.
                    using (ZipArchive archive = ZipFile.OpenRead(zipFile))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name != ""))
                        {
                            // This keeps the package's folder layout, so bin/neu.dll lands in
                            // dir/bin/neu.dll.
                            string target = Path.Combine(dir, entry.FullName);
                            logger.Debug("Datei {0}", target);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Existing files are overwritten. Files that are not in the package
                            // stay in the installation.
                            entry.ExtractToFile(target, true);
                        }
                    }
                    logger.Info("Kasse {0} wurde auf Version {1} aktualisiert", dir, settings.NewVersionLong);
                }
                SetProgress(false, 100);
                SetMessage(UpdateStatusLine.Line1, "Update abgeschlossen");
                return X3000UpdateResult.UpdateSuccessful;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Update wurde abgebrochen");
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        private void SetMessage(UpdateStatusLine line, string message)
        {
            UpdateMessageChanged?.Invoke(this, new UpdateMessageChangedEventArgs { StatusLine = line, NewMessage = message });
        }

        private void SetProgress(bool isIndeterminate, int value)
        {
            ProgressBarChanged?.Invoke(this, new ProgressBarChangedEventArgs { IsIndeterminate = isIndeterminate, NewValue = value });
        }
    }
}
