using System;

using Mono.Math;
using Mono.Math.Prime;
using Mono.Math.Prime.Generator;

namespace Mono.Math.Prime.Generator 
{
	public class SequentialSearchPrimeGeneratorBase: PrimeGeneratorBase 
	{
		/// <summary>
		/// 3*5*7*11*13*17*19*23*29 = 3234846615, still below uint.MaxValue. ntry stays under it, so
		/// ntry + 2 cannot overflow.
		/// </summary>
		private const uint smallPrimeProd = 3u * 5u * 7u * 11u * 13u * 17u * 19u * 23u * 29u;

		/// <summary>
		/// Bit 0 is set so the start is odd, and stepping by 2 keeps every candidate odd, which is
		/// why 2 is never tested.
		/// </summary>
		protected virtual BigInteger GenerateSearchBase (int bits, object context) 
		{
			// Generate a random number of requested number of bits and precision

			BigInteger p = BigInteger.GenerateRandom (bits);

			// Set the first bit to 1 i.e. all number are now odd numbers

			p.SetBit (0);

			// returns the new BigInteger starting to search for a prime from

			return p;
		}

		public override BigInteger GenerateNewPrime (int bits)
		{
			return GenerateNewPrime (bits, null);
		}

		/// <summary>
		/// context goes only to GenerateSearchBase and IsPrimeAcceptable, so subclasses can steer
		/// the start and the acceptance.
		/// </summary>
		public virtual BigInteger GenerateNewPrime (int bits, object context) 
		{
			BigInteger p = GenerateSearchBase (bits, context);

			// Track the remainder modulo the product of the first small primes,
			// so these divisibility checks stay cheap for each candidate.

			uint ntry = p % smallPrimeProd;
			int limit = TrialDivisionBounds;
			uint[] smallPrimes = BigInteger.smallPrimes;

			// No upper bound. Starting near 2^bits, the returned prime can have one more bit than
			// requested.
			while (true)
			{		
				// Check for small factors that would imply numbers not suitable
				// for our test, in other words these are extremely likely to
				// fail the Rabin-Miller test as being divisble by these.

				if (!(
					(ntry % 3) == 0 
					|| (ntry % 5) == 0 
					|| (ntry % 7) == 0 
					|| (ntry % 11) == 0 
					|| (ntry % 13) == 0 
					|| (ntry % 17) == 0 
					|| (ntry % 19) == 0 
					|| (ntry % 23) == 0 
					|| (ntry % 29) == 0
					))
				{
					// Test the number against further small primes up to
					// TrialDivisionBounds.

					bool divisible = false;

					// Index 10 skips the table's first ten primes, 2 through 29, which oddness and
					// ntry already exclude.
					for (int i = 10; i < smallPrimes.Length; i++)
					{
						// The table is ascending, so stopping here skips no prime under the bound.
						if ((long) smallPrimes[i] > (long) limit)
						{
							break;
						}

						if ((p % smallPrimes[i]) == 0)
						{
							divisible = true;
							break;
						}
					}

					// Hook runs before Rabin-Miller, so subclasses can reject candidates cheaply.
					if (!divisible && IsPrimeAcceptable (p, context))
					{
						// If all our tests were met, then we do the Miller-Rabin test for
						// the number.

						if (PrimalityTest (p, Confidence))
						{
							return p;
						}
					}
				}

				// Jump to the next possible number to test.
				// If we hit our roof, then start over at the bottom of our search
				// to put the number in range.

				ntry += 2;
				// Keeps ntry equal to p mod the product as p grows; 3234846613 + 2 wraps to 0.
				if (ntry >= smallPrimeProd)
				{
					ntry -= smallPrimeProd;
				}
			
				p.Incr2 ();
			}
		}

		protected virtual bool IsPrimeAcceptable (BigInteger bi, object context) 
		{
			return true;
		}
	}
}
