namespace norvaLin.Services.Service.QualityCheck
{
   using System;
   using System.Drawing;

   /// <summary>
   /// Parameter structure for final result of Quality check for workpiece
   /// </summary>
   public class QualityCheck3DWPParams
   {
      #region Attributes

      private QualityCheckType m_type;

      /// <summary>
      /// Used for both MeanCentral and DeviationCentral, measured on the centre slice. All
      /// rectangles are in pixel coordinates of the slice.
      /// </summary>
      private Rectangle m_ROI40;

      /// <summary>
      /// The mean of this ROI is taken as the 0 HU point of the HU scale.
      /// </summary>
      private Rectangle m_ROI10_Center;

      private QualityParam m_ROI40_Mean;

      private ROIResultParam m_ROI40_Variance;

      private ROIResultParam m_ROI10Param_Center;

      /// <summary>
      /// Measured on the average of SlicePosition and the slices 2 above and 2 below, not on a
      /// single slice.
      /// </summary>
      private Rectangle m_ROIButtom_0;

      /// <summary>
      /// The mean of this ROI is taken as the -1000 HU point of the HU scale.
      /// </summary>
      private Rectangle m_ROIButtom_90;

      private Rectangle m_ROIButtom_270;

      private ROIResultParam m_ROIButtomParam_0;

      private ROIResultParam m_ROIButtomParam_90;

      private ROIResultParam m_ROIButtomParam_270;

      /// <summary>
      /// Compared with the approximate HU of the 0° ROI. Diff_Aluminium holds the absolute
      /// difference.
      /// </summary>
      private Int32 m_HU_Aluminium;

      /// <summary>
      /// Compared with the approximate HU of the 270° ROI through Diff_PTFE.
      /// </summary>
      private Int32 m_HU_PTFE;

      private QualityParam m_Diff_Aluminium;

      private QualityParam m_Diff_PTFE;

      /// <summary>
      /// The plugin also reads slices at this position plus and minus 2, and the centre slice is
      /// moved when it equals this value.
      /// </summary>
      private int m_SlicePosition;

      /// <summary>
      /// Set to SlicePosition after each processed image, so it is only filled once at least one
      /// image has been processed.
      /// </summary>
      private int m_OutSlicePosition;

      /// <summary>
      /// Taken from the slicer's VoxelSizeX.
      /// </summary>
      private double m_SliceResolution;
      #endregion
      
      #region Methods

      public QualityCheckType Type
      {
         get { return this.m_type; }
         set { this.m_type = value; }
      }

      /// <summary>
      /// ROI for noise calculation (Ideal position at Center of Image)
      /// </summary>
      public Rectangle NOISE_ROI40
      {
         get { return this.m_ROI40; }
         set { this.m_ROI40 = value; }
      }

      /// <summary>
      /// ROI for Center Mean calculation in HU (Ideal position at Center of Image)
      /// </summary>
      public Rectangle ROI10_Center
      {
         get { return this.m_ROI10_Center; }
         set { this.m_ROI10_Center = value; }
      }

      /// <summary>
      /// Parameter for Image Central Mean in Grayvalue
      /// </summary>
      public QualityParam MeanCentral
      {
         get { return this.m_ROI40_Mean; }
         set { this.m_ROI40_Mean = value; }
      }

      /// <summary>
      /// Parameter for Image Variance in Center of Image
      /// </summary>
      public ROIResultParam DeviationCentral
      {
         get { return this.m_ROI40_Variance; }
         set { this.m_ROI40_Variance = value; }
      }
      
      /// <summary>
      /// Parameter for ROI @ Center of Image (calculation for Approximated HU Values)
      /// </summary>
      public ROIResultParam ROI10Param_Center
      {
         get { return this.m_ROI10Param_Center; }
         set { this.m_ROI10Param_Center = value; }
      }
      
      /// <summary>
      /// ROI @ Angle 0° ( Aluminium)
      /// </summary>
      public Rectangle ROIButtom_0
      {
         get { return this.m_ROIButtom_0; }
         set { this.m_ROIButtom_0 = value; }
      }

      /// <summary>
      /// ROI @ Angle 90°
      /// </summary>
      public Rectangle ROIButtom_90
      {
         get { return this.m_ROIButtom_90; }
         set { this.m_ROIButtom_90 = value; }
      }

