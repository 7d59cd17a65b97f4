/*
 * Packs the application's log files into a zip in the application data directory and sends it with
 * the user's message through the API client. SendCommand sets IsBusy and calls sendFeedBackMail,
 * which adds each log through AddFileToZip and CopyStream and then starts the send. When the send
 * task ends, a continuation deletes the zip, disposes the log entries, clears IsBusy and closes
 * the feedback and diagnose windows. In UI test mode nothing is packed or sent.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using RenmeLin.Api;
using RenmeLin.Common;
using RenmeLin.Client.Views;

namespace RenmeLin.Client.ViewModel
{
    public class FeedbackViewModel : ViewModelBase
    {
        private const long BUFFER_SIZE = 4096;

        private bool isBusy = false;
        public bool IsBusy {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    RaisePropertyChanged(nameof(IsBusy));
                }
            }
        }

        private string mailBody = null;

        public string MailBody {
            get { return mailBody; }
            set
            {
                if (mailBody != value)
                {
                    mailBody = value;
                    RaisePropertyChanged(nameof(MailBody));
                }
            }
        }

        public RelayCommand SendCommand { get; set; }

        public FeedbackViewModel()
        {
            IsBusy = false;
            SendCommand = new RelayCommand(() => {
                IsBusy = true;
                if (Utils.UITestMode.HasValue)
                {
                    IsBusy = false;
                    // Sending with a target type reaches only recipients of that type, so each
                    // window gets its own close message.
                    Messenger.Default.Send<string, FeedbackWindow>("MESS_WINDOW_CLOSE");
                    Messenger.Default.Send<string, DiagnoseWindow>("MESS_WINDOW_CLOSE");
                    return;
                }

                sendFeedBackMail();
            });
        }

        private void sendFeedBackMail()
        {
            try
            {
                var logBody = MailBody == null ? "" : MailBody;
                // A six-character slice of a new GUID keeps each feedback zip name distinct.
                var package = Utils.GetApplicationDataDirectory() + "\\feedback" + Guid.NewGuid().ToString().Substring(0, 6) + ".zip";

                var logs = Logger.GetLogFiles();
                // Each call reopens the same archive with OpenOrCreate, so the files accumulate in
                // one zip.
                foreach (var log in logs)
                    AddFileToZip(package, log.FileName);

                var mailPackage = new FileInfo(package);

                // ContinueWith runs whether the send completes or faults, so cleanup and window
                // closing happen either way; the outer catch only sees exceptions thrown before
                // the task is returned.
                new RenmeLinClient().SendLog(Utils.SafeRestore("STORE_USER"), logBody, mailPackage).ContinueWith(t => {

                    try
                    {
                        mailPackage.Delete();
                        foreach (var log in logs)
                            log.Dispose();
                    }
                    catch (Exception) {
                    }
                    finally
                    {
                        IsBusy = false;
                        Messenger.Default.Send<string, FeedbackWindow>("MESS_WINDOW_CLOSE");
                        Messenger.Default.Send<string, DiagnoseWindow>("MESS_WINDOW_CLOSE");
                    }

                });
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, Logger.LogType.EXCEPTION);
                IsBusy = false;
            }
        }

        private static void AddFileToZip(string zipFilename, string fileToAdd)
        {
            using (Package zip = System.IO.Packaging.Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                var destFilename = PackUriHelper.CreatePartUri(new Uri(Path.GetFileName(fileToAdd), UriKind.Relative));
                // A log whose file name matches an existing part replaces it, so two logs that
                // share a name leave only the later one.
                if (zip.PartExists(destFilename))
                {
                    zip.DeletePart(destFilename);
                }

                PackagePart packagePart = zip.CreatePart(destFilename, "", CompressionOption.Normal);
                // FileShare.ReadWrite lets the log be opened even while another handle still has
                // it open for writing.
                using (FileStream fileStream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (Stream dest = packagePart.GetStream())
                    {
                        CopyStream(fileStream, dest);
                    }
                }
            }
        }

        private static void CopyStream(FileStream inputStream, Stream outputStream)
        {
            int readBytes;
            // The buffer is capped at 4096 bytes but shrinks to the file size. A 1000-byte file
            // gets a 1000-byte buffer, and an empty file gets a zero-length one, whose first Read
            // returns 0 and leaves the part empty.
            long bufferSize = inputStream.Length < BUFFER_SIZE ? inputStream.Length : BUFFER_SIZE;
            var buffer = new byte[bufferSize];
            long readTotal = 0;
            while ((readBytes = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, readBytes);
                readTotal += bufferSize;
            }
        }

    }
}
