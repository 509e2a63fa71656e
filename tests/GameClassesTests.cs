using System.Collections.Generic;
using Xunit;

namespace Tests
{
    /// <summary>The game's own classes the first commit lacked, through the game code that uses them.</summary>
    public class GameClassesTests
    {
        [Fact]
        public void MarchLineCrossesARangeThroughItsCornerCoordinates()
        {
            // A 10x10 block of tiles; both ends of the first line lie outside it.
            var range = new RealmRange { Left = 10, Right = 20, Bottom = 10, Top = 20 };

            Assert.True(RealmMath.Intersect(new RealmCoordinate(0, 15), new RealmCoordinate(30, 15), range));
            Assert.False(RealmMath.Intersect(new RealmCoordinate(0, 25), new RealmCoordinate(30, 25), range));
            Assert.True(RealmMath.Intersect(new RealmCoordinate(12, 12), new RealmCoordinate(40, 40), range));
        }

        [Fact]
        public void TileIndexRoundTripsAndCoordinatesKeySets()
        {
            // The frustum and layout keep tiles by index and read them back, off-map ones (-1) too.
            var tiles = new[] { new RealmCoordinate(0, 0), new RealmCoordinate(511, 1023), new RealmCoordinate(-1, -1), new RealmCoordinate(-3, 7) };
            var indices = new HashSet<int>();
            foreach (RealmCoordinate tile in tiles)
            {
                int x, y;
                RealmCoordinate.CoordinatesFromIndex(RealmCoordinate.IndexFromCoordinates(tile.x, tile.y), out x, out y);
                Assert.Equal(tile, new RealmCoordinate(x, y));
                Assert.True(indices.Add(tile.ToIndex()));
            }

            // The realm store's set of parent tiles keeps one entry per tile.
            var processed = new HashSet<RealmCoordinate> { new RealmCoordinate(4, 5), new RealmCoordinate { x = 4, y = 5 } };
            Assert.Single(processed);
            Assert.Equal(RealmCoordinate.Empty, new RealmCoordinate(-1, -1));

            // A bounding box over the corners, as the range controller builds it.
            RealmCoordinate min = new RealmCoordinate(5, 9);
            RealmCoordinate max = min.Copy();
            foreach (RealmCoordinate corner in new[] { new RealmCoordinate(2, 12), new RealmCoordinate(8, 3) })
            {
                min.Minimize(corner);
                max.Maximize(corner);
            }
            Assert.Equal(new RealmCoordinate(2, 3), min);
            Assert.Equal(new RealmCoordinate(8, 12), max);
            Assert.Equal("X: 2 Y: 3", min.ToString());
        }
    }
}
