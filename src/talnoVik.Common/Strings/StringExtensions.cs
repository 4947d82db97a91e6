/*
 * Masks all but the last charactersToReveal characters with asterisks: abcdef revealing 2 gives
 * ****ef.
 */
using System;

namespace talnoVik.Common.Strings
{
	public static class StringExtensions
	{
		public static string Obfuscate(this string s, int charactersToReveal)
		{
			// Null, empty or strings no longer than the reveal count come back unchanged.
			return String.IsNullOrEmpty(s) || s.Length <= charactersToReveal
				? s
				: s.Substring(s.Length - charactersToReveal).PadLeft(s.Length, '*');
		}
	}
}
