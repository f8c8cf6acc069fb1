using System;

namespace norvaLin.Services.Threading
{
    /// <summary>
    /// Интерфейс изображения, передаваемого задаче на обработку.
    /// </summary>
    public interface ITaskImage
    {
        #region Параметры обработки - на вход

        /// <summary>
        /// Расположение входных данных
        /// или расположение или имя полноформатного входного файла 
        /// </summary>
        string DataFilename { get; set; }

        /// <summary>
        /// Pixel values are ushort, so each one holds at most 16 bits.
        /// </summary>
        ushort[] Data { get; set; }

        #endregion
        #region Статус задачи - на выход

        /// <summary>
        /// Position of this image within the input sequence.
        /// </summary>
        Int32 Index { get; set; }

        /// <summary>
        /// Размер изображения по горизонтали
        /// </summary>
        UInt32 SizeX { get; set; }
        /// <summary>
        /// Vertical image size; together with SizeX it gives the pixel count in Data.
        /// </summary>
        UInt32 SizeY { get; set; }

        /// <summary>
        /// Bit-range of each imagepixel
        /// </summary>
        UInt32 BitDepth { get; set; }
        /// <summary>
        /// Identifier carried with the image.
        /// </summary>
        String UID { get; set; }

        #endregion
    }
}
