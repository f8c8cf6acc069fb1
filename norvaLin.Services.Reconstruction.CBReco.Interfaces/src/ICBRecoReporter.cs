/*
 * Contract for a log broadcaster: observers register with Add and leave with Remove, WriteLog
 * sends text to them, and CBRecoReporter implements it.
 */
using System.Collections;

namespace norvaLin.Services.Reconstruction.CBReco
{
	public interface ICBRecoReporter
    {
        #region Properties

        int ObserverCount { get;}
        Hashtable ServerInformation { get; }

        #endregion

        #region Methods 

        void Add(ICBRecoObserver observer);

        void Remove(ICBRecoObserver observer);

		void WriteLog(string log);
		
        #endregion
	}
}
