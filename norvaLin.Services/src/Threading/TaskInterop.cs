/*
 * Runs disk writes and disk reads of images on thread-pool threads through delegate BeginInvoke,
 * with at most eight calls pending per queue, and defines the image object that does the file
 * work. Callers Enqueue TaskImage objects into a locked input queue; Enqueue, IsCompleted and, for
 * reads, Dequeue each pump, starting new asynchronous calls while fewer than eight are pending and
 * input remains. Write workers also pull further inputs themselves until the queue is empty or an
 * error is recorded, while read results come back in submission order through polling Dequeue.
 * Initialize must precede use, and FinishOnError drops waiting input and blocks until running
 * calls end.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;

using System.IO;
using System.Xml.Serialization;

using System.Threading;
using System.Timers;

using System.Diagnostics;
using norvaLin.Utilities.Logging;
using norvaLin.Services.IO;

namespace norvaLin.Services.Threading
{
    /// <summary>
    /// Writes queued images to disk in the background; the caller polls IsCompleted and checks
    /// Error.
    /// </summary>
    public class TaskParallelimageWriteQueue
    {
        //asynchronous: WriteImage calls
        private Queue<TaskImage> m_DataInputQueue = new Queue<TaskImage>();
        private readonly object m_DataInputLock = new object();

        /// <summary>
        /// Handles of started write calls, both running and finished but not yet ended; the
        /// AsyncState of each is the delegate needed for its EndInvoke.
        /// </summary>
        private List<IAsyncResult> m_AsyncWriteQueue = new List<IAsyncResult>();
        private readonly object m_AsyncWriteLock = new object();

        /// <summary>
        /// Recorded by a worker when a write throws; once set, workers stop pulling input and
        /// DoPump starts no new call.
        /// </summary>
        private TaskError m_Error = null;
        private ImageDiskFormat m_ImageFormat;

        /// <summary>
        /// Incremented once per WriteImage call, not per image: a worker that writes three images
        /// before the input runs dry adds only 1.
        /// </summary>
        private int m_WriteCount;
        private Logger m_Logger;
        public Logger TaskLogger
        {
            get { return m_Logger; }
            set { m_Logger = value; }
        }

        public int WriteCount
        {
            get { Int32 result = 0; Interlocked.Exchange(ref result, m_WriteCount); return result; }
            set         { Interlocked.Exchange(ref m_WriteCount, value); }
        }

        public TaskError Error
        {
            get { return m_Error; }
        }

        public TaskParallelimageWriteQueue()
        {
        }

        /// <summary>
        /// Must run before the first Enqueue, since DoPump and WriteImage log through TaskLogger,
        /// which is only assigned here; each call also creates a new logger and zeroes WriteCount.
        /// </summary>
        public void Initialize(ImageDiskFormat ImageFormat)
        {
            m_Error = null;
            m_ImageFormat = ImageFormat;
            m_DataInputQueue.Clear();
            m_AsyncWriteQueue.Clear();

            TaskLogger = new Logger("ImageWriter");
            WriteCount = 0;
            TaskLogger.Debug("Initialize");
        }

        /// <summary>
        /// Returns null on an empty queue instead of throwing, which is what ends the loop in
        /// WriteImage.
        /// </summary>
        private TaskImage DequeueInput()
        {
            TaskImage image = null;
            lock ( m_DataInputLock )
            {
                if ( m_DataInputQueue.Count > 0 )
                {
                    image = m_DataInputQueue.Dequeue();
                }
            }

            return image;
        }

        /// <summary>
        /// The pump runs on the caller's thread, so this call may start up to eight writes.
        /// </summary>
        public void Enqueue ( TaskImage image )
        {
            lock ( m_DataInputLock ) { m_DataInputQueue.Enqueue(image); }
            DoPump();
        }

        private int GetInputCount()
        {
            int count = 0;
            lock ( m_DataInputLock )
            {
                count = m_DataInputQueue.Count;
            }
            return count;
        }

        private int GetWriteQueueCount()
        {
            int count = 0;
            lock ( m_AsyncWriteLock )
            {
                count = m_AsyncWriteQueue.Count;
            }
            return count;
        }

        /// <summary>
        /// On .NET Framework this attribute lets the catch below also receive corrupted-state
        /// exceptions such as access violations, so those too are recorded in m_Error.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void WriteImage ( TaskImage image )
        {
            try
            {
                // After writing the image it was started with, the worker takes the next one
                // straight from the input queue, so one call can write many images and DoPump may
                // find the input already drained.
                for ( ; m_Error == null && image != null; image = DequeueInput() )
                {
                    string DirectoryName = Path.GetDirectoryName(image.DataFilename);
                    if ( !Directory.Exists(DirectoryName) ) Directory.CreateDirectory(DirectoryName);

                    image.WriteImageToDisc(m_ImageFormat);
                    TaskLogger.Debug(String.Format("Image Written Async#{0} {1}", image.Index.ToString(), image.DataFilename));
                }
            }
            catch (Exception ex)
            {
                // The error text names the file that failed; leaving the loop means this worker
                // writes nothing more, and the other workers stop at their next check of m_Error.
                String sErrorText = "WriteImage Error ";
                if ( image != null) sErrorText += image.DataFilename;
                m_Error = new TaskError(sErrorText, ex.Message, ex.Source);
            }
            // Runs after success and failure alike.
            Interlocked.Increment(ref m_WriteCount);
        }

        /// <summary>
        /// Predicate for RemoveAll: each completed call is ended here and removed from the list, so
        /// its handle is not seen again; calls still running return false and stay. WriteImage
        /// catches every exception, so EndInvoke has nothing to rethrow.
        /// </summary>
        private static bool EndCompletedTask ( IAsyncResult ar )
        {
            if ( ar.IsCompleted )
            {
                AsyncDelegateWriteImg del = (AsyncDelegateWriteImg)ar.AsyncState;
                del.EndInvoke(ar);
                return true;
            }
            return false;
        }

        private delegate void AsyncDelegateWriteImg(TaskImage image);

        /// <summary>
        /// First removes finished calls, then starts new ones while fewer than eight are pending
        /// and input remains. E.g. eight pending with three finished: the list shrinks to five, and
        /// with ten inputs waiting three more calls start, leaving seven for later pumps or for the
        /// running workers.
        /// </summary>
        private void DoPump()
        {
            if ( GetWriteQueueCount() > 0 )
            {
                lock ( m_AsyncWriteLock )
                {
                    m_AsyncWriteQueue.RemoveAll( EndCompletedTask );
                }
            }

            while ( GetWriteQueueCount() < 8 && GetInputCount() > 0 ) 
            {
                // Once an error is set, remaining inputs stay queued until FinishOnError clears
                // them.
                if ( m_Error != null ) return;
                TaskImage image = DequeueInput();

                // A worker may have taken the last input between the count check and this dequeue,
                // giving null; the loop then re-checks the counts.
                if ( image != null )
                {
                    TaskLogger.Debug(String.Format("Start Task #{0} {1}  {2}", image.Index.ToString(), GetWriteQueueCount().ToString(), image.DataFilename));
                    AsyncDelegateWriteImg del = new AsyncDelegateWriteImg( WriteImage);
                    lock ( m_AsyncWriteLock )
                    {
                         // The delegate is passed as the async state so that EndCompletedTask and
                         // FinishOnError can recover it for EndInvoke.
                         m_AsyncWriteQueue.Add(del.BeginInvoke(image, null, del));
                    }
                }
            }
        }

        /// <summary>
        /// Pumps first, so finished calls are reaped; true only when no call is pending and no
        /// input waits. After an error, inputs left in the queue keep this false until
        /// FinishOnError clears them, so Error has to be checked alongside.
        /// </summary>
        public bool IsCompleted()
        {
            DoPump();
            return (GetWriteQueueCount() + GetInputCount() == 0);
        }

        /// <summary>
        /// Drops all unwritten inputs, then waits on each pending call with EndInvoke. Workers
        /// never take m_AsyncWriteLock, so waiting while holding it does not stall them; a worker
        /// still in its loop finds the input empty and ends after its current image.
        /// </summary>
        public void FinishOnError()
        {
            lock ( m_DataInputLock )
            {
                m_DataInputQueue.Clear();
            }

            lock ( m_AsyncWriteLock )
            {
                foreach ( IAsyncResult queueElement in m_AsyncWriteQueue )
                {
                    AsyncDelegateWriteImg del = (AsyncDelegateWriteImg)queueElement.AsyncState;
                    del.EndInvoke(queueElement);
                }
                m_AsyncWriteQueue.Clear();
            }
        }
    }


    /// <summary>
    /// Loads image pixel data in the background and hands images back in the order they were
    /// enqueued.
    /// </summary>
    public class TaskParallelimageReadQueue
    {
        //asynchronous: ReadImage calls
        private Queue<TaskImage> m_DataInputQueue = new Queue<TaskImage>();
        private readonly object m_DataInputLock = new object();

        /// <summary>
        /// A FIFO of handles: Dequeue only examines the head, so a finished later read waits behind
        /// an unfinished earlier one.
        /// </summary>
        private Queue<IAsyncResult> m_AsyncReadQueue = new Queue<IAsyncResult>();
        private readonly object m_AsyncReadLock = new object();

        private TaskError m_Error = null;
        private ImageDiskFormat m_ImageFormat;

        /// <summary>
        /// Incremented once per ReadImage call, failed reads included.
        /// </summary>
        private int m_ReadCount;

        public int ReadCount
        {
            get { Int32 result = 0; Interlocked.Exchange(ref result, m_ReadCount); return result; }
            set { Interlocked.Exchange(ref m_ReadCount, value); }
        }

        public TaskError Error
        {
            get { return m_Error; }
        }

        public TaskParallelimageReadQueue()
        {
        }

        public void Initialize(ImageDiskFormat ImageFormat)
        {
            m_Error = null;
            m_ImageFormat = ImageFormat;
            m_DataInputQueue.Clear();
            m_AsyncReadQueue.Clear();
            ReadCount = 0;
        }

        private TaskImage DequeueInput()
        {
            TaskImage image = null;
            lock ( m_DataInputLock )
            {
                if ( m_DataInputQueue.Count > 0 ) image = m_DataInputQueue.Dequeue();
            }
            return image;
        }

        public void Enqueue ( TaskImage image )
        {
            lock ( m_DataInputLock ) { m_DataInputQueue.Enqueue(image); }
            DoPump();
        }

        private int GetInputCount()
        {
            int count = 0;
            lock ( m_DataInputLock )
            {
                count = m_DataInputQueue.Count;
            }
            return count;
        }

        private int GetReadQueueCount()
        {
            int count = 0;
            lock ( m_AsyncReadLock )
            {
                count = m_AsyncReadQueue.Count;
            }
            return count;
        }
            
        /// <summary>
        /// Returns the same object it was given, loading Data from DataFilename only when Data is
        /// still null, so preloaded images pass straight through. A failure is logged and turns
        /// into a null result.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private TaskImage ReadImage ( TaskImage imageIn )
        {
            TaskImage imageOut = null;
            try
            {
                if ( m_Error != null || imageIn == null  ) return null;

                imageOut = imageIn;
                if (imageOut.Data == null )imageOut.LoadImageFromDisc( m_ImageFormat );
                
            }
            catch (Exception ex)
            {
                imageOut = null;
                Logger logger =new Logger("ImageReader");
                logger.Debug(String.Format("ReadImage Error #{0}", imageIn.Index.ToString()) + ex.Message + ex.Source);
            }
            Interlocked.Increment( ref m_ReadCount);
            return imageOut;
        }

        private delegate TaskImage AsyncDelegateReadImg(TaskImage image);

        /// <summary>
        /// Handles leave the queue only through Dequeue, so finished reads the consumer has not
        /// collected still hold slots: with nobody calling Dequeue, eight enqueues fill the queue
        /// and later images wait as input.
        /// </summary>
        private void DoPump()
        {
            while ( GetReadQueueCount() < 8 && GetInputCount() > 0 ) 
            {
                if ( m_Error != null) return;

                TaskImage image = DequeueInput();
                if ( image != null )
                {
                    AsyncDelegateReadImg del = new AsyncDelegateReadImg( ReadImage );
                    lock ( m_AsyncReadLock )
                    {
                        m_AsyncReadQueue.Enqueue(del.BeginInvoke( image , null, del));
                    }
                }
            }
        }

        /// <summary>
        /// Does not block: returns null while the oldest read is unfinished, and also when that
        /// read failed; after taking a result it pumps so the freed slot is refilled.
        /// </summary>
        public TaskImage Dequeue()
        {
            TaskImage image = null;
            if ( GetReadQueueCount() > 0 )
            {
                lock ( m_AsyncReadLock )
                {
                    IAsyncResult queueElement = m_AsyncReadQueue.Peek();
                    if ( queueElement.IsCompleted )
                    {
                        queueElement = m_AsyncReadQueue.Dequeue();
                        AsyncDelegateReadImg del = (AsyncDelegateReadImg)queueElement.AsyncState;
                        image = del.EndInvoke(queueElement);
                    }
                }
            }

            DoPump();
            return image;
        }

        /// <summary>
        /// The input count is not checked: after DoPump, input left over means eight reads are
        /// pending, unless an error stopped the pump.
        /// </summary>
        public bool IsCompleted()
        {
            DoPump();
            return (GetReadQueueCount() == 0);
        }

        /// <summary>
        /// Drops waiting input, then ends each pending read in order, blocking on any still running
        /// and discarding the images.
        /// </summary>
        public void FinishOnError()
        {
            lock ( m_DataInputLock )
            {
                m_DataInputQueue.Clear();
            }

            while ( GetReadQueueCount() > 0 )
            {
                IAsyncResult queueElement = m_AsyncReadQueue.Dequeue();
                AsyncDelegateReadImg del = (AsyncDelegateReadImg)queueElement.AsyncState;
                del.EndInvoke(queueElement);
            }
        }
    }


    /// <summary>
    /// One image: pixels as a flat ushort array of SizeX times SizeY values, with its file name,
    /// index and IMG header objects; it reads and writes itself in the format the queues pass in.
    /// </summary>
    [Serializable]
    public class TaskImage : ITaskImage
    {
        /// <summary>
        /// The sensor types of the image header's SensorType (low byte).
        /// </summary>
        public enum ESensorType : int { Intensifier0 = 0, Intensifier1 = 1, FPD = 2 };

        /// <summary>
        /// A new GUID string per constructed instance; Clone copies it, so a clone has the same
        /// UID.
        /// </summary>
        private string m_UID;

        private ushort[] m_Data;
        private string m_DataFilename;
        private uint m_SizeX;
        private uint m_SizeY;
        private Int32 m_Index;
        private uint m_BitDepth;

        private CIMGCBInfoData m_CBInfoData;
        private CIMGCBCorrectionInfo m_CBCorrectionInfo;            

        public string UID
        {
            get { return m_UID; }
            set { m_UID = value; }
        }

        public ushort[] Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        public string DataFilename
        {
            get { return m_DataFilename; }
            set { m_DataFilename = value; }
        }

        public uint SizeX 
        { 
            get { return m_SizeX; } 
            set { m_SizeX = value; }
        }

        public uint SizeY 
        { 
            get { return m_SizeY; } 
            set { m_SizeY = value; } 
        }

        /// <summary>
        /// Keeps the header's 1-based PartImageNo in step with the 0-based index: Index 4 writes 5,
        /// and any negative index writes 0. The ushort cast wraps, so Index 65535 also writes 0.
        /// </summary>
        public Int32 Index
        {
            get { return m_Index; }
            set 
            {
                m_Index = value;
                if ( CBInfoData != null)
                {
                    if ( value >= 0 )
                    {
                        CBInfoData.PartImageNo = (ushort)(value + 1);
                    } else
                    {
                        CBInfoData.PartImageNo = 0; // 0 is wildcard for all other
                    }
                }
            }
        }

        public uint BitDepth 
        { 
            get { return m_BitDepth; } 
            set { m_BitDepth = value; } 
        }

        public CIMGCBInfoData CBInfoData
        {
            get { return m_CBInfoData; }
            set { m_CBInfoData = value; }
        }

        public CIMGCBCorrectionInfo CBCorrectionInfo
        {
            get { return m_CBCorrectionInfo; }
            set { m_CBCorrectionInfo = value; }
        }

        public TaskImage()
        {
            m_UID = System.Guid.NewGuid().ToString();
            m_SizeX = 0;
            m_SizeY = 0;
            m_Index = 0;
            m_BitDepth = 12;

            m_Data = null;
            m_DataFilename = String.Empty;
        }

        /// <summary>
        /// Only the pixel array is copied; the UID and the CBInfoData and CBCorrectionInfo objects
        /// are shared with the original, so setting the clone's Index also changes the original's
        /// PartImageNo.
        /// </summary>
        public TaskImage Clone()
        {
            TaskImage clone = ( TaskImage ) this.MemberwiseClone();
            clone.Data = this.Data == null ? null : (ushort[])this.Data.Clone();
            return clone;
        }

        /// <summary>
        /// Index is assigned before any header exists, so only the field changes; the buffer is new
        /// and zero-filled.
        /// </summary>
        public TaskImage ( uint sizeX , uint sizeY , Int32 index)
        {
            m_UID = System.Guid.NewGuid().ToString();
            Index = index;
            m_DataFilename = String.Empty;
            m_BitDepth = 12;
            ReSize(sizeX, sizeY, true);
        }

        /// <summary>
        /// With fCreate a new zero-filled buffer replaces the pixels; otherwise the existing values
        /// are kept in flat order and the array is cut or zero-padded at the end. Changing 4x2 to
        /// 2x4 this way keeps all eight values in the same order under the new dimensions.
        /// </summary>
        public void ReSize( uint sizeX , uint sizeY , bool fCreate )
        {
            m_SizeX = sizeX;
            m_SizeY = sizeY;
            if ( fCreate)
            {
                m_Data = new ushort[m_SizeX * m_SizeY];
            }
            else
            {
                Array.Resize(ref m_Data, (int)(m_SizeX * m_SizeY));
            }
        }

        /// <summary>
        /// Leaves Data null so the pixels are loaded later, for example by the read queue's
        /// ReadImage.
        /// </summary>
        public TaskImage ( String filename , uint sizeX , uint sizeY , Int32 index)
        {
            m_UID = System.Guid.NewGuid().ToString();
            m_SizeX = sizeX;
            m_SizeY = sizeY;
            m_Index = index;
            m_BitDepth = 12;

            m_Data = null;

            m_DataFilename = filename;
        }


        /// <summary>
        /// Raw files need SizeX and SizeY set beforehand, while IMG files supply their own size;
        /// afterwards both take the size from the file object. Other formats load nothing.
        /// </summary>
        public void LoadImageFromDisc( ImageDiskFormat format )
        {
            IImageFile<ushort> imageFile = null;

            switch ( format )
            {
            	case ImageDiskFormat.Raw:
                    imageFile  = new RawImageFile ( SizeX , SizeY );
                    break;
                case ImageDiskFormat.Img:
                    imageFile = new IMGImageFile();
                    break;
            }

            if ( imageFile != null )
                Data = imageFile.Read( DataFilename );

            if ( imageFile != null )
            {
                SizeX = imageFile.Width;
                SizeY = imageFile.Height;
            }

            if ( format == ImageDiskFormat.Img )
            {
                CBInfoData = ( ( IMGImageFile )imageFile ).CBTag;
                CBCorrectionInfo = ( ( IMGImageFile )imageFile ).CBCorrectionInfo;
                // 65535 marks a header without a part number. The image's own index is stored as
                // the 1-based part number, and fixed acquisition values are filled in.
                if (CBInfoData.PartImageNo == 65535)
                {
                    CBInfoData.PartImageNo = (ushort)(Index + 1);
                    CBInfoData.GreyFilterState = 1;
                    CBInfoData.PixelSize = 16;
                    CBInfoData.SequenceID = 50005;
                    CBInfoData.GeoCalibID = 5;
                    CBInfoData.SensorType = 9;
                }
                else
                {
                    // A numbered header sets the index to its part number minus one; part number 0
                    // gives -1, which the filename fallback below then replaces.
                    Index = CBInfoData.PartImageNo - 1;
                }
                // For a header without part number this is 16, set just above.
                BitDepth = CBInfoData.PixelSize;

                if (IsHamamatsuSensor()) CBInfoData.GreyFilterState = 1;

            }

            // Fallback for a negative index: the three characters before the last four of the name
            // are parsed, so "scan_042.img" gives 42. Names shorter than seven characters, or
            // non-digits in that spot, make this throw.
            if (Index <= -1)
            {
                String IndexFilenameString = DataFilename.Substring(DataFilename.Length - 7, 3);
                Index = Convert.ToInt32(IndexFilenameString);
            }
        }

        /// <summary>
        /// IMG output uses this image's header if it has one, otherwise the default header of the
        /// new file object, which then stays attached to this image; either way the header's
        /// PixelSize is set from BitDepth.
        /// </summary>
        public void WriteImageToDisc(ImageDiskFormat format)
        {
            IImageFile<ushort> imageFile = null;
            switch (format)
            {
                case ImageDiskFormat.Raw:
                    imageFile = new RawImageFile(SizeX, SizeY);
                    break;
                case ImageDiskFormat.Img:
                    IMGImageFile img = new IMGImageFile(SizeX, SizeY);
                    if ( CBInfoData == null) CBInfoData = img.CBTag;
                    CBInfoData.PixelSize = (ushort)BitDepth;
                    img.CBTag = CBInfoData;
                    img.CBCorrectionInfo = CBCorrectionInfo;
                    imageFile = img;
                    break;
                case ImageDiskFormat.IMAGEMATRIX_BINARY_SINGLE:
                    // The pixels as 32-bit floats, row by row, without a header.
                    using (BinaryWriter writer = new BinaryWriter(File.Create(DataFilename)))
                    {
                        foreach (ushort value in Data)
                            writer.Write((float)value);
                    }
                    return;
            }

            imageFile.Write(DataFilename, Data);
        }

        public bool IsHamamatsuSensor()
        {
            // A width of 624 alone decides, and || then skips the header, so CBInfoData may be
            // null only for that width; otherwise the low byte of the header's SensorType
            // (SensorType % 256) must equal 9. Images loaded from an IMG header without part
            // number get SensorType 9 and always pass.
            return (SizeX == 624 || (CBInfoData.SensorType % 256 == 9)); 
        }

        /// <summary>
        /// Picks one of six fixed mode names: for the sensor matched above, by the header's 5x5 and
        /// pulse flags; for any other, by a binning value of 22 in either the software or the
        /// hardware field. Needs CBInfoData set.
        /// </summary>
        public string GetExposureMode()
        {
            if ( IsHamamatsuSensor())
            {
                if ( CBInfoData.Is5x5Mode())
                {
                    return CBInfoData.IsPulseMode() ? "XG3D_5x5" : "XG3D_HD5x5";
                }
                return CBInfoData.IsPulseMode() ? "XG3D" : "XG3D_HD";
            }
            else
            {
                if ( CBInfoData.SWPixelbinning == 22  || CBInfoData.HWPixelbinning == 22)
                    return "GALILEOS_VO2";

                return "GALILEOS";
            }
        }
    }

}
