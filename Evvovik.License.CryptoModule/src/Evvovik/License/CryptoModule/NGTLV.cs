/*
 * Internal holder pairing a wrapped key with a code, both as byte arrays.
 */
namespace Evvovik.License.CryptoModule
{
	class NGTLV
	{
		private byte[] m_WrappedKey;
		private byte[] m_Code;


		public NGTLV()
		{


		}

		/// <summary>
		/// Stores both references as passed, without copying.
		/// </summary>
		public NGTLV(byte[] wrappedKey, byte[] code)
		{

			m_WrappedKey = wrappedKey;
			m_Code = code;
		}

		public byte[] WrappedKey
		{
			get { return m_WrappedKey; }
			set { m_WrappedKey = value; }
		}

		public byte[] Code
		{
			get { return m_Code; }
			set { m_Code = value; }
		}

	}


}
