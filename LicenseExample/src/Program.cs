using System;
using Evvovik.License.CryptoModule;
using Evvovik.License.CryptoModule.Interfaces;
using Evvovik.License.Server;

namespace LicenseExample
{
    /// <summary>
    /// Calls the licence module as its clients do and hands each request to the licence server
    /// stand-in: prints the request and what VerifyResponse makes of the answer.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            CryptoModule module = new CryptoModule();
            // dongle data as the dongle gives it: two TLVs (tag, int32 little-endian length, value)
            byte[] dongle = { 1, 4, 0, 0, 0, 0xC0, 0xDE, 0x12, 0x34, 2, 4, 0, 0, 0, 0x0A, 0x0B, 0x0C, 0x0D };
            string[] requests = { module.Register(), module.Inventory(), module.RequestTicket(1, dongle, "DONGLE-0001") };
            foreach (string request in requests)
            {
                Console.WriteLine(request);
                ILMResponse response = module.VerifyResponse(LicenseServer.Answer(request));
                Console.WriteLine("-> " + response.Type + " " + response.ErrorCode);
            }
        }
    }
}
