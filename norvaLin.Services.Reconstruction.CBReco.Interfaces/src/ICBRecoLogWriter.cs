/*
 * Sink for log text; CBRecoObserver passes each log string to Write.
 */
namespace norvaLin.Services.Reconstruction.CBReco
{
	public interface ICBRecoLogWriter
	{
		void Write(string log);
	}
}
