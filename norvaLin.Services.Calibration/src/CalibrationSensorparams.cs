/*
 * Holds a serializable sensor calibration result: a quality value and four integer deltas (turn
 * unit offset, circulation offset, DX, DY), each set to zero by the constructor.
 */
using System;
using System.Xml.Serialization;

namespace norvaLin.Services.Calibration
{
	/// <summary>
	/// Calibration sensor parameters.
	/// </summary>
	[Serializable]
	public class CalibrationSensorParams
	{
		public double Quality;
		public int DeltaTurnUnitOffset;
		public int DeltaCirculationOffset;
		public int DeltaDX;
		public int DeltaDY;

		/// <summary>
		/// Constructor.
		/// </summary>
		public CalibrationSensorParams()
		{
			Quality = 0;
			DeltaTurnUnitOffset = 0;
			DeltaCirculationOffset = 0;
			DeltaDX = 0;
			DeltaDY = 0;
		}
	}
}
