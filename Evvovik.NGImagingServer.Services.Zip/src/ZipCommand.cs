/*
 * Packs a source directory into a zip archive in a target directory, using DotNetZip. Execute
 * builds the archive path, adds the directory and saves it. During the save, SaveProgressHandler
 * reports progress to the reporter and to the status callback. Execute then records whether the
 * run ended without an exception, which passed() returns. The status callback must be set before
 * Execute, because both methods invoke it without a null check.
 */
using System;
using System.IO;

using Ionic.Zip;

namespace Evvovik.NGImagingServer.Services
{
    class ZipCommand : Command
    {
        public delegate bool Status(uint nProgress, string strDescription);
        public Status m_StatusCallback;

        private string m_strSourceDC;
        private string m_strTargetDC;

        private Evvovik.NGImagingServer.Services.Interfaces.IReporter m_Reporter;
        private bool m_passed;
        public void SetStatusCallback(Status callback)
        {
            m_StatusCallback = callback;
        }
        public string SourceDC
        {
            get
            {
                return m_strSourceDC;
            }
            set
            {
                m_strSourceDC = value;
            }

        }
        public string TargetDC
        {
            get
            {
                return m_strTargetDC;
            }
            set
            {
                m_strTargetDC = value;
            }

        }
        public ZipCommand()
        {
            m_passed = false;
            m_Reporter = Evvovik.NGImagingServer.Reporter.getInstance();
        }
        public override void Execute()
        {
            try
            {
                // A null path throws here, and the catch below turns that into a failed run.
                if (SourceDC.Length == 0 || TargetDC.Length == 0)
                {
                    m_StatusCallback(100, string.Format("ZIP_ERROR: missing paths"));
                    m_passed = false;
                    return;
                }

                // The archive is named after the last path segment: "C:\scans\job7" becomes
                // "job7.zip". With no backslash, LastIndexOf returns -1 and the whole string is
                // used.
                int lastIndex = SourceDC.LastIndexOf(@"\");
                string zipFileName = SourceDC.Substring(lastIndex + 1) + ".zip";

                String pathToZipFile = System.IO.Path.Combine(TargetDC, zipFileName);

                using (ZipFile zip = new ZipFile())
                {
                    // The handler is attached before Save, so progress events fire during the Save
                    // call.
                    zip.SaveProgress += new EventHandler<SaveProgressEventArgs>(this.SaveProgressHandler);
                    zip.AddDirectory(SourceDC);
                    zip.Save(pathToZipFile);
                }

            }
            catch (Exception ex)
            {
                m_Reporter.Error("ZIP_EXCEPTION: " + ex.Message);
                m_StatusCallback(100, string.Format("ZIP_EXCEPTION: {0}", ex.Message));
                m_passed = false;
                return;
            }

            // Reached only when no step above threw.
            m_passed = true;

        }

        public void SaveProgressHandler(object sender, SaveProgressEventArgs e)
        {

            // Start reports 0 and completion reports 100. Event types other than these and
            // BeforeWriteEntry are ignored.
            if (e.EventType == ZipProgressEventType.Saving_Started)
            {
                m_Reporter.Information(String.Format("ZIP_SAVE: {0}", e.ArchiveName));
                m_StatusCallback(0, String.Format("ZIP_SAVE: {0}", e.ArchiveName));
                return;
            }

            else if (e.EventType == ZipProgressEventType.Saving_Completed)
            {
                m_Reporter.Information(String.Format("ZIP_DONE: {0}", e.ArchiveName));
                m_StatusCallback(100, String.Format("ZIP_DONE: {0}", e.ArchiveName));
                return;
            }

            if (e.EventType == ZipProgressEventType.Saving_BeforeWriteEntry)
            {
                // Fires before each entry is written, so it counts entries already done,
                // truncated: 3 of 12 gives 25, and the first entry gives 0.
                uint per = (uint)((float)e.EntriesSaved / e.EntriesTotal * 100.0f);

                m_StatusCallback(per, String.Format("ZIP_WRITE: {0} ({1}/{2})", e.CurrentEntry.FileName, e.EntriesSaved, e.EntriesTotal));
            }

        }

        public override bool passed()
        {
            return this.m_passed;
        }

    }
}
