using System;
using System.Xml;
using System.Text;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// Summary description for INGService.
	/// </summary>
	public interface INGService
	{
        /// <summary>
        /// The plugin address attribute
        /// </summary>
        string strAddress {get;}

        /// <summary>
        /// The pluginfacade
        /// </summary>
        Evvovik.NGImagingServer.Services.Interfaces.IServerFacade ServerFacadeInterface{get;set;}

        /// <summary>
        /// The plugin description attribute
        /// </summary>
        string strDescription {get;}
		
        /// <summary>
        /// Get the status
        /// </summary>
        /// <returns></returns>
		IServiceStatus GetStatus();

        /// <summary>
        /// Handle command 
        /// </summary>
        /// <param name="Cmd"></param>
		void HandleCmd(ref INGCmd Cmd);

        /// <summary>
        /// Initialize 
        /// </summary>
        /// <returns></returns>
        bool Init();

        /// <summary>
        /// Run 
        /// </summary>
        /// <returns></returns>
        bool Run();

        /// <summary>
        /// Stop
        /// </summary>
        /// <returns></returns>
        bool Stop();

        /// <summary>
        /// Exit 
        /// </summary>
        /// <returns></returns>
        bool Exit();

        /// <summary>
        /// Send message 
        /// </summary>
        /// <param name="strMsg"></param>
        void SendMsg(string strMsg);
	}

    /// <summary>
    /// Base for plug-in services: holds the server facade, address, description and status, and
    /// leaves the life cycle and command handling to derived classes.
    /// </summary>
    public abstract class ServiceBase : INGService

	{
        /// <summary>
        /// The ServerFacade object 
        /// </summary>
        protected IServerFacade m_Server;
        
        /// <summary>
        /// Empty by default, so GetXmlString writes empty attributes until a derived class sets
        /// these.
        /// </summary>
        protected string m_strAddress = "";
        protected string m_strDescription = "";

        protected IServiceStatus m_ServiceStatus = new ServiceStatus();

        /// <summary>
        /// The ServerFacade 
        /// </summary>
        public IServerFacade ServerFacadeInterface{get{return m_Server;}set{m_Server = value;}}
        
        /// <summary>
        /// The adress of the plugin from config file
        /// </summary>
        public string strAddress{ get{return m_strAddress;}}

        /// <summary>
        /// The short desription of the plugin from config file
        /// </summary>
        public string strDescription {get{return m_strDescription;}}

        /// <summary>
        /// The status 
        /// </summary>
        /// <returns></returns>
        public virtual IServiceStatus GetStatus()
        {
            return m_ServiceStatus;
        }

        /// <summary>
        /// Handle the newly created command
        /// </summary>
        /// <param name="Cmd"></param>
        public abstract void HandleCmd(ref INGCmd Cmd);

        /// <summary>
        /// Send message to client 
        /// </summary>
        /// <param name="strMsg"></param>
        public abstract void SendMsg(string strMsg);

        /// <summary>
        /// Run the plugin
        /// </summary>
        /// <returns></returns>
        public abstract bool Run();

        /// <summary>
        /// Stop the plugin
        /// </summary>
        /// <returns></returns>
        public abstract bool Stop();

        /// <summary>
        /// Init the plugin before before Run
        /// </summary>
        /// <returns></returns>
        public abstract bool Init();

        /// <summary>
        /// Stop after Run
        /// </summary>
        /// <returns></returns>
        public abstract bool Exit();
		/// <summary>
		/// Extracts the body element out of the header
		/// </summary>
		/// <param name="strNGIS_BODY"></param>
		/// <param name="strCmdElement"></param>
		/// <param name="strCmdXml"></param>
		protected void ParseBody( string strNGIS_BODY , ref string strCmdElement, ref string strCmdXml )
		{

			// Finds the first element in the body fragment, returns its name in strCmdElement and
			// its full markup in strCmdXml. With no element, strCmdXml becomes empty and
			// strCmdElement keeps its incoming value.
			bool bFound = false;
			NameTable nt = new NameTable();
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(nt);

			//this is in the namespace from the command received message
			nsmgr.AddNamespace("NGIS_BODY", "urn:NGIS");

			XmlParserContext context = new XmlParserContext(null, nsmgr, null, XmlSpace.None);
			// Fragment mode lets the input hold element content rather than a single rooted
			// document.
			XmlTextReader reader = new XmlTextReader(strNGIS_BODY, XmlNodeType.Element , context);
			// No resolver, so external entities and DTDs are not fetched while parsing.
			reader.XmlResolver = null;
			reader.WhitespaceHandling = WhitespaceHandling.All;

			while(!bFound)
			{
                    if (!reader.Read())
                    {
                        break;
                    }
				    switch(reader.NodeType)
				    {
					    case XmlNodeType.Element:
						    strCmdElement = reader.Name;
						    bFound =true;
						    break;
				}
			}
			if(bFound)
			{
				// Reads from the current start tag to its end tag, including children; any content
				// after that element is ignored.
				strCmdXml = reader.ReadOuterXml();
			}
			else
			{
				strCmdXml = "";
			}
		}
		
		/// <summary>
		/// Returns a standard xml formated status string about the plugin
		/// </summary>
		/// <returns></returns>
		public string GetXmlString()
		{
			System.IO.StringWriter sw = new System.IO.StringWriter();
			// Only the single SERVICE element is written, with no XML declaration.
			XmlTextWriter writer = new XmlTextWriter( sw);
			writer.Formatting = Formatting.Indented;

			writer.WriteStartElement("SERVICE");
			writer.WriteAttributeString("address",m_strAddress);
			writer.WriteAttributeString("description",m_strDescription);
			writer.WriteEndElement();

			writer.Flush();
			writer.Close();

			return sw.ToString();
		}

		/// <summary>
		/// Reports the version of the assembly that calls this method, so a plug-in calling it from
		/// its own code gets its own version, not this library's.
		/// </summary>
		public string GetPluginVersion()
		{
			// Get the assembly that called this method.
			System.Reflection.Assembly CallingAssembly = System.Reflection.Assembly.GetCallingAssembly();
			System.Version CallingAssemblyVersion = CallingAssembly.GetName().Version;

			StringBuilder VersionString = new StringBuilder();
			// Always four parts, for example 2.1.0.15.
			VersionString.AppendFormat("{0}.{1}.{2}.{3}", 
				CallingAssemblyVersion.Major, 
				CallingAssemblyVersion.Minor, 
				CallingAssemblyVersion.Build, 
				CallingAssemblyVersion.Revision);

			return VersionString.ToString();
		}
	}
}
