/*
 * Keeps one service's status and moves it to and from XML: name, state, progress, description, a
 * result value, an Error, three optional integer parameters and one nested substatus. GetXmlString
 * and GetInnerXmlString build STATUS markup, inserting the Error's fragment and a SUBSTATUS
 * fragment as raw text. FromXML reads such markup into a new object, and UpdateStatus inserts this
 * status into a larger document held as a string. Setting Name also sets the Error's facility, so
 * Name should be assigned before the error is serialized.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;


using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// 
	/// </summary>
	public class ServiceStatus : IServiceStatus
	{
		private string			m_strName;
		private State			m_State;
		private uint			m_nProgress;
		private string			m_strState;
		private string			m_strSubstatus;
		private Error			m_Error;
		private string			m_strValue;
		/// <summary>
		/// At most one nested status, created by the first non-null SetSubstatus. While it is null,
		/// m_strSubstatus is written as the SUBSTATUS content instead.
		/// </summary>
		private ServiceStatus	m_Substatus;
		/// <summary>
		/// -1 marks a parameter as unset. Only values of 0 or more become param1 to param3 on a
		/// substatus DESCRIPTION.
		/// </summary>
		private int[]			m_OptionParamArray = new int[] { -1, -1, -1 };

		public ServiceStatus()
		{
			m_strName = "";
			m_State = State.unknown;
			m_nProgress = 0;
			m_strState = "";
			m_strSubstatus = "";
			// Written as the value attribute of STATUS by UpdateStatus.
			m_strValue = "OK";
			m_Error		= new Error();
		}

		/// <summary>
		/// 
		/// </summary>
		public ServiceStatus( IServiceStatus SourceStatus )
		{
			// The name goes straight into the field, so SetFacility is not called. The new Error's
			// facility therefore stays 0.
			m_strName = SourceStatus.Name;
			m_State = SourceStatus.State;
			m_nProgress = SourceStatus.Progress;
			m_strState = SourceStatus.StateDescription;
			m_strSubstatus = SourceStatus.Substatus;
			m_strValue = SourceStatus.Value;
			m_Error		= new Error( SourceStatus.Error );
			m_OptionParamArray[0] = SourceStatus.GetOptionParam(0);
			m_OptionParamArray[1] = SourceStatus.GetOptionParam(1);
			m_OptionParamArray[2] = SourceStatus.GetOptionParam(2);
		}


		/// <summary>
		/// 
		/// </summary>
		public void CopyFrom( IServiceStatus SourceStatus )
		{
			// The existing Error is reused in place. The name bypasses the property, so the Error
			// keeps whatever facility it already had.
			m_strName = SourceStatus.Name;
			m_State = SourceStatus.State;
			m_nProgress = SourceStatus.Progress;
			m_strState = SourceStatus.StateDescription;
			m_strSubstatus = SourceStatus.Substatus;
			m_strValue = SourceStatus.Value;
			m_Error.CopyFrom( SourceStatus.Error );
			m_OptionParamArray[0] = SourceStatus.GetOptionParam(0);
			m_OptionParamArray[1] = SourceStatus.GetOptionParam(1);
			m_OptionParamArray[2] = SourceStatus.GetOptionParam(2);
		}

		#region IServiceStatus member

		public string Value
		{
			get{return m_strValue;}
			set { m_strValue = value;}
		}

		public String Name
		{
			get{return m_strName;}
			set 
			{
				m_strName = value;
				// Keeps the Error's facility in step with the service name.
				m_Error.SetFacility( m_strName );
			}
		}

		public String StateDescription
		{
			get{return m_strState;}
			set {m_strState = value;}
		}

		public State State
		{
			get{return m_State;}
			set {m_State = value;}
		}

		public uint Progress
		{
			get{return m_nProgress;}
			set {m_nProgress = value;}
		}

		public String Substatus
		{
			get{return m_strSubstatus;}
			set {m_strSubstatus = value;}
		}

		public IError Error
		{
			get{return m_Error;}
			// The cast needs the concrete Error class. Any other IError implementation throws
			// InvalidCastException.
			set { m_Error = (Error)value; }
		}

		#endregion

		/// <summary>
		/// strValue becomes the STATUS value attribute in place of m_strValue. The Error and
		/// substatus fragments go in through WriteRaw, so they are not escaped and the writer's
		/// indentation does not apply to them. The explicit newline and two-space whitespace calls
		/// lay them out instead.
		/// </summary>
		public String GetXmlString( string strValue )
		{
			StringWriter swriter	= new StringWriter();
			XmlTextWriter xwriter	= new XmlTextWriter(swriter);

			xwriter.Formatting = Formatting.Indented;
			xwriter.WriteStartElement("STATUS");
			xwriter.WriteAttributeString("value", strValue );

			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.WriteStartElement("NAME");
			xwriter.WriteAttributeString("value", m_strName);
			xwriter.WriteEndElement();

			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.WriteStartElement("DESCRIPTION");
			xwriter.WriteAttributeString("value", m_strState);
			xwriter.WriteEndElement();

			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.WriteStartElement("STATE");
			xwriter.WriteAttributeString("value", State2String(m_State));
			xwriter.WriteEndElement();

			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.WriteStartElement("PROGRESS");
			xwriter.WriteAttributeString("value", m_nProgress.ToString());
			xwriter.WriteEndElement();

			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.WriteRaw(m_Error.GetXmlString());
			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.WriteRaw(GetSubstatusXmlString());
			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");

			xwriter.WriteEndElement();
			xwriter.Flush();
			xwriter.Close();

			return swriter.ToString();
		}

		/// <summary>
		/// 
		/// </summary>
		public String GetString()
		{
			// Plain-text form with tab-separated labels. Only the substatus text is appended; the
			// Error and the nested substatus object are left out.
			StringBuilder sbuilder = new StringBuilder("");

			sbuilder.Append("Name:\t" + m_strName + "\r\n");
			sbuilder.Append("State:\t" + m_State.ToString() + "\r\n");
			sbuilder.Append("Progress:\t" + m_nProgress.ToString() + "\r\n");
			sbuilder.Append("Description:\t" + m_strState + "\r\n");
			sbuilder.Append("Substatus:\r\n" + m_strSubstatus);

			return (sbuilder.ToString());
		}

		/// <summary>
		/// 
		/// </summary>
		public IServiceStatus FromXML(string strXML, string strParentNode)
		{
			// Returns a new status and leaves this one unchanged. Fields whose element is missing
			// keep the defaults of the parameterless constructor.
			ServiceStatus newstatus = new ServiceStatus();
			try
			{
				// Parse the inputed xml string
				XmlDocument doc = new XmlDocument();
				// With no resolver, external entities and DTDs are not fetched while loading.
				doc.XmlResolver = null;
				doc.LoadXml(strXML);

				// Obtain the root node
				XmlElement root = doc.DocumentElement;

				// Check for status attribute in root node
				if (root.HasAttribute("value"))
				{
					// Read from the document's root element, even when STATUS lies under
					// strParentNode.
					newstatus.Value = root.GetAttribute("value").ToString();
				}

				string strTopNode;
				// For example, parent "ROOT" gives paths such as /ROOT/STATUS/NAME. An empty
				// parent means STATUS must be the document root.
				if (strParentNode.Length > 0)
				{
					strTopNode = "/" + strParentNode;
				}
				else
				{
					strTopNode = "";
				}

				// update name
				XmlNode node = doc.SelectSingleNode(strTopNode + "/STATUS/NAME");
				if (node != null)
				{
					// Assigning through Name also sets the facility of the new status's Error.
					newstatus.Name = node.Attributes.GetNamedItem("value").Value;
				}

				// update state
				node = doc.SelectSingleNode(strTopNode + "/STATUS/STATE");
				if (node != null)
				{
					// Text that String2State does not recognize yields State.unknown.
					newstatus.State = newstatus.String2State( node.Attributes.GetNamedItem("value").Value );
				}

				// update state description
				node = doc.SelectSingleNode(strTopNode + "/STATUS/DESCRIPTION");
				if (node != null)
				{
					newstatus.StateDescription = node.Attributes.GetNamedItem("value").Value;
				}

				// update progress
				node = doc.SelectSingleNode(strTopNode + "/STATUS/PROGRESS");
				if (node != null)
				{
					// Convert.ToUInt32 throws on text that is not a non-negative number in range.
					newstatus.Progress = Convert.ToUInt32(node.Attributes.GetNamedItem("value").Value);
				}

				// update substatus
				node = doc.SelectSingleNode(strTopNode + "/STATUS/SUBSTATUS");
				if (node != null)
				{
					// The whole SUBSTATUS element is kept as a string, tags included.
					newstatus.Substatus = node.OuterXml;
				}

				// update error info
				node = doc.SelectSingleNode(strTopNode + "/STATUS/ERROR");
				if (node != null)
				{
					newstatus.Error.Clear();

					// This is the combined code written by Error.GetXmlString. For example,
					// 1179653 (hex 00120005) is stored whole; being above 0xFFFF, it is written
					// back unchanged rather than gaining the facility again. SOURCE and STACKTRACE
					// are not read, so they stay empty after Clear.
					newstatus.Error.HResult = Convert.ToInt32(node.Attributes.GetNamedItem("value").Value);

					node = doc.SelectSingleNode(strTopNode + "/STATUS/ERROR/MESSAGE");
					if (node != null)
					{
						newstatus.Error.Message = node.InnerText;
					}

					node = doc.SelectSingleNode(strTopNode + "/STATUS/ERROR/TIME");
					if (node != null)
					{
						newstatus.Error.Time = node.InnerText;
					}
				}
			}
			catch(Exception exc)
			{
				// Any parse or conversion failure reaches the caller, and no partly filled status
				// is returned.
				newstatus = null;
				throw exc;
			}

			return newstatus;
		}

		public IServiceStatus GetSubstatus(int nItem)
		{
			// nItem is ignored. The single nested status is returned, or null if none was ever
			// set.
			return m_Substatus;
		}

		public void SetSubstatus(IServiceStatus Substatus, int nItem )
		{
			// NOTE: currently only one substatus
			if (Substatus==null)
				return;
			// Values are copied into an owned nested object, not kept by reference, except the
			// Error, which is shared with the caller's status. Error is assigned before Name, so
			// the Name setter sets the facility on that shared Error.
			if (m_Substatus==null)
				m_Substatus = new ServiceStatus();

			m_Substatus.Error		= Substatus.Error;
			m_Substatus.Name		= Substatus.Name;
			m_Substatus.Progress	= Substatus.Progress;
			m_Substatus.State		= Substatus.State;
			m_Substatus.StateDescription = Substatus.StateDescription;
			m_Substatus.Substatus	= Substatus.Substatus;
			m_Substatus.Value		= Substatus.Value;
			m_Substatus.m_OptionParamArray[0] = Substatus.GetOptionParam(0);
			m_Substatus.m_OptionParamArray[1] = Substatus.GetOptionParam(1);
			m_Substatus.m_OptionParamArray[2] = Substatus.GetOptionParam(2);
		}


		/// <summary>
		/// Always emits exactly one SUBSTATUS element. With a nested status it writes that status's
		/// value, NAME, DESCRIPTION with any set params, STATE, PROGRESS and ERROR. Otherwise it
		/// writes m_strSubstatus, which WriteString escapes as text content.
		/// </summary>
		private String GetSubstatusXmlString()
		{
			StringWriter	swriter	= new StringWriter();
			XmlTextWriter	xwriter	= new XmlTextWriter(swriter);

			xwriter.Formatting = Formatting.Indented;

			xwriter.WriteStartElement("SUBSTATUS");

			if (m_Substatus!=null)
			{
				xwriter.WriteAttributeString("value", m_Substatus.m_strValue );

				xwriter.WriteWhitespace("\n");
				xwriter.WriteWhitespace("  ");
				xwriter.WriteStartElement("NAME");
				xwriter.WriteAttributeString("value", m_Substatus.m_strName);
				xwriter.WriteEndElement();

				xwriter.WriteWhitespace("\n");
				xwriter.WriteWhitespace("  ");
				xwriter.WriteStartElement("DESCRIPTION");
				xwriter.WriteAttributeString("value", m_Substatus.m_strState);
				// A parameter left at -1 gets no attribute. For example, params {3, -1, 0} give
				// param1="3" and param3="0".
				if (m_Substatus.m_OptionParamArray[0]>=0)
					xwriter.WriteAttributeString("param1", Convert.ToString(m_Substatus.m_OptionParamArray[0]));
				if (m_Substatus.m_OptionParamArray[1]>=0)
					xwriter.WriteAttributeString("param2", Convert.ToString(m_Substatus.m_OptionParamArray[1]));
				if (m_Substatus.m_OptionParamArray[2]>=0)
					xwriter.WriteAttributeString("param3", Convert.ToString(m_Substatus.m_OptionParamArray[2]));
				
				xwriter.WriteEndElement();

				xwriter.WriteWhitespace("\n");
				xwriter.WriteWhitespace("  ");
				xwriter.WriteStartElement("STATE");
				xwriter.WriteAttributeString("value", State2String(m_Substatus.m_State));
				xwriter.WriteEndElement();

				xwriter.WriteWhitespace("\n");
				xwriter.WriteWhitespace("  ");
				xwriter.WriteWhitespace("\n");
				xwriter.WriteWhitespace("  ");
				xwriter.WriteStartElement("PROGRESS");
				xwriter.WriteAttributeString("value", m_Substatus.m_nProgress.ToString());
				xwriter.WriteEndElement();

				xwriter.WriteWhitespace("\n");
				xwriter.WriteWhitespace("  ");
				xwriter.WriteRaw(m_Substatus.Error.GetXmlString());
				xwriter.WriteWhitespace("\n");
				xwriter.WriteWhitespace("  ");
			}
			else
			{
				// A substatus given as text (e.g. the reconstruction's status) goes out as text.
				xwriter.WriteString(m_strSubstatus);
			}
			xwriter.WriteEndElement();
			xwriter.Flush();
			xwriter.Close();

			return swriter.ToString();
		}

		public void Clear()
		{
			// Name and State are kept, and so is the nested substatus object, which is cleared in
			// turn.
			m_Error.Clear();
			m_strState = "";
			m_strValue = "OK";
			m_nProgress  = 0;
			m_strSubstatus = "";
			m_OptionParamArray[0] = -1;
			m_OptionParamArray[1] = -1;
			m_OptionParamArray[2] = -1;
			if (m_Substatus!=null)
				m_Substatus.Clear();
		}

		public int GetOptionParam(int nIndex)
		{
			// nIndex must be 0, 1 or 2; any other value throws IndexOutOfRangeException.
			return m_OptionParamArray[nIndex];
		}

		public void SetOptionParam(int nValue, int nIndex)
		{
			m_OptionParamArray[nIndex] = nValue;
		}

		public State String2State(string strXML)
		{
			// Matches exact text only. Both "finished" and "Finished" give finished, and both
			// "Error" and "failure" give failure; anything else gives unknown.
			State state = State.unknown;

			if (strXML.CompareTo("unknown") == 0)
				state = State.unknown;
			if (strXML.CompareTo("initialized") == 0)
				state = State.initialized;
			if (strXML.CompareTo("running") == 0)
				state = State.running;
			if (strXML.CompareTo("stopped") == 0)
				state = State.stopped;
			if (strXML.CompareTo("paused") == 0)
				state = State.paused;
			if (strXML.CompareTo("finished") == 0)
				state = State.finished;
			if (strXML.CompareTo("Finished") == 0)
				state = State.finished;
			if (strXML.CompareTo("Error") == 0)
				state = State.failure;
			if (strXML.CompareTo("failure") == 0)
				state = State.failure;
			if (strXML.CompareTo("Ready for Xray") == 0)
				state = State.ReadyForXray;
			if (strXML.CompareTo("Scan in progress") == 0)
				state = State.ScanInProgress;
			if (strXML.CompareTo("Image in progress") == 0)
				state = State.ImageInProgress;
			if (strXML.CompareTo("Ready for rescue image") == 0)
				state = State.ReadyForRescueImage;
			if (strXML.CompareTo("Ready for recording") == 0)
				state = State.ReadyForRecording;

			return state;
		}

		public String State2String(State state)
		{
			// Reverse of String2State, except that finished and failure are always written in the
			// lowercase forms. Unmapped values give "unknown".
			string strState = "unknown";

			if (state == State.unknown)
				strState = "unknown";
			if (state == State.initialized)
				strState = "initialized";
			if (state == State.running)
				strState = "running";
			if (state == State.stopped)
				strState = "stopped";
			if (state == State.paused)
				strState = "paused";
			if (state == State.finished)
				strState = "finished";
			if (state == State.failure)
				strState = "failure";
			if (state == State.ReadyForXray)
				strState = "Ready for Xray";
			if (state == State.ScanInProgress)
				strState = "Scan in progress";
			if (state == State.ImageInProgress)
				strState = "Image in progress";
			if (state == State.ReadyForRescueImage)
				strState = "Ready for rescue image";
			if (state == State.ReadyForRecording)
				strState = "Ready for recording";

			return strState;
		}

		// this is run by the client in order to map status information iterm into the 
		// overall status information package
		public void UpdateStatus(ref string strCmd, string strParentNode )
		{
			// Finds the parent: the root element when strParentNode is empty, otherwise the XPath
			// result. Inserts a STATUS built from this status and writes the whole document back
			// into strCmd. If no parent is found, strCmd is left as it was.
			try
			{
				// Parse the inputed xml string
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(strCmd);

				// Obtain the parent XmlNode
				XmlNode parent;
				if (strParentNode.Length==0)
				{
					parent = doc.DocumentElement;
				}
				else
				{
					parent = doc.SelectSingleNode(strParentNode); 
				}

				// Check if parent exists, and exit if not
				if (parent == null)
					return;

				XmlNode NodePrev;
				// The first STATUS child of the parent, if any.
				NodePrev = parent.SelectSingleNode("STATUS");
				// lets put in a new status
				XmlNode newStatus = AddElement("STATUS", this.GetInnerXmlString(), parent);
				AddAttribute("value", m_strValue, newStatus);
				if (NodePrev ==null)
					parent.AppendChild(newStatus);
				else
					parent.InsertBefore(newStatus, NodePrev);
			
				// The caller's string is replaced by the reserialized document.
				strCmd = doc.OuterXml;
				
			}				
			catch(XmlException Xmlexc)
			{
				throw Xmlexc;
			}
		}

		// assumes that the writer is inside the status tag. Just include the tags inside
		public string GetInnerXmlString()
		{
			// Writes NAME, DESCRIPTION, STATE, PROGRESS, ERROR and SUBSTATUS as siblings with no
			// wrapping element. Callers set the result as the InnerXml of a STATUS node they
			// create.
			StringWriter	swriter	= new StringWriter();
			XmlTextWriter	xwriter	= new XmlTextWriter(swriter);

			xwriter.Formatting = Formatting.Indented;

			xwriter.WriteStartElement("NAME");
			xwriter.WriteAttributeString("value", m_strName);
			xwriter.WriteEndElement();
			
			xwriter.WriteStartElement("DESCRIPTION");
			xwriter.WriteAttributeString("value", m_strState);
			xwriter.WriteEndElement();

			xwriter.WriteStartElement("STATE");
			xwriter.WriteAttributeString("value", State2String(m_State));
			xwriter.WriteEndElement();

			xwriter.WriteStartElement("PROGRESS");
			xwriter.WriteAttributeString("value", m_nProgress.ToString());
			xwriter.WriteEndElement();

			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.WriteRaw(m_Error.GetXmlString());
			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.WriteRaw(GetSubstatusXmlString());
			xwriter.WriteWhitespace("\n");
			xwriter.WriteWhitespace("  ");
			xwriter.Flush();
			xwriter.Close();

			return swriter.ToString();
		}

		private static XmlNode InsertElementAfter(string tagName, string textContent, XmlNode parent, 
			XmlNode PrevNode)
		{
			// textContent is parsed as markup through InnerXml, so it must be a well-formed
			// fragment or XmlException is thrown.
			XmlNode node = parent.OwnerDocument.CreateElement(tagName);       // create a new element
			parent.InsertAfter(node,PrevNode);                                // insert it after PrevNode
			if (textContent != null)
				node.InnerXml = textContent;
			return node;
		}

		private static XmlNode AddElement(string tagName, string textContent, XmlNode parent)
		{       
			// Appends to the end of the parent's children. InnerXml parses the text, so malformed
			// markup throws XmlException.
			XmlNode node = parent.OwnerDocument.CreateElement(tagName); // create a new element   
			parent.AppendChild(node);                                   // add it to the end of children
			if (textContent != null) node.InnerXml = textContent;       // if there is content, add it
			return node;         
		}

		private static XmlNode AddAttribute(string attributeName, string textContent, XmlNode parent)
		{
			// The value is escaped by the DOM when the document is serialized.
			XmlAttribute att = parent.OwnerDocument.CreateAttribute(attributeName);       // create a new absttribute
			att.Value = textContent;
			parent.Attributes.Append(att);                                                // add it to the end of attributes
			return att;
		}

		// adds a new status into the document refer
		private void AddStatus(ref string strCmd, string strParentNode, IServiceStatus NewStatus )
		{
			// Adds NewStatus as a STATUS under the node at XPath strParentNode. If that node is
			// missing, strCmd is left unchanged.
			try
			{
				// Parse the inputed xml string
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(strCmd);

				// Obtain the parent XmlNode
				XmlNode parent;
				XmlNode newStatus;

				// Check if parent exists, and exit if not
				if ((parent = doc.SelectSingleNode(strParentNode)) == null)
					return;

				XmlNodeList nodelist;
				nodelist = doc.SelectNodes(strParentNode + "/STATUS");
				if (nodelist.Count >0)
				{
					XmlNode prevNode = nodelist.Item( nodelist.Count-1);

					newStatus = InsertElementAfter("STATUS", NewStatus.GetInnerXmlString(), parent, prevNode);
					AddAttribute("value", NewStatus.Value, newStatus);
					parent.InsertBefore(newStatus, prevNode);
				}
				else
				{
					newStatus = AddElement("STATUS", NewStatus.GetInnerXmlString(), parent);
					AddAttribute("value", NewStatus.Value, newStatus);
					parent.AppendChild(newStatus);
				}
				
				// As in UpdateStatus, the reserialized document replaces strCmd.
				strCmd = doc.OuterXml;
				
				return;
			}				
			catch(XmlException Xmlexc)
			{
				throw Xmlexc;
			}
		}
	}
}
