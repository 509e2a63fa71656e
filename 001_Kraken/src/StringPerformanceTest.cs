/*
 * Builds the string "Format string i i" count times per frame in one of four ways chosen by
 * testType: concatenation, string.Format, a new StringBuilder per iteration, or one StringBuilder
 * cleared and reused for the whole frame. The result is dropped each time, so only the cost of
 * building it is measured. None does nothing.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class StringPerformanceTest : MonoBehaviour
{
    public enum TestType
    {
        None,
        StringPlusOp,
        StringFormat,
        StringBuilderClean,
        StringBuilderReuse,
    }

    public uint count;
    public TestType testType;

    void Update()
    {
        switch( testType )
        {
            case TestType.StringPlusOp:
                for( uint i = 0; i < count; ++i )
                {
                    string result = "Format string " + i.ToString() + " " + i.ToString();
                }
                break;
            case TestType.StringFormat:
                for( uint i = 0; i < count; ++i)
                {
                    // The first argument is a uint passed as object, so it is boxed; the second is
                    // already a string.
                    string result = string.Format( "Format string {0} {1}", i, i.ToString() );
                }
                break;
            case TestType.StringBuilderClean:
                for( uint i = 0; i < count; ++i)
                {
                    // The string needs 15 + 2d characters when i has d digits, so capacity 32
                    // holds it without growing up to d = 8, i.e. i below 100000000.
                    StringBuilder sb = new StringBuilder( 32 );
                    sb.Append( "Format string " );
                    sb.Append( i );
                    sb.Append( " " );
                    sb.Append( i.ToString() );
                    string result = sb.ToString();
                }
                break;
            case TestType.StringBuilderReuse:
            {
                StringBuilder sb = new StringBuilder( 32 );
                for( uint i = 0; i < count; ++i)
                {
                    sb.Clear( ); // Esentially same as sb.Length = 0;
                    sb.Append( "Format string " );
                    sb.Append( i );
                    sb.Append( " " );
                    sb.Append( i.ToString() );
                    string result = sb.ToString();
                }
                break;
            }
        }
    }
}
