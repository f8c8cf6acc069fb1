using System;
using System.Runtime.InteropServices;


namespace Evvovik.License.CryptoModule.Interfaces
{
	/// <summary>
	/// ICryptoModule interface.
	/// </summary>
	[ComVisible(true)]
	[Guid("8C3B7C93-6DD6-4b86-AAA3-A1939486107B")]
	public interface ICryptoModule
	{
		/// <summary>
		/// Accepted an access code that has been received from IMS and adds the access code to the dongles memory.
		/// After that method will immediacy check the access code, which has been added, and will set status of the access code.
		/// </summary>
		/// <param name="activationCode">the IMS generates an AccessCode and adds it as a permission to use an LM function.</param>
		/// <param name="dongleSerial">usb key serial number</param>
		/// <returns>return xml string generated from ILMResponse</returns>
		string ActivationCode(string activationCode, string dongleSerial);

		/// <summary>
		/// Accepted a revocation code that has been received from IMS and deletes all stored AccessCodes for that LMFunction.
		/// After that, the corresponding license – except for the committed licenses – wil be available again. 
		/// </summary>
		/// <param name="revocationCode">revocation code that the IMS generates in the communication with the Dongle to authorize the removal of an AccessCodes.</param>
		/// <param name="dongleSerial">usb key serial number</param>
		/// <returns>return xml string generated from ILMResponse</returns>
		string RevocationCode(string revocationCode, string dongleSerial);

		/// <summary>
		/// Request a register code for client. which means request for a ticket with function of 0 and LibVersionSC set to Dongle program_version.
		/// The ticket from Register will used for send a subsequent function call to the LM.
		/// </summary>
		/// <returns>return ticket xml string. ticket contains SC generated from LM and EndTime of the alowed use the ticket</returns>
		string Register();

		/// <summary>
		/// The method was used during the two step register procedure of the license client but now it is almost depricated.
		/// </summary>
		/// <param name="xmlString"> Confirmation code that has been received from IMS</param>
		/// <returns>return an ILMResponse type</returns>
		ILMResponse ConfirmRegister(ref string xmlString);

		/// <summary>
		/// Request a ticket from LM for a LM function (see below). 
		/// For this function the client has to respond with the Response on the LMNGTransform function, which has been called on the client side before.
		/// The ticket contains RANDOM and should be used to compute a new GFR on the client side which will be compared to the GFR in the ticket to verify the correct dongle access, so NGEncrypted should contained GFR.
		/// Ocasionally this function may return an error due to insufficient licences.
		/// In that case the client has to take appropriate action. Options: wait until a licence is available or terminate the client.
		/// Free licences will be signalled by the LM via an event notification to the Information Management System (IMS).
		/// From the IMS it will be forwarded to the clients.
		/// Ticket should not be older than an applicationspecific timeout (e.g. seven days)
		/// If the lifetime of the ticket has exceeded this timeout the product will be deactivated.
		/// </summary>
		/// <param name="function"> actually the LM function to run. for example FLUXEDIT_VERIFY = 1000 or FLUXEDIT_EDIT = 2000</param>
		/// <param name="NGEncrypted">the client needs to take all relevant values of the variables that are in local dongle – produces a plain string as INPUT for the encryption function – put GFR into there – </param>
		/// <param name="dongleSerial">usb key serial number</param>
		/// <returns>return ticket xml string. ticket contains SC generated from LM and EndTime of the alowed use the ticket</returns>
		string RequestTicket(int function, byte[] NGEncrypted, string dongleSerial);

		/// <summary>
		/// Renewal of the licence reservation. 
		/// Starts a ticketprolonging. That means as a result of this call the EndTime of an issued ticket will be extended by the licence server.
		/// </summary>
		/// <param name="function"> actually the LM function to run. for example FLUXEDIT_VERIFY = 1000 or FLUXEDIT_EDIT = 2000</param>
		/// <param name="dongleSerial">usb key serial number</param>
		/// <returns>return ticket xml string. ticket contains SC generated from LM and EndTime of the alowed use the ticket</returns>
		string RenewTicket(int function, string dongleSerial);

		/// <summary>
		/// Has to be called when the execution context for LM function will terminate.
		/// By means of the function call ReturnTicket the reservation of a licence for clientFunction can be released explicitly. 
		/// Clients should be programmed in such a way that this method will be called whenever possible.
		/// When the original context of the calling client for the given LM-function can not end properly
		/// (e.g. by “Stop process” from within Windows TaskManager)
		/// watchdog functions within the Dongle will force a return of the ticket on an expiration of the ticket.
		/// In a distributed environment clients as well as the LM can be located on different computers.
		/// </summary>
		/// <param name="function"> actually the LM function to run. for example FLUXEDIT_VERIFY = 1000 or FLUXEDIT_EDIT = 2000</param>
		/// <param name="dongleSerial">usb key serial number</param>
		/// <returns>return ticket xml string. ticket contains SC generated from LM and EndTime of the alowed use the ticket</returns>
		string ReturnTicket(int function, string dongleSerial);

		/// <summary>
		/// Informs about the status (usage and timing) of the LM functions.
		/// </summary>
		/// <returns> Retuens xml string generated From ILMInventory</returns>
		string State();

		/// <summary>
		/// Requests informations about the contents of the Dongle.
		/// </summary>
		/// <returns>returns xml string generated from ILMInventory </returns>
		string Inventory();

		/// <summary>
		/// Read-only for COM clients; no setter is exposed on the interface.
		/// </summary>
		string Version
		{
			get;
		}

		/// <summary>
		/// Parses a response XML string back into an ILMResponse, the reverse of the strings the
		/// other methods return.
		/// </summary>
		ILMResponse VerifyResponse(string xmlString);
	}
}
