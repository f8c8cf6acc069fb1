using System;
using System.Xml.Serialization;

namespace norvaLin.Services.Calibration
{
	/// <summary>
	/// Calibration geometric parameters.
	/// </summary>
	[Serializable]
	public class CalibrationGeometricParams
	{
		/// <summary>
		/// Backing fields let XML serialization round-trip through the public properties.
		/// </summary>
		private double m_quality;
		public uint Flags;
		private bool m_flipImage;
		private double m_correctionAngleZ;

		/// <summary>
		/// Not set by the constructor, so it stays null until assigned.
		/// </summary>
		private string m_GeometricParamFilename;
		private int m_NumInvalidMatrices;
		private int m_NumUnknownMatrices;
		private int m_NumValidMatrices;
		/// <summary>
		/// Left null by the constructor; callers must handle a missing array until a result is
		/// stored.
		/// </summary>
		private double[] m_QualityFactors;

		/// <summary>
		/// Overall quality of computed matrix.
		/// </summary>
		public double Quality
		{
			get { return m_quality; }
			set { m_quality = value; }
		}

		/// <summary>
		/// Whether to flip the image.
		/// </summary>
		public bool FlipImage
		{
			get { return m_flipImage; }
			set { m_flipImage = value; }
		}

		/// <summary>
		/// Angle to correct image turn.
		/// </summary>
		public double CorrectionAngleZ
		{
			get { return m_correctionAngleZ; }
			set { m_correctionAngleZ = value; }
		}

		/// <summary>
		/// File name of geometric params in library.
		/// </summary>
		public string GeometricParamFilename
		{
			get { return m_GeometricParamFilename; }
			set { m_GeometricParamFilename = value; }
		}

		/// <summary>
		/// Number of invalid calibration matrices
		/// </summary>
		public int NumInvalidMatrices
		{
			get { return m_NumInvalidMatrices; }
			set { m_NumInvalidMatrices = value; }
		}

		/// <summary>
		/// Together with the valid and invalid counts, this gives the number of matrices evaluated.
		/// </summary>
		public int NumUnknownMatrices
		{
			get { return m_NumUnknownMatrices; }
			set { m_NumUnknownMatrices = value; }
		}

		public int NumValidMatrices
		{
			get { return m_NumValidMatrices; }
			set { m_NumValidMatrices = value; }
		}

		public double[] QualityFactors
		{
			get { return m_QualityFactors; }
			set { m_QualityFactors = value; }
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public CalibrationGeometricParams()
		{
			Quality = 0;
			// Flipping is on by default, so a caller that wants an unflipped image must clear it
			// explicitly.
			FlipImage = true;
			CorrectionAngleZ = 0;
			// Flags defaults to 7, the lowest three bits set.
			Flags = 7;
		}
	}
}
