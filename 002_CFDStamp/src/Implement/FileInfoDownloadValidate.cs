/*
 * A listed file's date and size, compared before downloading.
 */
using System;

namespace CFDStamp.Implement {
    public class FileInfoDownloadValidate {
        public DateTime DateFile;
        public Int64 SizeFile;
    }
}
