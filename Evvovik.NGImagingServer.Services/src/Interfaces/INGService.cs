/*
 * Contract for a plugged-in service: identity, server facade access, status, command handling,
 * lifecycle steps and message sending.
 */
namespace Evvovik.NGImagingServer.Services.Interfaces
{
	public interface INGService
	{
		#region Properties
		string strAddress
		{
			get;
		}

		string strDescription
		{
			get;
		}

		IServerFacade ServerFacadeInterface
		{
			get;
			set;
		}
		#endregion
		
		IServiceStatus GetStatus();
		
		void HandleCmd( ref INGCmd Cmd );

		bool Init();
		
		bool Run();
		
		bool Stop();
		
		bool Exit();
		
		void SendMsg(string strMsg);
	}
}
