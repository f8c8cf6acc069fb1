/*
 * Holds a serializable shading calibration result: a quality value and a DiaphragmCut5x5 setting.
 */
using System;

namespace norvaLin.Services.Calibration
{
	/// <summary>
	/// Calibration shading parameters.
	/// </summary>
	[Serializable]
	public class CalibrationShading2Params
	{
		public double Quality;
		public int DiaphragmCut5x5;

		public CalibrationShading2Params()
		{
			Quality = 0;
			// The default is computed at compile time as 410 - 15 = 395.
			DiaphragmCut5x5 =410-15;
		}
	}
}
