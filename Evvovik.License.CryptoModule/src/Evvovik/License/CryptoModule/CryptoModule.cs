/*
 * Builds XML request strings for a license server and turns its XML replies into typed response
 * objects, with the class exposed to COM. Most request builders put the client ID that Register
 * sets into an XML command object and serialize it through CreateRequestCommand. VerifyResponse
 * and ConfirmRegister parse a reply, read its STATUS block, find which command it answers, check
 * an RSA signature over the signed part where needed, and pull out the fields. For a Register
 * reply, ConfirmRegister computes a MAC over a byte range of this module's own assembly file and
 * replaces the caller's string with the ConfirmRegister request. RequestTicket stores code bytes
 * from a TLV buffer in m_Code, and a later signed LicenseRequest or TicketRenew reply decrypts
 * them with Rijndael.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;
using Mono.Math;
using Evvovik.License.CryptoModule.Interfaces;
using Evvovik.License.CryptoModule.Xml;  

namespace Evvovik.License.CryptoModule
{
 /// <summary>
 /// The fixed Guid and ComVisible attributes give COM clients a stable identity for this class;
 /// changing the Guid breaks existing COM registrations.
 /// </summary>
 [Guid("0E493FC6-787D-4170-86F2-D0B31E864FD7")]
 [ComVisible(true)]
 public class CryptoModule : ICryptoModule
   
 {
  //the LicenseServer XML url 
  private const string LICENCE_SERVER_XML_URL         = "urn:Evvovik:LicenseServer";
  //the version of the crypto module library
  private const string LibVERSION = "1.0";

  /// <summary>
  /// These strings are matched against the element name that GetRequestCommand returns, so they
  /// must equal the server's element names exactly, including case, as with STATUS.
  /// </summary>
  private const string REQUEST_COMMAND_REGISTER          = "Register";
  private const string REQUEST_COMMAND_CONFIRM_REGISTER  = "ConfirmRegister";
  private const string REQUEST_COMMAND_ACTIVATION        = "Activation";
  private const string REQUEST_COMMAND_INVENTORY         = "Inventory";
  private const string REQUEST_COMMAND_LICENSE_REQUEST   = "LicenseRequest";
  private const string REQUEST_COMMAND_LICENSE_RETURN   = "LicenseReturn";
  private const string REQUEST_COMMAND_TICKET_RENEW      = "TicketRenew";
        private const string REQUEST_COMMAND_REVOCATION        = "Revocation";
        private const string REQUEST_COMMAND_STATUS            = "STATUS";

  /// <summary>
  /// Values of the algorithm attribute in a Register reply: Encrypt maps 0 to MACTripleDES and 1 to
  /// HMAC-SHA1, and any other value yields an empty reply.
  /// </summary>
  private const int LICENCE_SERVER_AlgorithmType_MAC  = 0;
  private const int LICENCE_SERVER_AlgorithmType_HMAC = 1;

  //member variables
  private byte[] m_Code;
  /// <summary>
  /// Stays empty until Register calls Init, so requests built before Register carry an empty
  /// ClientID.
  /// </summary>
  private string m_ClientID = string.Empty;

  /// <summary>
  /// No setup happens here; the client ID is only assigned by Register.
  /// </summary>
  public CryptoModule()
  {

  }

  /// <summary>
  /// Holds the code part taken from RequestTicket's TLV buffer, which later ticket replies decrypt;
  /// callers can also read or replace it directly.
  /// </summary>
  public byte[] Code
  {
   get
   {
    return m_Code;
   }
   set
   {
    m_Code = value;
   }
  }

		/// <summary>
		/// Plain cast of the server's numeric code to the enum; any int is accepted, even one with
		/// no named member.
		/// </summary>
		[MTAThread]
	private ILMErrorCodes ErrorCode(int code)
		{
			return (ILMErrorCodes)code;
		}

  /********************************************
   * property for library version informations
   ******************************************/
  public string Version
  {
   get
   {
    return LibVERSION;
   }
  }
  /// <summary>
  /// Handles only replies to a Register request: after the STATUS and signature checks it reads the
  /// confirm key, position, length and algorithm, builds the reply MAC, and overwrites xmlString
  /// with the ConfirmRegister request to send back. On every other path xmlString is left as it was
  /// and the returned type tells the caller whether a reply was produced.
  /// </summary>
  public ILMResponse ConfirmRegister(ref string xmlString)
  {
   ILMResponse response = new LMResponse();
   // A null Status means the STATUS block was missing or incomplete, and that includes text that
   // does not parse as XML.
   Status status = StatusFromResponse(xmlString);

   //status info invalid
   if (status == null)
   {
    response.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
    return response;
   }

   //if status isn't o.k. return error
   if (status.ErrorCode > 0)
   {
    // Only codes above zero count as errors; zero and negative codes continue as success.
    response.Type = ILMResponseType.RESPONSE_TYPE_ERROR;
    response.ErrorCode = ErrorCode(status.ErrorCode);
    response.ErrorMessage = status.ErrorMessage;
    response.Status = status.State;
    response.Time = status.Time;

    return response;
   }

   //get the command from response string
   string command = GetRequestCommand(xmlString);
   // The command is the name of the first element nested in COMMAND's first child; an empty name
   // means the layout did not match.
   if (IsEmptyString(command))
   {
    response.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
    return response;
   }

   //for now only accept answers to control requests
   if (command.Equals(REQUEST_COMMAND_REGISTER))
   {
    //to accept Register messages we have to verify the signature of the server
    if (!IsSignedResponseValid(xmlString))
    {
     response.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
     return response;
    }
    //fill confirm data
    string key = ConfirmKeyFromResponse(xmlString);
    // All four values come from attributes of one element inside the signed part, and each must be
    // present and non-blank before any file is read.
    string position= ConfirmPositionFromResponse(xmlString);
    string length = ConfirmLengthFromResponse(xmlString);
    string algorithm = ConfirmAlgorithmFromResponse(xmlString);
    if ( IsEmptyString(key) || IsEmptyString(position) || IsEmptyString(length) || IsEmptyString(algorithm))
    {
     response.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
     return response;
    }
    
    // The response is filled before the reply is built, so a failure inside ReplyKey still returns
    // CONFIRM_REGISTER while xmlString becomes the request with an empty Response.
    response.Type = ILMResponseType.RESPONSE_TYPE_CONFIRM_REGISTER;
    response.ErrorCode = ErrorCode(status.ErrorCode);
    response.ErrorMessage = status.ErrorMessage;
    response.Status = status.State;
    response.Time = status.Time;
    //create client reply
    string cmd = ReplyKey(key, algorithm, position, length);
    // Confirm wraps the MAC text in a ConfirmRegister command tagged with the current client ID.
    xmlString = Confirm(cmd);
    return response;
   }

   //for all other commands isn't a response necessary
   response.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
   // Replies to any command other than Register need no client answer and are reported as invalid
   // here.
   return response;
  }
  /// <summary>
  /// Single entry point for server replies: it checks STATUS first, then chooses the response type
  /// by the answered command name. Inventory, LicenseRequest, TicketRenew and Revocation replies
  /// must pass signature verification before their data is used. Any exception, such as a
  /// non-numeric function value or bad Base64, ends in an invalid response instead of being thrown
  /// to the caller.
  /// </summary>
  public ILMResponse VerifyResponse(string xmlString)
  {
   //the command which belongs to the response data.
   string command = string.Empty;

   try
   {
    // STATUS is parsed before the command name, so an error reply is reported as ERROR whatever
    // command it answers.
    Status status = StatusFromResponse(xmlString);
    //status info invalid
    if (status == null)
    {
     ILMResponse invalid = new LMResponse();
     invalid.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
     return invalid;
    }

    //if status isn't o.k. return error
    if (status.ErrorCode > 0)
    {
     ILMResponse error = new LMResponse();
     error.Type = ILMResponseType.RESPONSE_TYPE_ERROR;
     error.ErrorCode = ErrorCode(status.ErrorCode);
     error.ErrorMessage = status.ErrorMessage;
     error.Status = status.State;
     error.Time = status.Time;
     return error;
    }

    // An empty name means the reply has no recognizable command element, so the reply is reported
    // as invalid.
    command = GetRequestCommand(xmlString);
    if (IsEmptyString(command))
    {
     ILMResponse invalid = new LMResponse();
     invalid.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
     return invalid;
    }

    //Register-------------------
    if (command.Equals(REQUEST_COMMAND_CONFIRM_REGISTER))
    {
     // A reply to ConfirmRegister carries only status data and is mapped to the register message
     // type without a signature check.
     ILMResponse resp = new LMResponse();
     resp.Type = ILMResponseType.RESPONSE_TYPE_REGISTER_MESSAGE;
     resp.ErrorCode = ErrorCode(status.ErrorCode);
     resp.ErrorMessage = status.ErrorMessage;
     resp.Status = status.State;
     resp.Time = status.Time;
     return resp;
    }

    //Activation-------------------
    if(command.Equals(REQUEST_COMMAND_ACTIVATION))
    {
     ILMResponse resp = new LMResponse();
     resp.Type = ILMResponseType.RESPONSE_TYPE_ACTIVATION_CODE;
     resp.ErrorCode = ErrorCode(status.ErrorCode);
     resp.ErrorMessage = status.ErrorMessage;
     resp.Status = status.State;
     resp.Time = status.Time;
     return resp;
    }

    //Inventory-----------------
    //to accept Inventory messages we have to verify the signature of the server
    if (command.Equals(REQUEST_COMMAND_INVENTORY))
    {

     // The signature covers the inventory list, so the dongle list is built only after
     // verification succeeds.
     if (!IsSignedResponseValid(xmlString))
     {
      ILMResponse invalid = new LMResponse();
      invalid.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
      return invalid;
     }

     // Inventory results are returned as an ILMInventory, a richer type than the plain ILMResponse
     // of other branches.
     ILMInventory inventory = new LMInventory();
     inventory.Type = ILMResponseType.RESPONSE_TYPE_INVENTORY;
     // An empty list here can mean either no dongles or a parse failure, because
     // InventoryFromResponse swallows its errors.
     List<ILMDongleItem> dongleList = InventoryFromResponse(xmlString);
     inventory.DongleList = dongleList;
     inventory.ErrorCode = ErrorCode(status.ErrorCode);
     inventory.ErrorMessage = status.ErrorMessage;
     inventory.Status = status.State;
     inventory.Time = status.Time;
     return inventory;
    }

    //License Request---------------
    if (command.Equals(REQUEST_COMMAND_LICENSE_REQUEST))
    {
     //to accept LicenseRequest messages we have to verify the signature of the server
     if (!IsSignedResponseValid(xmlString))
     {
      ILMResponse invalid = new LMResponse();
      invalid.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
      return invalid;
     }

     ILMTicket ticket = new LMTicket();
     string endTime = TicketEndTimeFromResponse(xmlString);
     string function = TicketFunctionFromResponse(xmlString);
     // The rewrapped key is optional, unlike end time, function and dongle serial, which must all
     // be present for a ticket.
     string wrappedData = UnWrappedKeyFromResponse(xmlString);
     string dongleSerial = DongleSerialFromResponse(xmlString);
     if (IsEmptyString(endTime) || IsEmptyString(function) || IsEmptyString(dongleSerial))
     {
      ticket.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
      return ticket;
     }

     ticket.Type = ILMResponseType.RESPONSE_TYPE_CREATE_TICKET;
     ticket.ErrorCode = ErrorCode(status.ErrorCode);
     ticket.ErrorMessage = status.ErrorMessage;
     ticket.Status = status.State;
     ticket.Time = status.Time;
     // Convert.ToInt32 throws on non-numeric text; the outer catch then turns the whole reply into
     // an invalid response.
     ticket.Function = Convert.ToInt32(function);
     ticket.EndTime = endTime;
     ticket.DongleSerial = dongleSerial;
     // Decryption runs only when the reply carries a rewrapped key, so a ticket without one has no
     // DecryptedData set.
     if (!IsEmptyString(wrappedData))
     {
      // The attribute is Base64 text; the decoded bytes become the Rijndael key, and m_Code, saved
      // by an earlier RequestTicket, is the input decrypted with it.
      byte[] wrappedKey = Convert.FromBase64String(wrappedData);
      byte[] decryptedData = NGDecrypt(m_Code, wrappedKey);
      ticket.DecryptedData = decryptedData;
     }
     return ticket;
    }

    //License Return---------------
    if (command.Equals(REQUEST_COMMAND_LICENSE_RETURN))
    {

     //here we get tha data from the request data
     ILMTicket ticket = new LMTicket();
     // For a return, function and dongle serial are read from the echoed request element under
     // COMMAND's first child, not from a signed part, and no signature is checked.
     string function = TicketFunctionFromRequest(xmlString);
     string dongleSerial = DongleSerialFromRequest(xmlString);
     if (IsEmptyString(function) || IsEmptyString(dongleSerial))
     {
      ticket.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
      return ticket;
     }

     // No end time or decrypted data is set on a return ticket, unlike the request and renew
     // branches.
     ticket.Type = ILMResponseType.RESPONSE_TYPE_RETURN_TICKET;
     ticket.ErrorCode = ErrorCode(status.ErrorCode);
     ticket.ErrorMessage = status.ErrorMessage;
     ticket.Status = status.State;
     ticket.Time = status.Time;
     ticket.Function = Convert.ToInt32(function);
     ticket.DongleSerial = dongleSerial;
     return ticket;
    }

    //Ticket Renew-------------------
    if (command.Equals(REQUEST_COMMAND_TICKET_RENEW))
    {
     //to accept TicketRenew messages we have to verify the signature of the server
     if (!IsSignedResponseValid(xmlString))
     {
      ILMResponse invalid = new LMResponse();
      invalid.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
      return invalid;
     }

     // Same extraction as the LicenseRequest branch; only the response type differs, which tells
     // the caller the ticket was renewed.
     ILMTicket ticket = new LMTicket();
     string endTime = TicketEndTimeFromResponse(xmlString);
     string function = TicketFunctionFromResponse(xmlString);
     string wrappedData = UnWrappedKeyFromResponse(xmlString);
     string dongleSerial = DongleSerialFromResponse(xmlString);
     if (IsEmptyString(endTime) || IsEmptyString(function) || IsEmptyString(dongleSerial))
     {
      ticket.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
      return ticket;
     }

     ticket.Type = ILMResponseType.RESPONSE_TYPE_RENEW_TICKET;
     ticket.ErrorCode = ErrorCode(status.ErrorCode);
     ticket.ErrorMessage = status.ErrorMessage;
     ticket.Status = status.State;
     ticket.Time = status.Time;
     ticket.Function = Convert.ToInt32(function);
     ticket.EndTime = endTime;
     ticket.DongleSerial = dongleSerial;
     if (!IsEmptyString(wrappedData))
     {
      byte[] wrappedKey = Convert.FromBase64String(wrappedData);
      byte[] decryptedData = NGDecrypt(m_Code, wrappedKey);
      ticket.DecryptedData = decryptedData;
     }
     return ticket;
    }

    //Revocation-------------------
    if (command.Equals(REQUEST_COMMAND_REVOCATION))
    {
     //to accept Revocation messages we have to verify the signature of the server
     if (!IsSignedResponseValid(xmlString))
     {
      ILMResponse invalid = new LMResponse();
      invalid.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
      return invalid;
     }

     // The confirmation code sits three levels down in the signed part and must be non-blank for
     // the reply to count as valid.
     ILMConfirmationCode code = new LMConfirmationCode();
     string confirmationCode = ConfirmationCodeFromResponse(xmlString);
     if ( IsEmptyString(confirmationCode))
     {
      code.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
      return code;
     }

     code.Type = ILMResponseType.RESPONSE_TYPE_CONFIRMATION_CODE;
     code.ErrorCode = ErrorCode(status.ErrorCode);
     code.ErrorMessage = status.ErrorMessage;
     code.Status = status.State;
     code.Time = status.Time;
     code.Code = confirmationCode;
     return code;
    }

    //STATUS-------------------
    if (command.Equals(REQUEST_COMMAND_STATUS))
    {
     // A STATUS reply has no payload, so only the status fields are copied.
     ILMResponse status_response = new LMResponse();
     status_response.Type = ILMResponseType.RESPONSE_TYPE_STATUS;
     status_response.ErrorCode = ErrorCode(status.ErrorCode);
     status_response.ErrorMessage = status.ErrorMessage;
     status_response.Status = status.State;
     status_response.Time = status.Time;
     return status_response;
    }

    // Reached when the command name matches none of the known commands.
    ILMResponse resp_invalid = new LMResponse();
    resp_invalid.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
    return resp_invalid;

   }
   catch (Exception e)
   {
       // The exception message is captured but not passed on; callers see only the invalid type.
       string error = e.Message;
    ILMResponse resp_invalid = new LMResponse();
    resp_invalid.Type = ILMResponseType.RESPONSE_TYPE_IN_VALID;
    return resp_invalid;
   }
  }


  #region Private Methods

  //crypto module methods ------------------------------------------------
  //get the public key from system
  private byte[] GetPublicKey()
  {
   //placeholder: obfuscated public key part
   byte[] t = new byte[128];
   //placeholder: public key mask
   byte[] k = new byte[128];

   // Combines two 128-byte arrays byte by byte with XOR; the result is used as the 1024-bit RSA
   // modulus in VerifySignature.
   for (int i=0; i<128; i++)
   {
    t[i] = (byte)(k[i] ^ t[i]); 
   }
   return t;
  }

  /// <summary>
  /// Computes signature^65537 mod modulus, strips the PKCS#1 padding and compares what remains byte
  /// by byte with the SHA-1 digest. Returns true only when lengths and every byte match; any
  /// exception along the way counts as failure.
  /// </summary>
  private bool VerifySignature(byte[] signedData, byte[] signature)
  {
   bool retVal = false;
   byte[] modulus = GetPublicKey();
   try
   {
    // The modulus is fully byte-reversed and the signature has its 4-byte words reversed; both
    // must be in the order the BigInteger constructor expects before the modular power is taken.
    byte[] m = AdjustByteOrderHost(modulus);
    signature = AdjustByteOrderDongle(signature);
    // With the public exponent, encryption is the same operation as signature recovery, so this
    // call yields the padded digest block.
    byte[] hash = RsaEncrypt(m, signature);
    // Returns null when the block is not 128 bytes with a 00 02 header followed by a zero
    // separator, and the null check below then rejects the signature.
    hash = DecodePkcs1Padding(hash);
    // A SHA-1 digest is 20 bytes, so a well-formed block leaves exactly 20 bytes for the
    // comparison.
    if (hash != null && hash.Length == signedData.Length)
    {
     retVal = true;
     for (int i=0; i<hash.Length; i++)
     {
      if (hash[i] != signedData[i])
      {
       retVal = false;
       break;
      }
     }
    }
   }
   catch (Exception)
   {
    retVal = false;
   }

   return retVal;
  }

  /// <summary>
  /// Expects a 128-byte block starting with 0x00, 0x02, then nonzero filler, a single 0x00
  /// separator, then the payload, and returns the payload bytes. Example: filler at indices 2 to
  /// 106 and the zero at 107 leave indices 108 to 127, a 20-byte payload.
  /// </summary>
  private byte[] DecodePkcs1Padding(byte[] data)
  {
   //check 1 byte as leading 00 
   if (data.Length == 128 && data[0] == 0x00 && data[1] == 0x02)
   {
   
    bool isFound = false;
    int i = 0;

    //skip the fix byte
    i = 2;

    // Scans from index 2 for the first zero byte; i is moved one past it so that the copy starts
    // at the payload.
    while ( !isFound && i < 128)
    {
     if (data[i] == 0x00)
     {
      //padding found
      isFound = true;
      i++;
      break;
     }
     i++;
    }
    // Without a separator there is no payload boundary, so the method falls through to return
    // null.
    if (isFound)
    {
     //create arraylist from byte array
     ArrayList retVal = new ArrayList(128 - i);
     while(i < 128)
     {
      retVal.Add(data[i++]);
     }
     // A zero at index 127 leaves i at 128 and yields an empty array, which can never equal a
     // 20-byte digest.
     return (byte[])retVal.ToArray(Type.GetType("System.Byte"));
    }
   }
   return null;
  }

  /// <summary>
  /// Reverses the whole array byte by byte: byte i lands at index Length-1-i, so 01 02 03 04 05 06
  /// 07 08 becomes 08 07 06 05 04 03 02 01. The length must be a multiple of 4, or the last
  /// iteration indexes past the end and throws.
  /// </summary>
  private byte[] AdjustByteOrderHost(byte[] data)
  {
   byte[] retVal = new byte[data.Length];
   for (int i=0; i<data.Length; i += 4)
   {
    retVal[(data.Length)-4-i]   = data[i+3];
    retVal[(data.Length)-4-i+1] = data[i+2];
    retVal[(data.Length)-4-i+2] = data[i+1];
    retVal[(data.Length)-4-i+3] = data[i];
   }
   return retVal;
  }
  /// <summary>
  /// Reverses the order of 4-byte words but keeps each word's bytes in place, so 01 02 03 04 05 06
  /// 07 08 becomes 05 06 07 08 01 02 03 04. As with AdjustByteOrderHost, the length must be a
  /// multiple of 4.
  /// </summary>
  private byte[] AdjustByteOrderDongle(byte[] data)
  {
   byte[] retVal = new byte[data.Length];
   for (int i=0; i<data.Length; i += 4)
   {
    retVal[(data.Length)-4-i]   = data[i];
    retVal[(data.Length)-4-i+1] = data[i+1];
    retVal[(data.Length)-4-i+2] = data[i+2];
    retVal[(data.Length)-4-i+3] = data[i+3];
   }
   return retVal;
  }
  /// <summary>
  /// Raises data to the fixed exponent 65537 modulo the given modulus and returns the result as
  /// exactly 128 bytes.
  /// </summary>
  private byte[] RsaEncrypt(byte[] modulus, byte[] data)
  {
   //"0x010001";
   BigInteger e = new BigInteger((uint)65537);
   BigInteger m = new BigInteger(modulus);
   BigInteger t = new BigInteger(data);
   // The result is smaller than the modulus, so for a 128-byte modulus it never needs more than
   // 128 bytes.
   BigInteger r = t.ModPow(e, m);

   ArrayList retVal = new ArrayList(128);
   byte[] tmp = r.GetBytes();
   // GetBytes drops leading zeros; left-padding restores the fixed width, so a 127-byte result
   // gets one 0x00 in front and DecodePkcs1Padding still sees the leading zero at index 0.
   if (tmp.Length < 128)
   {
    for (int i=tmp.Length; i<128; i++)
    {
     retVal.Add((byte)0);
    }
   }
   retVal.AddRange(tmp);
   
   // The intermediate values are cleared once the bytes have been copied out.
   t.Clear();
   r.Clear();

   return (byte[])retVal.ToArray(Type.GetType("System.Byte"));
  }

  //calculate the SHA1 hash value of the given data.
  private byte[] HashSignData(string data)
  {
   byte[] retVal;
   UnicodeEncoding ue = new UnicodeEncoding();
   // UnicodeEncoding encodes as UTF-16 little-endian, two bytes per character here, so the server
   // must hash the same UTF-16 form for digests to match.
   byte[] btData = ue.GetBytes(data);

   SHA1Managed sha = new SHA1Managed();
   // SHA-1 yields 20 bytes, the length VerifySignature expects after unpadding.
   retVal = sha.ComputeHash(btData);
   
   return retVal;
  }

  //to encrypt the code with a echipher key
  private string Encrypt(byte[] data, byte[] key, int algorithmType)
  {
   // Any algorithm type other than the two known values leaves this empty, and that empty string
   // is sent as the confirm response.
   string retVal = string.Empty;

   // Both branches return the MAC as Base64 text, or an empty string when the primitive throws.
   if (algorithmType == LICENCE_SERVER_AlgorithmType_MAC)
   {
    retVal = EncryptWithMACTripleDES(data, key);
   }
   else if (algorithmType == LICENCE_SERVER_AlgorithmType_HMAC)
   {
    retVal = EncryptWithHMACSHA1(data, key);
   }

   return retVal;
  }

  //to encrypt the code with a echipher key with the MAC algorithm
  private string EncryptWithMACTripleDES(byte[] data, byte[] key)
  {
   string error = string.Empty;
   string retVal = string.Empty;

   try
   {
    // MACTripleDES accepts only 16- or 24-byte keys; any other key length throws and the method
    // returns an empty string.
    MACTripleDES encoder = new MACTripleDES(key);
    byte[] mac = encoder.ComputeHash(data);
    retVal = System.Convert.ToBase64String(mac);
   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }

  //to encrypt the code with a cipher key with the HMAC algorithm
  private string EncryptWithHMACSHA1(byte[] data, byte[] key)
  {
   string error = string.Empty;
   string retVal = string.Empty;

   try
   {
    // HMACSHA1 accepts keys of any length, so unlike the Triple DES branch, key size alone does
    // not make it fail.
    HMACSHA1 encoder = new HMACSHA1(key); 
    // The HMAC acts as the stream's transform and Stream.Null discards the output; the data only
    // flows through to be hashed.
    CryptoStream m_HMACSHA1Instance = new CryptoStream (Stream.Null, encoder, CryptoStreamMode.Write);
    m_HMACSHA1Instance.Write(data, 0, data.Length);
    // Closing the stream runs the final block, and the Hash property is only ready after that.
    m_HMACSHA1Instance.Close();

    //result
    byte[] hmac = encoder.Hash;
    // A 20-byte HMAC-SHA1 value becomes 28 Base64 characters.
    retVal = System.Convert.ToBase64String(hmac);
   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }


  //to verify the signed data
  private bool IsSignedResponseValid(string xmlString)
  {
   // Fails at once when the text does not parse or has no COMMAND element in the license-server
   // namespace.
   XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return false;
   }

   //the signature value is in the first child element of SIGNATURE and the signed data
   //is in the second child element. We want to have both...
   try
   {
    // XmlNodeList returns null for an index past the end, so each null check below covers a
    // missing element rather than a thrown exception.
    XmlNodeList childNodes = server.ChildNodes;
    //GET the signature-----------------------------
    if ( childNodes == null)
    {
     return false;
    }
    // By position, COMMAND's second child is the signature block: its first child is the signed
    // content and its second carries the Base64 signature in a value attribute.
    XmlNode signatureNode = childNodes[1];
    //get the first child node
    if (signatureNode == null)
    {
     return false;
    }
    childNodes = signatureNode.ChildNodes;
    //get the first child which is the signature
    if (childNodes == null)
    {
     return false;
    }
    // The signed content element; its inner XML, after normalization, is the text that gets
    // hashed.
    XmlNode sigNode = childNodes[0];
    if (sigNode == null)
    {
     return false;
    }

    // Taken from the same child list as the signed content, one position after it.
    XmlNode signatureValueNode = childNodes[1];

    if (signatureValueNode == null)
    {
     return false;
    }
    // The value attribute holds the Base64 signature that VerifySignature checks against the hash.
    XmlAttribute signatureAtt = signatureValueNode.Attributes["value"];
    if (signatureAtt == null)
    {
     return false;
    }



    //Get and prepare the data for hashing--------
    if (IsEmptyString(sigNode.NamespaceURI))
    {
     return false;
    }

    // The namespace declaration that InnerXml repeats on child elements; it is built with single
    // quotes because double quotes are converted before it is removed.
    string ns = "xmlns='" + sigNode.NamespaceURI + "'";

    string signature = signatureAtt.Value;
    string hashString = sigNode.InnerXml;

    // Normalization order matters: quotes become single quotes first, so the namespace text built
    // above matches exactly when it is removed next.
    hashString = hashString.Replace("\"", "'");
    //get rid of the namespace and whitespaces
    hashString = hashString.Replace(ns, "");
    // Every space is stripped, including spaces inside attribute values, so the server must hash
    // the same space-free text.
    hashString = hashString.Replace(" ", "");

    if (IsEmptyString(signature) || IsEmptyString(hashString))
    {
     return false;
    }

    //calaculate the hash and verify the signature
    byte[] hashData = HashSignData(hashString);
    // Bad Base64 in the signature throws FormatException, which the catch below turns into a
    // failed check.
    if (!VerifySignature(hashData, Convert.FromBase64String(signature)))
    {
     return false;
    }
   }
   catch (Exception)
   {
    return false;
   }

   return true;
  }

  /// <summary>
  /// Parses the text and returns the first COMMAND element in the license-server namespace anywhere
  /// in the document, or null when parsing fails or none exists. Every response parser calls this,
  /// so each one parses the text again.
  /// </summary>
  private XmlElement CreateServerXmlElement(string xmlString)
  {
      string warning = string.Empty;

   XmlElement server = null;

   try
   {
    XmlDocument doc = new XmlDocument();
    // With no resolver, external entities and DTDs are not fetched while the document loads.
    doc.XmlResolver = null;
    doc.LoadXml(xmlString);

    XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable); 
    xmlns.AddNamespace("ls", LICENCE_SERVER_XML_URL);

    // The ls prefix exists only in this namespace manager; it matches elements by namespace URI
    // whatever prefix the server used.
    server = (XmlElement)doc.SelectSingleNode("//ls:COMMAND", xmlns);  
   }
   catch (Exception e)
   {
    warning = e.Message;
    server = null;
   }

   return server;
  }

  //method to create the request string
  private string CreateRequestCommand(XmlCommand command)
  {   
      string warning = string.Empty;
   string retVal = string.Empty;

   try
   {
    // Serializes the command with the ls prefix bound to the license-server namespace, then
    // rewrites the text to the element names and quoting the server expects. Any failure returns
    // an empty string, so callers cannot tell a failed build from an empty request.
    XmlSerializer ser = new XmlSerializer(typeof(XmlCommand));
    
    StringWriter writer = new StringWriter();
    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
    // Binding the namespace to ls lets the rewrite further down turn the prefixed declaration into
    // the default one.
    ns.Add("ls", LICENCE_SERVER_XML_URL);
    
    ser.Serialize(writer, command, ns);

    retVal = writer.ToString();
    // drops the XML declaration, the first line, whatever the platform's line end
    int start = retVal.IndexOf('\n');
    // If there is no newline, IndexOf returns -1 and Substring(0) keeps the whole text.
    retVal = retVal.Substring(start+1);
    // Quotes become single quotes, matching the form that IsSignedResponseValid uses on the reply
    // side.
    retVal = retVal.Replace("\"", "'");
    // Removes the Xml prefix from element names, so an element serialized as XmlRegister is
    // written as Register; it only matches where Xml directly follows the angle bracket.
    retVal = retVal.Replace("<Xml", "<");
    retVal = retVal.Replace("</Xml", "</");
    // Replaces every occurrence of the text Command, so a root serialized as XmlCommand ends up,
    // after the line above, as COMMAND.
    retVal = retVal.Replace("Command", "COMMAND");
    // Turns the xmlns:ls declaration into a plain xmlns one, so the namespace becomes the default;
    // for example <COMMAND xmlns:ls='...'> becomes <COMMAND xmlns='...'>.
    retVal = retVal.Replace(":ls", "");
   }
   catch(Exception e)
   {
    warning = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }

  //ConfirmRegister---------------------------
  private string Confirm(string replyKey)
  {
   // The reply key is the Base64 MAC from ReplyKey, or empty if computing it failed.
   XmlConfirmRegister confirmRegister = new XmlConfirmRegister();
   confirmRegister.ClientID = m_ClientID;
   confirmRegister.Response = replyKey;
   
   XmlCommand command = new XmlCommand();
   command.ConfirmRegister = confirmRegister;


   // Produces the ConfirmRegister request that ConfirmRegister hands back to its caller through
   // the ref parameter.
   return CreateRequestCommand(command);
  }

  #endregion


  #region Public


  //Register----------------------------------
  public string Register()
  {
   // Init must run first because it sets the client ID that this and every later request carries;
   // calling Register again recomputes it.
   Init();
   XmlRegister register = new XmlRegister();
   register.ClientID = m_ClientID;
   register.LibVersion = LibVERSION;
   
   XmlCommand command = new XmlCommand();
   command.Register = register;


   return CreateRequestCommand(command);
  }

  //Activation--------------------------------
  public string ActivationCode(string activationCode, string dongleSerial)
  {
   // Activation code and dongle serial are copied as given, with no check for empty values.
   XmlActivation activation = new XmlActivation();
   activation.ClientID = m_ClientID;
   activation.ActivationCode = activationCode;
   activation.DongleSerial = dongleSerial;
   
   XmlCommand command = new XmlCommand();
   command.Activation = activation;


   return CreateRequestCommand(command);
  }

  //Revocation--------------------------------
  public string RevocationCode(string revocationCode, string dongleSerial)
  {
   // Built like ActivationCode but under the Revocation element; the server's answer is read by
   // VerifyResponse's Revocation branch.
   XmlRevocation revocation = new XmlRevocation();
   revocation.ClientID = m_ClientID;
   revocation.RevocationCode = revocationCode;
   revocation.DongleSerial = dongleSerial;
   
   XmlCommand command = new XmlCommand();
   command.Revocation = revocation;

   return CreateRequestCommand(command);
  }


  //LicenseRequest----------------------------
  public string RequestTicket(int function, byte[] NGEncrypted, string dongleSerial)
  {
   // Stays empty when NGEncrypted is empty or cannot be split, so the request is still sent, just
   // without a wrapped key.
   string wrappedKey = string.Empty;
   try
   {
    // A null NGEncrypted throws here, and the catch below clears m_Code and sends the request with
    // no wrapped key.
    if (NGEncrypted.Length > 0)
    {
				// Splits the buffer into code and wrapped-key parts; returns null unless both
				// parts are non-empty.
				NGTLV tlv = CreateNGTLV(NGEncrypted);
				if (tlv != null)
				{
					// m_Code must survive until the LicenseRequest reply arrives, because
					// VerifyResponse decrypts it with the key the server sends back; a later call
					// overwrites it.
					m_Code = tlv.Code;
					wrappedKey = Convert.ToBase64String(tlv.WrappedKey);
				}
    }
   }
   catch (Exception e)
   {
       string error = e.Message;
    wrappedKey = string.Empty;
    // A malformed buffer leaves m_Code empty, so a later ticket reply decrypts nothing useful.
    m_Code = new byte[0];
   }

   //create the request
   XmlLicenseRequest request = new XmlLicenseRequest();
   // Unlike the other fields, Function is an int, so the serializer writes its number as text.
   request.ClientID = m_ClientID;
   request.Function = function;
   request.DongleSerial = dongleSerial;
   request.WrappedKey = wrappedKey;

   XmlCommand command = new XmlCommand();
   command.LicenseRequest = request;

   return CreateRequestCommand(command);
  }

  //TicketRenew------------------
  public string RenewTicket(int function, string dongleSerial)
  {
   //create the request
   XmlTicketRenew renew = new XmlTicketRenew();
   // Renew carries no wrapped key; a TicketRenew reply reuses the m_Code stored by the last
   // RequestTicket.
   renew.ClientID = m_ClientID;
   renew.Function = function;
   renew.DongleSerial = dongleSerial;

   XmlCommand command = new XmlCommand();
   command.TicketRenew = renew;

   return CreateRequestCommand(command);
  }

  //LicenseReturn------------------
  public string ReturnTicket(int function, string dongleSerial)
  { 
   //create the request
   XmlLicenseReturn returnRequest = new XmlLicenseReturn();
   // Carries the same fields as a renew; VerifyResponse later reads function and serial back from
   // the echoed request.
   returnRequest.ClientID = m_ClientID;
   returnRequest.Function = function;
   returnRequest.DongleSerial = dongleSerial;

   XmlCommand command = new XmlCommand();
   command.LicenseReturn = returnRequest;

   return CreateRequestCommand(command);
  }

  //LicenceServer Status------------------
  public string State()
  {
   // The only request without a client ID.
   XmlCommand command = new XmlCommand();
   // An empty string, not null, makes the serializer emit the STATUS element; a null member would
   // normally be left out.
   command.STATUS = string.Empty;

   return CreateRequestCommand(command);
  }

  //Inventory-----------------------------
  public string Inventory()
  {
   // The server answers with a signed dongle list that InventoryFromResponse turns into dongle
   // items.
   XmlInventory inventory = new XmlInventory();
   inventory.ClientID = m_ClientID;

   XmlCommand command = new XmlCommand();
   command.Inventory = inventory;

   return CreateRequestCommand(command);
  }


  //parsing methods for commands from the license server
  #region Response Parser

  //to get the answered request command out of the response data
  private string GetRequestCommand(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;
   // Returns the name of the first element nested in COMMAND's first child, for example Register
   // for <COMMAND><A><Register/></A>...</COMMAND>; an empty string means the layout did not match.
   XmlElement server = CreateServerXmlElement(xmlString);
   
   if (server != null)
   {
    try
    {
     // First children are taken by position, so a comment or whitespace node in that position
     // would be taken instead of the element.
     XmlNodeList children = server.ChildNodes;
     XmlNode stateNode = children[0];
     if (stateNode != null)
     {
      children = stateNode.ChildNodes;
      stateNode = children[0];
      if (stateNode != null)
      {
       // Name includes any prefix, so a prefixed element would not equal the plain command
       // constants.
       retVal = stateNode.Name;
      }
     }
    }
    catch (Exception e)
    {
     error = e.Message;
     retVal = string.Empty;
    }
   }
   return retVal;
  }

  //get the STATUS information from response
  private Status StatusFromResponse(string xmlString)
  {
   // A null element is not checked here; ChildNodes then throws and the catch returns null.
   XmlElement server = CreateServerXmlElement(xmlString);
   
   Status retVal = null;
   string status = null;
   string error = null;
   string errorMessage = null;
   string time = null;
   try
   {
    // Only the first STATUS child is used; its value attribute is the state and its first ERROR
    // child gives code, message and time.
    XmlNodeList children = server.ChildNodes;

    for (int i=0; i<children.Count; i++)
    {
     XmlNode child = children[i];
     // STATUS matches the command constant of the same name, so the element and the command share
     // one spelling.
     if (child.Name.Equals(REQUEST_COMMAND_STATUS))
     {
      // A STATUS element without a value attribute makes value null, and the dereference throws,
      // giving a null result.
      XmlAttribute value = child.Attributes["value"];
      status = value.Value;
      XmlNodeList statusChildren = child.ChildNodes;
      for (int j=0; j<statusChildren.Count; j++)
      {
       child = statusChildren[j];
       // MESSAGE and TIME are read only from inside ERROR; elements with those names placed
       // directly under STATUS are ignored.
       if (child.Name.Equals("ERROR"))
       {
        XmlAttribute att = child.Attributes["value"];
        error = att.Value;
        XmlNodeList errChildren = child.ChildNodes;
        for (int k=0; k<errChildren.Count; k++)
        {
         child = errChildren[k];
         if (child.Name.Equals("MESSAGE"))
         {
          errorMessage = child.InnerText;
         }
         else if (child.Name.Equals("TIME"))
         {
          time = child.InnerText;
         }

        }
        break;
       }
      }
      // Stops after the first STATUS element, so any later STATUS blocks are never read.
      break;
     }
    }
    // All four parts are required; a reply lacking any one yields null, which callers treat as
    // invalid.
    if (error != null && status != null && errorMessage != null && time != null)
    {
     retVal = new Status();
     // A non-numeric error value throws FormatException, and the catch turns that into a null
     // Status.
     retVal.ErrorCode = Convert.ToInt32(error);
     retVal.State = status;
     retVal.ErrorMessage = errorMessage;
     retVal.Time = time;
    }
   }
   catch (Exception)
   {
    retVal = null;
   }

   return retVal;
  }

  //to get the messageCode out of the server response
  private string MessageCodeFromResponse(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;

      // Reads the messageCode attribute directly on the COMMAND element, returning empty when it
      // is absent or the text does not parse.
      XmlElement server = CreateServerXmlElement(xmlString);
   
   if (server != null)
   {
    try
    {
     XmlAttribute messageCodeAtt = server.Attributes["messageCode"];
     if (messageCodeAtt != null)
     {
      retVal = messageCodeAtt.Value;
     }
    }
    catch (Exception e)
    {
     error = e.Message;
     retVal = string.Empty;
    }
   }
   return retVal;
  }

  //get the revocation code out of response data
  private string ConfirmationCodeFromResponse(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;
   // Path walked by position: COMMAND's second child, then its first child, then that child's
   // first child, whose value attribute is the code.
   XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    // The same position that IsSignedResponseValid treats as the signature block, so the code
    // comes from the signed content.
    XmlNode revocationNode = children[1];
    if (revocationNode == null)
    {
     return string.Empty;
    }
    children = revocationNode.ChildNodes;

    XmlNode confirmationNode = children[0];
    if (confirmationNode == null)
    {
     return string.Empty;
    }
    children = confirmationNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    XmlNode codeNode = children[0];
    if (codeNode == null)
    {
     return string.Empty;
    }

    // A missing value attribute yields empty, which VerifyResponse reports as invalid.
    XmlAttribute valueAtt = codeNode.Attributes["value"];
    if (valueAtt == null)
    {
     return string.Empty;
    }
    retVal = valueAtt.Value;
   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }
   return retVal;

  }

  //to get endTime value for signature verification.
  private string TicketEndTimeFromResponse(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;
      // Path walked by position: COMMAND's second child, then the signed content, then its second
      // child, whose endTime attribute is returned.
      XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    // A missing second child makes the indexer return null, so absent signature data yields empty
    // rather than an exception.
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return string.Empty;
    }
    children = signatureNode.ChildNodes;

    XmlNode licenceNode = children[0];
    if (licenceNode == null)
    {
     return string.Empty;
    }
    children = licenceNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    //get endTime attribute
    XmlNode endTimeNode = children[1];
    if (endTimeNode == null)
    {
     return string.Empty;
    }

    // The end time is returned as raw text; no date parsing happens in this module.
    XmlAttribute endTimeAtt = endTimeNode.Attributes["endTime"];
    if (endTimeAtt == null)
    {
     return string.Empty;
    }
    retVal = endTimeAtt.Value;
   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }

  //to get wrapped data response
  private string UnWrappedKeyFromResponse(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;
      // Walks the same path as TicketEndTimeFromResponse and reads rewrappedKey from the same
      // element, so all ticket fields sit on one element.
      XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return string.Empty;
    }
    children = signatureNode.ChildNodes;

    XmlNode licenceNode = children[0];
    if (licenceNode == null)
    {
     return string.Empty;
    }
    children = licenceNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }

    // The signed content's second child, where end time, function and dongle serial are also read.
    XmlNode dataNode = children[1];
    if (dataNode == null)
    {
     return string.Empty;
    }
    // The attribute is optional; empty means the reply carries no key, and VerifyResponse then
    // skips decryption.
    XmlAttribute dataAttrib = dataNode.Attributes["rewrappedKey"];
    if (dataAttrib == null)
    {
     return string.Empty;
    }
    retVal = dataAttrib.Value;

   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }

  //to get the function value with which the ticket is requested or prolonged
  private string TicketFunctionFromResponse(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;
      // Same path and element as the other ticket readers; returns the function attribute as raw
      // text for VerifyResponse to convert.
      XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return string.Empty;
    }
    children = signatureNode.ChildNodes;

    XmlNode licenceNode = children[0];
    if (licenceNode == null)
    {
     return string.Empty;
    }
    children = licenceNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }

    XmlNode dataNode = children[1];
    if (dataNode == null)
    {
     return string.Empty;
    }
    // The text is not checked to be numeric here; VerifyResponse's conversion throws on bad input.
    XmlAttribute dataAttrib = dataNode.Attributes["function"];
    if (dataAttrib == null)
    {
     return string.Empty;
    }
    retVal = dataAttrib.Value;
   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }

  //to get the dongle serial with which the ticket is requested or prolonged
  private string DongleSerialFromResponse(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;
      // Same path and element as the other ticket readers; returns the dongleSerial attribute, or
      // empty when any step is missing.
      XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return string.Empty;
    }
    children = signatureNode.ChildNodes;

    XmlNode licenceNode = children[0];
    if (licenceNode == null)
    {
     return string.Empty;
    }
    children = licenceNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }

    XmlNode dataNode = children[1];
    if (dataNode == null)
    {
     return string.Empty;
    }
    // An empty serial makes VerifyResponse reject the whole ticket reply.
    XmlAttribute dataAttrib = dataNode.Attributes["dongleSerial"];
    if (dataAttrib == null)
    {
     return string.Empty;
    }
    retVal = dataAttrib.Value;
   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }

  //to get the function from the request string
  private string TicketFunctionFromRequest(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;

      // Reads from the echoed request element, the first element under COMMAND's first child,
      // which is the same element GetRequestCommand names.
      XmlElement server = CreateServerXmlElement(xmlString);
   if (server != null)
   {
    try
    {
     XmlNodeList children = server.ChildNodes;
     XmlNode commandNode = children[0];
     if (commandNode != null)
     {
      children = commandNode.ChildNodes;
      commandNode = children[0];
      if (commandNode != null)
      {
       // A missing function attribute makes function null, the dereference throws, and the catch
       // returns empty.
       XmlAttribute function = commandNode.Attributes["function"];
       retVal = function.Value;
      }
     }
    }
    catch (Exception e)
    {
     error = e.Message;
     retVal = string.Empty;
    }
   }
   return retVal;
  }

  //to get the dongleSerial from the request string
  private string DongleSerialFromRequest(string xmlString)
  {
      string error = string.Empty;
    string retVal = string.Empty;

    // Mirrors TicketFunctionFromRequest but reads dongleSerial from the same echoed request
    // element.
    XmlElement server = CreateServerXmlElement(xmlString);
   if (server != null)
   {
    try
    {
     XmlNodeList children = server.ChildNodes;
     XmlNode commandNode = children[0];
     if (commandNode != null)
     {
      children = commandNode.ChildNodes;
      commandNode = children[0];
      if (commandNode != null)
      {
       // A missing attribute throws on dereference and ends as an empty string through the catch.
       XmlAttribute dongleSerial = commandNode.Attributes["dongleSerial"];
       retVal = dongleSerial.Value;
      }
     }
    }
    catch (Exception e)
    {
     error = e.Message;
     retVal = string.Empty;
    }
   }
   return retVal;
  }


  //to get the dongle items of the server inventory response
  private List<ILMDongleItem> InventoryFromResponse(string xmlString)
  {
      string error = string.Empty;
   List<ILMDongleItem> retVal = new List<ILMDongleItem>();
   // Walks COMMAND's second child to the signed content and treats each of its children as a
   // dongle and each grandchild as a license entry.
   XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return new List<ILMDongleItem>();
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return new List<ILMDongleItem>();
    }
    // The same signature block that IsSignedResponseValid checks, so only verified data is read
    // here.
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return new List<ILMDongleItem>();
    }
    children = signatureNode.ChildNodes;

    // The signed content element, whose children are the dongle entries.
    XmlNode inventoryNode = children[0];
    if (inventoryNode == null)
    {
     return new List<ILMDongleItem>();
    }
    children = inventoryNode.ChildNodes;
    if (children == null)
    {
     return new List<ILMDongleItem>();
    }

    XmlNode dongleNode = null;
    XmlAttribute serialAtt = null;
    ILMDongleItem dongle = null;
    XmlNodeList licenseNodes = null;
    XmlAttribute functionAtt = null;
    XmlAttribute licenseCountAtt = null;
    XmlAttribute usedLicenseAtt = null;
    ILMLicenseItem license = null;

    // Order follows the document; no duplicate serials are merged, so a repeated dongleSerial
    // yields two items.
    for (int i=0; i<children.Count; i++)
    {
     dongleNode = children[i];
     if (dongleNode != null)
     {
      // Children without a dongleSerial attribute are skipped instead of causing a failure.
      serialAtt = dongleNode.Attributes["dongleSerial"];
      if (serialAtt != null)
      {
       dongle = new LMDongleItem();
       dongle.DongleSerial = serialAtt.Value;
       licenseNodes = dongleNode.ChildNodes;
       for (int j=0; j<licenseNodes.Count; j++)
       {
        XmlNode licenseNode = licenseNodes[j];
        if (licenseNode != null)
        {
         functionAtt = licenseNode.Attributes["function"];
         licenseCountAtt = licenseNode.Attributes["licenceCount"];
         usedLicenseAtt = licenseNode.Attributes["usedLicences"];
         // A license entry needs all three attributes; entries missing any one are dropped, while
         // the dongle itself is kept.
         if (functionAtt != null && licenseCountAtt != null && usedLicenseAtt != null)
         {
          license = new LMLicenseItem();
          // Non-numeric counts throw here, and the catch then discards every dongle gathered so
          // far.
          license.Function = Convert.ToInt32(functionAtt.Value);
          license.LicenceCount = Convert.ToInt32(licenseCountAtt.Value);
          license.UsedLicenceCount = Convert.ToInt32(usedLicenseAtt.Value);
          dongle.LicenseList.Add(license);
         }
        }
       }
       // A dongle is added even when none of its license entries were usable, giving an empty
       // LicenseList.
       retVal.Add(dongle);
      }
     }
    }
   }
   catch (Exception e)
   {
    // On any exception the partial list is replaced with an empty one, so callers never see
    // half-parsed inventory.
    error = e.Message;
    retVal = new List<ILMDongleItem>();
   }
   return retVal;
  }

  /// <summary>
  /// Reads a fileName attribute on the COMMAND element itself and returns empty when it is absent
  /// or parsing fails.
  /// </summary>
  private string ConfirmFileFromResponse(string xmlString)
  {
   string retVal = string.Empty;
   XmlElement server = CreateServerXmlElement(xmlString);
   if (server != null)
   {
    try
    {
     // A missing attribute gives null from the indexer and leaves the empty default.
     XmlAttribute fileNameAtt = server.Attributes["fileName"];
     if (fileNameAtt != null)
     {
      retVal = fileNameAtt.Value;
     }

    }
    catch (Exception)
    {
     retVal = string.Empty;
    }
   }
   return retVal;
  }
  /// <summary>
  /// Path walked by position: COMMAND's second child, then the signed content, then its first
  /// child, whose key attribute holds the Base64 MAC key.
  /// </summary>
  private string ConfirmKeyFromResponse(string xmlString)
  {
      string error = string.Empty;
      string retVal = string.Empty;
      XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return string.Empty;
    }
    children = signatureNode.ChildNodes;

    XmlNode confirmNode = children[0];
    if (confirmNode == null)
    {
     return string.Empty;
    }
    children = confirmNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }

    // The same element supplies position, length and algorithm in the three methods that follow.
    XmlNode keyNode = children[0];
    if (keyNode == null)
    {
     return string.Empty;
    }
    XmlAttribute keyAttrib = keyNode.Attributes["key"];
    if (keyAttrib == null)
    {
     return string.Empty;
    }
    retVal = keyAttrib.Value;

   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }

  /// <summary>
  /// Same path as ConfirmKeyFromResponse; returns the position attribute, the byte offset into this
  /// assembly's file.
  /// </summary>
  private string ConfirmPositionFromResponse(string xmlString)
  {
    string retVal = string.Empty;
    XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return string.Empty;
    }
    children = signatureNode.ChildNodes;

    XmlNode confirmNode = children[0];
    if (confirmNode == null)
    {
     return string.Empty;
    }
    children = confirmNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }

    XmlNode keyNode = children[0];
    if (keyNode == null)
    {
     return string.Empty;
    }
    // Offset text for ReplyKey to convert; no range check happens here.
    XmlAttribute keyAttrib = keyNode.Attributes["position"];
    if (keyAttrib == null)
    {
     return string.Empty;
    }
    retVal = keyAttrib.Value;

   }
   catch (Exception)
   {
    retVal = string.Empty;
   }

   return retVal;
  }

  /// <summary>
  /// Same path as ConfirmKeyFromResponse; returns the length attribute, the number of file bytes to
  /// MAC.
  /// </summary>
  private string ConfirmLengthFromResponse(string xmlString)
  {
   string retVal = string.Empty;
   XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return string.Empty;
    }
    children = signatureNode.ChildNodes;

    XmlNode confirmNode = children[0];
    if (confirmNode == null)
    {
     return string.Empty;
    }
    children = confirmNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }

    XmlNode keyNode = children[0];
    if (keyNode == null)
    {
     return string.Empty;
    }
    XmlAttribute keyAttrib = keyNode.Attributes["length"];
    if (keyAttrib == null)
    {
     return string.Empty;
    }
    retVal = keyAttrib.Value;

   }
   catch (Exception)
   {
    retVal = string.Empty;
   }

   return retVal;
  }

  /// <summary>
  /// Same path as ConfirmKeyFromResponse; returns the algorithm attribute that Encrypt maps to a
  /// MAC type.
  /// </summary>
  private string ConfirmAlgorithmFromResponse(string xmlString)
  {
   string retVal = string.Empty;
   XmlElement server = CreateServerXmlElement(xmlString);
   if (server == null)
   {
    return string.Empty;
   }

   try
   {
    XmlNodeList children = server.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }
    XmlNode signatureNode = children[1];
    if (signatureNode == null)
    {
     return string.Empty;
    }
    children = signatureNode.ChildNodes;

    XmlNode confirmNode = children[0];
    if (confirmNode == null)
    {
     return string.Empty;
    }
    children = confirmNode.ChildNodes;
    if (children == null)
    {
     return string.Empty;
    }

    XmlNode keyNode = children[0];
    if (keyNode == null)
    {
     return string.Empty;
    }
    XmlAttribute keyAttrib = keyNode.Attributes["algorithm"];
    if (keyAttrib == null)
    {
     return string.Empty;
    }
    retVal = keyAttrib.Value;

   }
   catch (Exception)
   {
    retVal = string.Empty;
   }

   return retVal;
  }


  //generate the response to the register confirmation request
  private string ReplyKey(string confirmKey, string confirmAlgorithm, string confirmPosition, string confirmLength)
  {
      string error = string.Empty;
      string retVal = string.Empty;
   try
   {
    // Parses the server's four values and MACs length bytes of this module's own file, read from
    // position, with the decoded key. Example: position 1024, length 64, algorithm 1 reads 64
    // bytes and returns a 28-character Base64 HMAC-SHA1. Any failure, such as non-numeric input,
    // bad Base64 or an unreadable file, returns an empty string.
    int algorithm = Convert.ToInt32(confirmAlgorithm);
    // Parsed as 32-bit values even though stored in long, so offsets above Int32.MaxValue throw
    // and yield an empty reply.
    long position = Convert.ToInt32(confirmPosition);
    long length = Convert.ToInt32(confirmLength);

    // The path of the assembly that contains this code, so the bytes hashed belong to this
    // module's own file.
    string file = ConfirmFile();
    // A position past the end of the file leaves the buffer as zeros, and the MAC is then computed
    // over zeros.
    byte[] data = ReadSelectedFile(file, position, length);

    // The key arrives Base64-encoded; its decoded length decides whether the Triple DES MAC
    // accepts it.
    byte[] key = Convert.FromBase64String(confirmKey);
    // Returns the Base64 MAC, or empty for an unknown algorithm value.
    retVal = Encrypt(data, key, algorithm);

   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }
   return retVal;
  }

  /// <summary>
  /// Returns the location of the executing assembly, or empty if it cannot be read.
  /// </summary>
  private string ConfirmFile()
  {
      string error = string.Empty;
    string retVal = string.Empty;
   try
   {
    // GetExecutingAssembly is the assembly containing this class, not the caller's.
    Assembly assembly = Assembly.GetExecutingAssembly();
    retVal = assembly.Location;
   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = string.Empty;
   }

   return retVal;
  }

  /// <summary>
  /// Reads up to count bytes starting at position; exceptions from opening or reading propagate to
  /// ReplyKey.
  /// </summary>
  private byte[] ReadSelectedFile(string file, long position, long count)
  {
   // Converts the count for the Read call; a count above Int32.MaxValue throws OverflowException.
   int i_count = Convert.ToInt32(count);
   
   FileInfo fi = new FileInfo(file);
   FileStream fs = fi.OpenRead();
   // Setting Position past the end of the file is allowed; the next Read then returns no bytes.
   fs.Position = position;
   // The buffer is zero-filled, so any bytes the read does not deliver stay zero in the result.
   byte[] retVal1 = new byte[count];

   // The byte count returned by Read is not checked; the buffer keeps its full length either way.
   fs.Read(retVal1, 0, i_count);
   fs.Close();
   
   return retVal1;
  }

  /// <summary>
  /// Treats null, the empty string and whitespace-only text as empty; every parser result passes
  /// through this check.
  /// </summary>
  private bool IsEmptyString(string data)
  {
   if (data == null)
   {
    return true;
   }
   // Trimming only affects the local copy; callers keep their original text.
   data = data.Trim();
   if (data == string.Empty)
   {
    return true;
   }
   return false;
  }

  /// <summary>
  /// Decrypts encrypted with Rijndael under the given key and the fixed IV, using the library
  /// defaults. Returns an empty array when the key length is invalid or decryption throws, for
  /// example on bad padding.
  /// </summary>
  private byte[] NGDecrypt(byte[] encrypted, byte[] key)
  {
      string error = string.Empty;
      byte[] retVal = new byte[0];
   try
   {
    // A 16-byte IV matches the default 128-bit block size; the server must use the same IV for
    // decryption to succeed.
    byte[] btIV = new byte[16] {0x24, 0x58, 0x4C, 0x28, 0xD9, 0x61, 0x7E, 0xAF,
                  0x8D, 0x70, 0x0C, 0x69, 0x95, 0xB9, 0xD0, 0xB0};

    // Defaults apply: 128-bit block, CBC mode and PKCS7 padding, and the key must be 16, 24 or 32
    // bytes.
    RijndaelManaged rDel = new RijndaelManaged();
    new ASCIIEncoding();
    //get decryptor
    ICryptoTransform decryptor = rDel.CreateDecryptor(key, btIV);
    //create memory stream
    MemoryStream msDecrypt = new MemoryStream(encrypted);
    //create crypto stream
    CryptoStream csDecryptStream = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
    //decrypt
    retVal = new byte[encrypted.Length];
    // The output buffer has the ciphertext length; after padding is removed, the bytes the read
    // does not fill stay zero at the end.
    csDecryptStream.Read(retVal, 0, retVal.Length);

   }
   catch (Exception e)
   {
    error = e.Message;
    retVal = new byte[0];
   }

   return retVal;
  }

  /// <summary>
  /// Sets the client ID to the first local host address, a dash and the current process ID; any
  /// failure, including no addresses, leaves it empty.
  /// </summary>
  private void Init()
  {
   try
   {
    // With an empty host name, GetHostAddresses returns the addresses of the local host.
    IPAddress[] addresses = Dns.GetHostAddresses(string.Empty);
    Process p = Process.GetCurrentProcess();
    // Index 0 throws on an empty array, which the catch handles; with several addresses only the
    // first is used.
    m_ClientID = addresses[0].ToString() + "-" + p.Id.ToString();
   }
   catch
   {
    // The bare catch also covers DNS failures, so requests are still built, with an empty client
    // ID.
    m_ClientID = string.Empty;
   }
  }

  /// <summary>
  /// Parses up to two type-length-value records: a type byte (1 for code, 2 for wrapped key), a
  /// 4-byte little-endian length, then the data. Example: 01 03 00 00 00 AA BB CC 02 02 00 00 00 DD
  /// EE gives code AA BB CC and wrapped DD EE. Returns null unless both parts are non-empty; a
  /// buffer shorter than its lengths claim throws to the caller.
  /// </summary>
  private NGTLV CreateNGTLV(byte[] NGEncrypted)
  {
   NGTLV result = null;
   byte[] code = new byte[0];
   byte[] wrapped = new byte[0];
   
   //read the length
   int retVal1 = NGEncrypted[1];
   int h2 = NGEncrypted[2] * 256;
   int h3 = NGEncrypted[3] * 65536;
   int h4 = NGEncrypted[4] * 16777216;
   // Little-endian sum of bytes 1 to 4; a top byte of 0x80 or more wraps the int negative, and the
   // array allocation then throws.
   int length = retVal1 + h2 + h3 + h4;  
   
   //get the type
   if (NGEncrypted[0] == 1)
   {
    //create the code
    code = new byte[length];
    // Record data starts at index 5, after the type byte and the four length bytes.
    Array.Copy(NGEncrypted, 5, code, 0, length);
    //get the type
    if (NGEncrypted[length+5] == 2)
    {
     //create wrapped data
     //read the length
     retVal1 = NGEncrypted[length + 6];
     h2 = NGEncrypted[length + 7] * 256;
     h3 = NGEncrypted[length + 8] * 65536;
     h4 = NGEncrypted[length + 9] * 16777216;
     // The second record's type sits at length+5 and its length bytes at length+6 to length+9, so
     // its data starts at length+10.
     int wrapLength = retVal1 + h2 + h3 + h4;
     //create the wrap data
     wrapped = new byte[wrapLength];
     // Bytes after the second record are ignored.
     Array.Copy(NGEncrypted, length + 10, wrapped, 0, wrapLength);

    }
    
   }
   else if (NGEncrypted[0] == 2)
   {
    //create wrapped data
    wrapped = new byte[length];
    // The same layout with the records in the other order: wrapped key first, code second.
    Array.Copy(NGEncrypted, 5, wrapped, 0, length);
    //get the type
    if (NGEncrypted[length+5] == 1)
    {
     //create code
     //read the length
     retVal1 = NGEncrypted[length + 6];
     h2 = NGEncrypted[length + 7] * 256;
     h3 = NGEncrypted[length + 8] * 65536;
     h4 = NGEncrypted[length + 9] * 16777216;
     // Any other type byte for the second record leaves code empty, and the method returns null.
     int codeLength = retVal1 + h2 + h3 + h4;
     //create the code data
     code = new byte[codeLength];
     Array.Copy(NGEncrypted, length + 10, code, 0, codeLength);
    }
    
   }

   // Both parts are required; a buffer with only one record, or with an unknown first type byte,
   // produces null.
   if(code.Length > 0 && wrapped.Length > 0 )
   {
    result = new NGTLV(code, wrapped);
   }
   return result;
  }

  #endregion
  #endregion
 }
}
