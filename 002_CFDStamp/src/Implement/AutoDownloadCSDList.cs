/*
 * Implements IAutoDownloadFile for the CSD list. It supplies the file name, the FTP location and
 * credentials, the save path and the on/off switch, all read from the "Fiscal" configuration. It
 * also parses an FTP directory listing for the remote file's size and date, and reports the local
 * size and date kept by UpdateCSDList. Progress, the update flag and the status index are kept in
 * static members of UpdateCSDList. The save path uses the FullPathCSDUpload key that Watchers
 * monitors, so a downloaded file lands where the CSD watcher reacts to it.
 */
using SaciLog;
using SaciReferences;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CFDStamp.Implement
{
    public class AutoDownloadCSDList : IAutoDownloadFile
    {
        /// <summary>
        /// Static, so the flag is shared by every instance, and a value set through one object is
        /// seen through all the others.
        /// </summary>
        private static bool DownloadInProcess { get; set; }

        string IAutoDownloadFile.getNameFile()
        {
            return "CSD.txt";
        }

        DownloadType IAutoDownloadFile.getDownloadType()
        {
            return DownloadType.FTP;
        }

        InformationConnection IAutoDownloadFile.getInformationConnection()
        {
            SaciReferences.ConfigurationServices.ConfigurationClient lCFG = new SaciReferences.ConfigurationServices.ConfigurationClient();
            InformationConnection lInformationConnection = new InformationConnection()
            {
                path = lCFG.GetValue("Fiscal", "AppSettings", "FTPListSAT"),
            };
            // The name is appended with no separator, so FTPListSAT must end with one; for example
            // "lists/" gives "lists/CSD.txt".
            lInformationConnection.fullPath = lInformationConnection.path + ((IAutoDownloadFile)this).getNameFile();
            lInformationConnection.userName = lCFG.GetValue("Fiscal", "AppSettings", "FtpSATUserName");
            lInformationConnection.password = lCFG.GetValue("Fiscal", "AppSettings", "FtpSATPassword");
            lCFG.Close();
            return lInformationConnection;
        }

        string IAutoDownloadFile.getPathToSave()
        {
            SaciReferences.ConfigurationServices.ConfigurationClient lCFG = new SaciReferences.ConfigurationServices.ConfigurationClient();
            string lPath = lCFG.GetValue("Fiscal", "AppSettings", "FullPathCSDUpload");
            lCFG.Close();
            return lPath;
        }

        FileInfoDownloadValidate IAutoDownloadFile.getFileInfoDownloadValidate(System.IO.StreamReader reader)
        {
            FileInfoDownloadValidate lFileInfoDownloadValidate = new FileInfoDownloadValidate();
            try
            {
                // Each line containing the file name overwrites the result, so with several
                // matching lines the last one wins; with none, the defaults are returned.
                while (reader.Peek() >= 0)
                {
                    string lLineTxt = reader.ReadLine();
                    if (lLineTxt.Contains(((IAutoDownloadFile)this).getNameFile()))
                    {
                        //Se tienen casos de archivos da un listado con mas de 2 espacios (entre fecha y tamaño)
                        string[] lFields = (from Match m in Regex.Matches(lLineTxt, @"(\S{1,}\s{2}\S{1,})|(\S*)")
                                                 where m.Groups[0].Value != ""
                                                 select m.Groups[0].Value).ToArray();
                        //Tamaño
                        try
                        {
                            // The regex keeps two tokens joined by exactly two spaces as one field
                            // and drops empty matches. A line of date, two spaces, time, then size
                            // and name therefore splits into date-time, size and name. A size that
                            // is not numeric, or a line with no second field, sets the size to 1.
                            lFileInfoDownloadValidate.SizeFile = long.Parse(lFields[1]);
                        }
                        catch
                        {
                            lFileInfoDownloadValidate.SizeFile = 1;
                        }

                        //Fecha a.m.PM
                        string lDateText = lFields[0];
                        // Rewriting the designators lets "tt" match only in a current culture that
                        // uses "a.m." and "p.m."; in a culture whose designators differ, parsing
                        // fails and the current time is used.
                        lDateText = lDateText.Replace("AM", "a.m.");
                        lDateText = lDateText.Replace("PM", "p.m.");
                        try
                        {
                            // The two spaces in the format match the date-time field that the
                            // regex joined.
                            lFileInfoDownloadValidate.DateFile = DateTime.ParseExact(lDateText, "MM-dd-yy  hh:mmtt", CultureInfo.CurrentCulture);

                        }
                        catch
                        {
                            lFileInfoDownloadValidate.DateFile = DateTime.Now;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("NoCatched: " + ex.Message);
            }
            return lFileInfoDownloadValidate;
        }

        FileInfoDownloadValidate IAutoDownloadFile.getFileInfoToValidate()
        {
            FileInfoDownloadValidate lFileInfoDownloadValidate = new FileInfoDownloadValidate();
            try
            {
                // If reading UpdateCSDList's metadata throws, the error is logged and the
                // default-valued result is returned.
                InformationList lInformation = UpdateCSDList.getStatusMetadataInfo();
                lFileInfoDownloadValidate.DateFile = lInformation.TimeStamp;
                lFileInfoDownloadValidate.SizeFile = lInformation.SizeFile;
            }
            catch (Exception ex)
            {
                Logger.Write("NoCatched: " + ex.Message);
            }
            return lFileInfoDownloadValidate;
        }

        bool IAutoDownloadFile.isAutomaticDownload()
        {
            SaciReferences.ConfigurationServices.ConfigurationClient lCFG = new SaciReferences.ConfigurationServices.ConfigurationClient();
            try
            {
                string lUseAutoDownload = lCFG.GetValue("Fiscal", "AppSettings", "AutoDownloadCSDLists");
                lCFG.Close();
                // bool.Parse accepts only "true" or "false", ignoring case; any other or null
                // value throws and leads to the false below.
                return bool.Parse(lUseAutoDownload);
            }
            catch (Exception ex)
            {
                Logger.Write("NoCatched: " + ex.Message);
            }
            return false;
        }

        void IAutoDownloadFile.updateDownload(long porcent)
        {
            UpdateCSDList.porcentAutoDownload = porcent;
        }

        bool IAutoDownloadFile.isUpdateProgress()
        {
            return UpdateCSDList.UpdateInProcess;
        }

        public bool getDownloadInProcess()
        {
            return DownloadInProcess;
        }

        public void setDownloadInProcess(bool aValue)
        {
            DownloadInProcess = aValue;
        }

        public string getStatusIndex()
        {
            return UpdateCSDList.StatusIndex;
        }

        public void setStatusIndex(string aValue)
        {
            UpdateCSDList.StatusIndex = aValue;
        }
    }
}
