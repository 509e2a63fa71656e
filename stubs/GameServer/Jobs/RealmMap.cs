// Stands in for the game server's realm map layout: the land, sea, islands and zones of the world, shipped to the client as its map layout asset.
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    public static partial class Jobs
    {
        /// <summary>
        /// The data assets a bundle carries with their serialized fields, by asset name: the world's
        /// map layout and the layout generator go in the bundle that names them (not one that holds
        /// any asset at all).
        /// </summary>
        public static JObject BundleObjects(ServerState state, string bundleName)
        {
            var objects = new JObject();
            string[] prefixes = state.Seed["asset_bundles"][bundleName].Select(entry => entry.Value<string>().TrimEnd('*')).ToArray();
            System.Func<string, bool> holds = name => prefixes.Any(prefix => prefix.Length > 0 && name.StartsWith(prefix, System.StringComparison.Ordinal));
            string mapName = MapLayout.AssetName(state);
            if (holds(mapName))
            {
                objects[mapName] = new JRaw(MapLayout.Serialized(state));
            }
            if (holds(MapLayout.GENERATOR))
            {
                objects[MapLayout.GENERATOR] = MapLayout.Generator();
            }
            return objects;
        }

        /// <summary>
        /// The world's map, made from the seed's "map_layout" numbers: the world's width x height in
        /// tiles, sea in the listed column bands, the isle between its columns and the mainland
        /// everywhere else. The rows listed as badlands lie in a zone where shields do not work; the
        /// sea can be neither teleported to nor shielded. Mainland and isle reach each other by
        /// scouting only. Sites are placed on land (Realm.cs), new cities within the city columns and rows
        /// (the tiles the world map's art covers).
        /// </summary>
        public static class MapLayout
        {
            public const int SEA = 0;
            public const int MAINLAND = 1;
            public const int ISLE = 2;
            private const int GRASSLANDS = 0;
            private const int BADLANDS = 1;
            private const int WATER = 2;
            private const int MARCH_SCOUTING = 201;

            private static JObject Layout(ServerState state)
            {
                return (JObject)state.Seed["map_layout"];
            }

            private static bool Within(JToken band, int value)
            {
                return value >= band[0].Value<int>() && value < band[1].Value<int>();
            }

            /// <summary>The island at (x, y), SEA for none (islands and sea go by column).</summary>
            public static int IslandAt(ServerState state, int x, int y)
            {
                JObject layout = Layout(state);
                if (layout["sea_columns"].Any(band => Within(band, x)))
                {
                    return SEA;
                }
                return Within(layout["isle_columns"], x) ? ISLE : MAINLAND;
            }

            public static bool IsLand(ServerState state, int x, int y)
            {
                return IslandAt(state, x, y) != SEA;
            }

            public static bool CanShield(ServerState state, int x, int y)
            {
                return IsLand(state, x, y) && !Within(Layout(state)["badlands_rows"], y);
            }

            /// <summary>Whether a march of that type goes from one place to the other: within an island, or to an island the first one's destinations allow it.</summary>
            public static bool Reaches(ServerState state, int fromX, int fromY, int toX, int toY, int marchType)
            {
                int from = IslandAt(state, fromX, fromY);
                int to = IslandAt(state, toX, toY);
                return from == to || (from != SEA && to != SEA && marchType == MARCH_SCOUTING);
            }

            /// <summary>A value brought into the layout's band of that name.</summary>
            public static int Spread(ServerState state, string band, int value)
            {
                JToken bounds = Layout(state)[band];
                return bounds[0].Value<int>() + value % (bounds[1].Value<int>() - bounds[0].Value<int>());
            }

            /// <summary>The nearest land eastwards of (x, y) along its row (wrapping round the world).</summary>
            public static int LandEastOf(ServerState state, int x, int y)
            {
                int width = state.World.Value<int>("width");
                for (int step = 0; step < width; step++)
                {
                    if (IsLand(state, (x + step) % width, y))
                    {
                        return (x + step) % width;
                    }
                }
                return x;
            }

            /// <summary>The map layout asset's name, as the client asks for the world's map.</summary>
            public static string AssetName(ServerState state)
            {
                return "[MapLayout]_" + state.World["meta"].Value<string>("filename");
            }

            /// <summary>
            /// The map layout asset's serialized fields (the client's RealmMap): the zones, islands and
            /// tile types, and one tile for each land tile (a tile not listed is open sea). A tile's id
            /// counts rows from the top: (height - y - 1) * width + x.
            /// </summary>
            public static string Serialized(ServerState state)
            {
                int width = state.World.Value<int>("width");
                int height = state.World.Value<int>("height");
                string numbers = width + "x" + height + Layout(state).ToString(Newtonsoft.Json.Formatting.None);
                lock (made)
                {
                    string known;
                    if (made.TryGetValue(numbers, out known))
                    {
                        return known;
                    }
                }
                var map = new JObject
                {
                    ["width"] = width,
                    ["height"] = height,
                    ["tileTextureSize"] = 1,
                    ["serializedWaterTileTypeId"] = WATER,
                    ["serializedZones"] = new JArray
                    {
                        new JObject { ["id"] = "Heartland", ["canTeleport"] = true, ["canShield"] = true },
                        new JObject { ["id"] = "Wilds", ["canTeleport"] = true, ["canShield"] = false },
                        new JObject { ["id"] = "Sea", ["canTeleport"] = false, ["canShield"] = false },
                    },
                    ["serializedIslands"] = new JArray
                    {
                        Island(MAINLAND, ISLE),
                        Island(ISLE, MAINLAND),
                    },
                    ["serializedTileTypes"] = new JArray
                    {
                        TileType(GRASSLANDS, "Grasslands", "Heartland", 2),
                        TileType(BADLANDS, "Badlands", "Wilds", 3),
                        TileType(WATER, "water", "Sea", 8),
                    },
                };
                // The tiles are many: written straight out, each with only what differs from a tile's
                // defaults. The island goes by column, the zone by row.
                int[] islands = Enumerable.Range(0, width).Select(x => IslandAt(state, x, 0)).ToArray();
                bool[] badlands = Enumerable.Range(0, height).Select(y => Within(Layout(state)["badlands_rows"], y)).ToArray();
                var tiles = new StringBuilder("[");
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (islands[x] == SEA)
                        {
                            continue;
                        }
                        tiles.Append(tiles.Length > 1 ? "," : string.Empty).Append("{\"id\":").Append((height - y - 1) * width + x)
                            .Append(badlands[y] ? ",\"baseTileType\":" + BADLANDS : string.Empty)
                            .Append(",\"islandId\":").Append(islands[x]).Append('}');
                    }
                }
                map["serializedTileData"] = new JRaw(tiles.Append(']').ToString());
                string serialized = map.ToString(Newtonsoft.Json.Formatting.None);
                lock (made)
                {
                    made[numbers] = serialized;
                }
                return serialized;
            }

            /// <summary>The layout generator's asset name, as the client asks for it.</summary>
            public const string GENERATOR = "[MapLayout]_Generator";

            /// <summary>The prop sets of each biome's settings in the layout generator.</summary>
            private static readonly (string biome, string[] sets)[] propSets =
            {
                ("grassland", new[] { "terrainFeatures", "trees", "largeProps", "mediumProps", "smallProps", "flowerPatches", "forestShadows" }),
                ("badlands", new[] { "largeRockFeatures", "smallRockFeatures", "smallRocks", "tinyRocks", "bones", "cacti", "palmTrees", "grassTufts", "cracks", "mesaFalloff", "grassPatches" }),
                ("swamp", new[] { "trees", "stumps", "roots", "tallPlants", "smallPlants", "reeds", "ridgeFeatures", "grassTufts", "lilyPads", "ridgeFalloff", "grassPatches" }),
                ("tundra", new[] { "trees", "largeGlacierFeatures", "smallGlacierFeatures", "largeIceSlabs", "smallIceSlabs", "largeIceSpikes", "smallIceSpikes", "snowBanks", "iceFlowFalloff" }),
                ("beach", new[] { "bones" }),
                ("volcanic", new[] { "caulderaFalloff", "ashPatches", "rockyFalloff" }),
            };

            /// <summary>
            /// The layout generator's serialized fields (the client's RealmLayoutGenerator): each
            /// biome's prop sets, each set with one sprite (art named after the biome and set, which
            /// the client has only as a blank placeholder); the rest keeps the generator's defaults.
            /// </summary>
            public static JObject Generator()
            {
                var generator = new JObject();
                foreach (var (biome, sets) in propSets)
                {
                    var settings = new JObject();
                    foreach (string set in sets)
                    {
                        settings[set] = new JObject
                        {
                            ["sprites"] = new JArray { new JObject { ["sprite"] = "[MapProps]_" + biome + "_" + set, ["weight"] = 100 } },
                        };
                    }
                    generator[biome] = settings;
                }
                return generator;
            }

            /// <summary>The maps made so far, by the numbers they were made from (a map is large, its numbers few).</summary>
            private static readonly System.Collections.Generic.Dictionary<string, string> made = new System.Collections.Generic.Dictionary<string, string>();

            private static JObject Island(int id, int reaches)
            {
                return new JObject
                {
                    ["id"] = id,
                    ["realmMapIslandDestinations"] = new JArray { new JObject { ["id"] = reaches, ["marchTypes"] = new JArray { MARCH_SCOUTING } } },
                };
            }

            private static JObject TileType(int id, string name, string zone, int biome)
            {
                return new JObject
                {
                    ["id"] = id,
                    ["name"] = name,
                    ["dominantTerrainName"] = name,
                    ["zone"] = zone,
                    ["biomeData"] = biome + "-0",
                    ["adjacentBiomes"] = new JArray { biome + "-0", biome + "-0", biome + "-0", biome + "-0" },
                    ["polygons"] = new JArray(),
                };
            }
        }
    }
}
