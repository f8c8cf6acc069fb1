/*
 * Represents an inventory response: a response that also carries a list of dongle items.
 */
namespace Evvovik.License.CryptoModule
{
    using Evvovik.License.CryptoModule.Interfaces;
    using Evvovik.License.CryptoModule.Xml;
    using System.Collections;
    using System.Collections.Generic;

    public class LMInventory : LMResponse, ILMInventory, ILMResponse
    {
        /// <summary>
        /// The list starts empty, but it is typed as non-generic IList, so any object can be added
        /// through DongleList.
        /// </summary>
        private IList m_Items = new List<ILMDongleItem>();

        public LMInventory()
        {
        }

        public IList DongleList
        {
            get
            {
                return this.m_Items;
            }
            set
            {
                // Stores the given list reference as is, null included.
                this.m_Items = value;
            }
        }
    }
}
