/*
 * Server contract: Connect takes a table of client properties and returns an int, followed by the
 * same task lifecycle calls as ICBReco, each returning a string.
 */
using System.Collections;

namespace norvaLin.Services.Reconstruction.CBReco
{
	public interface ICBRecoServer
	{
		#region Properties

		string Status  { get;}
		Hashtable Information { get; }
		
		#endregion

		#region Methods

		int Connect(Hashtable clientProps);
		void Disconnect();
			
		string Initialize(string parameters);
		string Start();
		string NextImage(string image);
		string Stop();
		string Release();

		#endregion
	}
}
