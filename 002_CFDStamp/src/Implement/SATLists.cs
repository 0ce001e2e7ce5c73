using System;
using System.IO;

namespace CFDStamp.Implement
{
    /// <summary>
    /// SAT's list of CSD certificates, loaded from the downloaded file into its index.
    /// </summary>
    public static class UpdateCSDList
    {
        public static long porcentAutoDownload { get; set; }
        public static bool UpdateInProcess { get; set; }
        public static string StatusIndex { get; set; }

        public static InformationList getStatusMetadataInfo()
        {
            throw new NotImplementedException();
        }

        public static void Update(string pathFile)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// SAT's list of approved CFD folios, loaded from the downloaded file into its index.
    /// </summary>
    public static class FoliosCFDList
    {
        public static InformationList getStatusMetadataInfo()
        {
            throw new NotImplementedException();
        }

        public static void Update(string pathFile)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Supplies the folios list settings to the generic downloader.
    /// </summary>
    public class AutoDownloadFoliosCFDList : IAutoDownloadFile
    {
        public string getNameFile() => throw new NotImplementedException();
        public DownloadType getDownloadType() => throw new NotImplementedException();
        public InformationConnection getInformationConnection() => throw new NotImplementedException();
        public string getPathToSave() => throw new NotImplementedException();
        public FileInfoDownloadValidate getFileInfoDownloadValidate(StreamReader reader) => throw new NotImplementedException();
        public FileInfoDownloadValidate getFileInfoToValidate() => throw new NotImplementedException();
        public bool isAutomaticDownload() => throw new NotImplementedException();
        public void updateDownload(long porcent) => throw new NotImplementedException();
        public bool isUpdateProgress() => throw new NotImplementedException();
        public bool getDownloadInProcess() => throw new NotImplementedException();
        public void setDownloadInProcess(bool aValue) => throw new NotImplementedException();
        public string getStatusIndex() => throw new NotImplementedException();
        public void setStatusIndex(string aValue) => throw new NotImplementedException();
    }
}
