/*
 * Receives log text; CBRecoReporter calls WriteLog on each registered observer.
 */
namespace norvaLin.Services.Reconstruction.CBReco
{
	public interface ICBRecoObserver
	{
		ICBRecoLogWriter Writer { get; set;}

		void WriteLog(string log);
	}
}
