/*
 * Abstract base for service plugins that keeps the server facade, address, description and status
 * object, and leaves command handling and lifecycle methods to subclasses. Subclasses set
 * m_strAddress and m_strDescription, which the properties and GetXmlString read; both start as
 * empty strings. ParseBody lets a subclass split the first element out of a command body.
 */
using System;
using System.Xml;
using System.IO;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// Plugin base to easy the interface definitions
	/// </summary>
	public abstract class ServiceBase : INGService
	{
		#region fields
		protected IServerFacade m_Server = null;
		#endregion

		#region abstract methods
		public abstract void HandleCmd(ref INGCmd Cmd);
		public abstract void SendMsg(string strMsg);
		public abstract bool Run();
		public abstract bool Stop();
		public abstract bool Init();
		public abstract bool Exit();
		#endregion

		#region Properties
		public IServerFacade ServerFacadeInterface
		{
			get
			{
				return m_Server;	
			}
			set
			{
				m_Server = value;
			}
		}

		public string strAddress
		{
			get
			{
				return m_strAddress;
			}
		}

		public string strDescription
		{
			get
			{
				return m_strDescription;
			}
		}

		#endregion

        public virtual IServiceStatus GetStatus()
        {
            return this.m_ServiceStatus;
        }

		#region protected methods

		/// <summary>
		/// Reads the body as an XML element fragment and stops at the first element start, storing
		/// its name and its whole markup; with no element, strCmdElement keeps its old value and
		/// strCmdXml becomes empty. For a body &lt;A x='1'&gt;&lt;B/&gt;&lt;/A&gt;, strCmdElement
		/// becomes A and strCmdXml holds A with its child.
		/// </summary>
		protected void ParseBody(string strNGIS_BODY, ref string strCmdElement, ref string strCmdXml)
		{
			bool blnRootFound = false;
			XmlNameTable nameTable = new NameTable();
			XmlNamespaceManager nsmgr = new XmlNamespaceManager( nameTable );
			// Predeclares the NGIS_BODY prefix, so a fragment using it parses without its own
			// namespace declaration.
			nsmgr.AddNamespace( "NGIS_BODY", "urn:NGIS" );
			XmlParserContext context = new XmlParserContext( null, nsmgr, null, XmlSpace.None );
			XmlTextReader reader = new XmlTextReader( strNGIS_BODY, XmlNodeType.Element, context );
			// Without a resolver, external references in the fragment are not fetched.
			reader.XmlResolver = null;
			reader.WhitespaceHandling = WhitespaceHandling.All;

			while( !blnRootFound && reader.Read() )
			{
				XmlNodeType nt = reader.NodeType;
				if( nt == XmlNodeType.Element )
				{
					strCmdElement = reader.Name;
					blnRootFound = true;
				}
			}

			if (blnRootFound)
			{
				strCmdXml = reader.ReadOuterXml();
			}
			else
			{
				strCmdXml = "";
			}
		}
		#endregion

		public string GetXmlString()
		{
			StringWriter stringWriter = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(stringWriter);
			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement("SERVICE");
			writer.WriteAttributeString("address", this.m_strAddress);
			writer.WriteAttributeString("description", this.m_strDescription);
			writer.WriteEndElement();
			writer.Flush();
			writer.Close();

			return stringWriter.ToString();
		}

		public string GetPluginVersion()
		{
			// GetCallingAssembly gives the assembly of the calling method, so a plugin calling
			// this gets its own version rather than this base assembly's.
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();
			Version v = assembly.GetName().Version;

			System.Text.StringBuilder verStr = new System.Text.StringBuilder();
			verStr.AppendFormat("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);

			return verStr.ToString();
		}

        protected string m_strAddress = "";
        protected string m_strDescription = "";

        protected IServiceStatus m_ServiceStatus = new ServiceStatus();
    }
}
