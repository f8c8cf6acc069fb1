using System;

namespace Mono.Math.Prime
{
	/// <summary>
	///	Indicates the probability that a number is prime.
	/// </summary>
	public enum ConfidenceFactor
	{
		/// <summary>
		/// Values rise with the required certainty, so callers may compare factors by order.
		/// </summary>
		ExtraLow = 0,
		Low = 1,
		Medium = 2,
		High = 3,
		ExtraHigh = 4,
		Provable = 5
	}
}
