/*
 * Keeps one unmanaged SliceImage3D, built from per-slice ushort arrays, along with its dimensions.
 * It frees that object when it is replaced, on Dispose, or on finalization. SetData builds and
 * swaps in a new volume. GetVolumeAsSliceImage3D returns the raw pointer, which is deleted by the
 * next successful construction or by Dispose.
 */
using System;
using System.Runtime.InteropServices;
using norvaLin.Services;
using HiLib;
using HiLib.NImage;

namespace norvaLin.Services.Threading
{
	public unsafe partial class TaskVolume : IDisposable
	{
		/// <summary>
		/// Owned by this instance and deleted only here, through SetData or Dispose.
		/// </summary>
		private SliceImage3D* m_pSliceImage3DUShort;
		private uint m_SizeX;
		private uint m_SizeY;
		private uint m_SizeZ;

		public TaskVolume()
		{
			m_pSliceImage3DUShort = null;
			m_SizeX = 0U;
			m_SizeY = 0U;
			m_SizeZ = 0U;
		}

		~TaskVolume()
		{
			Dispose(false);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool SetData(ushort** data, int width, int height, int slices, [MarshalAs(UnmanagedType.U1)] bool deleteflag)
		{
			// Allocates a fixed 112-byte block, and the native object is then constructed in place
			// inside it.
			SliceImage3D* new_slice_image3d = (SliceImage3D*)Module1.@new(112UL);
			SliceImage3D* slice_image3d;
			try
			{
				slice_image3d = new_slice_image3d != null ? Module1.ConstructSliceImage3D(new_slice_image3d, data, width, height, slices, deleteflag) : null;
			}
			catch
			{
				// If ConstructSliceImage3D throws, the raw 112-byte block is freed before rethrowing,
				// so the stored pointer and sizes keep their earlier values.
				Module1.delete(new_slice_image3d);
				throw;
			}
			// A null result still replaces the stored pointer, but the sizes keep their previous
			// values. The volume set before is deleted.
			if (m_pSliceImage3DUShort != null)
				Module1.delete(m_pSliceImage3DUShort);
			m_pSliceImage3DUShort = slice_image3d;
			if (m_pSliceImage3DUShort == null)
				return false;
			m_SizeX = (uint)width;
			m_SizeY = (uint)height;
			m_SizeZ = (uint)slices;
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool SetData(ushort** data, int width, int height, int slices)
		{
			// Passes deleteflag as true.
			return SetData(data, width, height, slices, true);
		}

		public void* GetVolumeAsSliceImage3D()
		{
			return m_pSliceImage3DUShort;
		}

		public UInt32 SizeX
		{
			get { return m_SizeX; }
			// The setters only change the reported sizes and never rebuild or resize the native
			// volume.
			set { m_SizeX = value; }
		}

		public UInt32 SizeY
		{
			get { return m_SizeY; }
			set { m_SizeY = value; }
		}

		public UInt32 SizeZ
		{
			get { return m_SizeZ; }
			set { m_SizeZ = value; }
		}

		public UInt32 SliceSize
		{
			get { return SizeY * SizeX; }
		}

		public UInt32 VolumeSize
		{
			// Uses uint multiplication, so 512, 512 and 100 give 26,214,400 voxels.
			get { return SizeZ * SizeY * SizeX; }
		}

		public void Dispose()
		{
			Dispose(true);
			// The finalizer is skipped because the pointer has already been released.
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (m_pSliceImage3DUShort != null)
			{
				Module1.delete(m_pSliceImage3DUShort);
				// Nulling the pointer makes repeated Dispose calls do nothing.
				m_pSliceImage3DUShort = null;
			}
		}
	}
}
