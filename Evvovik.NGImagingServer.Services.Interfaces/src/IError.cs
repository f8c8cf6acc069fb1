namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// Error part of a service status.
	/// </summary>
	public interface IError
	{
		string Message { get; set; }
		string Time { get; set; }
		string Source { get; set; }
		string StackTrace { get; set; }
		int HResult { get; set; }

		void Clear();
		string GetXmlString();
	}
}
