/*
 * Converts a long to a float, returning Single.MaxValue for values above it and the implicit
 * conversion otherwise.
 */
using System;
using UnityEngine;

namespace JALMELIO.Extension {
    /// <summary>
    /// Long functional extensions.
    /// </summary>
    public static class LongExtension {
        public static float ToFloat(this long val)
        {
            return val > Single.MaxValue ? Single.MaxValue : val; 
        }
    }
}
