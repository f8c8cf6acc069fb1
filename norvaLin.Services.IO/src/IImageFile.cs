/*
 * Declares a contract for reading and writing pixel arrays with stored dimensions.
 */
using System;

namespace norvaLin.Services.IO
{
    public interface IImageFile<T>
    {
        T[] Read(string filename);       
        void Write(string filename, T[] data);

        UInt32 Width { get; set; }
        UInt32 Height { get; set; }
    }
}
