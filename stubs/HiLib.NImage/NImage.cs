// Stand-in for HiLib.NImage, the maker's native image library (C++/CLI), which cannot be had:
// only what TaskVolume calls. A volume object, SliceImage3D, holds the slice pointers of a 3-D
// ushort image so that the reconstruction and projection stand-ins can read and write its voxels.
using System;
using System.Runtime.InteropServices;

namespace HiLib.NImage
{
    /// <summary>
    /// The 3-D slice image: SizeZ slices of SizeX x SizeY ushort voxels. With OwnsSlices set, the
    /// slices and the slice table (allocated with Marshal.AllocHGlobal) are freed with the volume.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SliceImage3D
    {
        public ushort** Slices;
        public int SizeX;
        public int SizeY;
        public int SizeZ;
        public int OwnsSlices;
    }

    /// <summary>
    /// An image as the projection controllers see a volume: the same layout as SliceImage3D.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct hiImage
    {
        public ushort** Slices;
        public int SizeX;
        public int SizeY;
        public int SizeZ;
        public int OwnsSlices;
    }

    /// <summary>
    /// A projection controller's result: Width x Height 12-bit pixels, row by row.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ResultImage
    {
        public ushort* Data;
        public int Width;
        public int Height;
    }

    /// <summary>
    /// The module functions of the C++/CLI assembly: allocation, the volume's constructor and
    /// its delete.
    /// </summary>
    public static unsafe class Module1
    {
        /// <summary>
        /// Zeroed memory for an object of the given size.
        /// </summary>
        public static void* @new(ulong size)
        {
            byte* block = (byte*)Marshal.AllocHGlobal((IntPtr)(long)size);
            for (ulong i = 0; i < size; i++)
                block[i] = 0;
            return block;
        }

        /// <summary>
        /// Constructs the volume in place over the given slices.
        /// </summary>
        public static SliceImage3D* ConstructSliceImage3D(SliceImage3D* self, ushort** data, int width, int height, int slices, bool deleteflag)
        {
            self->Slices = data;
            self->SizeX = width;
            self->SizeY = height;
            self->SizeZ = slices;
            self->OwnsSlices = deleteflag ? 1 : 0;
            return self;
        }

        /// <summary>
        /// Frees a volume made by @new (and ConstructSliceImage3D), with its slices when it owns them.
        /// </summary>
        public static void delete(void* pointer)
        {
            SliceImage3D* volume = (SliceImage3D*)pointer;
            if (volume->OwnsSlices != 0 && volume->Slices != null)
            {
                for (int z = 0; z < volume->SizeZ; z++)
                    Marshal.FreeHGlobal((IntPtr)volume->Slices[z]);
                Marshal.FreeHGlobal((IntPtr)volume->Slices);
            }
            Marshal.FreeHGlobal((IntPtr)pointer);
        }
    }
}
