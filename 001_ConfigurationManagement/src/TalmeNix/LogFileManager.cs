/*
 * Appends one timestamped entry per call to the named log file, framing the text between dashed
 * lines and writing it as UTF-8.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace ConfigurationManagement.TalmeNix
{
    public class LogFileManager
    {
        static StreamWriter logStreamWriter;
        public static void WriteIntoLogFile(string pathLogFile, string logString)
        {
            string startString = "\n----------------------------------------\n";
            string endString = "\n----------------------------------------";

            // Append creates a missing file and writes at its end; FileShare.None makes any other
            // open of the file fail while this write holds it.
            using (FileStream fileStream = new FileStream(pathLogFile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                using (StreamWriter strWriter = new StreamWriter(fileStream, Encoding.UTF8))
                {
                    strWriter.WriteLine(startString + DateTime.Now.ToString() + " " + logString + endString);
                }
            }
        }        
    }
}
