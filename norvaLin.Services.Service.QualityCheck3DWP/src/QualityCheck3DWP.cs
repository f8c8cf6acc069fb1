/*
 * Collects reconstructed input images one at a time, passes them to an FBPLibSlicing instance set
 * up to extract four axial slices, and then computes quality figures from those slices.
 * Initialize(ITaskParams, string) reads both parameter blocks from XML. ProcessImage rebuilds the
 * slicing from the first image's metadata and then counts each image. FinalProcessing measures ROI
 * means, noise and approximate HU values, checks them against tolerance bands, writes XML results
 * and two marked .img files, and returns the result XML. The expected call order is Initialize,
 * ProcessImage for each image, FinalProcessing, then Release.
 */
namespace norvaLin.Services.Service.QualityCheck
{
   using System;
   using System.Drawing;
   using System.Xml;
   using norvaLin.Utilities.Logging;
   using norvaLin.Services.IO;
   using norvaLin.Services.Reconstruction.FBP;
   using norvaLin.Services.Threading;

   /// <summary>
   /// Plugin for output dataset of FBP reconstruction.
   /// </summary>
   public class QualityCheck3DWP : IProcessingPlugin, IGenericPlugin
   {
      #region Attributes

      private const int SLICE_SIZE = 512;

      /// <summary>
      /// Reconstruction parameters parsed from the input XML, then updated from the parent task and
      /// the first image; FinalProcessing saves them back into the custom XML.
      /// </summary>
      private FBPLibParams m_Params;

      /// <summary>
      /// Holds the ROI rectangles, references and limits read from XML; FinalProcessing fills in
      /// the results, bands and pass flags.
      /// </summary>
      private QualityCheck3DWPParams m_QCParams;

      /// <summary>
      /// The full input XML, kept so FinalProcessing can replace its FBPLibParams child and save
      /// the copy.
      /// </summary>
      private string m_xmlParameters;

      /// <summary>
      /// Count of images fed so far; zero triggers re-initialization in ProcessImage, and
      /// FinalProcessing compares it with ImageInCount.
      /// </summary>
      private int m_ProcessedImages;

      /// <summary>
      /// Value for calculating approximated HU-value
      /// </summary>
      private double m_a; 

      /// <summary>
      /// Value for calculating approximated HU-value
      /// </summary>
      private double m_b;

      /// <summary>
      /// Slicing engine, rebuilt by each private Initialize call and set to null by Release.
      /// </summary>
      private FBPLibSlicing m_FBPSlicing;

      private string m_Name = "QualityCheck3DWP";

      private Logger log = new Logger("Service.QualityCheck3DWP");

      /// <summary>
      /// Z index of the slice used for noise and centre mean, set by the private Initialize.
      /// </summary>
      private int m_imgPosMid;
      #endregion
      
      #region Methods

      /// <summary>
      /// Returns the parameter structure (XML serializable).<br />
      /// If no parameters are present, an empty FBPLibParameters structure will be returned and (if needed) saved in m_Params.
      /// </summary>
      /// <returns>Plugin parameters as ITaskParams.</returns>
      public ITaskParams Params
      {
         get
         {
            // Created lazily so callers get a usable object before Initialize has run.
            if (m_Params == null)
            {
               m_Params = new FBPLibParams();
            }

            return m_Params;
         }
      }

      /// <summary>
      /// Name of the algorithm, needed for selection through the Reconstruction-Plugin.
      /// </summary>
      /// <value>Reconstruction plugin name.</value>
      public string Name 
      {
         get { return m_Name; } 
      }

