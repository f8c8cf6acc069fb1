/*
 * Holds the reconstruction component's config file name and version string, both filled in by the
 * parameterless constructor; the class is marked Serializable so instances can go through runtime
 * serialization.
 */
using System;
using System.Reflection;

namespace norvaLin.Services.Reconstruction.CBReco
{
    [Serializable]
    public class CBRecoConfig
    {
        private string m_CBRecoConfigFilename;

        public string CBRecoConfigFilename
        {
            get { return m_CBRecoConfigFilename; }
            set { m_CBRecoConfigFilename = value; }
        }

        private string m_CBRecoVersion;

        public string CBRecoVersion
        {
            get { return m_CBRecoVersion; }
            set { m_CBRecoVersion = value; }
        }

        public CBRecoConfig()
        {
            // The default name holds no directory part, so where it is looked up depends on the
            // path it is later combined with.
            m_CBRecoConfigFilename = "CBRecoConfig.xml";
            m_CBRecoVersion = Assembly.GetAssembly(typeof(CBRecoConfig)).GetName().Version.ToString();
        }
    }
}
