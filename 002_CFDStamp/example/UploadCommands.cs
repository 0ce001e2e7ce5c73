// The example's upload and validation commands (upload, uploadissued, uploadone, validate, validation).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using CFDStamp;
using CFDStamp.Implement.Validation;
using CFDStamp.Utilities;

namespace CFDStampExample
{
    static class UploadCommands
    {
        /// <summary>A file of the load; a certificate (.cer) brings the key (.key) beside it.</summary>
        static UploadDocument Document(string file)
        {
            string key = Path.ChangeExtension(file, ".key");
            // ExtraDocument is read only for a name ending in ".cer" (case-sensitive) that has a
            // same-named ".key" file beside it, so a/b.cer brings a/b.key; every other file gets
            // null.
            return new UploadDocument { FileName = Path.GetFileName(file), Document = File.ReadAllBytes(file), ExtraDocument = file.EndsWith(".cer") && File.Exists(key) ? File.ReadAllBytes(key) : null };
        }

        /// <summary>
        /// Writes the load file as a client does (the list of documents, binary-serialized, in a
        /// file the server reads), sends it (SetDocuments, or SetDocumentsIssued), prints the
        /// progress until the load ends and the documents' results (SetDocuments_out).
        /// </summary>
        public static void Upload(IStampService stamp, string session, string[] files, bool issued)
        {
            // A new Guid gives each run its own load file in the temp folder; the file is deleted
            // after polling ends.
            string load = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".load");
            using (FileStream stream = File.Create(load))
                new BinaryFormatter().Serialize(stream, files.Select(Document).ToList());
            // Only the file path goes to the service; the returned queue id is used both for
            // polling and for reading the results.
            string queue = issued ? stamp.SetDocumentsIssued(session, load) : stamp.SetDocuments(session, load);
            Console.WriteLine((issued ? "SetDocumentsIssued" : "SetDocuments") + " queue " + queue);
            string last = null;
            // The loop polls every 50 ms and runs while progress is still null (the first pass) or
            // Working; the sleep sits in the iterator, so it also runs once after the final pass.
            for (QueueProgress progress = null; progress == null || progress.Status == StatusQueue.Working; Thread.Sleep(50))
            {
                progress = stamp.GetProgressSetDocuments(session, queue);
                string text = progress == null ? "(no progress)" : progress.Percentage + "% " + progress.Status + " " + progress.Message;
                // Only changed progress text is printed, so identical repeated polls stay silent.
                if (text != last)
                    Console.WriteLine("GetProgressSetDocuments " + (last = text));
                // A null progress ends polling here, since the loop condition alone would keep
                // running while progress is null.
                if (progress == null)
                    break;
            }
            File.Delete(load);
            // Results are fetched by queue id alone, after the load file is gone.
            Print(stamp.SetDocuments_out(queue));
        }

        public static void UploadOne(IStampService stamp, string session, string file)
        {
            Print(stamp.SetDocument_XML(session, Document(file)));
        }

        /// <summary>The three forms of the validation of a CFDI received (or issued) by the RFC.</summary>
        public static void Validate(IStampService stamp, string file, string rfc)
        {
            // The same base64 content and RFC go to the three validation methods in turn, each
            // printed under that method's name.
            string base64 = Convert.ToBase64String(File.ReadAllBytes(file));
            Print("ValidateReceptionComprobante", stamp.ValidateReceptionComprobante(base64, rfc));
            Print("ValidateReceptionComprobanteIssued", stamp.ValidateReceptionComprobanteIssued(base64, rfc));
            Print("ValidateReceptionComprobanteWithoutValidation", stamp.ValidateReceptionComprobanteWithoutValidation(base64, rfc));
        }

        /// <summary>The validation stored with an uploaded document.</summary>
        public static void Validation(IStampService stamp, string session, string guid)
        {
            Console.WriteLine("HasValidationDocument " + stamp.HasValidationDocument(session, guid));
            // A null Result prints "none" through Print.
            Print("GetValidationDocument", stamp.GetValidationDocument(session, guid).Result);
        }

        static void Print(IEnumerable<ValidationDocument> documents)
        {
            // A null list prints nothing.
            foreach (ValidationDocument document in documents ?? new ValidationDocument[0])
                Print(document.FileName + " " + document.GuidDocument + " " + document.DocumentType, document.Result);
        }

        static void Print(string title, ValidationResult result)
        {
            if (result == null)
            {
                Console.WriteLine(title + ": none");
                return;
            }
            // Serial and Number are joined with no separator, and the duplicate details appear
            // only when IsDuplicated is true.
            Console.WriteLine(title + ": " + (result.IsValid ? "valid" : "not valid") + " " + result.documentType + " " + result.RFCIssuer + " " + result.DateIssue + " " + result.Serial + result.Number
                + (result.IsDuplicated ? " duplicated (" + result.DuplicatedField + " " + result.DuplicatedValue + ") of " + result.DuplicatedGuid : ""));
            // A null item array is treated as empty, so only the summary line is printed.
            foreach (ValidationItemResult item in result.ValidationItemResult ?? new ValidationItemResult[0])
                Console.WriteLine("  " + item.codeValidation + " " + item.validationResult + " " + item.descriptionValidation);
        }
    }
}