      /// <summary>
      /// Initializes the algorithm using input ITaskParams and xmlParameters.
      /// </summary>
      /// <param name="ParentParams">FBPLibParams derived parameter structure as ITaskParams, assumed/validated to be FBPLibParams.</param>
      /// <param name="parameters">Parameter string in XML format.</param>
      public void Initialize(ITaskParams ParentParams, string parameters)
      {
         // load xml, deserialize to params
         XmlDocument doc = new XmlDocument();
         doc.LoadXml(parameters);

         // Matches FBPLibParams under a Custom element at any depth; exactly one match is
         // required.
         XmlNodeList nodes = doc.DocumentElement.SelectNodes("/descendant-or-self::Custom/FBPLibParams");

         if (nodes.Count != 1)
         {
            throw new TaskException(new TaskError(Name, "There is less or more than one FBPLibParams in input command. ", GetType().FullName));
         }

         m_Params = GenericSerializer<FBPLibParams>.FromXmlString(nodes.Item(0).OuterXml);

         // Parent values are applied after deserializing, and a trailing backslash is appended,
         // e.g. "D:\out" becomes "D:\out\".
         m_Params.InheritFrom(ParentParams);
         m_Params.DestinationPath = m_Params.DestinationPath + "\\";

         nodes = doc.DocumentElement.SelectNodes("/descendant-or-self::CustomPlugin/CustomPluginParams");

         if (nodes.Count != 1)
         {
            throw new TaskException(new TaskError(Name, "CustomPluginParams not found in plugin params.", GetType().FullName));
         }

         // Stored only after both parameter blocks are found.
         this.m_xmlParameters = parameters;

         this.m_QCParams = GenericSerializer<QualityCheck3DWPParams>.FromXmlStringParamsOnly(nodes.Item(0).OuterXml);

         // Builds a first slicing setup; ProcessImage rebuilds it on the first image with
         // image-derived parameters.
         this.Initialize();
      }

      private void Initialize()
      {
         // The mid slice is 256 unless the configured slice is also 256, then it moves to 261 so
         // the noise slice differs from the averaged ones.
         m_imgPosMid = 256;
         if (m_imgPosMid == m_QCParams.SlicePosition)
         {
            m_imgPosMid = m_imgPosMid + 5;
         }
         
         // Null X/Y arrays leave only axial positions in the request.
         int[] numXYZ = null; 
         int[] posXYZ = null; 

         int numBasic = 4;
         // The Z list must match the GetSlice calls in FinalProcessing, e.g. SlicePosition 100
         // gives {256, 100, 102, 98}.
         int[] numZ = new int[numBasic];
         numZ[0] = m_imgPosMid;
         numZ[1] = m_QCParams.SlicePosition;
         numZ[2] = m_QCParams.SlicePosition + 2;
         numZ[3] = m_QCParams.SlicePosition - 2;

         m_FBPSlicing = new FBPLibSlicing();
         m_FBPSlicing.Initialize(m_Params, numXYZ, posXYZ, numZ);

         // Resets the count, so a rebuild on the first image starts counting from zero.
         m_ProcessedImages = 0;
      }

      /// <summary>
      /// Processing function for single image (supplied one at a time)
      /// </summary>
      /// <param name="imageIn">Input image.</param>
      public void ProcessImage(TaskImage imageIn)
      {
         // Parameters that depend on the image, such as its metadata, are only known once an image
         // arrives, so the slicing is rebuilt with them here.
         if (m_ProcessedImages == 0)
         {
            this.m_Params.InheritFromImage(imageIn);
            this.Initialize();
         }

         // Rejects any image beyond ImageInCount before it reaches the slicer.
         if (m_ProcessedImages >= m_Params.ImageInCount)
         {
            throw new TaskException(new TaskError("Quality3DProcessImageImageCountError", "Too many images supplied to ProcessImage", GetType().FullName));
         }

         m_FBPSlicing.ProcessImage(imageIn);

         ++m_ProcessedImages;

         // Copies the configured slice position into the output field after each image.
         this.m_QCParams.OutSlicePosition = m_QCParams.SlicePosition;
      }

      /// <summary>
      /// Destruction of calculation.<br />
      /// MUST be called after processing, as this releases all memory allocated for the reconstruction.
      /// This must happen after a call to FinalProcessing().<br />
      /// If <see cref="Release"/> is called before all input images are processed, an error may occur on destruction of the supressed output.
      /// </summary>
      public void Release()
      {
         // After one call the field is null, so a second Release does nothing.
         if (m_FBPSlicing != null)
         {
            m_FBPSlicing.Release();
         }

         m_FBPSlicing = null;
      }

      /// <summary>
      /// No volume is exposed; always returns null.
      /// </summary>
      public object GetTaskVolume()
      {
         return null;
      }

      #endregion

