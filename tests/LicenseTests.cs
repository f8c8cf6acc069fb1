/*
 * Checks the crypto module's license messages. Each request is a COMMAND element in the server
 * namespace wrapping one request element. Requests made after Register carry the same client ID. A
 * refusal and a response that fails verification are reported by their response type.
 */
using System.Xml;
using Evvovik.License.CryptoModule;
using Evvovik.License.CryptoModule.Interfaces;
using Evvovik.License.Server;
using Xunit;

namespace Evvovik.Tests
{
    public class LicenseTests
    {
        private const string Namespace = "urn:Evvovik:LicenseServer";

        /// <summary>
        /// Asserts the COMMAND envelope and its namespace, then returns the first child, the
        /// request element itself.
        /// </summary>
        private static XmlElement Request(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal("COMMAND", doc.DocumentElement.LocalName);
            Assert.Equal(Namespace, doc.DocumentElement.NamespaceURI);
            return (XmlElement)doc.DocumentElement.FirstChild;
        }

        [Fact]
        public void RequestsAreWellFormedAndCarryTheRegisteredClient()
        {
            CryptoModule module = new CryptoModule();
            XmlElement register = Request(module.Register());
            XmlElement inventory = Request(module.Inventory());
            // The bytes and serial are only passed through; the test checks that the serial
            // reaches the request and that a wrapped key is present.
            XmlElement ticket = Request(module.RequestTicket(1, new byte[] { 1, 2, 0, 0, 0, 0xAB, 0xCD, 2, 3, 0, 0, 0, 1, 2, 3 }, "DONGLE-0001"));

            Assert.Equal("Register", register.LocalName);
            Assert.Equal("1.0", register.GetAttribute("libversion"));
            // A client ID is text without hyphens, one hyphen, then digits.
            Assert.Matches(@"^[^-]+-\d+$", register.GetAttribute("clientID"));
            Assert.Equal(register.GetAttribute("clientID"), inventory.GetAttribute("clientID"));
            Assert.Equal("LicenseRequest", ticket.LocalName);
            Assert.Equal(register.GetAttribute("clientID"), ticket.GetAttribute("clientID"));
            Assert.Equal("DONGLE-0001", ticket.GetAttribute("dongleSerial"));
            Assert.NotEmpty(ticket.GetAttribute("wrappedKey"));
        }

        [Fact]
        public void RefusalOfTheLicenceServerIsAnError()
        {
            CryptoModule module = new CryptoModule();
            module.Register();
            // The license server's answer to an inventory request is expected to be a refusal with
            // ERROR_LICENSES_NOT_EXIST.
            ILMResponse response = module.VerifyResponse(LicenseServer.Answer(module.Inventory()));

            Assert.Equal(ILMResponseType.RESPONSE_TYPE_ERROR, response.Type);
            Assert.Equal(ILMErrorCodes.ERROR_LICENSES_NOT_EXIST, response.ErrorCode);
        }

        [Fact]
        public void ResponseThatNeedsTheSignatureIsInvalid()
        {
            CryptoModule module = new CryptoModule();
            // A hand-built response whose Signature cannot be verified, so its content must not be
            // accepted.
            string response = "<COMMAND xmlns='" + Namespace + "'><REQUEST><Inventory clientID='x'/></REQUEST>"
                + "<RESPONSE><Inventory><Dongle dongleSerial='DONGLE-0001'/></Inventory><Signature value='AAAA'/></RESPONSE>"
                + "<STATUS value='OK'><ERROR value='0'><MESSAGE/><TIME>2026-12-13T10:00:00</TIME></ERROR></STATUS></COMMAND>";

            Assert.Equal(ILMResponseType.RESPONSE_TYPE_IN_VALID, module.VerifyResponse(response).Type);
        }
    }
}
