/*
 * Describes one task failure by name, message, source, stack trace, timestamp and numeric code.
 */
using System;
namespace norvaLin.Services.Threading
{
  public interface ITaskError
  {
    string Name { get; set; }
    string Message { get; set; }
    string Source { get; set; }
    string StackTrace { get; set; }
    string TimeStamp { get; set; }
    Int32 ErrorCode { get; set; }
  }
}
