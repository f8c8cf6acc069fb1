/*
 * Supplies default tuning for prime generators: medium confidence, Rabin-Miller testing and a
 * trial division bound of 4000, which SequentialSearchPrimeGeneratorBase uses while scanning
 * candidates.
 */
using Mono.Math;
using Mono.Math.Prime;
using Mono.Math.Prime.Generator;

namespace Mono.Math.Prime.Generator 
{
	/// <summary>
	/// This abstract class provide the skeleton of an prime generator
	/// </summary>
	public abstract class PrimeGeneratorBase 
	{

		public virtual ConfidenceFactor Confidence 
		{			
			get { return ConfidenceFactor.Medium; }
		}

		public virtual PrimalityTest PrimalityTest 
		{			
			get { return new PrimalityTest (PrimalityTests.RabinMillerTest); }
		}

		public virtual int TrialDivisionBounds 
		{			
			get { return 4000; }
		}

		public abstract BigInteger GenerateNewPrime (int bits);

		/// <summary>
		/// Calls whichever test and confidence the subclass currently exposes.
		/// </summary>
		protected bool PostTrialDivisionTests (BigInteger bi) 
		{
			return PrimalityTest (bi, Confidence);
		}
	}

}
