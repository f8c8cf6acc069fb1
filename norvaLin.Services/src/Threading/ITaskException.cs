/*
 * Exposes the error details carried by a task exception to callers.
 */
namespace norvaLin.Services.Threading
{
  public interface ITaskException
  {
    ITaskError ErrorInformation { get; }
  }
}
