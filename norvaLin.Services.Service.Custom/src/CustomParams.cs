/*
 * Holds settings for a task as a TaskParams subclass: integer volume sizes per axis, double voxel
 * sizes per axis, a Parker weight flag and a padding mode. The constructor gives every field a
 * default, and each property reads or writes its backing field directly with no checks, so callers
 * may set any value, including zero or negatives, in any order.
 */
using System.Resources;
using System.Runtime.CompilerServices;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Service.Custom
{
  public class CustomParams : TaskParams
  {
    #region members

    private double m_VoxelSizeX;
    private double m_VoxelSizeY;
    private double m_VoxelSizeZ;
    private int m_VolSizeX;
    private int m_VolSizeY;
    private int m_VolSizeZ;
    private bool m_ParkerWeight;
    /// <summary>
    /// Members carry explicit values 0, 1 and 2, so int casts stay stable even if members are
    /// reordered.
    /// </summary>
    public enum EPaddingMode
    {
      PaddingModeNone = 0x00000000,
      PaddingModeZero = 0x00000001,
      PaddingModeGauss = 0x00000002
    };
    EPaddingMode m_PaddingMode;

    #endregion members

    public CustomParams()
      : base()
    {
      m_ParkerWeight = false;
      m_VolSizeX = 1024;
      m_VolSizeY = 1024;
      m_VolSizeZ = 1024;
      m_VoxelSizeX = 0.144;
      m_VoxelSizeY = 0.144;
      m_VoxelSizeZ = 0.144;
      // The default is Gauss padding rather than the enum's zero value None.
      m_PaddingMode = EPaddingMode.PaddingModeGauss;
    }

    public bool ParkerWeight
    {
      get { return m_ParkerWeight; }
      set { m_ParkerWeight = value; }
    }
    public int VolSizeX
    {
      get { return m_VolSizeX; }
      set { m_VolSizeX = value; }
    }
    public int VolSizeY
    {
      get { return m_VolSizeY; }
      set { m_VolSizeY = value; }
    }
    public int VolSizeZ
    {
      get { return m_VolSizeZ; }
      set { m_VolSizeZ = value; }
    }
    public double VoxelSizeX
    {
      get { return m_VoxelSizeX; }
      set { m_VoxelSizeX = value; }
    }
    public double VoxelSizeY
    {
      get { return m_VoxelSizeY; }
      set { m_VoxelSizeY = value; }
    }
    public double VoxelSizeZ
    {
      get { return m_VoxelSizeZ; }
      set { m_VoxelSizeZ = value; }
    }
    public EPaddingMode PaddingMode
    {
      get { return m_PaddingMode; }
      set { m_PaddingMode = value; }
    }
  }
}
