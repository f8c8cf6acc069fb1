/*
 * Runs one job across two threads: OnNextDataObject queues images under a lock and signals
 * m_ImageEvent, and ProcessDataObject on the worker takes one image per call through the
 * corrections and then the single processing plug-in. OnInitialize must run first, because it
 * fills m_Params and the plug-in lists from the job XML; corrections are initialized later, from
 * the first image. After ImageInCount images, FinalProcessing writes any volume as slice files and
 * runs the projections over it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using norvaLin.Services.Correction;
using norvaLin.Services.IO;
using norvaLin.Services.Reconstruction.FBP;
using norvaLin.Services.Reconstruction.Projection;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Reconstruction.Reco
{
    /// <summary>
    /// The task manager of the CBReco server. It takes a &lt;Reco&gt; job (RecoParams, Correction,
    /// FBP, Projection) or a &lt;Service&gt; job (ServiceParams, Correction, Calibration, Custom),
    /// creates the plug-ins the job names, and runs every image it is given through the
    /// corrections and then the FBP, calibration or custom plug-in; after the last image it runs
    /// the plug-in's final processing.
    /// Sections: Correction/CorrectionPlugin (Name, CorrectionPluginParams) in order; FBP holds
    /// the FBPParams of "FBPLibAddin"; Calibration/CalibrationPlugin/Name and
    /// Custom/CustomPlugin/Name name the plug-in that gets the whole section. The volume of the
    /// FBP is written to its destination folder as one .img file a slice (slice_NNN.img); the
    /// projection plug-ins (Projection/ProjectionPlugin, each given its element) then get the
    /// volume and their images go to &lt;DestinationPath&gt;/&lt;ScanID&gt;_&lt;Name&gt;/ with the
    /// result XML. A job without a calibration folder uses the server's
    /// (&lt;ProgramData&gt;/evvovik/Calibration/), made when it is missing.
    /// </summary>
    public class RecoManager : TaskManager
    {
        private ITaskParams m_Params = new TaskParams();
        private List<ICorrectionPlugin> m_Corrections = new List<ICorrectionPlugin>();
        /// <summary>
        /// Parameter XML for m_Corrections, matched by index; the two lists are filled and cleared
        /// together.
        /// </summary>
        private List<string> m_CorrectionParameters = new List<string>();
        /// <summary>
        /// Corrections are initialized once, from the first image's sizes; OnRelease clears this
        /// flag but OnStart does not.
        /// </summary>
        private bool m_CorrectionsInitialized;
        /// <summary>
        /// Set from the FBP, Calibration or Custom section; when a job has several, the later one
        /// in that order replaces the earlier.
        /// </summary>
        private IProcessingPlugin m_Processor;
        /// <summary>
        /// Shared by the thread calling OnNextDataObject and the worker; every access locks the
        /// queue itself, and m_ImageEvent wakes the worker when an image arrives.
        /// </summary>
        private Queue<TaskImage> m_Images = new Queue<TaskImage>();
        private AutoResetEvent m_ImageEvent = new AutoResetEvent(false);
        private uint m_ProcessedImages;
        private Dictionary<string, string> m_OutPaths = new Dictionary<string, string>();
        private TaskVolume m_Volume;
        private List<IProjectionPlugin> m_Projections = new List<IProjectionPlugin>();
        private List<string> m_ProjectionParameters = new List<string>();

        public RecoManager()
        {
            ConfigureLogging(Name);
            Status = new TaskStatus(Name);
            Status.State = TaskState.Created;
        }

        public override ITaskParams Params
        {
            get { return m_Params; }
            set { m_Params = value; }
        }

        /// <summary>
        /// Looks the plug-in up by name and interface through PluginHost; a null result is reported
        /// through ThrowError with both named.
        /// </summary>
        private object CreatePlugin(string name, Type type)
        {
            object plugin = PluginHost.New(name, type);
            if (plugin == null)
                ThrowError("HiTaskManagerInitError", "Plug-in " + name + " (" + type.Name + ") not found.");
            TaskLogger.Info("Plug-in " + name + " created.");
            return plugin;
        }

        /// <summary>
        /// m_Params must already be parsed, since the plug-in is initialized with it before its
        /// progress callback is attached.
        /// </summary>
        private IProcessingPlugin CreateProcessor(string name, string parameters)
        {
            IProcessingPlugin plugin = (IProcessingPlugin)CreatePlugin(name, typeof(IProcessingPlugin));
            plugin.Initialize(m_Params, parameters);
            plugin.SetProgressReceiver(OnPluginProgress);
            return plugin;
        }

        public override void OnInitialize(string parameters)
        {
            XmlDocument job = new XmlDocument();
            job.LoadXml(parameters);
            XmlElement root = job.DocumentElement;
            // The union selects whichever of the two elements comes first in the document; with
            // neither, taskParams is null and OuterXml throws.
            XmlNode taskParams = root.SelectSingleNode("RecoParams | ServiceParams");
            m_Params = GenericSerializer<TaskParams>.FromXmlStringIgnoreParentName(taskParams.OuterXml);
            // Falls back to evvovik/Calibration under common application data, creating it if
            // missing, with a separator appended.
            if (string.IsNullOrEmpty(m_Params.CalibrationPath))
                m_Params.CalibrationPath = Directory.CreateDirectory(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "evvovik"), "Calibration")).FullName + Path.DirectorySeparatorChar;

            foreach (XmlNode correction in root.SelectNodes("Correction/CorrectionPlugin"))
            {
                m_Corrections.Add((ICorrectionPlugin)CreatePlugin(correction.SelectSingleNode("Name").InnerText, typeof(ICorrectionPlugin)));
                XmlNode correctionParams = correction.SelectSingleNode("CorrectionPluginParams");
                // A correction without parameters still gets a well-formed empty element to parse.
                m_CorrectionParameters.Add(correctionParams == null ? "<CorrectionPluginParams/>" : correctionParams.OuterXml);
            }

            foreach (XmlNode projection in root.SelectNodes("Projection/ProjectionPlugin"))
            {
                m_Projections.Add((IProjectionPlugin)CreatePlugin(projection.SelectSingleNode("Name").InnerText, typeof(IProjectionPlugin)));
                m_ProjectionParameters.Add(projection.OuterXml);
            }

            // The FBP processor gets only the section's inner XML, while Calibration and Custom
            // plug-ins get their whole section element.
            XmlNode section = root.SelectSingleNode("FBP");
            if (section != null)
                m_Processor = CreateProcessor("FBPLibAddin", section.InnerXml);
            section = root.SelectSingleNode("Calibration");
            if (section != null)
                m_Processor = CreateProcessor(section.SelectSingleNode("CalibrationPlugin/Name").InnerText, section.OuterXml);
            section = root.SelectSingleNode("Custom");
            if (section != null)
                m_Processor = CreateProcessor(section.SelectSingleNode("CustomPlugin/Name").InnerText, section.OuterXml);
        }

        public override void OnStart()
        {
            lock (m_Images)
                m_Images.Clear();
            m_ProcessedImages = 0;
        }

        public override void OnNextDataObject(object dataObject)
        {
            // The cast throws InvalidCastException for anything that is not a TaskImage; the event
            // is set after the lock is released.
            lock (m_Images)
                m_Images.Enqueue((TaskImage)dataObject);
            m_ImageEvent.Set();
        }

        /// <summary>
        /// Runs on the worker: waits for the next image, loads it from disk and runs it through
        /// the plug-ins; after the last one the final processing ends the task.
        /// </summary>
        public override void ProcessDataObject()
        {
            TaskImage image = null;
            lock (m_Images)
            {
                if (m_Images.Count > 0)
                    image = m_Images.Dequeue();
            }
            // With nothing queued, waits up to 100 ms for OnNextDataObject or OnStop to signal,
            // then returns without work so the next call checks again.
            if (image == null)
            {
                m_ImageEvent.WaitOne(100);
                return;
            }

            image.LoadImageFromDisc(ImageDiskFormat.Img);
            if (!m_CorrectionsInitialized)
            {
                // Each correction gets fresh CorrectionParams from the task and this first image,
                // set before Initialize, which reads them (Shading takes its calibration path and
                // sizes there).
                for (int i = 0; i < m_Corrections.Count; i++)
                {
                    CorrectionParams correctionParams = new CorrectionParams();
                    correctionParams.InheritFrom(m_Params);
                    correctionParams.InheritFromImage(image);
                    m_Corrections[i].CorrectionParams = correctionParams;
                    m_Corrections[i].Initialize(m_CorrectionParameters[i]);
                }
                m_CorrectionsInitialized = true;
            }
            // Kept before the chain because a correction may hand back a different image object
            // whose DataFilename is empty.
            string source = image.DataFilename;
            foreach (ICorrectionPlugin correction in m_Corrections)
                correction.ProcessImage(image, out image);
            // a corrected image stands for the raw file it came from
            if (string.IsNullOrEmpty(image.DataFilename))
                image.DataFilename = source;
            if (m_Processor != null)
                m_Processor.ProcessImage(image);

            m_ProcessedImages++;
            Status.ProcessedImageNumber = m_ProcessedImages;
            // Integer percent, e.g. 3 of 8 gives 300 / 8 = 37; with ImageInCount 0, Math.Max
            // avoids division by zero and the first image ends the task.
            Status.Progress = m_ProcessedImages * 100 / Math.Max(m_Params.ImageInCount, 1);
            Status.ProgressDescription = "Image " + m_ProcessedImages + " of " + m_Params.ImageInCount;
            // Reaching the expected count runs the final processing once on the worker and then
            // asks the task to stop.
            if (m_ProcessedImages >= m_Params.ImageInCount)
            {
                FinalProcessing();
                Command = TaskCommand.Stop;
            }
        }

        private void FinalProcessing()
        {
            if (m_Processor == null)
                return;
            Status.ProgressDescription = "Final processing";
            Status.Result = m_Processor.FinalProcessing();
            m_OutPaths[m_Processor.Name] = m_Processor.Params.DestinationPath;
            // The as-cast yields null for anything that is not a TaskVolume, and then neither
            // slices nor projections are written; the volume is kept until OnRelease disposes it.
            m_Volume = m_Processor.GetTaskVolume() as TaskVolume;
            if (m_Volume != null)
            {
                WriteVolume(m_Volume, m_Processor.Params.DestinationPath);
                RunProjections();
            }
        }

        private void RunProjections()
        {
            // Projections run in job order on the same volume, each with fresh parameters whose
            // destination is <DestinationPath>/<ScanID>_<Name>.
            for (int i = 0; i < m_Projections.Count; i++)
            {
                IProjectionPlugin projection = m_Projections[i];
                Status.ProgressDescription = "Projection " + projection.Name;
                string folder = Path.Combine(m_Params.DestinationPath, m_Params.ScanID + "_" + projection.Name);
                ProjectionParams parameters = new ProjectionParams();
                parameters.InheritFrom(m_Params);
                parameters.DestinationPath = folder;
                // The direct cast throws InvalidCastException when the processor's Params are not
                // FBPLibParams.
                parameters.FBPParams = (FBPLibParams)m_Processor.Params;
                projection.ProjectionParams = parameters;
                // Parameters are set before Initialize, and ProcessVolume comes before Finish,
                // which returns the image and the result XML.
                projection.Initialize(m_ProjectionParameters[i]);
                projection.ProcessVolume(m_Volume);
                string resultXml;
                TaskImage image = projection.Finish(out resultXml);
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, m_Params.ScanID + "_" + projection.Name);
                new IMGImageFile(image.SizeX, image.SizeY).Write(file + ".img", image.Data);
                File.WriteAllText(file + ".xml", resultXml);
                m_OutPaths[projection.Name] = folder;
            }
        }

        private static unsafe void WriteVolume(TaskVolume volume, string folder)
        {
            // Reads each slice through the native pointer into a managed array and writes it as
            // its own .img file.
            HiLib.NImage.SliceImage3D* image = (HiLib.NImage.SliceImage3D*)volume.GetVolumeAsSliceImage3D();
            for (int z = 0; z < volume.SizeZ; z++)
            {
                ushort[] slice = new ushort[volume.SliceSize];
                for (int i = 0; i < slice.Length; i++)
                    slice[i] = image->Slices[z][i];
                IMGImageFile file = new IMGImageFile(volume.SizeX, volume.SizeY);
                // Names count from 0, PartImageNo from 1: z = 0 writes slice_000.img as part 1; D3
                // only pads, so z = 1000 gets four digits.
                file.CBTag.PartImageNo = (ushort)(z + 1);
                file.CBTag.NoOfPartImages = (ushort)volume.SizeZ;
                file.Write(Path.Combine(folder, "slice_" + z.ToString("D3") + ".img"), slice);
            }
        }

        private void OnPluginProgress(int progress, string progressDescription)
        {
            Status.ProgressDescription = progressDescription;
        }

        public override void OnStop()
        {
            // Setting the event wakes a worker waiting in ProcessDataObject before its 100 ms
            // timeout.
            Command = TaskCommand.Stop;
            m_ImageEvent.Set();
        }

        public override void OnRelease()
        {
            // After this the manager holds no plug-ins, so a new OnInitialize is needed; images
            // processed before it pass through unchanged and FinalProcessing does nothing.
            foreach (ICorrectionPlugin correction in m_Corrections)
                correction.Release();
            m_Corrections.Clear();
            m_CorrectionParameters.Clear();
            m_CorrectionsInitialized = false;
            if (m_Processor != null)
                m_Processor.Release();
            m_Processor = null;
            foreach (IProjectionPlugin projection in m_Projections)
                projection.Release();
            m_Projections.Clear();
            m_ProjectionParameters.Clear();
            if (m_Volume != null)
                m_Volume.Dispose();
            m_Volume = null;
        }

        public override void OnProcessEnd()
        {
            TaskLogger.Info("Processed " + m_ProcessedImages + " images.");
        }

        public override void OnTaskEnd()
        {
            lock (m_Images)
                m_Images.Clear();
        }

        /// <summary>
        /// Drops the projection plug-ins that the updated job no longer names.
        /// </summary>
        public override void UpdateInputParams(string parameters)
        {
            // Only removes: the //Projection path matches anywhere in the new job, names not yet
            // loaded create no plug-in, and kept projections keep their old parameters.
            XmlDocument job = new XmlDocument();
            job.LoadXml(parameters);
            List<string> names = new List<string>();
            foreach (XmlNode name in job.SelectNodes("//Projection/ProjectionPlugin/Name"))
                names.Add(name.InnerText);
            // Walking backwards keeps the indices of unvisited entries valid while RemoveAt shifts
            // later ones.
            for (int i = m_Projections.Count - 1; i >= 0; i--)
            {
                if (names.Contains(m_Projections[i].Name))
                    continue;
                TaskLogger.Info("Projection " + m_Projections[i].Name + " released.");
                m_Projections[i].Release();
                m_Projections.RemoveAt(i);
                m_ProjectionParameters.RemoveAt(i);
            }
        }

        public override void GetPlugInOutPaths(ref IDictionary<string, string> plugInOutPaths)
        {
            plugInOutPaths = new Dictionary<string, string>(m_OutPaths);
        }
    }
}
