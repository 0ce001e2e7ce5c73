using System;
using System.IO;
using System.Threading;

namespace CFDStamp.Implement
{
    /// <summary>
    /// Watches a single file and runs the target only after that file can be opened exclusively.
    /// </summary>
    class WatcherFileUpdate
    {
        private FileSystemWatcher watcher;
        private string watchedFilePath;
        private Action target;

        public WatcherFileUpdate(string aWatchedFilePath, Action aTarget)
        {
            this.target = aTarget;
            watchedFilePath = aWatchedFilePath;

            try
            {
                // If the path is invalid or the folder is missing, watcher stays null, and start
                // and stop do nothing.
                watcher = new FileSystemWatcher(Path.GetDirectoryName(watchedFilePath), Path.GetFileName(watchedFilePath));
                // Only size changes are watched, so a rewrite that keeps the same length raises no
                // Changed event.
                watcher.NotifyFilter = NotifyFilters.Size;
                watcher.Changed += new FileSystemEventHandler(OnChanged);
                watcher.Created += new FileSystemEventHandler(OnChanged);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error al crear el listener para {0} , Excepcion {1}", watchedFilePath, ex.Message);
            }
        }

        public void start()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = true;
            }
        }

        public void stop()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
            }
        }

        private void OnChanged(Object sender, FileSystemEventArgs e)
        {
            // Events are paused while waiting, so the writes in progress do not queue further
            // runs.
            stop();

            FileInfo file = null;
            bool isFileInUse = true;
            try
            {
                file = new FileInfo(e.FullPath);
                if (File.Exists(e.FullPath) && file != null)
                {
                    int lSleepTimeLoop = 1000;
                    // Polls once a second with no limit, so a file that stays locked blocks this
                    // callback indefinitely; a file deleted or renamed meanwhile ends the wait.
                    while (isFileInUse && File.Exists(e.FullPath))
                    {

                        isFileInUse = IsFileInUse(file);
                        Thread.Sleep(lSleepTimeLoop);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error al verificar el estado del archivo {0} , Excepcion {1}", e.FullPath, ex.Message);
            }

            // Events resume before the target runs, so a change made during the reload can fire
            // again.
            start();
            System.Console.WriteLine("Evento {0} , en uso {1}, tamaño {2}", e.ChangeType, isFileInUse, (file != null && file.Exists) ? file.Length : 0);
            // If the file vanished or the check threw, isFileInUse is still true and the target
            // does not run.
            if (!isFileInUse)
            {
                target();
            }
        }

        private static bool IsFileInUse(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                // An exclusive open fails with an IOException while another handle is open; it
                // only reads, so a read-only file can be tested too.
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException) // The file is inaccessible because its in use
            {
                // Still being written to or being processed by other thread
                return true;

            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return false; // otherwise, the file is not in use
        }
    }
}
