/*
 * Serializable description of one image with a data file name, X and Y sizes, an index and a GUID
 * string as its UID. GetXmlString turns its public properties into XML with XmlSerializer.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace norvaLin.Services.Reconstruction.CBReco
{
	[Serializable]
	public class TaskImage : ITaskImage
	{
		#region Members	

		private string m_DataFilename;
		private uint	m_SizeX;
		private uint	m_SizeY;
		private int		m_Index;
		private string	m_UID;

		public string GetXmlString()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(TaskImage));
			StringWriter writer = new StringWriter();

			serializer.Serialize(writer, this);

			writer.Close();

			return writer.ToString();
		}

		#endregion

		#region Properties

		public string UID{ set{ m_UID=value; } get{ return m_UID;}}
		public string DataFilename{ set{ m_DataFilename=value; } get{ return m_DataFilename;}}
		public uint SizeX{ set{ m_SizeX=value; } get{ return m_SizeX;}}
		public uint SizeY{ set{ m_SizeY=value; } get{ return m_SizeY;}}
		public int Index { set{ m_Index=value; } get{ return m_Index;}}

		#endregion

		public TaskImage()
		{
			// Each new instance gets a fresh UID. XmlSerializer runs this constructor first and
			// then the UID setter, so a deserialized copy keeps the UID from its XML.
			m_UID = System.Guid.NewGuid().ToString();
			m_SizeX = 0;
			m_SizeY = 0;
			m_Index = 0;
			m_DataFilename = string.Empty;
		}

		public TaskImage(string filename, uint sizeX, uint sizeY, int index)
		{
			m_UID = System.Guid.NewGuid().ToString();
			m_SizeX = sizeX;
			m_SizeY = sizeY;
			m_Index = index;
			m_DataFilename = filename;
		}
	}
}
