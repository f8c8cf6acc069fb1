namespace HiLib.Calibration
{
	/// <summary>
	/// The distortion calibration's result for one image.
	/// </summary>
	public class DistorsionQuality_NET
	{
		public int iDubiousMatches;

		public int iMatchedPoints;

		public float fMeanDeviation;

		public float fMaxDeviation;

		public DistorsionQuality_NET()
		{
		}
	}
}
