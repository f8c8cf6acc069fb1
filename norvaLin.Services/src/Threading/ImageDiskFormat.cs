/*
 * Lists on-disk image formats, each value a distinct single bit.
 */
namespace norvaLin.Services.Threading
{
  public enum ImageDiskFormat
  {
    Img = 0x00000002,
    Raw = 0x00000001,
    IMAGEMATRIX_BINARY_SINGLE = 0x00000004
  }
}
