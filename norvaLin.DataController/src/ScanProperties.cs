/*
 * Holds scan-level metadata: timestamp, format version, software version, scan ID and storage
 * format. SetDefaultValues repeats the constructor's assignments, so an existing instance can be
 * reset without creating a new one.
 */
using System;


namespace norvaLin.DataController
{
    /// <summary>
    /// scan parameters
    /// </summary>
    public class ScanProperties
    {

        /// <summary>
        /// Image format options
        /// </summary>
        public enum ScanFormat { Encrypted = 2, Compressed = 1, Raw = 0 };

        private string _strTimestamp;

        /// <summary>
        /// Format version string, "1.0" after construction or reset; SoftwareVersion has no default
        /// and stays null.
        /// </summary>
        private string _strVersion;

        private string _strSoftwareVersion;

        private string _strScanID;

        /// <summary>
        /// Because ScanFormat's values are explicit, Raw (0) is the field's default, matching what
        /// both initializers assign.
        /// </summary>
        private ScanFormat _enumFormat;

        public ScanProperties()
        {
            DateTime dateTime = System.DateTime.Now;
            this._strTimestamp = dateTime.ToString("yyyyMMddHHmm");
            this._strVersion = "1.0";
            this._enumFormat = ScanFormat.Raw;
        }

        /// <summary>
        /// Restamps the time and resets Version and Format, but leaves SoftwareVersion and ScanID
        /// unchanged.
        /// </summary>
        public void SetDefaultValues()
        {
            DateTime dateTime = System.DateTime.Now;
            this._strTimestamp = dateTime.ToString("yyyyMMddHHmm");
            this._strVersion = "1.0";
            this._enumFormat = ScanFormat.Raw;
        }

        public string TimeStamp
        {
            get { return _strTimestamp; }
            set { _strTimestamp = value; }
        }

        public string Version
        {
            get { return _strVersion; }
            set { _strVersion = value; }
        }

        public string SoftwareVersion
        {
            get { return _strSoftwareVersion; }
            set { _strSoftwareVersion = value; }
        }

        public string ScanID
        {
            get { return _strScanID; }
            set { _strScanID = value; }
        }

        public ScanFormat Format
        {
            get { return _enumFormat; }
            set { _enumFormat = value; }
        }

    }

}
