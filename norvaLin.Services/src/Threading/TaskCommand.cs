/*
 * Lists task commands, each value a distinct single bit, None included.
 */
namespace norvaLin.Services.Threading
{
  public enum TaskCommand
  {
    Stop = 0x00000002,
    None = 0x00000001,
    Initialize = 0x00000004
  }
}
