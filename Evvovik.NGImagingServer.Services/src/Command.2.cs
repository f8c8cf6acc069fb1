using System.Xml.Serialization;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer.Services
{
	/// <summary>
	/// Summary description for command.
	/// </summary>

	public class Command
	{
		/// <summary>
		/// The Command XML string to send to server
		/// </summary>
		public string strXMLCmd;

		/// <summary>
		/// Base command with no behaviour: Execute does nothing and passed returns false, so an
		/// unchanged Command always raises EvtFailed when run by a Task.
		/// </summary>
		public Command(){}

		public virtual void Execute(){}
		
		/// <summary>
		/// Always false by default
		/// </summary>
		/// <returns></returns>
		public virtual bool passed()
		{
			return false;
		}
	}
}
