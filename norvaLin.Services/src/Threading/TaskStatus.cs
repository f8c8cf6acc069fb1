/*
 * Serializable status record of one task: name, state, progress with its description and processed
 * image count, error, result text and a nested list of sub-task statuses. Init returns the
 * progress fields to their start values but keeps Name, Result and SubTaskStatus.
 */
using System;
using System.Collections;

namespace norvaLin.Services.Threading
{
    [System.Serializable]
    public class TaskStatus : ITaskStatus
    {
        private string   m_Name;
        private TaskState m_State;
        private UInt32 m_Progress;
        private String m_ProgressDescription;
        private UInt32 m_ProcessedImageNumber;
        private TaskError m_Error = null;
        private String m_Result;
        private ArrayList m_SubTaskStatus = new ArrayList();

        public TaskStatus()
        {
            m_Name = "Undefined";
            Init();
        }

        public TaskStatus (String name)
        {
            m_Name = name;
            Init();
        }

        public void Init()
        {
            m_State = TaskState.NotInitialized;
            m_Progress = 0;
            m_ProcessedImageNumber = 0;
            m_Error = null;
            m_ProgressDescription = "TAG_RECO_PROCESSING";
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public TaskState State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        public TaskError Error
        {
            get { return m_Error; }
            set { m_Error = value; }
        }

        public UInt32 Progress
        {
            get { return m_Progress; }
            set { m_Progress = value; }
        }

        public String ProgressDescription
        {
            get { return m_ProgressDescription; }
            set { m_ProgressDescription = value; }
        }

        public UInt32 ProcessedImageNumber
        {
            get { return m_ProcessedImageNumber; }
            set { m_ProcessedImageNumber = value; }
        }

        public String Result 
        {
            get { return m_Result; }
            set { m_Result = value; }
        }

        /// <summary>
        /// Tells XmlSerializer that the untyped ArrayList holds TaskStatus items, written directly
        /// inside the parent element without a wrapping element, so nested statuses can be
        /// serialized.
        /// </summary>
        [System.Xml.Serialization.XmlElement(Type = typeof(TaskStatus))]
        public ArrayList SubTaskStatus
        {
            get { return m_SubTaskStatus; }
            set { m_SubTaskStatus = value; }
        }
    }
}
