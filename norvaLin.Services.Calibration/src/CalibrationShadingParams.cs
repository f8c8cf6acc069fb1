using System;

namespace norvaLin.Services.Calibration
{
	/// <summary>
	/// Calibration shading parameters.
	/// </summary>
	[Serializable]
	public class CalibrationShadingParams
	{
		private string m_ShadingMatrixFilename;
		private string m_BlemishMapFilename;
		private float m_LowerThreshold;
		private float m_BorderDetectionThreshold;
		private ushort m_CorrectionCutoff;
		private	int m_IgnoreImages;
		private	bool m_bSaveCorrectedImages;

		private uint m_uBlemishBorderMinDist;
		private float m_fBlemishContrastThreshold;
		private float m_fBlemishLocalContrastThreshold;
		private float m_fBlemishVarianceThreshold;
		private float m_fBlemishLocalVarianceThreshold;
		private uint m_uBlemishVarianceExtend;
		private bool m_bBlemishGenerateReport;
		private uint m_uBlemishMaxNrOfBlemishPixels;
		private uint m_uBlemishMaxNrOfBlemishClusters;
		private uint m_uBlemishMaxClusterSize;

		/// <summary>
		/// These three hold findings, not inputs; the constructor sets them to -1 so "not yet run"
		/// differs from "ran and found zero".
		/// </summary>
		private int m_iBlemishNrOfBlemishPixelsFound;
		private int m_iBlemishNrOfBlemishClustersFound;
		private int m_iBlemishBiggestClusterSizeInPixelFound;

		/// <summary>
		/// Per-image or per-channel statistics filled by the shading run; null until then.
		/// </summary>
		private float[] m_MeanValue;
		private float[] m_Variance;
		private float m_quality;

		/// <summary>
		/// When determining the shading correction matrix, ignore pixels with values above this value.
		/// </summary>
		public ushort CorrectionCutoff
		{
			get{return m_CorrectionCutoff;}
			set{m_CorrectionCutoff=value;}
		}

		/// <summary>
		/// How many starting images to ignore when averaging images to determine shading correction.
		/// Typically required because images are still very bright at first (electronics instrumentation sends out "bleached" light which is initially much brighter).
		/// </summary>
		public int IgnoreImages
		{
			get{return m_IgnoreImages;}
			set{m_IgnoreImages=value;}
		}

		/// <summary>
		/// Whether to save copies of corrected averaged images for visual inspection
		/// </summary>
		public bool SaveCorrectedImages
		{
			get{return m_bSaveCorrectedImages;}
			set{m_bSaveCorrectedImages=value;}
		}

		/// <summary>
		/// Result value; the constructor leaves it at zero.
		/// </summary>
		public float Quality
		{
			get{return m_quality;}
			set{m_quality=value;}
		}

		/// <summary>
		/// Filename (without path) of light source shading matrix in siOCT library dir. Will be overwritten if file exists.
		/// Should have extsension ".shading"
		/// </summary>
		public string ShadingMatrixFilename
		{
			get{return m_ShadingMatrixFilename;}
			set{m_ShadingMatrixFilename=value;}
		}

		/// <summary>
		/// Filename (without path) of blemish map in siOCT library dir. Will be overwritten if file exists.
		/// Should have extsension ".blemish"
		/// </summary>
		public string BlemishMapFilename
		{
			get{return m_BlemishMapFilename;}
			set{m_BlemishMapFilename=value;}
		}

		/// <summary>
		/// Value above which to not normalize the shading matrix. Typically set above minimum dark level.
		/// </summary>
		public float LowerThreshold
		{
			get{return m_LowerThreshold;}
			set{m_LowerThreshold=value;}
		}

		/// <summary>
		/// Pixels detected as reaching over null light image border require a higher value than this threshold when processing a regular image.
		/// </summary>
		public float BorderDetectionThreshold
		{
			get{return m_BorderDetectionThreshold;}
			set{m_BorderDetectionThreshold=value;}
		}

		public float[] MeanValue
		{
			get{return m_MeanValue;}
			set{m_MeanValue = value;}
		}

		public float[] Variance
		{
			get{return m_Variance;}
			set{m_Variance = value;}
		}

		/// <summary>
		/// Blemishes that are this number of pixels away from the border are also checked.
		/// </summary>
		public uint BlemishBorderMinDist
		{
			get { return m_uBlemishBorderMinDist; }
			set { m_uBlemishBorderMinDist = value; }
		}

		/// <summary>
		/// A pixel's surrounding must have at least this contrast for the pixel to be flagged as a blemish.
		/// </summary>
		public float BlemishContrastThreshold
		{
			get { return m_fBlemishContrastThreshold; }
			set { m_fBlemishContrastThreshold = value; }
		}

		/// <summary>
		/// A pixel must also have a minimum local contrast to it's own surrounding.
		/// </summary>
		public float BlemishLocalContrastThreshold
		{
			get { return m_fBlemishLocalContrastThreshold; }
			set { m_fBlemishLocalContrastThreshold = value; }
		}

