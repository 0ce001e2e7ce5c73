/*
 * Describes a file to fetch automatically: its name, transfer type, connection details, save path
 * and validation info, plus progress reporting and in-process flags the downloader reads and sets.
 */
using System.IO;

namespace CFDStamp.Implement
{
    public enum DownloadType
    {
        FTP
    }

    /// <summary>
    /// None is zero, so a default value applies no condition.
    /// </summary>
    public enum EvaluateDownloadBy
    {
        None,
        Date_Greater_Than,
        Size_Greater_Than,
    }

    public interface IAutoDownloadFile
    {
        string getNameFile();
        DownloadType getDownloadType();
        InformationConnection getInformationConnection(); 
        string getPathToSave();
        FileInfoDownloadValidate getFileInfoDownloadValidate(StreamReader reader);
        FileInfoDownloadValidate getFileInfoToValidate();
        bool isAutomaticDownload();
        void updateDownload(long porcent);
        bool isUpdateProgress();
        bool getDownloadInProcess();
        void setDownloadInProcess(bool aValue);
        string getStatusIndex();
        void setStatusIndex(string aValue);
    }
}
