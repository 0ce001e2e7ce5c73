/*
 * A background thread polls every 20 seconds. When the supplied object reports automatic download
 * as on, the thread lists the remote FTP directory and has that object parse the listing into a
 * date and size. These are compared with the saved copy's, and if the enabled checks pass, the
 * whole file is downloaded into memory and written to the configured path. Progress goes back
 * through updateDownload: 0 at start, a percentage while reading, -2 on error and -1 when idle. A
 * download-in-process flag on the same object, set under a lock, keeps two downloads of that file
 * from running at once.
 */
using Microsoft.Practices.EnterpriseLibrary.Logging;
using SaciConfig;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;

namespace CFDStamp.Implement {
    public class AutoDownloadFile {
        IAutoDownloadFile autoDownloadFile;
        Thread AutoDownloadThread;
        EvaluateDownloadBy EvaluationType;
        /// <summary>
        /// Read by the loop in start and set by stop; the loop only sees it after the current cycle
        /// and its 20-second wait.
        /// </summary>
        bool stopThread= false;
        /// <summary>
        /// Holds the latest listing result; evaluate and the progress percentage in downloadByFTP
        /// both read it, so findFileInfo must run before them.
        /// </summary>
        FileInfoDownloadValidate infoFileToDownload = null;
        bool isDownloadInProgress = false;
        /// <summary>
        /// The polling thread starts inside the constructor, so the passed object must be ready to
        /// answer calls before construction. If thread creation fails, the error only goes to the
        /// console and no polling happens.
        /// </summary>
        public AutoDownloadFile(IAutoDownloadFile aAutoDownloadFile, EvaluateDownloadBy aEvaluationType) {
            try
            {
                autoDownloadFile = aAutoDownloadFile;
                EvaluationType = aEvaluationType;
                AutoDownloadThread = new Thread(this.start);
                AutoDownloadThread.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al crear el hilo de la descarga automatica para {0} , Excepcion {1}",autoDownloadFile.getNameFile(), ex.Message);
            }
        }
        /// <summary>
        /// Automatic cycles pass true, so the date and size checks in evaluate apply to them.
        /// </summary>
        public void start() {
            while (!stopThread)
            {
                if (autoDownloadFile.isAutomaticDownload())
                {
                    this.DownloadAndSave(true);
                }
                waitNextCycle();
            }
        }

        /// <summary>
        /// Manual entry point: it passes false, so the file is fetched whenever no other download
        /// holds the flag, whatever its date or size.
        /// </summary>
        public void DownloadAndSave() {
            DownloadAndSave(false);
        }

