/*
 * Client contract for a reconstruction session: connect to a host and port, then drive the task
 * with initialize, start, image, stop, release and command calls that each return a string.
 */
namespace norvaLin.Services.Reconstruction.CBReco
{
	public interface ICBReco
	{
		#region Properties

		string Status { get;}
		string Information { get;}
		int ServerTimeout{get; set;}

		#endregion

		#region Methods
		
		void Connect(string host, int port);
		void Disconnect();
		
		string Initialize(string parameters);
		string Start();
		string NextImage(string image);
		string Stop();
		string Release();
		string Command(string parameters);

		#endregion
	}
}
