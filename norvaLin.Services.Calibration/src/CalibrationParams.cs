using System;
using System.Xml.Serialization;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Calibration
{
	/// <summary>
	/// Parameters of a calibration task.
	/// </summary>
	[Serializable]
	public class CalibrationParams:TaskParams
	{
		/// <summary>
		/// Construtor.
		/// </summary>
		public CalibrationParams()
		{
		}
	}
}
