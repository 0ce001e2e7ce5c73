/*
 * Registers the automatic downloaders in a static, process-wide dictionary: the CSD list under
 * "CSD" and the folios list under "FoliosCFD", each paired with the Size_Greater_Than evaluation
 * rule.
 */
using System.Collections.Generic;

namespace CFDStamp.Implement
{
    public class Autodownload
    {
        public static Dictionary<string,AutoDownloadFile> autoDownloadProc = new Dictionary<string, AutoDownloadFile>();

        public void Init()
        {
            AutoDownloadCSDList lAutoDownloadCSDLists = new AutoDownloadCSDList();
            AutoDownloadFile lAutoDownloadFile = new AutoDownloadFile(lAutoDownloadCSDLists, EvaluateDownloadBy.Size_Greater_Than);
            // Dictionary.Add throws ArgumentException on a duplicate key, so a second Init call in
            // the same process fails here.
            autoDownloadProc.Add("CSD", lAutoDownloadFile);

            AutoDownloadFoliosCFDList lAutoDownloadFoliosCFDLists = new AutoDownloadFoliosCFDList();
            AutoDownloadFile lAutoDownloadFileFolio = new AutoDownloadFile(lAutoDownloadFoliosCFDLists, EvaluateDownloadBy.Size_Greater_Than);
            autoDownloadProc.Add("FoliosCFD", lAutoDownloadFileFolio);


            System.Console.WriteLine("Autodownloads Iniciados.");
        }
    }
}