      /// <summary>
      /// Computes the quality results and writes the result XML, the updated custom XML and two
      /// marked slice images, returning the result XML.
      /// </summary>
      public string FinalProcessing()
      {
         // Set before the early return so even a partial result carries the slice resolution.
         this.m_QCParams.SliceResolution = m_FBPSlicing.Params.VoxelSizeX;

         var folder = QualityFolder.CreateFolder(m_Params);

         // Written before the image count check so an early return still leaves a result file; it
         // is written again after the measurements.
         GenericSerializer<QualityCheck3DWPParams>.SaveXml(this.m_QCParams, System.IO.Path.Combine(folder, "QualityCheck3DWPResult.xml"));


         string xmlOutput = System.IO.Path.Combine(Params.DestinationPath, Params.ScanID + "_custom.xml");
         GenericSerializer<FBPLibParams>.ReplaceChildAndSave(m_Params, m_xmlParameters, xmlOutput);

         // With too few images no slices are computed, and the returned XML holds only the values
         // read from input.
         if (m_ProcessedImages < m_Params.ImageInCount)
         {
            this.log.Warn("Release was called before all images were processed");
            return GenericSerializer<QualityCheck3DWPParams>.GetXmlString(this.m_QCParams);
         }

         this.m_QCParams.SliceResolution = m_FBPSlicing.Params.VoxelSizeX;

         // Slices must be computed before any GetSlice call.
         m_FBPSlicing.ProcessSlices();
         
         TaskImage slice = m_FBPSlicing.GetSlice(m_imgPosMid, FBPLibSlicing.Orientation.Axial);

         // Three slices around SlicePosition are averaged by ImageBinding to form the image for
         // the bottom ROIs.
         TaskImage[] slices = new TaskImage[3];
         slices[0] = m_FBPSlicing.GetSlice(m_QCParams.SlicePosition, FBPLibSlicing.Orientation.Axial);
         slices[1] = m_FBPSlicing.GetSlice(m_QCParams.SlicePosition + 2, FBPLibSlicing.Orientation.Axial);
         slices[2] = m_FBPSlicing.GetSlice(m_QCParams.SlicePosition - 2, FBPLibSlicing.Orientation.Axial);

         // ROI outlines are drawn into this copy, so the slice data itself keeps its values.
         ushort[] markedSlice = new ushort[slice.SizeX * slice.SizeY];
         slice.Data.CopyTo(markedSlice, 0);
         ushort[] boundImages = this.ImageBinding(slices);

         // Any exception is only logged; the result files below are still written with whatever
         // was filled in.
         try
         {
            uint width = slice.SizeX;
            uint height = slice.SizeY;
            // Statistics on the mid slice come before DrawROI, because the outline pixels would
            // otherwise enter the sums.
            double dMean = this.Mean(ref markedSlice, width, height, m_QCParams.NOISE_ROI40);
            double dDeviation = this.StdDeviation(ref markedSlice, width, height, m_QCParams.NOISE_ROI40, dMean);
            m_QCParams.MeanCentral.Result = (float)Math.Round(dMean);
            m_QCParams.DeviationCentral.Result = (float)Math.Round(dDeviation);

            m_QCParams.ROI10Param_Center.Result = (float)Math.Round(this.Mean(ref markedSlice, width, height, m_QCParams.ROI10_Center));

            this.DrawROI(ref markedSlice, width, height, m_QCParams.NOISE_ROI40);
            this.DrawROI(ref markedSlice, width, height, m_QCParams.ROI10_Center);

            // Bottom ROI means come from the averaged image and are measured before their outlines
            // are drawn.
            m_QCParams.ROIButtomParam_0.Result = (float)Math.Round(this.Mean(ref boundImages, width, height, m_QCParams.ROIButtom_0));
            m_QCParams.ROIButtomParam_90.Result = (float)Math.Round(this.Mean(ref boundImages, width, height, m_QCParams.ROIButtom_90));
            m_QCParams.ROIButtomParam_270.Result = (float)Math.Round(this.Mean(ref boundImages, width, height, m_QCParams.ROIButtom_270));

            this.DrawROI(ref boundImages, width, height, m_QCParams.ROIButtom_0);
            this.DrawROI(ref boundImages, width, height, m_QCParams.ROIButtom_90);
            this.DrawROI(ref boundImages, width, height, m_QCParams.ROIButtom_270);

            // Centre mean is used as the water grey value and the 90° mean as air, fixing m_a and
            // m_b for the HU conversions below.
            this.GetScaleParam(m_QCParams.ROI10Param_Center.Result, m_QCParams.ROIButtomParam_90.Result);

            m_QCParams.ROI10Param_Center.ApproximateHUValue = this.GetApproxHUVal(m_QCParams.ROI10Param_Center.Result);
            m_QCParams.ROIButtomParam_0.ApproximateHUValue = this.GetApproxHUVal(m_QCParams.ROIButtomParam_0.Result);
            m_QCParams.ROIButtomParam_90.ApproximateHUValue = this.GetApproxHUVal(m_QCParams.ROIButtomParam_90.Result);
            m_QCParams.ROIButtomParam_270.ApproximateHUValue = this.GetApproxHUVal(m_QCParams.ROIButtomParam_270.Result);

            // Rounded gap between the configured HU of each material and the approximate HU
            // measured in its ROI.
            m_QCParams.Diff_Aluminium.Result = (int)this.GetAbsDifference(this.m_QCParams.HU_Aluminium, m_QCParams.ROIButtomParam_0.ApproximateHUValue);
            m_QCParams.Diff_PTFE.Result = (int)this.GetAbsDifference(this.m_QCParams.HU_PTFE, m_QCParams.ROIButtomParam_270.ApproximateHUValue);

            // Band is reference ± percent limit, e.g. reference 20 with limits 10 gives upper 22
            // and lower 18; the result passes if it lies inside, bounds included.
            m_QCParams.DeviationCentral.UpperValue = GetUpperValue(m_QCParams.DeviationCentral.Reference, m_QCParams.DeviationCentral.UpperLimit);
            m_QCParams.DeviationCentral.LowerValue = GetLowerValue(m_QCParams.DeviationCentral.Reference, m_QCParams.DeviationCentral.LowerLimit);
            m_QCParams.DeviationCentral.Passed = PassedTest(m_QCParams.DeviationCentral.Result, m_QCParams.DeviationCentral.UpperValue, m_QCParams.DeviationCentral.LowerValue);

            m_QCParams.ROI10Param_Center.UpperValue = GetUpperValue(m_QCParams.ROI10Param_Center.Reference, m_QCParams.ROI10Param_Center.UpperLimit);

            m_QCParams.ROI10Param_Center.LowerValue = GetLowerValue(m_QCParams.ROI10Param_Center.Reference, m_QCParams.ROI10Param_Center.LowerLimit);
            m_QCParams.ROI10Param_Center.Passed = PassedTest(m_QCParams.ROI10Param_Center.Result, m_QCParams.ROI10Param_Center.UpperValue, m_QCParams.ROI10Param_Center.LowerValue);

            m_QCParams.ROIButtomParam_0.UpperValue = GetUpperValue(m_QCParams.ROIButtomParam_0.Reference, m_QCParams.ROIButtomParam_0.UpperLimit);
            m_QCParams.ROIButtomParam_0.LowerValue = GetLowerValue(m_QCParams.ROIButtomParam_0.Reference, m_QCParams.ROIButtomParam_0.LowerLimit);
            m_QCParams.ROIButtomParam_0.Passed = PassedTest(m_QCParams.ROIButtomParam_0.Result, m_QCParams.ROIButtomParam_0.UpperValue, m_QCParams.ROIButtomParam_0.LowerValue);

            m_QCParams.ROIButtomParam_90.UpperValue = GetUpperValue(m_QCParams.ROIButtomParam_90.Reference, m_QCParams.ROIButtomParam_90.UpperLimit);
            m_QCParams.ROIButtomParam_90.LowerValue = GetLowerValue(m_QCParams.ROIButtomParam_90.Reference, m_QCParams.ROIButtomParam_90.LowerLimit);
            m_QCParams.ROIButtomParam_90.Passed = PassedTest(m_QCParams.ROIButtomParam_90.Result, m_QCParams.ROIButtomParam_90.UpperValue, m_QCParams.ROIButtomParam_90.LowerValue);

            m_QCParams.ROIButtomParam_270.UpperValue = GetUpperValue(m_QCParams.ROIButtomParam_270.Reference, m_QCParams.ROIButtomParam_270.UpperLimit);
            m_QCParams.ROIButtomParam_270.LowerValue = GetLowerValue(m_QCParams.ROIButtomParam_270.Reference, m_QCParams.ROIButtomParam_270.LowerLimit);
            m_QCParams.ROIButtomParam_270.Passed = PassedTest(m_QCParams.ROIButtomParam_270.Result, m_QCParams.ROIButtomParam_270.UpperValue, m_QCParams.ROIButtomParam_270.LowerValue);
         }
         catch (Exception ex)
         {
            log.Error("Exception in algorithm: " + ex.Message);
         }

         // Overwrites the earlier result file with the measured values.
         GenericSerializer<QualityCheck3DWPParams>.SaveXml(m_QCParams, folder + "\\QualityCheck3DWPResult.xml");
         GenericSerializer<FBPLibParams>.SaveXml(m_FBPSlicing.Params, folder + "\\QualityCheckFBP.xml");

         // The marked mid slice is written with its own size; the averaged image below uses the
         // size of slices[0], which ImageBinding also used.
         var writer = new IMGImageFile(slice.SizeX, slice.SizeY);
         writer.CBTag.NoOfPartImages = 1;
         writer.CBTag.PartImageNo = 1;
         writer.CBTag.strProgramBaseName = "QualityCheck3DWPPlugin";
         writer.Write(folder + "\\QualityCheck3DSlice_WP.img", markedSlice);
         var extWriter = new IMGImageFile(slices[0].SizeX, slices[0].SizeY);
         extWriter.CBTag.NoOfPartImages = 1;
         extWriter.CBTag.PartImageNo = 1;
         extWriter.CBTag.strProgramBaseName = "QualityCheck3DWPPlugin";
         extWriter.Write(folder + "\\QualityCheck3DSlice_WPExt.img", boundImages);

         return GenericSerializer<QualityCheck3DWPParams>.GetXmlString(this.m_QCParams);
      }

