/*
 * Base unit of work that Task runs; this default's passed() always reports failure.
 */
namespace Evvovik.NGImagingServer.Services
{
	public class Command
	{
		public string strXMLCmd = null;

		public Command()
		{
		}
		
		public virtual void Execute()
		{
		}

		public virtual bool passed()
		{
			return false;
		}
	}
}
