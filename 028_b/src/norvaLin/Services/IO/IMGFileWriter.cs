namespace norvaLin.Services.IO
{
    /// <summary>
    /// Setters store the references they are given; later changes by the caller remain visible to
    /// the writer.
    /// </summary>
    public class IMGFileWriter
    {
        private CIMGCBInfoData m_cbTag;

        private CIMGCBCorrectionInfo m_cbCorretedTag;

        ushort[] imagedata = null;

        public IMGFileWriter()
        {
        }

        public void SetImageInfo(CIMGCBInfoData cbinfo)
        {
            m_cbTag = cbinfo;
        }

        public void SetCBCorrectionInfo(CIMGCBCorrectionInfo tag)
        {
            m_cbCorretedTag = tag;
        }

        public void SetImageData(ushort[] data)
        {
            imagedata = data;
        }
    }
}
