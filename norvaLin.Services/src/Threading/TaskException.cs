/*
 * Wraps a task error in an ApplicationException whose message is the error's message, optionally
 * with an inner exception.
 */
using System;

namespace norvaLin.Services.Threading
{
  public class TaskException : ApplicationException, ITaskException
  {
    private TaskError m_ErrorInformation;

    public ITaskError ErrorInformation
    {
      get { return m_ErrorInformation; }
    }

    public TaskException(ITaskError error)
      : base(error.Message)
    {
      // The cast throws InvalidCastException for any ITaskError that is not a TaskError.
      m_ErrorInformation = (TaskError) error;
    }

    public TaskException(ITaskError error, Exception inner)
      : base(error.Message, inner)
    {
      m_ErrorInformation = (TaskError) error;
    }
  }
}
