/*
 * Starts background services from the constructor of the WatcherFile attribute. One thread sets up
 * watchers on the CSD and folios list paths read from configuration, and another registers the
 * automatic downloaders. Each construction of the attribute, including each time it is read
 * through reflection, starts both threads again.
 */
using System;

namespace CFDStamp.Implement
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Interface, AllowMultiple = true)]
    class WatcherFile : Attribute
    {
        #region Constructor

        public WatcherFile()
        {
            this.Init();
        }

        #endregion Constructor

        #region Init

        internal void Init()
        {
            // The two threads run concurrently, so nothing orders watcher setup against downloader
            // registration.
            System.Threading.Thread lWatchers = new System.Threading.Thread(new System.Threading.ThreadStart(new Watchers().Init));
            lWatchers.Start();

            System.Threading.Thread lAutodownload = new System.Threading.Thread(new System.Threading.ThreadStart(new Autodownload().Init));
            lAutodownload.Start();
        }
        #endregion Init
    }

    public class Watchers
    {
        #region Init
        public void Init()
        {
            SaciReferences.ConfigurationServices.ConfigurationClient lConfigurationClient = new SaciReferences.ConfigurationServices.ConfigurationClient();

            string lPathFile = lConfigurationClient.GetValue("Fiscal", "AppSettings", "FullPathCSDUpload");
            // The callback runs after the watched file has changed and is no longer locked,
            // passing the same configured path to UpdateCSDList.Update.
            WatcherFileUpdate lWatcherFileUpdate = new WatcherFileUpdate(lPathFile, () =>
            {
                UpdateCSDList.Update(lPathFile);
            });
            lWatcherFileUpdate.start();

            string lPathFileFolios =  lConfigurationClient.GetValue("Fiscal", "AppSettings", "FullPathFoliosCFDUpload");
            WatcherFileUpdate lWatcherFileFolioUpdate = new WatcherFileUpdate(lPathFileFolios, () =>
            {
                FoliosCFDList.Update(lPathFileFolios);
            });
            lWatcherFileFolioUpdate.start();

            System.Console.WriteLine("Watchers Iniciados.");
        }
        #endregion Init
    }
}