      /// <summary>
      /// Average of all pixels inside ROI in a row-major image; returns 0 and logs an error if the
      /// right or bottom edge exceeds the image.
      /// </summary>
      private double Mean(ref ushort[] image, UInt32 width, UInt32 height, Rectangle ROI)
      {
         if (ROI.X + ROI.Width > width || ROI.Y + ROI.Height > height)
         {
            log.Error("ROI is to big for the Image");
            return 0;
         }

         ushort[] calculationArea = new ushort[ROI.Height * ROI.Width];
         // rowLength equals ROI.Width, so calculationArea is filled without gaps.
         int rowLength = ROI.Right - ROI.Left;

         for (int j = 0; j < ROI.Height; j++)
         {
            for (int i = 0; i < ROI.Width; i++)
            {
               // Source index is row (Top + j) and column (Left + i), e.g. width 512, ROI at
               // (10,20), i=3, j=1 gives 21*512+13.
               calculationArea[i + j * rowLength] = image[ROI.Top * width + ROI.Left + i + j * width];
            }
         }

         double mean = 0;
         double count = 0;
         for (int i = 0; i < calculationArea.GetLength(0); i++)
         {
            mean = mean + calculationArea[i];
            count++;
         }

         // An empty ROI gives 0/0, which is NaN in double arithmetic.
         return mean = mean / count;
      }

