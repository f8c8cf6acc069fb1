namespace Evvovik.NGImagingServer.Services
{
	/// <summary>
	/// Error codes (HResult) the services report beside those of the server (269 process error).
	/// </summary>
	public enum NGExitCode
	{
		eTimeout = 270,
		eCmdObjectInitializationFailed = 271
	}
}
