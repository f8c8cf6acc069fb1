namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// Service states. The plug-ins name them in their own words; names that stand for the same
	/// state share one value, since statuses are copied from one service to another.
	/// </summary>
	public enum State
	{
		unknown = 0,
		stateDontCreated = unknown,
		Start = unknown,
		initialized,
		INITIALIZED = initialized,
		Initialized = initialized,
		stateInit = initialized,
		running,
		RUNNING = running,
		stopped,
		paused,
		PAUSED = paused,
		finished,
		FINISHED = finished,
		Service = finished,
		// CBCtrl reads the raw image count (param2) of this state.
		Scan = finished,
		failure,
		FAILED = failure,
		Failed = failure,
		Error = failure,
		stateFailed = failure,
		ReadyForXray,
		WAITING = ReadyForXray,
		ScanInProgress,
		ImageInProgress,
		ReadyForRescueImage,
		ReadyForRecording,
		READY = ReadyForRecording,
		Active,
		PROCESSING = Active,
		stateWorking = Active,
		Idle,
		stateIdle = Idle,
		stateOK,
		DeviceError,
		ABORTED
	}
}