      /// <summary>
      /// Population standard deviation (divided by pixel count) of the ROI around the given mean,
      /// using the same indexing as Mean.
      /// </summary>
      private double StdDeviation(ref ushort[] image, uint Width, uint Height, Rectangle ROI, double mean)
      {
         ushort[] calculationArea = new ushort[ROI.Height * ROI.Width];
         int rowLength = ROI.Right - ROI.Left;

         for (int j = 0; j < ROI.Height; j++)
         {
            for (int i = 0; i < ROI.Width; i++)
            {
               calculationArea[i + j * rowLength] = image[ROI.Top * Width + ROI.Left + i + j * Width];
            }
         }

         double sum = 0;
         double count = 0;
         for (int i = 0; i < calculationArea.GetLength(0); i++)
         {
            // Each squared deviation is cast to int before summing, e.g. pixel 105 with mean 100.4
            // gives 4.6² = 21.16 and adds 21.
            sum = sum + (int)Math.Pow((double)(calculationArea[i] - mean), 2);
            count++;
         }
         sum /= count;

         return Math.Sqrt(sum);
      }

      /// <summary>
      /// Sets the one-pixel border of ROI to the fixed value 4095 in place: left column, right
      /// column, top row, bottom row.
      /// </summary>
      private void DrawROI(ref ushort[] image, UInt32 Width, UInt32 Height, Rectangle ROI)
      {
         ushort pixelValue = 4095;

         for (int i = 0; i < ROI.Height; i++)
         {
            image[ROI.Top * Width + ROI.Left + i * Width] = pixelValue;
         }
         for (int i = 0; i < ROI.Height; i++)
         {
            image[ROI.Top * Width + ROI.Left + (ROI.Width - 1) + i * Width] = pixelValue;
         }

         for (int i = 0; i < ROI.Width; i++)
         {
            image[ROI.Top * Width + ROI.Left + i] = pixelValue;
         }

         for (int i = 0; i < ROI.Width; i++)
         {
            image[ROI.Top * Width + ROI.Left + i + (ROI.Height - 1) * Width] = pixelValue;
         }
      }

