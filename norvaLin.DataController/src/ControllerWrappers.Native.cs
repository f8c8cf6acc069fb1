/*
 * Wraps managed projection engines behind controller pointers. Ceph, panorama and TDI panorama
 * wrappers each create their engine through ProjectionController.New and reach it again through
 * ProjectionController.Of. The shared base sets the volume and voxel sizes and copies out the
 * result image. Each wrapper keeps a properties object that round-trips to XML: reading applies
 * the XML values to the engine, and writing copies the engine state back before serialising.
 * Compute always sets the voxel sizes first and then runs the engine.
 */
using System.Xml;
using HiLib.NImage;
using norvaLin.Services.Threading;

namespace norvaLin.DataController
{
    /// <summary>
    /// The view of a cephalometric projection.
    /// </summary>
    public enum CephType
    {
        Lateral,
        PosteriorAnterior
    }

    public abstract partial class ProjectionControllerWrapper
    {
        /// <summary>
        /// Each subclass maps its own controller pointer to its engine, so the shared setters reach
        /// the right engine.
        /// </summary>
        protected abstract ProjectionEngine Engine { get; }

        protected static unsafe ResultImage* ProjectionController_GetResultImage(ProjectionController* controller)
        {
            return ProjectionController.Of(controller).Result;
        }

        /// <summary>
        /// The element named root in the XML (or the XML's root), or null.
        /// </summary>
        internal static string FindElement(string xml, string root)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The document root is matched by name first; otherwise "//" + root finds the first
            // matching element at any depth. LoadXml throws on malformed XML.
            XmlNode node = doc.DocumentElement.Name == root ? doc.DocumentElement : doc.SelectSingleNode("//" + root);
            return node == null ? null : node.OuterXml;
        }

        public unsafe void SetVolume(TaskVolume volume)
        {
            m_vol = volume;
            // The TaskVolume is kept in m_vol alongside the raw image pointer that the engine
            // receives.
            m_pVolData = (hiImage*)volume.GetVolumeAsSliceImage3D();
            Engine.Volume = m_pVolData;
        }

        protected void SetVoxelSizes(double x, double y, double z)
        {
            Engine.VoxelX = x;
            Engine.VoxelY = y;
            Engine.VoxelZ = z;
        }

