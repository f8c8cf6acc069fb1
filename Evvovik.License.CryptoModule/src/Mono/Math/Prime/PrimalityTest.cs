/*
 * Declares a delegate type for primality checks that take a BigInteger and a ConfidenceFactor
 * level and return a bool verdict.
 */
using System;

namespace Mono.Math.Prime
{
	public delegate bool PrimalityTest(BigInteger bi, ConfidenceFactor confidence);
}
