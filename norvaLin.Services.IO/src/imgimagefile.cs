/*
 * Wraps the IMG reader and writer to load and save 16-bit pixel arrays, keeping the file's CB tag
 * and correction info on the object between calls. Read fills the tag, the correction info and the
 * dimensions from the file, so a later Write on the same object reuses them. Write passes the
 * stored tag, the optional correction info, the data and the current Width and Height to the
 * writer. Errors on either path are rethrown as a plain Exception that carries the filename and
 * the inner exception's text.
 */
using System;
using norvaLin.Services.IO.IMGHandler;

namespace norvaLin.Services.IO
{
    public class IMGImageFile : IImageFile<UInt16>
    {
        private UInt32 iWidth;
        private UInt32 iHeight;
        private CIMGCBInfoData cbTag;
        private CIMGCBCorrectionInfo cbCorrectionInfo;

        #region Constructors
        public IMGImageFile()
        {
            // Both constructors create a tag, so Write's fallback runs only after the tag is
            // nulled through CBTag or a failed Read.
            cbTag = new CIMGCBInfoData();
        }

        public IMGImageFile(UInt32 width, UInt32 height)
        {
            cbTag = new CIMGCBInfoData();
            iWidth = width;
            iHeight = height;
        }
        #endregion

        #region Public functions and properties
        /// <summary>
        /// CBTag for IMG files.
        /// This is only valid for reading and writing IMG files. 
        /// </summary>
        public CIMGCBInfoData CBTag
        {
            get { return cbTag; }
            set { cbTag = value; }
        }

        public CIMGCBCorrectionInfo CBCorrectionInfo
        {
            get { return cbCorrectionInfo; }
            set { cbCorrectionInfo = value; }
        }
        #endregion

        #region Implementation of IImageFile<UInt16>

        public UInt16[] Read(string filename)
        {
            UInt16[] data;
            try
            {
                IMGHandler.IMGFileReader ir = new IMGFileReader();
                ir.Open(filename);
                // The field is assigned before the null check, so a null tag stays stored even
                // after the throw below.
                cbTag = ir.GetCBTag();
                if (cbTag == null)
                {
                    throw new System.Exception("CB tag could not be read. ");
                }
                cbCorrectionInfo = ir.GetCBCorrectionInfo();
                // Width and Height are replaced by the tag's column and row counts, discarding any
                // values set before Read.
                iWidth = cbTag.NoOfColumns;
                iHeight = cbTag.NoOfRows;
                data = ir.GetImageData();
            }
            catch (System.Exception ex)
            {
                // The wrapping hides the original exception type, so callers can only catch
                // System.Exception.
                throw new System.Exception(
                    "Error while reading IMG image: " + filename + ". " + ex.ToString());
            }

            return data;
        }

        /// <summary>
        /// Write IMG file with user provided CBInfo.
        /// If CBInfo is null then this information will be written as: cbInfo(nx, ny, 0)
        /// </summary>
        public void Write(string filename, UInt16[] data)
        {
            try
            {
                if (cbTag == null)
                {
                    cbTag = new CIMGCBInfoData();
                    cbTag.NoOfColumns = (UInt16)iWidth;
                    cbTag.NoOfRows = (UInt16)iHeight;
                    cbTag.RowHeaderLength = 0;
                }
                IMGHandler.IMGFileWriter iw = new IMGFileWriter();
                iw.SetImageInfo(cbTag);
                // Correction info is optional, and the default constructor leaves it null.
                if (cbCorrectionInfo != null)
                {
                    iw.SetCBCorrectionInfo(cbCorrectionInfo);
                }
                iw.SetImageData(data);
                // The dimensions come from Width and Height, not from the tag, so changing them
                // after Read without updating CBTag hands the writer two different sizes.
                iw.Write(filename, (int)iWidth, (int)iHeight);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(
                    "Error while writing IMG image: " + filename + ". " + ex.ToString());
            }
        }

        public UInt32 Width
        {
            get { return iWidth; }
            set { iWidth = value; }
        }

        public UInt32 Height
        {
            get { return iHeight; }
            set { iHeight = value; }
        }
        #endregion 
    }
}
