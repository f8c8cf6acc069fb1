/*
 * Holds the fixed text tags that name each kind of response, such as ERROR, STATUS or INVENTORY,
 * as static string fields on a struct.
 */
namespace Evvovik.License.CryptoModule.Interfaces
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Guid attribute gives the struct a fixed COM identity, so changing it changes what COM
    /// clients bind to.
    /// </summary>
    [Guid("66BC9E76-291F-4e4e-99AA-099AB2CBC206")]
    public struct ILMResponseType
    {
        /// <summary>
        /// These are static fields, not const, so code can reassign them at runtime, and they
        /// cannot be used as switch case labels.
        /// </summary>
        public static string RESPONSE_TYPE_ERROR = "ERROR";
        public static string RESPONSE_TYPE_CONFIRM_REGISTER = "CONFIRMREGISTER";
        public static string RESPONSE_TYPE_REGISTER_MESSAGE = "REGISTERMESSAGE";
        public static string RESPONSE_TYPE_CREATE_TICKET = "CREATETICKET";
        public static string RESPONSE_TYPE_RENEW_TICKET = "RENEWTICKET";
        public static string RESPONSE_TYPE_RETURN_TICKET = "RETURNTICKET";
        public static string RESPONSE_TYPE_ACTIVATION_CODE = "ACTIVATIONCODE";
        public static string RESPONSE_TYPE_CONFIRMATION_CODE = "CONFIRMATIONCODE";
        public static string RESPONSE_TYPE_STATUS = "STATUS";
        public static string RESPONSE_TYPE_INVENTORY = "INVENTORY";
        public static string RESPONSE_TYPE_IN_VALID = "INVALID";
    }
}