        /// <summary>
        /// The computed image (12 bit) and its size.
        /// </summary>
        public unsafe ushort[] GetResultImage(ref int width, ref int height)
        {
            ResultImage* result = GetResultImage();
            width = result->Width;
            height = result->Height;
            // The pixels are copied one by one into a managed array of width * height values; for
            // example, 800 x 600 gives 480000.
            ushort[] data = new ushort[width * height];
            for (int i = 0; i < data.Length; i++)
                data[i] = result->Data[i];
            return data;
        }
    }

    public partial class CephControllerWrapper
    {
        private CephProperties m_Properties = new CephProperties();

        public unsafe CephControllerWrapper()
        {
            // The engine is created here and owned through the controller pointer until
            // DestroyCephController runs.
            m_pCephCtrl = (CephController*)ProjectionController.New(new CephEngine());
        }

        protected override unsafe ProjectionEngine Engine
        {
            get { return ProjectionController.Of(m_pCephCtrl); }
        }

        /// <summary>
        /// Casting the engine gives access to ceph-only members; it would throw if the engine were
        /// not a CephEngine.
        /// </summary>
        private CephEngine Ceph
        {
            get { return (CephEngine)Engine; }
        }

        /// <summary>
        /// The static helpers take a controller pointer rather than the instance and resolve the
        /// engine through it.
        /// </summary>
        private static unsafe void CephController_SetFlipped(CephController* controller, bool flipped)
        {
            ((CephEngine)ProjectionController.Of(controller)).Flipped = flipped;
        }

        private static unsafe bool CephController_IsFlipped(CephController* controller)
        {
            return ((CephEngine)ProjectionController.Of(controller)).Flipped;
        }

        private static unsafe void CephController_SetRotation(CephController* controller, double rz, double ry)
        {
            ((CephEngine)ProjectionController.Of(controller)).Rotate(rz, ry);
        }

        private unsafe void DestroyCephController()
        {
            ProjectionController.Delete(m_pCephCtrl);
            // Clearing the pointer after Delete keeps the wrapper from holding a dangling
            // controller.
            m_pCephCtrl = null;
        }

        /// <summary>
        /// Takes the CephParams of the XML, when there are any.
        /// </summary>
        public void SetPropertiesFromXML(string xml)
        {
            string ceph = FindElement(xml, "CephParams");
            // Without CephParams, both the stored properties and the engine stay as they were.
            if (ceph == null)
                return;
            // The whole properties object is replaced, so a ScanID set earlier gives way to the
            // one in the XML.
            m_Properties = GenericSerializer<CephProperties>.FromXmlStringIgnoreParentName(ceph);
            CephEngine engine = Ceph;
            engine.Inspection = new[] { m_Properties.InspectionX, m_Properties.InspectionY, m_Properties.InspectionZ };
            engine.Normal = new[] { m_Properties.NormalX, m_Properties.NormalY, m_Properties.NormalZ };
            engine.Up = new[] { m_Properties.UpVecX, m_Properties.UpVecY, m_Properties.UpVecZ };
            engine.ProjSizeX = m_Properties.ProjSizeX;
            engine.ProjSizeY = m_Properties.ProjSizeY;
            // The engine's pixel sizes come from the properties' voxel sizes, x to PixelX and z to
            // PixelZ.
            engine.PixelX = m_Properties.VoxelSizeX;
            engine.PixelZ = m_Properties.VoxelSizeZ;
            engine.Flipped = m_Properties.Flipped;
        }

        public string GetXMLFromProperties()
        {
            CephEngine engine = Ceph;
            // Engine state is copied back first, so the XML reflects changes made through Flipped
            // or Rotate. ScanID and Type are kept as they are in m_Properties.
            m_Properties.InspectionX = engine.Inspection[0]; m_Properties.InspectionY = engine.Inspection[1]; m_Properties.InspectionZ = engine.Inspection[2];
            m_Properties.NormalX = engine.Normal[0]; m_Properties.NormalY = engine.Normal[1]; m_Properties.NormalZ = engine.Normal[2];
            m_Properties.UpVecX = engine.Up[0]; m_Properties.UpVecY = engine.Up[1]; m_Properties.UpVecZ = engine.Up[2];
            m_Properties.ProjSizeX = engine.ProjSizeX;
            m_Properties.ProjSizeY = engine.ProjSizeY;
            m_Properties.Flipped = engine.Flipped;
            m_Properties.VoxelSizeX = engine.PixelX;
            m_Properties.VoxelSizeZ = engine.PixelZ;
            return GenericSerializer<CephProperties>.GetXmlString(m_Properties, "CephParams");
        }

        public void SetScanID(string scanId)
        {
            m_Properties.ScanID = scanId;
        }

        /// <summary>
        /// The view of the type: lateral looks along x, posterior-anterior along y, z up, through
        /// the volume's centre.
        /// </summary>
        public void SetDefaultValues(CephType type, bool reset)
        {
            m_Properties.Type = type;
            CephEngine engine = Ceph;
            // The inspection point is set to (0, 0, 0). Only the normal depends on the type:
            // lateral uses (1, 0, 0) and posterior-anterior uses (0, 1, 0).
            engine.Inspection = new double[3];
            engine.Normal = type == CephType.Lateral ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
            engine.Up = new double[] { 0, 0, 1 };
        }

        public CephType GetCephType()
        {
            return m_Properties.Type;
        }

        /// <summary>
        /// Projects the volume with the given voxel sizes: ray sums, or maxima when mip is set.
        /// </summary>
        public void Compute(double voxelX, double voxelY, double voxelZ, bool first, bool second, bool mip)
        {
            // The voxel sizes go to the engine before the projection, so each Compute uses the
            // sizes passed to it.
            SetVoxelSizes(voxelX, voxelY, voxelZ);
            Ceph.Compute(mip);
        }
    }

    public partial class PanoramaControllerWrapper
    {
        private PanoramaProperties m_Properties = new PanoramaProperties();

        public unsafe PanoramaControllerWrapper()
        {
            m_pPanoramaCtrl = (PanoramaController*)ProjectionController.New(new PanoramaEngine());
        }

        protected override unsafe ProjectionEngine Engine
        {
            get { return ProjectionController.Of(m_pPanoramaCtrl); }
        }

        private unsafe void DestroyPanoramaController()
        {
            ProjectionController.Delete(m_pPanoramaCtrl);
            m_pPanoramaCtrl = null;
        }

        public void SetPropertiesFromXML(string xml)
        {
            // The current properties are passed in, so when the XML has no PanoramaParams they are
            // applied to the engine again unchanged.
            m_Properties = Panorama.Read(xml, m_Properties, (PanoramaEngine)Engine);
        }

        public string GetXMLFromProperties()
        {
            return Panorama.Write(m_Properties, (PanoramaEngine)Engine);
        }

        public void SetScanID(string scanId)
        {
            m_Properties.ScanID = scanId;
        }

        public void Compute(double voxelX, double voxelY, double voxelZ, bool flag)
        {
            // The voxel sizes are set on the engine first; the panorama is then computed with
            // them.
            SetVoxelSizes(voxelX, voxelY, voxelZ);
            ((PanoramaEngine)Engine).Compute();
        }
    }

    public partial class TDIPanoramaControllerWrapper
    {
        private PanoramaProperties m_Properties = new PanoramaProperties();

        public unsafe TDIPanoramaControllerWrapper()
        {
            PanoramaEngine engine = new PanoramaEngine();
            // Tdi is set before the controller is created, so the engine runs in TDI mode from the
            // start.
            engine.Tdi = true;
            m_pPanoramaCtrl = (TDIPanoramaController*)ProjectionController.New(engine);
        }

        protected override unsafe ProjectionEngine Engine
        {
            get { return ProjectionController.Of(m_pPanoramaCtrl); }
        }

        private unsafe void DestroyTDIPanoramaController()
        {
            ProjectionController.Delete(m_pPanoramaCtrl);
            m_pPanoramaCtrl = null;
        }

        public void SetPropertiesFromXML(string xml)
        {
            m_Properties = Panorama.Read(xml, m_Properties, (PanoramaEngine)Engine);
        }

        public string GetXMLFromProperties()
        {
            return Panorama.Write(m_Properties, (PanoramaEngine)Engine);
        }

        public void SetScanID(string scanId)
        {
            m_Properties.ScanID = scanId;
        }

        public void Compute(double voxelX, double voxelY, double voxelZ, bool flag)
        {
            SetVoxelSizes(voxelX, voxelY, voxelZ);
            ((PanoramaEngine)Engine).Compute();
        }
    }

    /// <summary>
    /// PanoramaParams XML to and from the panorama engines.
    /// </summary>
    internal static class Panorama
    {
        public static PanoramaProperties Read(string xml, PanoramaProperties properties, PanoramaEngine engine)
        {
            string panorama = ProjectionControllerWrapper.FindElement(xml, "PanoramaParams");
            // When the element is missing, the properties passed in are the ones applied and
            // returned.
            if (panorama != null)
                properties = GenericSerializer<PanoramaProperties>.FromXmlStringIgnoreParentName(panorama);
            engine.PositionX = properties.PositionX;
            engine.PositionY = properties.PositionY;
            engine.Angle = properties.Angle;
            // A thickness scale of zero or below falls back to 1; for example, 0 gives 1 and 1.5
            // stays 1.5.
            engine.ThicknessScale = properties.ThicknessScale > 0 ? properties.ThicknessScale : 1;
            engine.PixelPerMeterX = properties.PixelPerMeterX;
            engine.PixelPerMeterY = properties.PixelPerMeterY;
            engine.PixelX = properties.VoxelSizeX;
            engine.PixelZ = properties.VoxelSizeZ;
            return properties;
        }

        public static string Write(PanoramaProperties properties, PanoramaEngine engine)
        {
            // Only the projection and pixel sizes come back from the engine. The properties object
            // is changed in place, so the caller's stored copy changes too.
            properties.ProjSizeX = engine.ProjSizeX;
            properties.ProjSizeY = engine.ProjSizeY;
            properties.VoxelSizeX = engine.PixelX;
            properties.VoxelSizeZ = engine.PixelZ;
            return GenericSerializer<PanoramaProperties>.GetXmlString(properties, "PanoramaParams");
        }
    }
}
