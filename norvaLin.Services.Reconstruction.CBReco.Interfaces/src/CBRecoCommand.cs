/*
 * Holds one command as three strings (Name, Parameters and Status) and moves it to and from XML
 * with XmlSerializer. Save writes the command as indented UTF-8 XML to a file. GetXmlString gives
 * the same document as a string, and FromXml rebuilds a command from such a string.
 * GetInfoXmlString and GetInfoTable pass a Hashtable of strings through XML by flattening it into
 * an ArrayList of alternating keys and values, so text made by one is meant for the other.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace norvaLin.Services.Reconstruction.CBReco
{
	[Serializable]
	public class CBRecoCommand
	{
		public const int commandSize = 8;

		private string m_Name;
		private string m_Parameters;
		private string m_Status;

		public CBRecoCommand()
		{
		}

		#region Properties

		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; }
		}

		public string Parameters
		{
			get { return m_Parameters; }
			set { m_Parameters = value; }
		}

		public string Status
		{
			get 
			{ 
				return m_Status; 
			}
			set 
			{ 
				m_Status = value; 
			}
		}

		#endregion

		#region Save and Load

		/// <summary>
		/// FileMode.Create replaces any existing file, and FileShare.Read lets other readers open
		/// the file while it is being written.
		/// </summary>
		public void Save(string filename)
		{
			FileStream  stream = null; 
			XmlTextWriter writer = null;

			try
			{
				stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
				writer = new XmlTextWriter(stream, System.Text.Encoding.UTF8);

				XmlSerializer serializer = new XmlSerializer(typeof(CBRecoCommand));
				
				writer.Formatting = System.Xml.Formatting.Indented;

				serializer.Serialize(writer, this);
			}
			finally 
			{
				// The writer is closed before the stream so that its buffered XML is flushed into
				// the file first.
				if (writer != null) writer.Close();
				if (stream != null) stream.Close();
			}
		}		

		#endregion

		#region Utility Methods

		public static CBRecoCommand FromXml(string command)
		{
			CBRecoCommand commandContainer = null;

			using (StringReader stream = new StringReader(command))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(CBRecoCommand));
				commandContainer = (CBRecoCommand)serializer.Deserialize(stream);
			}
			
			return commandContainer;
		}

		public string GetXmlString()
		{
			StringWriter writer = null;

			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(CBRecoCommand));
				writer = new StringWriter();

				serializer.Serialize(writer, this);
				// StringWriter keeps its text after Close, so ToString below still returns the
				// XML.
				writer.Close();

				return writer.ToString(); 
			}
			finally
			{
				if (writer != null) writer.Close();
			}
		}

		/// <summary>
		/// The Keys and Values of one Hashtable enumerate in matching order, so each pair stays
		/// together. A key or value that is not a string throws InvalidCastException. Example:
		/// {Host: a} becomes the list [Host, a].
		/// </summary>
		public static string GetInfoXmlString(Hashtable info)
		{
			ArrayList infoList = new ArrayList();
			
			IEnumerator keyenum, valenum;

			keyenum = info.Keys.GetEnumerator();
			valenum = info.Values.GetEnumerator();

			// collect keys and values for the Xml
			while (keyenum.MoveNext())
			{
				valenum.MoveNext();

				infoList.Add((string)keyenum.Current);
				infoList.Add((string)valenum.Current);
			}

			StringWriter writer = null;

			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(ArrayList));
				writer = new StringWriter();

				serializer.Serialize(writer, infoList);
				writer.Close();

				return writer.ToString(); 
			}
			finally
			{
				if (writer != null) writer.Close();
			}
		}

		public static Hashtable GetInfoTable(string infoXml)
		{
			using (StringReader stream = new StringReader(infoXml))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(ArrayList));
				ArrayList infoList = (ArrayList)serializer.Deserialize(stream);

				Hashtable infoTable = new Hashtable();
				
				IEnumerator infioListEnum = infoList.GetEnumerator();

				// Items are read two at a time, key then value. An odd count makes the second
				// Current throw InvalidOperationException, and a repeated key makes Add throw
				// ArgumentException.
				while (infioListEnum.MoveNext())
				{
					string key = (string)infioListEnum.Current;
					
					infioListEnum.MoveNext();

					string val = (string)infioListEnum.Current;

					infoTable.Add(key, val);
				}

				return infoTable;
			}
		}

		#endregion
	}
}
