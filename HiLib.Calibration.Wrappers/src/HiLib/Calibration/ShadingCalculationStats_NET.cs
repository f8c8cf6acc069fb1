/*
 * Holds the figures a shading calibration reports when it finishes: the two blemish variance
 * thresholds, the average variance, and the blemish, cluster and largest-cluster counts, all
 * starting at zero.
 */
namespace HiLib.Calibration
{
	public class ShadingCalculationStats_NET
	{
		public float fAbsoluteVarianceThreshold;
		public float fAbsoluteLocalVarianceThreshold;
		public float fAverageVariance;
		public uint uBlemishCount;
		public uint uClusterCount;
		public uint uMaxClusterSize;

		public ShadingCalculationStats_NET()
		{


			this.fAbsoluteVarianceThreshold = 0f;
			this.fAbsoluteLocalVarianceThreshold = 0f;
			this.fAverageVariance = 0f;
			this.uBlemishCount = 0;
			this.uClusterCount = 0;
			this.uMaxClusterSize = 0;
		} // New 

	} // ShadingCalculationStats_NET

} // HiLib.Calibration