      /// <summary>
      /// Absolute difference rounded to a whole number, returned as float.
      /// </summary>
      private float GetAbsDifference(double mean1, double mean2)
      {
         return (float)Math.Round(Math.Abs(mean1 - mean2));
      }

      /// <summary>
      /// Linear grey-to-HU map with water at 0 and air at -1000, e.g. water 1200, air 200 gives
      /// a=1, b=-1200, so grey 700 maps to -500.
      /// </summary>
      private void GetScaleParam(double GVWater, double GVAir)
      {
         double deltaHU = GVWater - GVAir;
         m_a = 0;
         m_b = 0;
         // If water is not above air, both factors stay 0 and every approximate HU becomes 0.
         if (deltaHU > 0.0001)
         {
            m_a = 1000 / deltaHU; 
            m_b = (-1000) * GVWater / deltaHU;
         }
      }

      /// <summary>
      /// Applies the m_a and m_b set by the last GetScaleParam call, rounded.
      /// </summary>
      private double GetApproxHUVal(double GrayValue)
      {
         return Math.Round(m_a * (GrayValue) + m_b);
      }

      /// <summary>
      /// Pixel-wise integer average of the images, sized by images[0]; e.g. 100, 101 and 103 give
      /// 304/3 = 101, with the remainder dropped.
      /// </summary>
      private ushort[] ImageBinding(TaskImage[] images)
      {
         uint width = (images[0]).SizeX * (images[0]).SizeY;
         ushort[] imageData = new ushort[width];

         for (int i = 0; i < images[0].SizeX * images[0].SizeY; i++)
         {
            int count = 0;
            for (int j = 0; j < images.Length; j++)
            {
               count += images[j].Data[i];
            }

            count /= images.Length;
            imageData[i] = (ushort)count;
         }

         return imageData;
      }

      /// <summary>
      /// Inclusive band test: values equal to either bound pass.
      /// </summary>
      private bool PassedTest(double fValue, int fUpVal, int fLowVal)
      {
         if (fValue <= fUpVal && fValue >= fLowVal)
         {
            return true;
         }
         else
         {
            return false;
         }
      }

      private int GetUpperValue(double fReference, double fUpLim)
      {
         // Adding 0.5 before the int cast rounds halves up for positive results, e.g. 21.5 becomes
         // 22.
         return (int)(fReference + ((fReference * fUpLim) / 100) + 0.5);
      }

      private int GetLowerValue(double fReference, double fLowLim)
      {
         // Same rounding as GetUpperValue, applied to reference minus the percentage.
         return (int)(fReference - ((fReference * fLowLim) / 100) + 0.5);
      }


      /// <summary>
      /// Sets the host-to-plugin progress function callback, bound to the plugin instance.
      /// Optional function to be implemented by the plugin, default return value is false.
      /// </summary>
      /// <param name="progressReceiver">Function matching the <see cref="ProgressReceiverDelegate" /> declaration.</param>
      /// <returns>True if a working progress function was setup in the plugin, False if no progress notification is available.</returns>
      public bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver)
      {
         // No progress reporting is provided, so this always returns false.
         return false;
      }
   }
}
