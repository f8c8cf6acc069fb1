// Stand-in for NGScanServer, the X-ray device's out-of-process COM server (coclass CBScanServer),
// which these machines lack: only the members CBCtrl calls. An EXAM or SERVICE command opens a
// scan session and "acquires": it writes raw projections of a phantom (ScanGeometry) as .img files
// into <DATACONTAINER fullpath><NGSESSIONID>_raw/<NGSESSIONID>_NNN.img, one after another, while
// GetStatus reports ready (2 s, until the exposure), running and finished (param2: the images
// written) with the progress. DEVICECMD HostBreak stops it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using norvaLin.Services.IO;

namespace NGScanServer
{
    public interface CBScanServer
    {
        void SendCmd(ref string cmd, string header);
        string GetStatus();
        string GetVersion();
        void OnNotify(string eventName, string param);
    }

    public class CBScanServerClass : CBScanServer
    {
        private class Session
        {
            public string Id, Folder;
            public int Images;
        }

        private static long s_LastSessionId = DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 1000000 * 1000;
        private readonly Dictionary<string, Session> m_Sessions = new Dictionary<string, Session>();
        private readonly object m_Lock = new object();
        private string m_State = "initialized";
        private uint m_Progress;
        private int m_Images;
        private Thread m_Acquisition;
        private volatile bool m_Break;

        public void SendCmd(ref string cmd, string header)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(cmd);
            XmlElement root = doc.DocumentElement;
            XmlNode hostBreak = root.SelectSingleNode("DEVICECMD/HostBreak");
            XmlElement scanData = (XmlElement)root.SelectSingleNode("EXAM//COMPONENT[@name='ScanData'] | SERVICE//COMPONENT[@name='ScanData']");
            string status = "OK";
            if (hostBreak != null)
            {
                Break();
                AppendElement(hostBreak, "RESULT").SetAttribute("value", "OK");
            }
            else if (scanData != null)
            {
                status = StartSession(doc, scanData) ? "OK" : "FAILED";
            }
            AppendElement(root, "STATUS").SetAttribute("value", status);
            cmd = doc.OuterXml;
        }

        private static XmlElement AppendElement(XmlNode parent, string name)
        {
            return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
        }

        private static XmlElement Property(XmlElement component, string name)
        {
            XmlElement property = (XmlElement)component.SelectSingleNode("PROPERTIES/PROPERTY[@name='" + name + "']");
            if (property == null)
            {
                XmlNode properties = component.SelectSingleNode("PROPERTIES") ?? AppendElement(component, "PROPERTIES");
                property = AppendElement(properties, "PROPERTY");
                property.SetAttribute("name", name);
            }
            return property;
        }

        /// <summary>
        /// Fills in the session (NGSESSIONID, SESSIONHANDLE, the scanserver RESULT) and starts the
        /// acquisition; false while another one runs.
        /// </summary>
        private bool StartSession(XmlDocument doc, XmlElement scanData)
        {
            Session session = new Session();
            session.Id = Interlocked.Increment(ref s_LastSessionId).ToString();
            string handle = "SH" + session.Id;
            XmlElement count = Property(scanData, "NGNOPARTIMG");
            session.Images = count.HasAttribute("value") ? int.Parse(count.GetAttribute("value")) : 200;
            XmlElement container = (XmlElement)doc.SelectSingleNode("/COMMAND/DATACONTAINER");
            session.Folder = Path.Combine(container == null ? "" : container.GetAttribute("fullpath"), session.Id + "_raw");
            if (!Acquire(session))
                return false;
            lock (m_Lock)
                m_Sessions[handle] = session;
            Property(scanData, "NGSESSIONID").SetAttribute("value", session.Id);
            AppendElement(doc.DocumentElement, "SESSIONHANDLE").InnerText = handle;
            XmlElement result = AppendElement(AppendElement(doc.DocumentElement, "RESULTS"), "RESULT");
            result.SetAttribute("name", "scanserver");
            XmlElement param = AppendElement(AppendElement(result, "PARAMS"), "PARAM");
            param.SetAttribute("name", "sessionhandle");
            param.SetAttribute("value", handle);
            return true;
        }

        private bool Acquire(Session session)
        {
            lock (m_Lock)
            {
                if (m_Acquisition != null && m_Acquisition.IsAlive)
                    return false;
                m_Break = false;
                m_State = "Ready for Xray";
                m_Progress = 0;
                m_Acquisition = new Thread(() => Acquisition(session));
                m_Acquisition.IsBackground = true;
                m_Acquisition.Start();
                return true;
            }
        }

        private void Acquisition(Session session)
        {
            Directory.CreateDirectory(session.Folder);
            // ready until the operator releases the exposure
            Thread.Sleep(2000);
            m_State = "running";
            int n = 1;
            for (; n <= session.Images && !m_Break; n++)
            {
                IMGImageFile image = new IMGImageFile(ScanGeometry.Width, ScanGeometry.Height);
                CIMGCBInfoData header = image.CBTag;
                header.PartImageNo = (ushort)n;
                header.NoOfPartImages = (ushort)session.Images;
                header.TimeStamp = (uint)(n * 50000);
                header.AngleFactor = (ushort)session.Images;
                header.PixelSize = 12;
                header.KV = 8500;
                header.MA = 700;
                header.XrayPulseWidth = 100;
                header.SensorType = 9;
                header.GeoCalibID = 5;
                header.SequenceID = 50005;
                // dose area product (mGy mm2) growing with tube current, voltage and exposure time
                header.DoseAreaProduct = (uint)(header.MA / 100 * header.KV / 100 * session.Images * header.XrayPulseWidth);
                string file = Path.Combine(session.Folder, session.Id + "_" + n.ToString("D3") + ".img");
                image.Write(file, ScanGeometry.Project(ScanGeometry.Angle(n - 1, session.Images)));
                m_Progress = (uint)(n * 100 / session.Images);
                Thread.Sleep(20);
            }
            m_Images = n - 1;
            m_State = "finished";
        }

        private void Break()
        {
            m_Break = true;
            Thread acquisition = m_Acquisition;
            if (acquisition != null)
                acquisition.Join();
        }

        public string GetStatus()
        {
            string state = m_State, progress = m_Progress.ToString();
            return "<STATUS value=\"OK\"><NAME value=\"SCANSERVER\"/><STATE value=\"" + state + "\"/><DESCRIPTION value=\"\"/>"
                + "<PROGRESS value=\"" + progress + "\"/><ERROR value=\"0\"><MESSAGE/><TIME/></ERROR>"
                + "<SUBSTATUS value=\"OK\"><STATE value=\"" + state + "\"" + (state == "finished" ? " param2=\"" + m_Images + "\"" : "") + "/>"
                + "<DESCRIPTION value=\"" + state + "\"/>"
                + "<PROGRESS value=\"" + progress + "\"/><ERROR value=\"0\"><MESSAGE/><TIME/></ERROR></SUBSTATUS></STATUS>";
        }

        public string GetVersion()
        {
            return "NGScanServer stand-in " + typeof(CBScanServerClass).Assembly.GetName().Version;
        }

        /// <summary>
        /// NotifyFakeScan with a session handle acquires that session's images again.
        /// </summary>
        public void OnNotify(string eventName, string param)
        {
            Session session;
            lock (m_Lock)
            {
                if (eventName != "NotifyFakeScan" || !m_Sessions.TryGetValue(param, out session))
                    return;
            }
            Acquire(session);
        }
    }
}
