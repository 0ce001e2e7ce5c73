/*
 * Loads two SAT list files, the CSD certificates and the approved CFD folios, into static
 * in-memory record lists and reports metadata about each load. It also supplies the folios list's
 * download settings to a generic downloader through IAutoDownloadFile. SATListFile holds the
 * parsing and metadata building that both lists share. UpdateCSDList and FoliosCFDList each keep
 * their own static state: records, last-load metadata, status text, download percentage and an
 * update flag. AutoDownloadFoliosCFDList reads and writes FoliosCFDList's state and returns two
 * date-and-size pairs, one from a remote directory listing and one from the last loaded file.
 */
using SaciLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CFDStamp.Implement
{
    /// <summary>
    /// Reads a SAT list file: the first line names the fields, each further line is one record
    /// with its fields separated by '|'.
    /// </summary>
    static class SATListFile
    {
        internal static List<string[]> Read(string pathFile)
        {
            // Skip(1) drops the header line, and blank or whitespace-only lines are dropped too.
            // Fields are not trimmed, and empty fields are kept, so "A||B" gives three fields. A
            // file with only a header yields an empty list.
            return File.ReadAllLines(pathFile).Skip(1).Where(l => l.Trim() != "").Select(l => l.Split('|')).ToList();
        }

        /// <summary>The metadata of the file last loaded, with the list's current state.</summary>
        internal static InformationList Status(string name, InformationList loaded, string statusIndex, long porcent)
        {
            // Builds a new object on each call, joining the fields saved at the last successful
            // load with the current status and percentage. Before any load succeeds, those fields
            // come from a default InformationList.
            return new InformationList
            {
                IndexName = name,
                IndexAlias = loaded.IndexAlias,
                TimeStamp = loaded.TimeStamp,
                SizeFile = loaded.SizeFile,
                TotalRows = loaded.TotalRows,
                DateLasRecord = loaded.DateLasRecord,
                InfomationUpdate = loaded.InfomationUpdate,
                StatusIndex = statusIndex,
                PorcentAutoDownload = porcent
            };
        }

        /// <summary>Date and size of the file just read, the number of its records and when it was loaded.</summary>
        internal static InformationList Loaded(string pathFile, int rows)
        {
            // TimeStamp is the file's last write time, while DateLasRecord is the moment of
            // loading. getFileInfoToValidate uses the former as the file date.
            FileInfo file = new FileInfo(pathFile);
            return new InformationList
            {
                IndexAlias = file.Name,
                TimeStamp = file.LastWriteTime,
                SizeFile = file.Length,
                TotalRows = rows,
                DateLasRecord = DateTime.Now,
                InfomationUpdate = rows + " registros cargados de " + file.FullName
            };
        }
    }

    /// <summary>
    /// SAT's list of CSD certificates, loaded from the downloaded file (fields no_serie,
    /// fec_inicial_cert, fec_final_cert, RFC, edo_certificado).
    /// </summary>
    public static class UpdateCSDList
    {
        /// <summary>
        /// Stays -1 until updateDownload reports a percentage.
        /// </summary>
        public static long porcentAutoDownload { get; set; } = -1;
        public static bool UpdateInProcess { get; set; }
        public static string StatusIndex { get; set; }
        /// <summary>The records of the list last loaded, each the fields of one line.</summary>
        public static IList<string[]> Records { get; private set; } = new List<string[]>();
        /// <summary>
        /// Replaced only after Read succeeds, so a failed update leaves the previous metadata in
        /// place.
        /// </summary>
        static InformationList loaded = new InformationList();

        public static InformationList getStatusMetadataInfo()
        {
            return SATListFile.Status("CSD", loaded, StatusIndex, porcentAutoDownload);
        }

        public static void Update(string pathFile)
        {
            // The flag is true only while the file is read. The finally block clears it even when
            // reading throws.
            UpdateInProcess = true;
            try
            {
                // If Read throws, the old Records stay. If Loaded throws afterwards, Records are
                // already replaced but the metadata is not.
                Records = SATListFile.Read(pathFile);
                loaded = SATListFile.Loaded(pathFile, Records.Count);
                StatusIndex = "Actualizado";
            }
            catch (Exception ex)
            {
                // StatusIndex therefore holds either "Actualizado" or the text of the last
                // exception.
                StatusIndex = ex.Message;
            }
            finally
            {
                UpdateInProcess = false;
            }
        }
    }

    /// <summary>
    /// SAT's list of approved CFD folios, loaded from the downloaded file (fields RFC,
    /// NoAprobacion, AnoAprobacion, Serie, FolioInicial, FolioFinal).
    /// </summary>
    public static class FoliosCFDList
    {
        public static long porcentAutoDownload { get; set; } = -1;
        public static bool UpdateInProcess { get; set; }
        public static string StatusIndex { get; set; }
        /// <summary>The records of the list last loaded, each the fields of one line.</summary>
        public static IList<string[]> Records { get; private set; } = new List<string[]>();
        static InformationList loaded = new InformationList();

        public static InformationList getStatusMetadataInfo()
        {
            return SATListFile.Status("FoliosCFD", loaded, StatusIndex, porcentAutoDownload);
        }

        public static void Update(string pathFile)
        {
            UpdateInProcess = true;
            try
            {
                // Same sequence as UpdateCSDList.Update: records first, then metadata, then
                // status.
                Records = SATListFile.Read(pathFile);
                loaded = SATListFile.Loaded(pathFile, Records.Count);
                StatusIndex = "Actualizado";
            }
            catch (Exception ex)
            {
                StatusIndex = ex.Message;
            }
            finally
            {
                UpdateInProcess = false;
            }
        }
    }

    /// <summary>
    /// Supplies the folios list settings to the generic downloader, as AutoDownloadCSDList does for
    /// the CSD list.
    /// </summary>
    public class AutoDownloadFoliosCFDList : IAutoDownloadFile
    {
        /// <summary>
        /// Static, so every instance shares one download flag.
        /// </summary>
        private static bool DownloadInProcess { get; set; }

        public string getNameFile()
        {
            return "FoliosCFD.txt";
        }

        public DownloadType getDownloadType()
        {
            return DownloadType.FTP;
        }

        public InformationConnection getInformationConnection()
        {
            SaciReferences.ConfigurationServices.ConfigurationClient lCFG = new SaciReferences.ConfigurationServices.ConfigurationClient();
            InformationConnection lInformationConnection = new InformationConnection()
            {
                path = lCFG.GetValue("Fiscal", "AppSettings", "FTPListSAT"),
            };
            // Plain concatenation, so FTPListSAT must end with '/'. Without it, the file name is
            // glued onto the last folder name.
            lInformationConnection.fullPath = lInformationConnection.path + getNameFile();
            lInformationConnection.userName = lCFG.GetValue("Fiscal", "AppSettings", "FtpSATUserName");
            lInformationConnection.password = lCFG.GetValue("Fiscal", "AppSettings", "FtpSATPassword");
            lCFG.Close();
            return lInformationConnection;
        }

        public string getPathToSave()
        {
            SaciReferences.ConfigurationServices.ConfigurationClient lCFG = new SaciReferences.ConfigurationServices.ConfigurationClient();
            string lPath = lCFG.GetValue("Fiscal", "AppSettings", "FullPathFoliosCFDUpload");
            lCFG.Close();
            return lPath;
        }

        /// <summary>
        /// Reads a directory listing and keeps the size and date from the line that contains
        /// "FoliosCFD.txt", in the same listing format as the CSD list.
        /// </summary>
        public FileInfoDownloadValidate getFileInfoDownloadValidate(StreamReader reader)
        {
            FileInfoDownloadValidate lFileInfoDownloadValidate = new FileInfoDownloadValidate();
            try
            {
                // Every line is scanned, so when several lines contain the name, the last one sets
                // the values. A line naming a longer file that contains "FoliosCFD.txt" also
                // matches. If no line matches, the default values are returned.
                while (reader.Peek() >= 0)
                {
                    string lLineTxt = reader.ReadLine();
                    if (lLineTxt.Contains(getNameFile()))
                    {
                        // The first alternative keeps a token, exactly two spaces and a further
                        // token together as one field, which joins a listing's "MM-dd-yy  hh:mmtt"
                        // date and time. Other tokens are split on whitespace, and the empty
                        // matches of \S* are filtered out. A listing line then gives [date and
                        // time, size, name].
                        string[] lFields = (from Match m in Regex.Matches(lLineTxt, @"(\S{1,}\s{2}\S{1,})|(\S*)")
                                                 where m.Groups[0].Value != ""
                                                 select m.Groups[0].Value).ToArray();
                        try
                        {
                            // If the second field is missing or not a number, the size falls back
                            // to 1.
                            lFileInfoDownloadValidate.SizeFile = long.Parse(lFields[1]);
                        }
                        catch
                        {
                            lFileInfoDownloadValidate.SizeFile = 1;
                        }
                        // ParseExact uses CurrentCulture, so "tt" matches only that culture's
                        // AM/PM designators. The text parses only when those designators are
                        // "a.m." and "p.m."; otherwise DateFile becomes the current time.
                        string lDateText = lFields[0].Replace("AM", "a.m.").Replace("PM", "p.m.");
                        try
                        {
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

        public FileInfoDownloadValidate getFileInfoToValidate()
        {
            FileInfoDownloadValidate lFileInfoDownloadValidate = new FileInfoDownloadValidate();
            try
            {
                // These values describe the last successfully loaded file, or defaults if none has
                // loaded.
                InformationList lInformation = FoliosCFDList.getStatusMetadataInfo();
                lFileInfoDownloadValidate.DateFile = lInformation.TimeStamp;
                lFileInfoDownloadValidate.SizeFile = lInformation.SizeFile;
            }
            catch (Exception ex)
            {
                Logger.Write("NoCatched: " + ex.Message);
            }
            return lFileInfoDownloadValidate;
        }

        /// <summary>
        /// One setting, AutoDownloadCSDLists, turns on the automatic download of both SAT lists.
        /// </summary>
        public bool isAutomaticDownload()
        {
            SaciReferences.ConfigurationServices.ConfigurationClient lCFG = new SaciReferences.ConfigurationServices.ConfigurationClient();
            try
            {
                string lUseAutoDownload = lCFG.GetValue("Fiscal", "AppSettings", "AutoDownloadCSDLists");
                lCFG.Close();
                // bool.Parse accepts only "true" or "false", in any case. Any other value or a
                // missing one throws, is logged, and the method returns false.
                return bool.Parse(lUseAutoDownload);
            }
            catch (Exception ex)
            {
                Logger.Write("NoCatched: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The value is stored on FoliosCFDList, so getStatusMetadataInfo reports it as
        /// PorcentAutoDownload.
        /// </summary>
        public void updateDownload(long porcent)
        {
            FoliosCFDList.porcentAutoDownload = porcent;
        }

        /// <summary>
        /// True only while FoliosCFDList.Update is reading a file.
        /// </summary>
        public bool isUpdateProgress()
        {
            return FoliosCFDList.UpdateInProcess;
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
            return FoliosCFDList.StatusIndex;
        }

        public void setStatusIndex(string aValue)
        {
            FoliosCFDList.StatusIndex = aValue;
        }
    }
}