      /// <summary>
      /// ROI @ Angle 270° ( PTFE)
      /// </summary>
      public Rectangle ROIButtom_270
      {
         get { return this.m_ROIButtom_270; }
         set { this.m_ROIButtom_270 = value; }
      }

      /// <summary>
      /// Parameter for ROI @ Angle 0° ( Aluminium )
      /// </summary>
      public ROIResultParam ROIButtomParam_0
      {
         get { return this.m_ROIButtomParam_0; }
         set { this.m_ROIButtomParam_0 = value; }
      }

      /// <summary>
      /// Parameter for ROI @ Angle 90°
      /// </summary>
      public ROIResultParam ROIButtomParam_90
      {
         get { return this.m_ROIButtomParam_90; }
         set { this.m_ROIButtomParam_90 = value; }
      }

      /// <summary>
      /// Parameter for ROI @ Angle 270° ( PTFE )
      /// </summary>
      public ROIResultParam ROIButtomParam_270
      {
         get { return this.m_ROIButtomParam_270; }
         set { this.m_ROIButtomParam_270 = value; }
      }

      /// <summary>
      /// Hu-Value for Aluminium
      /// </summary>
      public Int32 HU_Aluminium
      {
         get { return this.m_HU_Aluminium; }
         set { this.m_HU_Aluminium = value; }
      }

      /// <summary>
      /// HU-Value for PTFE
      /// </summary>
      public Int32 HU_PTFE
      {
         get { return this.m_HU_PTFE; }
         set { this.m_HU_PTFE = value; }
      }

      /// <summary>
      /// Diff of Aluminium to calculated value
      /// </summary>
      public QualityParam Diff_Aluminium
      {
         get { return this.m_Diff_Aluminium; }
         set { this.m_Diff_Aluminium = value; }
      }

      /// <summary>
      /// Diff of PTFE to calculated value
      /// </summary>
      public QualityParam Diff_PTFE
      {
         get { return this.m_Diff_PTFE; }
         set { this.m_Diff_PTFE = value; }
      }

      /// <summary>
      /// Slice position for calculation
      /// </summary>
      public int SlicePosition
      {
         get { return this.m_SlicePosition; }
         set { this.m_SlicePosition = value; }
      }

      /// <summary>
      /// Slice position for calculation
      /// </summary>
      public int OutSlicePosition
      {
         get { return this.m_OutSlicePosition; }
         set { this.m_OutSlicePosition = value; }
      }

      /// <summary>
      /// Resolution of slice
      /// </summary>
      public double SliceResolution
      {
         get { return this.m_SliceResolution; }
         set { this.m_SliceResolution = value; }
      }

      #endregion
   }

   /// <summary>
   /// ROI-Result Params contain all over informations AVG, UpperLimit LowerLimit
   /// </summary>
   public class ROIResultParam : QualityParam
   {
      #region Attributes

      /// <summary>
      /// Stays 0 until FinalProcessing runs, and is 0 when the water and air gray values do not
      /// give a valid scale.
      /// </summary>
      private double m_approximateHUValue;

      /// <summary>
      /// Computed as Reference plus UpperLimit percent, rounded half up.
      /// </summary>
      private Int32 m_UpperValue;

      /// <summary>
      /// Computed as Reference minus LowerLimit percent, rounded half up. Passed requires
      /// LowerValue &lt;= Result &lt;= UpperValue.
      /// </summary>
      private Int32 m_LowerValue;

      #endregion

      #region Methods

      /// <summary>
      /// constructor
      /// </summary>
      public ROIResultParam()
      {
         this.Result = 0;
         this.m_approximateHUValue = 0;
      }
      
      /// <summary>
      /// Approximated HU Value
      /// </summary>
      public double ApproximateHUValue
      {
         get { return this.m_approximateHUValue; }
         set { this.m_approximateHUValue = value; }
      }

      /// <summary>
      /// Uppervalue
      /// </summary>
      public Int32 UpperValue
      {
         get { return this.m_UpperValue; }
         set { this.m_UpperValue = value; }
      }

      /// <summary>
      /// Lowerval 
      /// </summary>
      public Int32 LowerValue
      {
         get { return this.m_LowerValue; }
         set { this.m_LowerValue = value; }
      }

      #endregion
   }
}
