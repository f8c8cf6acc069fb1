/*
 * Per-image mean and variance reported by shading correction, starting at zero.
 */
namespace HiLib.Calibration
{
	public class ShadingQuality_NET
	{
		public float fMean;

		public float fVariance;

		public ShadingQuality_NET()
		{


			fMean = 0.0f;
			fVariance = 0.0f;
		} // New 

	} // ShadingQuality_NET

} // HiLib.Calibration
