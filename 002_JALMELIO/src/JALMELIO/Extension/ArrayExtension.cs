using System;

namespace JALMELIO.Extension
{
    public static class ArrayExtension
    {
        /// <summary>
        /// Each index i swaps with a random position in [0, i]; the upper bound of Next is
        /// exclusive, hence i + 1.
        /// </summary>
        public static void FisherYatesShuffle<T>(this T[] array)
        {
            var rand = new Random();
            for (int i = array.Length - 1; i > 0; i--)
            {
                int n = rand.Next(0, i + 1);

                T temp = array[i];
                array[i] = array[n];
                array[n] = temp;
            }
        }

        /// <summary>
        /// client and server must agree on this method of randomness.
        /// server->client, mod by length and rotate right by that offset
        /// client (toast) timestamp: rotate server times by toast timestamp milisecond time (system.DateTime(1970,1,1).ToUniversalTime().Milliseconds())
        ///     (for offset, positive numbers right => bigShift, negative shift left => -bigShift)
        /// collection % array.length will determine the offset
        /// </summary>
        public static void RandomRotate<T>(this T[] array)
        {
            // With 0 or 1 elements, a rotation changes nothing.
            if (array.Length < 2)
            {
                return;
            }
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long ts = (long)(DateTime.UtcNow - epoch).TotalMilliseconds;
            // Example: length 5 and a timestamp ending in 13 give offset 3, so [a,b,c,d,e] becomes
            // [d,e,a,b,c].
            var offset = (int)(ts % array.Length);
            if (offset > 0)
            {
                //temp array to hold 'offset' number of leading members in order
                var tmp = new T[offset];

                int i = 0;
                for ( ; i < offset; i++)
                {
                    tmp[i] = array[i];
                }
                //shift trailing members left by offset
                for( ; i < array.Length; i++)
                {
                    array[i-offset] = array[i];
                }
                //insert tmp array in order
                for (i = 0; i < offset; i++)
                {
                    array[array.Length - offset + i] = tmp[i];
                }
            }
        }
    }
}
