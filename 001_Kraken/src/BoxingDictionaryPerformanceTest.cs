/*
 * Calls ContainsKey opCount times per frame on one of three dictionaries, as testMode selects:
 * SimpleEnum keys with the default comparer, SimpleEnum keys with a custom comparer, or the enum
 * cast to int. No dictionary ever gets an entry, so each call returns false and only the lookup
 * cost is exercised.
 */
using System.Collections.Generic;
using UnityEngine;

public class BoxingDictionaryPerformanceTest : MonoBehaviour
{
	public enum TestMode
	{
		None,
		EnumWithoutEqualityComparer,
		EnumWithEqualityComparer,
		EnumCastToInt
	};
	
	public enum SimpleEnum : int {
		Red = 0,
		Green = 1,
		Blue = 2
	}
	
	public static class SimpleEnumExtensions {
		/// <summary>
		/// Returns a new comparer instance on every call.
		/// </summary>
		public static IEqualityComparer<SimpleEnum> GetEqualityComparer() {
			return new EqualityComparer();
		}

		private class EqualityComparer : IEqualityComparer<SimpleEnum> {
			public bool Equals(SimpleEnum x, SimpleEnum y) {
				return x == y;
			}

			/// <summary>
			/// Red, Green and Blue hash to 0, 1 and 2.
			/// </summary>
			public int GetHashCode(SimpleEnum obj) {
				return (int)obj;
			}
		}
	}
	
	Dictionary <SimpleEnum, int> dictWithoutEqualityComparer = new Dictionary <SimpleEnum, int>();
	Dictionary <SimpleEnum, int> dictWithEqualityComparer = new Dictionary <SimpleEnum, int>(SimpleEnumExtensions.GetEqualityComparer());
	Dictionary <int, int> dictWithInts = new Dictionary <int, int>();
	

	public uint opCount;

	public TestMode testMode;
	
	void Awake()
	{
	}
	
	void Update()
	{
		switch( testMode )
		{
			case TestMode.EnumWithoutEqualityComparer:
				for( uint i = 0; i < opCount; ++i )
					dictWithoutEqualityComparer.ContainsKey( SimpleEnum.Red );
				break;
			case TestMode.EnumWithEqualityComparer:
				for( uint i = 0; i < opCount; ++i )
					dictWithEqualityComparer.ContainsKey( SimpleEnum.Red );
				break;
			case TestMode.EnumCastToInt:
				for( uint i = 0; i < opCount; ++i )
					dictWithInts.ContainsKey( (int) SimpleEnum.Red );
				break;
		}
	}
}
