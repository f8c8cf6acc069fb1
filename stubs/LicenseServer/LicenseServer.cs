// Stand-in for the licence manager (the licence server the CryptoModule's clients talk to), which
// these machines lack: it answers every request by refusing it, with the request echoed and a
// STATUS carrying ERROR_LICENSES_NOT_EXIST.
using System;
using System.Xml;
using Evvovik.License.CryptoModule.Interfaces;

namespace Evvovik.License.Server
{
    public static class LicenseServer
    {
        public const ILMErrorCodes Refusal = ILMErrorCodes.ERROR_LICENSES_NOT_EXIST;
        private const string Namespace = "urn:Evvovik:LicenseServer";

        public static string Answer(string request)
        {
            XmlDocument requestDoc = new XmlDocument();
            requestDoc.XmlResolver = null;
            requestDoc.LoadXml(request);
            XmlDocument answer = new XmlDocument();
            XmlElement command = answer.CreateElement("COMMAND", Namespace);
            answer.AppendChild(command);
            XmlElement echo = answer.CreateElement("REQUEST", Namespace);
            command.AppendChild(echo);
            foreach (XmlNode node in requestDoc.DocumentElement.ChildNodes)
                echo.AppendChild(answer.ImportNode(node, true));
            XmlElement status = answer.CreateElement("STATUS", Namespace);
            status.SetAttribute("value", "FAILED");
            command.AppendChild(status);
            XmlElement error = answer.CreateElement("ERROR", Namespace);
            error.SetAttribute("value", ((int)Refusal).ToString());
            status.AppendChild(error);
            error.AppendChild(answer.CreateElement("MESSAGE", Namespace)).InnerText = "No licence for this client";
            error.AppendChild(answer.CreateElement("TIME", Namespace)).InnerText = DateTime.Now.ToString("s");
            return answer.OuterXml;
        }
    }
}
