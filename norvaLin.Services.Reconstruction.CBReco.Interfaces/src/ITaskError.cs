/*
 * Properties describing one task error, implemented by TaskError; every property is both readable
 * and writable.
 */
namespace norvaLin.Services.Reconstruction.CBReco
{
	public interface ITaskError
	{
		#region Properties

		string TimeStamp { get;set;}
		string Source { get;set;}
		string Name { get;set;}
		string Message { get;set;}
		string StackTrace { get;set;}
		int ErrorCode { get; set;}

		#endregion
	}
}
