/*
 * Times enum-to-name lookups. Each lookup picks a random enum value and reads its name from an
 * array indexed by the enum's integer value or from a dictionary keyed by the enum. testState
 * picks the table each frame and iterations sets the count. Awake must fill both tables before
 * Update reads them.
 */
using System.Collections.Generic;
using UnityEngine;

public class ArrayVersusDictionaryPerformanceTest : MonoBehaviour
{
    public enum TestState
    {
        None,
        Array,
        Dictionary
    }

    public TestState testState;

    public int iterations;

    private int testEnumCount;
    private string[] testEnumToStringArray;
    private Dictionary<TestEnum, string> testEnumToStringMap;

    private enum TestEnum
    {
        a,
        b,
        c,
        d,
        e,
        f,
        g,
        h,
        i,
        j,
        k,
        l,
        m,
        n,
        o,
        p,
        q,
        r,
        s,
        t,
        u,
        v,
        w,
        x,
        y,
        z
    }

    /// <summary>
    /// Hashes by the underlying integer and compares with ==, so a to z hash to 0 to 25 with no
    /// collisions.
    /// </summary>
    private class TestEnumEqualityComparer : IEqualityComparer<TestEnum>
    {
        public bool Equals(TestEnum x, TestEnum y)
        {
            return x == y;
        }

        public int GetHashCode(TestEnum obj)
        {
            return (int) obj;
        }
    }

    void Awake()
    {
        // Counts the declared names, which is 26 here.
        testEnumCount = System.Enum.GetNames(typeof(TestEnum)).Length;

        testEnumToStringArray = new string[testEnumCount];
        testEnumToStringMap = new Dictionary<TestEnum, string>(testEnumCount, new TestEnumEqualityComparer());

        foreach(TestEnum testEnum in System.Enum.GetValues(typeof(TestEnum)))
        {
            string testEnumString = testEnum.ToString();
            // Casting to int works as an index because the members take the default values 0 to 25
            // with no gaps, one per array slot.
            testEnumToStringArray[(int) testEnum] = testEnumString;
            testEnumToStringMap[testEnum] = testEnumString;
        }
    }

    private TestEnum GetRandomTestEnum()
    {
        // The int overload of Random.Range excludes the upper bound, so this yields 0 to
        // testEnumCount-1, that is a to z.
        return (TestEnum) Random.Range(0, testEnumCount);
    }

    void Update()
    {
        string result;

        if(testState == TestState.Array)
        {
            for(int i = 0; i < iterations; i++)
                result = testEnumToStringArray[(int) GetRandomTestEnum()];
        }
        else if(testState == TestState.Dictionary)
        {
            for(int i = 0; i < iterations; i++)
                result = testEnumToStringMap[GetRandomTestEnum()];
        }
    }
}
