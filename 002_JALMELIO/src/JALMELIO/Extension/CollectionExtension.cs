using System.Collections.Generic;

namespace JALMELIO.Extension
{
    public static class CollectionExtension
    {
        /// <summary>
        /// Loops through each entry in the collection and build a new value based on the entries.
        /// </summary>
        /// <typeparam name="T">Aggregate and Entry data type.</typeparam>
        /// <param name="collection">Collection to iterate over.</param>
        /// <param name="collapseFunction">Function to iterate over the collection with.</param>
        /// <param name="aggregate">Initial value passed to aggregation function.</param>
        /// <returns>Collapsed value from aggregation functor on the collection.</returns>
        public static T Collapse<T>(this ICollection<T> collection, CollapseFunction<T> collapseFunction, T aggregate)
        {
            // An empty collection returns the seed unchanged. For example, (a, e) => a + e with
            // seed 0 over {1,2,3} gives 6.
            foreach (var entry in collection)
            {
                aggregate = collapseFunction(aggregate, entry);
            }

            return aggregate;
        }

        public delegate T CollapseFunction<T>(T aggregate, T entry);
    }
}
