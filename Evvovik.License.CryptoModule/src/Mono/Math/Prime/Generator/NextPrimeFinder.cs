using System;
using System.Security.Cryptography;

using Mono.Math;
using Mono.Math.Prime;
using Mono.Math.Prime.Generator;

namespace Mono.Math.Prime.Generator 
{
	/// <summary>
	/// Searches upward from a given number instead of a random one, which makes the result depend
	/// only on the start.
	/// </summary>
	public class NextPrimeFinder : SequentialSearchPrimeGeneratorBase 
	{
		protected override BigInteger GenerateSearchBase (int bits, object Context) 
		{
			if (Context == null) 
			{
				throw new ArgumentNullException ("Context");
			}

			// Context must be a BigInteger; any other type makes the cast throw
			// InvalidCastException.
			BigInteger p = new BigInteger ((BigInteger) Context);

			// Any even number can never be prime, so set the least 
			// significant bit to 1, making it odd, the sieve takes 
			// advantage of this.

			p.SetBit (0);

			// return the new BigInteger to begin the search.

			return p;
		}
	}
}
