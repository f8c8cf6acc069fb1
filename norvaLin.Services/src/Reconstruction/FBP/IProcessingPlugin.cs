using System; using System.Collections.Generic; using System.Linq; using System.Text;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Reconstruction.FBP
{
    /// <summary>
    /// Callback the plug-in uses to report a numeric progress value and a text description.
    /// </summary>
    public delegate void ProgressReceiverDelegate(Int32 progress, string progressDescription);

    public interface IProcessingPlugin : IGenericPlugin
    {
        //Облегченная версия Params в ITaskBase. Описывает Параметры текущей реконструкции от её начала до конца - после реконструкции может быть разная Глубина 
        ITaskParams Params { get; }

        /// <summary>
        /// Receives the parent task's params together with the plug-in's own parameter string.
        /// </summary>
        void Initialize(ITaskParams ParentParams, string parameters);

        void ProcessImage(TaskImage imageIn);
        string FinalProcessing();
        object GetTaskVolume();

        void Release();

        /// <summary>
        /// Returns a bool, so a plug-in can report that it does not accept a receiver.
        /// </summary>
        bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver);
    }
}