        /// <summary>
        /// The listing is fetched even for manual downloads. A listing failure is reported and
        /// returns before the in-process flag is touched.
        /// </summary>
        public void DownloadAndSave(bool evaluation) {
            // While the object reports an update in progress, the call does nothing at all.
            if (!autoDownloadFile.isUpdateProgress())
            {
                try
                {
                    infoFileToDownload = findFileInfo();                    
                }
                catch (Exception ex)
                {
                    String adicional = (ex.InnerException !=null ? " | " + ex.InnerException.Message : "");
                    adicional = adicional + " | " + ex.StackTrace;
                    Console.WriteLine("Error en la conexion al FTP {0} , Excepcion {1}",autoDownloadFile.getNameFile(), ex.Message + adicional);
                    SetExceptionDownload(ex.Message);
                    return;
                }
                try
                {
                    // With evaluation false, the short-circuit skips evaluate entirely.
                    if (!evaluation || evaluate())
                    {
                        // canContinueDownload sets the shared flag. The finally below clears it,
                        // so that finally is only reached once this call owns the flag.
                        if (canContinueDownload())
                        {
                            try
                            {
                                Logger.Write("Inicio descarga de archivos del SAT");
                                autoDownloadFile.updateDownload(0);
                                //start downloading
                                isDownloadInProgress = true;
                                byte[] bytesFile = downloadFile();
                                saveFile(bytesFile);
                            }
                            finally
                            {
                                // Runs even when the download or the save throws: the flag is
                                // released and progress returns to idle (-1), then the exception
                                // reaches the outer catch.
                                autoDownloadFile.setDownloadInProcess(false);
                                isDownloadInProgress = false;
                                autoDownloadFile.updateDownload(-1);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error en la descarga {0} , Excepcion {1}",autoDownloadFile.getNameFile(), ex.Message);
                    SetExceptionDownload(ex.Message);                    
                }
            }
        }

        private bool canContinueDownload() {
            // The check and the set happen inside one lock, so two callers cannot both see the
            // flag false and both start.
            lock (autoDownloadFile.GetType().Name)
            {
                if (!autoDownloadFile.getDownloadInProcess())
                {
                    autoDownloadFile.setDownloadInProcess(true);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns false when there is no listing result and true when no checks are requested.
        /// Otherwise every enabled check must pass. Example: with both flags set, a remote size of
        /// 2048 against a saved 2048 fails, because equal is not greater.
        /// </summary>
        private bool evaluate() {
            if (infoFileToDownload == null)
            {
                return false;
            }
            if (EvaluationType == EvaluateDownloadBy.None)
            {
                return true;
            }
            //    get the info from the file
            FileInfoDownloadValidate infoFileSaved = autoDownloadFile.getFileInfoToValidate();
            // The flags combine bitwise, so each one is tested on its own.
            if ((EvaluationType & EvaluateDownloadBy.Date_Greater_Than) == EvaluateDownloadBy.Date_Greater_Than)
            {
                if (infoFileToDownload.DateFile <= infoFileSaved.DateFile)
                {
                    return false;
                }
            }
            if ((EvaluationType & EvaluateDownloadBy.Size_Greater_Than) == EvaluateDownloadBy.Size_Greater_Than)
            {
                if (infoFileToDownload.SizeFile <= infoFileSaved.SizeFile)
                {
                    return false;
                }
            }
            return true;
        }

        private void waitNextCycle() {
            // 20000 ms, so 20 seconds between polling cycles.
            Thread.Sleep(20000);
        }
        private void saveFile(byte[] bytesFile) {
            // Replaces any existing file at that path with the full downloaded contents.
            File.WriteAllBytes(autoDownloadFile.getPathToSave(), bytesFile);
        }
        private byte[] downloadFile() {
            InformationConnection infoToConnect = autoDownloadFile.getInformationConnection();
            // Any other download type throws NotSupportedException, which DownloadAndSave catches
            // and reports.
            if (autoDownloadFile.getDownloadType() == DownloadType.FTP)
            {
                return downloadByFTP(infoToConnect);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads the whole file into memory in 2048-byte chunks and sends a progress update after
        /// each chunk.
        /// </summary>
        private byte[] downloadByFTP(InformationConnection connectionInfo) {
            FtpWebRequest request;
            Stream responseStream = null;
            FtpWebResponse response = null;
            MemoryStream writeStream = null;
            try
            {               
                // fullPath names the file itself, while findFileInfo lists the directory given by
                // path.
                request = (FtpWebRequest)WebRequest.Create(connectionInfo.fullPath);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                this.SetProxyInformation(request);
                request.Credentials = new NetworkCredential(connectionInfo.userName, connectionInfo.password);
                // 600000 ms, a ten-minute timeout.
                request.Timeout = 600000;
                response = (FtpWebResponse)request.GetResponse();
                responseStream = response.GetResponseStream();
                int bufferSize = 2048;
                byte[] buffer = new byte[bufferSize];
                long newValue = 0;
                int nTotalBytesDownloaded = 0;
                int bytesRead = 0;
                writeStream = new MemoryStream();
                //   start the downlaod
                bytesRead = 0;
                autoDownloadFile.updateDownload(0);
                while((bytesRead = responseStream.Read(buffer, 0, bufferSize))> 0) {
                    nTotalBytesDownloaded += bytesRead;
                    writeStream.Write(buffer, 0, bytesRead);
                    // No listing result, or a size of 0 or less from it, gives no usable
                    // denominator, so a fixed 10 is shown instead.
                    if (infoFileToDownload != null && infoFileToDownload.SizeFile > 0)
                    {
                        // Example: 1024 of 4096 bytes gives 1024.0 / 4096 * 100 = 25. If the file
                        // grew after the listing, the value can exceed 100.
                        newValue = Convert.ToInt64((nTotalBytesDownloaded * 1.0) / infoFileToDownload.SizeFile * 100);
                    }
                    else
                    {
                        newValue = 10;
                    }
                    autoDownloadFile.updateDownload(newValue);
                }
                // The bytes are copied out here, before the finally closes the stream.
                byte[] datosDescargado = writeStream.ToArray();
                Logger.Write("Fin de descarga de archivos del SAT");
                return datosDescargado;
            }
            catch (Exception e) {
                // Reports the error here, then rethrows; DownloadAndSave catches it and reports
                // the same message again.
                SetExceptionDownload(e.Message);
                throw e;
            }
            finally
            {
                //   cleaning the resources
                if (response != null)
                {
                    response.Close();
                }

                if (responseStream != null)
                {
                    responseStream.Close();
                }
                if (writeStream != null)
                {
                    writeStream.Close();
                }
            }
        }

        /// <summary>
        /// Requests a detailed directory listing and lets the supplied object parse it into the
        /// remote date and size. The reader is consumed inside that call, before the finally closes
        /// everything.
        /// </summary>
        private FileInfoDownloadValidate findFileInfo() {
            if (autoDownloadFile.getDownloadType() == DownloadType.FTP)
            {
                Stream responseStream = null;
                StreamReader responseStreamReader = null;
                FtpWebResponse response = null;
                try
                {
                    InformationConnection connectionInfo = autoDownloadFile.getInformationConnection();
                    FtpWebRequest request = (FtpWebRequest)WebRequest.Create(connectionInfo.path);
                    request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                    this.SetProxyInformation(request);
                    request.Credentials = new NetworkCredential(connectionInfo.userName, connectionInfo.password);
                    request.Timeout = 600000;                    
                    response = (FtpWebResponse)request.GetResponse();
                    responseStream = response.GetResponseStream();

                    responseStreamReader = new StreamReader(responseStream);

                    return autoDownloadFile.getFileInfoDownloadValidate(responseStreamReader);
                }
                finally
                {
                    //   cleaning the resources
                    if (response != null)
                    {
                        response.Close();
                    }
                    if (responseStream != null)
                    {
                        responseStream.Close();
                    }
                    if (responseStreamReader != null)
                    {
                        responseStreamReader.Close();
                    }
                }
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Only signals the loop; the thread ends after its current cycle, and a download in
        /// progress finishes first.
        /// </summary>
        public void stop() {
            stopThread = true;
        }
        private void SetProxyInformation(FtpWebRequest request) {
            // A null configuration leaves the request's proxy unchanged.
            ConnectionSettings proxyInformation = ProxyConfiguration.GetProxyConfiguration();
            if (proxyInformation != null)
            {
                request.Proxy = new WebProxy(proxyInformation.Server, proxyInformation.Port);
                request.Proxy.Credentials = new NetworkCredential(proxyInformation.User, proxyInformation.Password);
            }
        }

        /// <summary>
        /// Shows the error state (-2) with its message for one second, then returns progress to
        /// idle (-1) and logs the error. The caller's thread is blocked during that second.
        /// </summary>
        private void SetExceptionDownload(String errorMessage) {
            autoDownloadFile.updateDownload(-2);
            autoDownloadFile.setStatusIndex(errorMessage);
            Thread.Sleep(1000);
            autoDownloadFile.updateDownload(-1);
            Logger.Write(new LogEntry(errorMessage, "ExceptionHandling", 1, 1, TraceEventType.Error, "AutoDownloadFile", null));
        }
    }
}
