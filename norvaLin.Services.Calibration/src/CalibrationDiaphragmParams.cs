/*
 * Holds a serializable diaphragm calibration result: a double quality value and four integer
 * fields, all of which the constructor sets to zero.
 */
using System;

namespace norvaLin.Services.Calibration
{
	/// <summary>
	/// Calibration diaphragm parameters.
	/// </summary>
	[Serializable]
	public class CalibrationDiaphragmParams
	{
		public double Quality;
		public int Sx;
		public int Sy;
		public int Swx;
		public int Swy;

		public CalibrationDiaphragmParams()
		{
			Quality = 0;
			Sx = 0;
			Sy = 0;
			Swx = 0;
			Swy = 0;
		}
	}
}