		/// <summary>
		/// Pixel must have at least this brightness (counts) to its surrounding pixels.
		/// </summary>
		public float BlemishVarianceThreshold
		{
			get { return m_fBlemishVarianceThreshold; }
			set { m_fBlemishVarianceThreshold = value; }
		}

		/// <summary>
		/// Pixel must have at least this local brightness (counts) to its direct neighboring pixels.
		/// Notably higher than non local variance!
		/// </summary>
		public float BlemishLocalVarianceThreshold
		{
			get { return m_fBlemishLocalVarianceThreshold; }
			set { m_fBlemishLocalVarianceThreshold = value; }
		}

		/// <summary>
		/// Default zero.
		/// </summary>
		public uint BlemishVarianceExtend
		{
			get { return m_uBlemishVarianceExtend; }
			set { m_uBlemishVarianceExtend = value; }
		}

		/// <summary>
		/// Whether to save an additional file with information for each potential and actual blemish pixel.
		/// </summary>
		public bool BlemishGenerateReport
		{
			get { return m_bBlemishGenerateReport; }
			set { m_bBlemishGenerateReport = value; }
		}

		/// <summary>
		/// Stop if more than this number of blemish pixels is found (these will be saved to the report file).
		/// </summary>
		public uint BlemishMaxNrOfBlemishPixels
		{
			get { return m_uBlemishMaxNrOfBlemishPixels; }
			set { m_uBlemishMaxNrOfBlemishPixels = value; }
		}

		/// <summary>
		/// Stop when more than this number of blemish clusters are found (to avoid running into an endless loop bug).
		/// </summary>
		public uint BlemishMaxNrOfBlemishClusters
		{
			get { return m_uBlemishMaxNrOfBlemishClusters; }
			set { m_uBlemishMaxNrOfBlemishClusters = value; }
		}

		/// <summary>
		/// Stop when a cluster has more than this number of blemish pixels (to avoid running into an endless loop bug).
		/// </summary>
		public uint BlemishMaxClusterSize
		{
			get { return m_uBlemishMaxClusterSize; }
			set { m_uBlemishMaxClusterSize = value; }
		}


		/// <summary>
		/// Remains -1 until detection has run; compare against BlemishMaxNrOfBlemishPixels to see
		/// whether the limit stopped the search.
		/// </summary>
		public int BlemishNrOfBlemishPixelsFound
		{
			get { return m_iBlemishNrOfBlemishPixelsFound; }
			set { m_iBlemishNrOfBlemishPixelsFound = value; }
		}

		public int BlemishNrOfBlemishClustersFound
		{
			get { return m_iBlemishNrOfBlemishClustersFound; }
			set { m_iBlemishNrOfBlemishClustersFound = value; }
		}

		/// <summary>
		/// Remains -1 until detection has run; compare against BlemishMaxClusterSize.
		/// </summary>
		public int BlemishBiggestClusterSizeInPixelFound
		{
			get { return m_iBlemishBiggestClusterSizeInPixelFound; }
			set { m_iBlemishBiggestClusterSizeInPixelFound = value; }
		}



		public CalibrationShadingParams()
		{

			// Defaults for blemish detection. Contrast thresholds are ratios, so 1.1 means a 10%
			// difference and 1.025 a 2.5% difference; the variance thresholds are in counts, with
			// the broader 20 above the local 2.
			m_uBlemishBorderMinDist = 10;
			m_fBlemishContrastThreshold = 1.1f;
			m_fBlemishLocalContrastThreshold = 1.025f;
			m_fBlemishVarianceThreshold = 20.0f;
			m_fBlemishLocalVarianceThreshold = 2.0f;
			m_uBlemishVarianceExtend = 0;
			m_bBlemishGenerateReport = false;
			// Search limits: at most 500 pixels, 40 clusters and 50 pixels per cluster before
			// detection stops.
			m_uBlemishMaxNrOfBlemishPixels = 500;
			m_uBlemishMaxNrOfBlemishClusters = 40;
			m_uBlemishMaxClusterSize = 50;

			// Sentinel -1 marks that no detection result has been written yet.
			m_iBlemishNrOfBlemishPixelsFound = -1;
			m_iBlemishNrOfBlemishClustersFound = -1;
			m_iBlemishBiggestClusterSizeInPixelFound = -1;

			// LowerThreshold 0.3 and BorderDetectionThreshold 1.05 (5% above the border level) are
			// ratios, not counts.
			LowerThreshold=0.3f;
			BorderDetectionThreshold=1.05f;
			// 4095 is the largest 12-bit value, so by default only pixels at full 12-bit scale are
			// cut off.
			CorrectionCutoff=4095;
			// The first three images are dropped from the average by default; a value of zero
			// keeps all images.
			IgnoreImages=3;
			SaveCorrectedImages=false;
		}

	}
}
