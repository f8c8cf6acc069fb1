/*
 * Observer that passes each log string to the log writer set through Writer; WriteLog throws
 * NullReferenceException if Writer was never set.
 */
using System;

namespace norvaLin.Services.Reconstruction.CBReco
{
	[Serializable]
	public class CBRecoObserver : ICBRecoObserver
	{
		public CBRecoObserver()
		{
		}

		private ICBRecoLogWriter m_Writer;
		
		public ICBRecoLogWriter Writer
		{
			get { return m_Writer;}
			set { m_Writer=value; }
		}

		public void WriteLog(string log)
		{
			m_Writer.Write(log);
		}
	}
}
