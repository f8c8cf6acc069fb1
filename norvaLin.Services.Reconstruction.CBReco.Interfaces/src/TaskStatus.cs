/*
 * Defines the task states and a serializable status report that XmlSerializer turns into text and
 * back. A status holds a name, state, progress, processed image count, optional error and result,
 * and a list of child statuses, so one report can describe a tree of sub-tasks. FromXml reads the
 * text that GetXmlString writes.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace norvaLin.Services.Reconstruction.CBReco
{
	/// <summary>
	/// Each main state is a distinct power of two from 1 to 2048. The c-prefixed names reuse those
	/// values, so cReady equals Initialized (4) and a check by value cannot tell them apart.
	/// </summary>
	[Serializable]
	public enum TaskState : int {NotInitialized = 1, Initializing = 2, Initialized = 4, Starting = 8, Started = 16, Finished = 32, Stopped = 64, Releasing = 128, Released = 256,
		Created = 512, Ended = 1024, Failed = 2048,
		// The names the client (CBRecoCtrl) compares with, for the states the server writes.
		cIdle = Created, cReady = Initialized, cRunning = Started, cCompleted = Ended, cStopped = Stopped, cReleasing = Releasing, cReleased = Released}

	[Serializable]
	public class TaskStatus : ITaskStatus
	{
		#region Members

		private string		m_Name;
		private TaskState	m_State;
		private uint		m_Progress;
		private string		m_ProgressDescription;
		private uint		m_ProcessedImageNumber;
		private TaskError	m_Error;
		private ArrayList	m_SubTaskStatus;
		private string		m_Result;

		#endregion

		public TaskStatus()
		{
			// ProgressDescription and Result start as null.
			m_Name				= "Undefined";
			m_State				= TaskState.NotInitialized;
			m_Progress			= 0;
			m_ProcessedImageNumber = 0;
			m_Error				= null;

			m_SubTaskStatus = new ArrayList();
		}

		#region Properties

		public string	Name { set{ m_Name=value; } get{ return m_Name;}}
		public TaskState State { set{m_State=value;} get{ return m_State;}}
		public TaskError Error { set {m_Error = value;} get { return m_Error; }}
		public uint		Progress { set{ m_Progress=value; } get{return m_Progress;}}
		public string ProgressDescription { set { m_ProgressDescription = value; } get { return m_ProgressDescription; } }
		public uint		ProcessedImageNumber { set{ m_ProcessedImageNumber=value;} get {return m_ProcessedImageNumber;}}
		
		public string Result
		{
			get
			{
				return m_Result;
			}
			set
			{
				m_Result = value;
			}
		}

		/// <summary>
		/// This tells XmlSerializer that the list items are TaskStatus and writes each one as a
		/// SubTaskStatus element directly inside the parent, so nested statuses survive a round
		/// trip.
		/// </summary>
		[XmlElement(Type=typeof(TaskStatus))]
		public ArrayList SubTaskStatus
		{
			get
			{
				return m_SubTaskStatus;
			}

			set
			{
				m_SubTaskStatus = value;
			}
		}

		#endregion

		#region Utility Methods

		public static TaskStatus FromXml(string command)
		{
			TaskStatus status = null;

			using (StringReader stream = new StringReader(command))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(TaskStatus));
				status = (TaskStatus)serializer.Deserialize(stream);
			}

			return status;
		}

		public string GetXmlString()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(TaskStatus));
			StringWriter writer = new StringWriter();

			serializer.Serialize(writer, this);

			writer.Close();

			return writer.ToString();
		}

		#endregion
	}
}
