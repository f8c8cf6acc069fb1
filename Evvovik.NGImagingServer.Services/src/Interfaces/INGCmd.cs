using System;
using System.IO;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// Service command
	/// </summary>
	public interface INGCmd
	{
		#region simple properties
		/// <summary>
		/// the IP address of the client
		/// </summary>
		string strClientIPAddress
		{
			get;
		}

		/// <summary>
		/// the IP address of the server
		/// </summary>
		string strServerIPAddress
		{
			get;
		}

		/// <summary>
		/// the id of the Session
		/// </summary>
		ulong ulSessionID
		{
			get;
		}

		/// <summary>
		/// the id of the service provider
		/// </summary>
		string strServiceProvider
		{
			get;
		}
		#endregion

		#region extensive properties
		/// <summary>
		/// Unlike the read-only connection fields above, these can be set after creation.
		/// </summary>
		string Time
		{
			get;
			set;
		}

		string Type
		{ 
			get;
			set;
		}

		string strXMLBody
		{
			get;
			set;
		}

		string strXMLHeader
		{
			get;
			set;
		}
		#endregion

		#region methods
		void Dump(TextWriter writer);

		string Dump();

		string GetXMLString();

		bool ReadFromString(string strCmd);

		bool ReadFromFile(FileStream fs);
		#endregion

		/// <summary>
		/// Part of the command contract, so a service can reply through the command it received.
		/// </summary>
		void SendAnswer();

	}
}
