using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Relies on tile data to fill a tile with decals, props and pickups.
/// </summary>
/// <remarks>The decals, props and pickups are on a grid. Every decal, prop and pickups' position relies on the grid
/// position. This helps keep the props predictable. I.E. a swamp is never too far from water. But there is some variety
/// to their positions, which helps the impression that the tile is natural.</remarks>
public class RealmLayoutGenerator : ScriptableObject
{
    #region Data Structures

    /// <summary>
    /// A generator is called once per grid point and appends to the shared results. Its return
    /// value is not used to stop other points.
    /// </summary>
    private delegate void PropGenerator(
        RealmLayoutGenerationResults results,
        RealmMapBiome biome,
        Vector2 noiseCoordinates,
        Vector2 position,
        int variation);

    /// <summary>
    /// Helper class to help determine which maps have previously been generated and can use cached results.
    /// </summary>
    /// <remarks>Contains several crude optimizations specifically for the LayoutGenerator, such as defining how many
    /// coordinates to cache, not using a first-created maximum coordinate count, etc.</remarks>
    private class GenerationCache
    {
        #region Constants

        /// <summary>
        /// Capacity is three hundred cached tile results. This count is also how many placeholder
        /// entries CheckMap seeds, so the cache is full from the first call on.
        /// </summary>
        public const int MaxCachedCoordinates = 3 * 256;

        #endregion

        #region Member Data

        private RealmMap cachedRealmMap;

        private Dictionary<int, RealmLayoutGenerationResults> cachedGenerationResults;
        private LinkedList<int> lruCoordinates;
        private Dictionary<int, LinkedListNode<int>> coordinateToLruEntry;

        #endregion Member Data

        #region Public Methods

        /// <summary>
        /// Constructor.
        /// </summary>
        public GenerationCache()
        {
            cachedGenerationResults = new Dictionary<int, RealmLayoutGenerationResults>(MaxCachedCoordinates);
            lruCoordinates = new LinkedList<int>();
            coordinateToLruEntry = new Dictionary<int, LinkedListNode<int>>(MaxCachedCoordinates);
        }

        /// <summary>
        /// Cache invalidation strategy. Reset all caches if a different map is used.
        /// </summary>
        /// <param name="map"></param>
        public void CheckMap(RealmMap map)
        {
            // This compares by reference. Any other map instance, even one with identical
            // contents, drops every cached result.
            if (cachedRealmMap != map)
            {
                cachedGenerationResults.Clear();
                lruCoordinates.Clear();
                coordinateToLruEntry.Clear();

                // - We want to create the RealmLayoutGenerationResults ahead of time (faster cache miss handling).
                // - A new LRU entry is always required, so why not create these objects ahead of time.
                // - Real indices are never negative (they are always at least 0), so negative keys can be used as
                //   placeholders for this configuration.
                for (int i = 0; i < MaxCachedCoordinates; ++i)
                {
                    // We need to seed with negative values, which will always result in a cache miss (useful for
                    // initial values).
                    int key = -i - 1;
                    LinkedListNode<int> node = new LinkedListNode<int>(key);
                    // Keys are added to the head in order, so -768 ends up at the head and -1 at
                    // the tail. The -1 slot is the first one recycled.
                    lruCoordinates.AddFirst(node);
                    RealmLayoutGenerationResults results = new RealmLayoutGenerationResults();
                    cachedGenerationResults.Add(key, results);
                    coordinateToLruEntry.Add(key, node);
                }

                // Store the map only after seeding. The next call with the same map then skips the
                // whole rebuild.
                cachedRealmMap = map;
            }
        }

        /// <summary>
        /// Handles cache misses and LRU counting, used to match coordinates to RealmLayoutGenerationResults.
        /// </summary>
        /// <param name="index">Index of a tile in the RealmMap.</param>
        /// <param name="results">Stores the tile's <paramref name="index"/>'s existing results. If cache miss, returns
        /// cleared results to be filled.</param>
        /// <returns>True if the <paramref name="results"/> are from a cache hit. False if a cache miss occurred.</returns>
        public bool TryGetResults(int index, out RealmLayoutGenerationResults results)
        {
            // On a hit, results already holds the earlier output and is returned untouched. The
            // caller must not expect freshly generated content.
            if (cachedGenerationResults.TryGetValue(index, out results))
            {
                // Cache hit; promote element to head
                LinkedListNode<int> node = coordinateToLruEntry[index];
                lruCoordinates.Remove(node);
                lruCoordinates.AddFirst(node);

                return true;
            }

            // - Regular generation path. Turn a node from tail to head.
            // - The tail node creation is required by the Dictionary's keys (negative => no key conflicts).
            if (coordinateToLruEntry.Count >= MaxCachedCoordinates)
            {
                // Cache miss; (cache full) replace the tail with the head (i.e. replace the least-recently-used item).
                LinkedListNode<int> tail = lruCoordinates.Last;
                // Read the old key before overwriting the node value. Both dictionaries are still
                // keyed by the old index, and that key is needed to move the entries.
                int oldIndex = tail.Value;
                tail.Value = index;
                lruCoordinates.RemoveLast();
                lruCoordinates.AddFirst(tail);

                // The evicted tile's result object is reused and cleared. Any caller still holding
                // a reference to it will see the data vanish and then be overwritten with the new
                // tile's props.
                results = cachedGenerationResults[oldIndex];
                results.Clear();

                bool success = cachedGenerationResults.Remove(oldIndex);
                Debug.Assert(success, "Attempted to remove a GenerationCache item that doesn't exist.");

                // The old key must be removed before the new one is added. Add throws on a
                // duplicate key.
                cachedGenerationResults.Add(index, results);

                success = coordinateToLruEntry.Remove(oldIndex);
                Debug.Assert(success,
                             "Attempted to remove a GenerationCache item's LRU entry that doesn't exist.");

                // The same node object moves to the new key. The list and the map stay in sync
                // without allocation.
                coordinateToLruEntry.Add(index, tail);
            }
            else
            {
                // Cache miss; (cache not full) create a new item and paste it to the head.
                LinkedListNode<int> entry = new LinkedListNode<int>(index);
                lruCoordinates.AddFirst(entry);
                // A miss returns an empty result that the caller is expected to fill. The cache
                // keeps a reference to it, so later hits return the filled object.
                results = new RealmLayoutGenerationResults();

                cachedGenerationResults.Add(index, results);
                coordinateToLruEntry.Add(index, entry);
            }

            return false;
        }

        #endregion Public Methods
    }

    #endregion Data Structures

    #region Constants

    /// <summary>
    /// Each tile is split into a 3 by 3 grid of generation points, which gives nine candidate spots
    /// per tile.
    /// </summary>
    private const int POINTS_PER_TILE = 3;

    #endregion

    #region Serialized Member Data

    [Tooltip("A perlin noise map with quick transitions from black to white.")]
    public Texture2D sharpNoiseMap;

    [Tooltip("A perlin noise map with smooth transitions from black to white.")]
    public Texture2D smoothNoiseMap;

    [Tooltip("Sometimes the edges of tiles will be trimmed of props. This indicates how large that edge is.")]
    public float tileMarginSize;


    [Header("Biome Settings")] public GrasslandSettings grassland;
    public BadlandSettings badlands;
    public SwampSettings swamp;
    public TundraSettings tundra;
    public BeachSettings beach;
    public VolcanicSettings volcanic;

    [Tooltip("All props and decals will be scaled by this factor.")]
    public float globalPropScale = 1.0f;

    [Tooltip("Fall off density is multiplied by this factor when it get's one step away.")]
    [Range(0.0f, 1.0f)]
    public float falloffDensityMultiplier = 0.5f;

    [Tooltip("This is the maximum number of times prop placement will be retried if the first position is already taken.")]
    public int retryLimit = 5;

    #endregion

    #region Private Member Data

    /// <summary>
    /// This is the distance between neighbouring grid points. For example, if TILE_SIZE were 6, the
    /// points would sit 2 apart.
    /// </summary>
    private readonly float GRID_SPACING = RealmLayoutTileController.TILE_SIZE / POINTS_PER_TILE;

    private Dictionary<RealmMapBiome, PropGenerator> propGenerators;
    private RealmMapTileData currentTileData;
    private RealmMapBiomeVariation currentBiomeData;

    /// <summary>
    /// The box is centred on the tile origin and is 1.2 tiles wide. Props on non-transition tiles
    /// may therefore reach 10% of a tile past each edge. Its depth is zero, so only points with z
    /// of 0 fit inside.
    /// </summary>
    private Bounds defaultTileBounds =
        new Bounds(Vector3.zero,
                   new Vector2(RealmLayoutTileController.TILE_SIZE * 1.2f, RealmLayoutTileController.TILE_SIZE * 1.2f));

    // This is the default range factor when it is not planned to be used.
    private float defaultRangeFactor = 3.0f;
    /// <summary>
    /// InitPropGenerators replaces this instance on first use, which discards anything created
    /// here.
    /// </summary>
    private GenerationCache generationCache = new GenerationCache();

    // LayoutCullCategory members
    private const RealmLayoutCullCategory defaultCullCategory = RealmLayoutCullCategory.Interior;

    // Noise Map members
    private int sharpNoiseWidth;
    private int sharpNoiseHeight;
    private int smoothNoiseWidth;
    private int smoothNoiseHeight;

    #endregion

    #region Public Methods

    /// <summary>
    /// Initializes the necessary delegates per biome.
    /// </summary>
    private void InitPropGenerators()
    {
        // propGenerators doubles as the "initialised" flag. Everything inside, including the noise
        // sizes and a fresh cache, runs once per instance.
        if (propGenerators == null)
        {
            // Each biome maps to its generator here. A biome without an entry is simply skipped
            // for every grid point.
            propGenerators = new Dictionary<RealmMapBiome, PropGenerator>(RealmMapBiomeExtensions.GetEqualityComparer())
                             {
                                 { RealmMapBiome.Grasslands, GenerateGrasslandProps },
                                 { RealmMapBiome.Badlands, GenerateBadlandsProps },
                                 { RealmMapBiome.Swamp, GenerateSwampProps },
                                 { RealmMapBiome.Tundra, GenerateTundraProps },
                                 { RealmMapBiome.Beach, GenerateBeachProps },
                                 { RealmMapBiome.Volcanic, GenerateVolcanicProps },
                             };

            // The texture sizes are cached so the per-point noise lookups avoid reading the
            // properties again. Both textures must be assigned before the first GetProps call.
            sharpNoiseWidth = sharpNoiseMap.width;
            sharpNoiseHeight = sharpNoiseMap.height;

            smoothNoiseWidth = smoothNoiseMap.width;
            smoothNoiseHeight = smoothNoiseMap.height;

            // A fresh cache guarantees no results survive from before initialisation.
            generationCache = new GenerationCache();
        }

        return;
    }

    /// <summary>
    /// External calls for results. Use this function to properly initialize things and access the correct delegate.
    /// </summary>
    /// <param name="results"></param>
    /// <param name="index"></param>
    /// <param name="tileX"></param>
    /// <param name="tileY"></param>
    /// <param name="tileData"></param>
    /// <returns>True if the tile has a chance of being generated.</returns>
    public bool GetProps(ref RealmLayoutGenerationResults results,
                         int index,
                         int tileX,
                         int tileY,
                         RealmMapTileData tileData)
    {
        // This must run before the ContainsKey check, because propGenerators is null until then.
        InitPropGenerators();

        // Transition tiles are accepted even when their base biome has no generator. Each grid
        // point may sample a different biome that does have one.
        if (propGenerators.ContainsKey(tileData.tileType.biomeData.biome) ||
            tileData.tileType.isBiomeTransition == true)
        {
            // The tile data is kept in a field that the generators and the position checks read.
            // One tile must be generated at a time.
            currentTileData = tileData;
            GenerateProps(ref results, index, tileX, tileY);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Generates a pseudo-random group of props for each GRID_SPACING.
    /// </summary>
    /// <remarks>These grid points are named relatively to the tile. Therefore these must be recalculated for every
    /// tile. A region includes three by three points in the grid.</remarks>
    private void GenerateProps(ref RealmLayoutGenerationResults results, int index, int tileX, int tileY)
    {
        // Check the map
        RealmMap currentMap = Singleton<RealmStore>.Instance.currentWorldMap;
        // The map check comes before the cache lookup. A map change must clear entries that could
        // otherwise be returned as hits for the new map.
        generationCache.CheckMap(currentMap);

        // Check for cache hits on pre-existing results
        bool isCacheHit = generationCache.TryGetResults(index, out results);

        // A hit skips generation entirely. Because random choices are not repeated, a cached tile
        // always looks exactly as it did when first built.
        if (isCacheHit)
        {
            return;
        }

        // Iterate through the tile's grid
        float HALF_TILE = RealmLayoutTileController.TILE_SIZE / 2;
        // Noise coordinates are global grid points, so neighbouring tiles continue one noise
        // pattern. For example, tile 4 covers points 12, 13 and 14.
        int x = tileX * POINTS_PER_TILE;
        int y = tileY * POINTS_PER_TILE;
        // The first point sits half a spacing in from the edge, so the three points mark the
        // centres of the thirds. For example, with TILE_SIZE 6 the positions are -2, 0 and 2.
        float offsetX = -HALF_TILE + GRID_SPACING / 2;
        float offsetY = -HALF_TILE + GRID_SPACING / 2;

        for (int regionX = 0; regionX < POINTS_PER_TILE; ++regionX)
        {
            for (int regionY = 0; regionY < POINTS_PER_TILE; ++regionY)
            {
                // Calculate position in tile layout space relative to the center of the tile where the center is (0, 0)
                float positionX = offsetX + regionX * GRID_SPACING;
                float positionY = offsetY + regionY * GRID_SPACING;

                // Calculate new biome data
                if (currentTileData.tileType.isBiomeTransition == true)
                {
                    // Shift from centre-origin layout space to 0..TILE_SIZE, then scale to texture
                    // pixels. For example, with TILE_SIZE 6 and a texture size of 64, position 0
                    // maps to u = 32.
                    float u = (positionX + HALF_TILE) / RealmLayoutTileController.TILE_SIZE * currentMap.tileTextureSize;
                    float v = (positionY + HALF_TILE) / RealmLayoutTileController.TILE_SIZE * currentMap.tileTextureSize;
                    Vector2 uv = new Vector2(u, v);
                    // currentBiomeData is also read by PointInBiomePolygon. It must be set before
                    // any generator runs for this point.
                    currentBiomeData = currentTileData.GetBiome(uv);
                }
                else
                {
                    currentBiomeData = currentTileData.tileType.biomeData;
                }

                // Generate stuff based on the biome if it has a generation method for props
                RealmMapBiome biome = currentBiomeData.biome;
                // A transition point can resolve to a biome with no generator. Such a point
                // produces nothing.
                if (propGenerators.ContainsKey(biome))
                {
                    Vector2 noiseCoordinates = new Vector2(x + regionX, y + regionY);
                    Vector2 position = new Vector2(positionX, positionY);
                    // The generator is looked up by currentBiomeData.biome and receives the same
                    // value as biome.
                    propGenerators[currentBiomeData.biome](results,
                                                           biome,
                                                           noiseCoordinates,
                                                           position,
                                                           currentBiomeData.variation);
                }
            }
        }
    }

    #endregion

    #region Generation

    #region Grassland

    /// <summary>
    /// Initializes probability biases and calls <c>GenerateAndAddProp()/<c> with a possible given prop.
    /// </summary>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position"></param>
    private void GenerateGrasslandProps(RealmLayoutGenerationResults results,
                                        RealmMapBiome biome,
                                        Vector2 noiseCoordinates,
                                        Vector2 position,
                                        int variation)
    {
        // The sharp noise value is sampled once per point and shared by both the forest and the
        // field test.
        float value = GetSharpNoiseValue(noiseCoordinates + grassland.sharpNoiseMapOffset);

        // Conditional Generation - only one branch is evaluated - this conditional order is intentional
        if (GenerateGrasslandForestProps(results, biome, value, noiseCoordinates, position, variation))
            return;

        if (GenerateGrasslandFieldProps(results, biome, value, noiseCoordinates, position, variation))
            return;

        // Unconditional Generation - contrast to the conditional generation from above
        float density = Random.Range(0.0f, 1.0f);
        if (density < grassland.detailDensity)
        {
            if (GenerateAndAddProp(results, biome, grassland.smallProps, position, GRID_SPACING))
                return;
        }
        else
            density = Random.Range(0.0f, 1.0f);

        // Variation 3 grassland never gets terrain features.
        if (variation != 3 && density < grassland.terrainFeatureDensity)
        {
            if (GenerateAndAddProp(results, biome, grassland.terrainFeatures, position, GRID_SPACING))
            {
                // A copy of the just-added prop serves as the parent for the sub-props. Those
                // sub-props then cannot overlap it.
                RealmLayoutElement lastLayoutPoint = results.props.CopyLast;
                GenerateAndAddSubProps(results,
                                       biome,
                                       lastLayoutPoint,
                                       grassland.subPropQuantity,
                                       defaultRangeFactor,
                                       grassland.smallProps,
                                       grassland.mediumProps);
                return;
            }
        }

        return;
    }

    /// <summary>
    /// Generates grassland trees and large props given an appropriate texture value.
    /// </summary>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateGrasslandForestProps(RealmLayoutGenerationResults results,
                                              RealmMapBiome biome,
                                              float value,
                                              Vector2 noiseCoordinates,
                                              Vector2 position,
                                              int variation)
    {
        // Value in range [k, 1]
        float treeDensity = Random.Range(grassland.treeDensity, 1.0f);
        // Trees appear where noise times density clears 1 - forestSize. For example, a value of
        // 0.9 times a density of 0.8 gives 0.72, which passes with a forestSize of 0.3 (threshold
        // 0.7).
        if (value * treeDensity > 1.0f - grassland.forestSize)
        {
            PropSet treePropSet = LayoutGeneratorUtility.ChoosePropSet(grassland.trees, grassland.largeProps);

            if (GenerateAndAddProp(results, biome, treePropSet, position, GRID_SPACING))
            {
                // GRID_SPACING could technically create a tower of 9 trees at a single position; adding diversity
                RealmLayoutElement lastLayoutPoint = results.props.CopyLast;
                GenerateAndAddSubProps(results,
                                       biome,
                                       lastLayoutPoint,
                                       grassland.subPropQuantity,
                                       defaultRangeFactor,
                                       grassland.smallProps,
                                       grassland.mediumProps);

                // The shadow decal under the tree is half the tree's radius.
                GenerateAndAddDecal(results,
                                    biome,
                                    grassland.forestShadows,
                                    lastLayoutPoint.position,
                                    lastLayoutPoint.radius * 0.5f);

                PropSet shadowSet = grassland.forestShadows;
                int NUM_SHADOWS = 8;
                for (int i = 0; i < NUM_SHADOWS; ++i)
                {
                    if (Random.Range(0.0f, 1.0f) < grassland.shadowDensity)
                    {
                        // Shadows are written straight into the decal list and skip the overlap
                        // and bounds checks. They may overlap other decals or fall outside the
                        // tile.
                        RealmLayoutElement[] elements = results.decals.elements;

                        // As in GenerateAndAddDecal, HasSpace is checked before reserving an
                        // index.
                        if (!results.decals.HasSpace())
                            break;

                        int elementIndex = results.decals.ReserveNextElementIndex();
                        elements[elementIndex].Reset();

                        elements[elementIndex].biome = biome;
                        elements[elementIndex].sprite = LayoutGeneratorUtility.ChooseSprite(shadowSet.sprites);
                        elements[elementIndex].radius = shadowSet.radius;
                        elements[elementIndex].SetRotation(Random.Range(0.0f, 360.0f));

                        // Split the circle into 8 sectors of 45 degrees, with at most one shadow each.
                        // In effect, this will randomize 8 shadows around the forest.
                        float angle = Random.Range(i * 45.0f, (i + 1) * 45.0f);
                        // Shadows land between one and three tree radii from the trunk.
                        float shadowDistance = Random.Range(lastLayoutPoint.radius, lastLayoutPoint.radius * 3.0f);
                        Vector3 shadowPosition =
                            LayoutGeneratorUtility.ShiftVector2(lastLayoutPoint.position, angle, shadowDistance);
                        elements[elementIndex].position = shadowPosition;

                        // The cull category is computed from the final shifted position, not from
                        // the tree's position.
                        elements[elementIndex].cullCategory = GetCullCategory(shadowPosition);
                    }
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Generates grassland fields and flower patches given an appropriate texture value.
    /// </summary>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateGrasslandFieldProps(RealmLayoutGenerationResults results,
                                             RealmMapBiome biome,
                                             float value,
                                             Vector2 noiseCoordinates,
                                             Vector2 position,
                                             int variation)
    {
        // % binds tighter than +, so this is (x + y%2) % 2. For whole-number coordinates that has
        // the same parity as x + y, so it keeps a checkerboard of half the grid points. The same
        // test appears in the other biomes.
        if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0)
        {
            float flowerDensity = Random.Range(grassland.flowerDensity, 1.0f);
            // Fields use the inverted noise, so they favour the low-value regions where forests
            // are less likely.
            if ((1.0f - value) * flowerDensity > 1.0f - grassland.fieldSize)
            {
                if (GenerateAndAddDecal(results, biome, grassland.flowerPatches, position, GRID_SPACING))
                {
                    RealmLayoutElement[] elements = results.decals.elements;
                    int lastIndex = results.decals.LastElementIndex;
                    // Flower patches stay unrotated instead of using the random rotation set by
                    // GenerateAndAddDecal.
                    elements[lastIndex].rotation = 0.0f;
                    // The default cull category overrides the position-based category for this
                    // decal.
                    elements[lastIndex].cullCategory = defaultCullCategory;

                    return true;
                }
            }
        }

        return false;
    }

    #endregion

    #region Badlands

    /// <summary>
    /// Initializes probability biases and calls <c>GenerateAndAddProp()/<c> with a possible given prop.
    /// </summary>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position"></param>
    private void GenerateBadlandsProps(RealmLayoutGenerationResults results,
                                       RealmMapBiome biome,
                                       Vector2 noiseCoordinates,
                                       Vector2 position,
                                       int variation)
    {
        // Badlands uses its own offset into the shared sharp noise map, so its pattern does not
        // line up with the other biomes.
        float texValue = GetSharpNoiseValue(noiseCoordinates + badlands.sharpNoiseMapOffset);

        // Conditional Generation - only one branch is evaluated - this conditional order is intentional
        if (variation == 3)
        {
            if (GenerateBadlandsMesaProps(results, biome, texValue, noiseCoordinates, position, variation))
                return;
        }
        else
        {
            if (currentTileData.IsCliffNearby(RealmMapBiome.Badlands))
            {
                bool generateFalloff = false;

                // A tile on the cliff transition itself uses the full falloff density. Tiles that
                // are only near a cliff use checkerboard points at a reduced density.
                if (currentTileData.IsBiomeTransition(RealmMapBiome.Badlands, 3 /* cliff */))
                    generateFalloff = Random.Range(0.0f, 1.0f) < badlands.mesaFalloffDensity;
                else if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0)
                    generateFalloff =
                        Random.Range(0.0f, 1.0f) < badlands.mesaFalloffDensity * falloffDensityMultiplier;

                if (generateFalloff)
                {
                    if (GenerateAndAddDecal(results, biome, badlands.mesaFalloff, position, GRID_SPACING))
                    {
                        RealmLayoutElement[] elements = results.decals.elements;
                        int lastIndex = results.decals.LastElementIndex;
                        elements[lastIndex].rotation = 0.0f;

                        // Draw above the ground at all times. The shadows should always lead toward the cliff.
                        elements[lastIndex].sortOrderAdjustment = 1;
                    }
                }
            }

            // Swamp neighbours switch the tile to oasis generation. Canyon features then never
            // appear on it.
            if (currentTileData.IsBiomeNearby(RealmMapBiome.Swamp))
            {
                if (GenerateBadlandsOasisProps(results, biome, texValue, noiseCoordinates, position, variation))
                    return;
            }
            else
            {
                if (GenerateBadlandsCanyonProps(results, biome, texValue, noiseCoordinates, position, variation))
                    return;
            }
        }

        // Unconditional Generation - contrast to the conditional generation from above
        float density = Random.Range(0.0f, 1.0f);
        if (density < badlands.detailDensity)
        {
            PropSet propSet = LayoutGeneratorUtility.ChoosePropSet(badlands.smallRocks, badlands.tinyRocks,
                                                                   badlands.bones);
            if (GenerateAndAddProp(results, biome, propSet, position, GRID_SPACING))
                return;
        }

        return;
    }

    /// <summary>
    /// Generates palm trees, grass patches near water, and grass tufts in regions.
    /// </summary>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateBadlandsOasisProps(RealmLayoutGenerationResults results,
                                            RealmMapBiome biome,
                                            float value,
                                            Vector2 noiseCoordinates,
                                            Vector2 position,
                                            int variation)
    {
        // Palm / Grass Tufts on middle tiles surrounded by Swamps
        float backupTexValue = UnityEngine.Random.Range(badlands.treeDensity, 1.0f);
        if (value * backupTexValue > 1.0f - badlands.jungleSize)
        {
            if (GenerateAndAddProp(results, biome, badlands.palmTrees, position, GRID_SPACING))
            {
                RealmLayoutElement lastLayoutPoint = results.props.CopyLast;
                // The result of the palm placement does not end the method. Grass patches may
                // still be added at the same point.
                GenerateAndAddSubProps(results,
                                       biome,
                                       lastLayoutPoint,
                                       badlands.junglePropQuantity,
                                       defaultRangeFactor,
                                       badlands.smallRocks,
                                       badlands.tinyRocks,
                                       badlands.bones,
                                       badlands.grassTufts);
            }
        }

        // Grass patches
        bool generateGrassPatch = false;
        // Coast tiles bordering swamp use a flat chance. Inner tiles reuse the jungle noise
        // threshold, so grass follows the palm regions.
        if (currentTileData.IsBiomeTransition(RealmMapBiome.Swamp, -1))
        {
            backupTexValue = Random.Range(0.0f, 1.0f);
            generateGrassPatch = backupTexValue < badlands.coastGrassDensity;
        }
        else
        {
            backupTexValue = UnityEngine.Random.Range(badlands.jungleGrassDensity, 1.0f);
            generateGrassPatch = value * backupTexValue > 1.0f - badlands.jungleSize;
        }

        if (generateGrassPatch)
        {
            if (GenerateAndAddDecal(results, biome, badlands.grassPatches, position, GRID_SPACING))
            {
                RealmLayoutElement[] elements = results.decals.elements;
                int lastIndex = results.decals.LastElementIndex;
                elements[lastIndex].cullCategory = defaultCullCategory;

                // Grass tuffs around grass patches
                RealmLayoutElement lastLayoutPoint = results.decals.CopyLast;
                // The patch centre is used exactly, with zero variance, and tufts spread up to 5
                // times their radius beyond it.
                GenerateAndAddPropCluster(results,
                                          biome,
                                          lastLayoutPoint.position,
                                          0.0f,
                                          badlands.junglePropQuantity,
                                          5.0f,
                                          badlands.grassTufts, badlands.tinyRocks);

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Generates rock features with small rocks and cacti given an appropriate texture value. Also generates scattered
    /// groups of rocks and cacti.
    /// </summary>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateBadlandsCanyonProps(RealmLayoutGenerationResults results,
                                             RealmMapBiome biome,
                                             float value,
                                             Vector2 noiseCoordinates,
                                             Vector2 position,
                                             int variation)
    {
        // The smooth noise picks a mid band, and the sharp noise must lie outside that band.
        // Formations therefore follow smooth contours broken up by sharp detail.
        float texValue = GetSmoothNoiseValue(noiseCoordinates + badlands.smoothNoiseMapOffset);
        // The band is centred on 0.5. For example, a rockFormationSize of 0.2 gives 0.4 to 0.6.
        float minValue = 0.5f - badlands.rockFormationSize / 2;
        float maxValue = 0.5f + badlands.rockFormationSize / 2;

        if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0 &&
            minValue < texValue &&
            texValue < maxValue)
        {
            // Rock Formations
            if (value < minValue || maxValue < value)
            {
                float density = Random.Range(0.0f, 1.0f);
                if (density < badlands.rockFeatureDensity)
                {
                    PropSet chosenPropSet =
                        LayoutGeneratorUtility.ChoosePropSet(badlands.largeRockFeatures, badlands.smallRockFeatures);
                    if (GenerateAndAddProp(results, biome, chosenPropSet, position, GRID_SPACING))
                    {
                        RealmLayoutElement lastLayoutPoint = results.props.CopyLast;
                        GenerateAndAddSubProps(results,
                                               biome,
                                               lastLayoutPoint,
                                               badlands.rockFeatureSubPropQuantity,
                                               defaultRangeFactor,
                                               badlands.smallRocks,
                                               badlands.cacti,
                                               badlands.bones);
                        return true;
                    }
                }
            }
        }

        // Scaling widens the band for the weaker cluster pass. For example, 0.4 to 0.6 becomes
        // 0.36 to 0.66. The scaling is asymmetric because it multiplies instead of offsetting.
        minValue *= 0.9f;
        maxValue *= 1.1f;

        // This pass has no checkerboard test, so any grid point can start a cluster.
        if (minValue < texValue && texValue < maxValue)
        {
            // Formation Groups
            if (value < minValue || maxValue < value)
            {
                float density = Random.Range(0.0f, 1.0f);
                if (density < badlands.rockFormationPropDensity)
                {
                    int quantityAdded =
                        GenerateAndAddPropCluster(results,
                                                  biome,
                                                  position,
                                                  GRID_SPACING / 2,
                                                  badlands.rockFormationClusterQuantity,
                                                  4.0f,
                                                  badlands.smallRocks, badlands.cacti, badlands.bones);

                    if (quantityAdded > 0)
                        return true;
                }
            }
        }

        // Cracks
        float cracksProb = Random.Range(0.0f, 1.0f);
        // The condition short-circuits, so the decal is only attempted on checkerboard points that
        // pass the roll.
        if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0 &&
            cracksProb < badlands.cracksDensity &&
            GenerateAndAddDecal(results, biome, badlands.cracks, position, GRID_SPACING))
        {
            RealmLayoutElement[] elements = results.decals.elements;
            int lastIndex = results.decals.LastElementIndex;
            elements[lastIndex].cullCategory = defaultCullCategory;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Mesa mountains feature a vertical section with shadows and falloff.
    /// The groups of props are used to blur the seam between the top of the mesa and the ground.
    /// </summary>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateBadlandsMesaProps(RealmLayoutGenerationResults results,
                                           RealmMapBiome biome,
                                           float value,
                                           Vector2 noiseCoordinates,
                                           Vector2 position,
                                           int variation)
    {
        // Mesa points never place a main feature, only clusters near the point, shifted up to half
        // a grid spacing.
        if (Random.Range(0.0f, 1.0f) < badlands.mesaPropDensity)
        {
            int quantityAdded =
                GenerateAndAddPropCluster(results,
                                          biome,
                                          position,
                                          GRID_SPACING / 2,
                                          badlands.mesaClusterQuantity,
                                          4.0f,
                                          badlands.smallRocks, badlands.cacti, badlands.bones);

            if (quantityAdded > 0)
                return true;
        }

        return false;
    }

    #endregion

    #region Swamp

    /// <summary>
    /// Initializes probability biases and calls <c>GenerateAndAddProp()/<c> with a possible given prop.
    /// </summary>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position"></param>
    private void GenerateSwampProps(RealmLayoutGenerationResults results,
                                    RealmMapBiome biome,
                                    Vector2 noiseCoordinates,
                                    Vector2 position,
                                    int variation)
    {
        float value = GetSharpNoiseValue(noiseCoordinates + swamp.sharpNoiseMapOffset);

        // Variation 3 is the ridge. Every other variation is marsh.
        if (variation == 3)
        {
            GenerateSwampRidgeProps(results, biome, value, noiseCoordinates, position, variation);
        }
        else
        {
            GenerateSwampMarshProps(results, biome, value, noiseCoordinates, position, variation);
        }
    }

    /// <summary>
    /// Ridge terrain has a larve cliff made of grass tufts and a layer of grass patches followed by shadows going above
    /// the cliff.
    /// </summary>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateSwampRidgeProps(RealmLayoutGenerationResults results,
                                         RealmMapBiome biome,
                                         float value,
                                         Vector2 noiseCoordinates,
                                         Vector2 position,
                                         int variation)
    {
        // Grass Patches
        float grassDensity = Random.Range(swamp.ridgeGrassDensity, 1.0f);
        // The ridge transition tile itself is excluded, so grass patches appear only on the
        // interior of ridge tiles.
        if (value * grassDensity > 1.0f - swamp.ridgeGrassSize &&
            !currentTileData.IsBiomeTransition(RealmMapBiome.Swamp, 3))
        {
            if (GenerateAndAddDecal(results, biome, swamp.grassPatches, position, GRID_SPACING))
            {
                RealmLayoutElement[] elements = results.decals.elements;
                int lastIndex = results.decals.LastElementIndex;
                elements[lastIndex].rotation = 0.0f;
                elements[lastIndex].cullCategory = defaultCullCategory;

                RealmLayoutElement lastLayoutPoint = results.decals.CopyLast;
                GenerateAndAddPropCluster(results,
                                          biome,
                                          lastLayoutPoint.position,
                                          0.0f,
                                          swamp.ridgePropQuantity,
                                          3.0f,
                                          swamp.grassTufts);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Generates regions of marshes, each with terrain features, stumps, trees, plants, grass tufts, lilypads, and
    /// shadows depending on if the current tile type is a biome transition or not. The terrain is also surrounded with
    /// a falloff.
    /// </summary>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateSwampMarshProps(RealmLayoutGenerationResults results,
                                         RealmMapBiome biome,
                                         float value,
                                         Vector2 noiseCoordinates,
                                         Vector2 position,
                                         int variation)
    {
        // Tundra fall off on non-tundra tiles near tundra tiles:
        // 0 -> on or in the biome transition
        // 1 -> the directly surrounding tiles in every direction
        short tundraTransitionDistance;
        // short.MaxValue stands for "no tundra nearby", so every "< 2" test below fails for such
        // tiles.
        if (currentTileData.IsBiomeTransition(RealmMapBiome.Tundra, -1))
            tundraTransitionDistance = 0;
        else if (currentTileData.IsBiomeNearby(RealmMapBiome.Tundra))
            tundraTransitionDistance = 1;
        else
            tundraTransitionDistance = short.MaxValue;

        // The path to the shadow cliff collision lies through this side of the tile (included in this falloff).
        // 0 -> on the biome transition
        // 1 -> the directly surrounding tiles in every direction
        short cliffTransitionDistance;
        // Distance 0 means the tile is on the swamp ridge transition, and 1 means a cliff is
        // adjacent.
        if (currentTileData.IsBiomeTransition(RealmMapBiome.Swamp, 3 /* ridge */))
            cliffTransitionDistance = 0;
        else if (currentTileData.IsCliffNearby(RealmMapBiome.Swamp))
            cliffTransitionDistance = 1;
        else
            cliffTransitionDistance = short.MaxValue;

        // Fall offs
        // Tundra
        if (tundraTransitionDistance < 2)
        {
            bool generateTundraFalloff = false;

            if (tundraTransitionDistance < 1)
                generateTundraFalloff = Random.Range(0.0f, 1.0f) < tundra.falloffDensity;
            else if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0)
                generateTundraFalloff = Random.Range(0.0f, 1.0f) < tundra.falloffDensity * falloffDensityMultiplier;

            if (generateTundraFalloff)
                if (GenerateAndAddDecal(results, biome, tundra.iceFlowFalloff, position, GRID_SPACING))
                {
                    RealmLayoutElement[] elements = results.decals.elements;
                    int lastIndex = results.decals.LastElementIndex;
                    elements[lastIndex].rotation = 0.0f;

                    // Draw above the ground at all times. The shadows should always lead toward the tundra.
                    elements[lastIndex].sortOrderAdjustment = 1;
                }
        }

        // Cliff
        if (cliffTransitionDistance < 2)
        {
            bool generateCliffFalloff = false;

            if (cliffTransitionDistance < 1)
                generateCliffFalloff = Random.Range(0.0f, 1.0f) < swamp.ridgeFalloffDensity;
            else if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0)
                generateCliffFalloff =
                    Random.Range(0.0f, 1.0f) < swamp.ridgeFalloffDensity * falloffDensityMultiplier;

            if (generateCliffFalloff)
                if (GenerateAndAddDecal(results, biome, swamp.ridgeFalloff, position, GRID_SPACING))
                {
                    RealmLayoutElement[] elements = results.decals.elements;
                    int lastIndex = results.decals.LastElementIndex;
                    elements[lastIndex].rotation = 0.0f;

                    // Draw above the ground at all times. The shadows should always lead toward the cliff.
                    elements[lastIndex].sortOrderAdjustment = 2;
                }
        }

        // Main Marsh Generation - Various Features
        short centralBias = 0;
        // Main features are skipped on any tile within one step of tundra, and only checkerboard
        // points are tried.
        if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0 &&
            tundraTransitionDistance >= 2)
        {
            // Cull points used in a close proximity to each other to keep the noise texture consistent.
            // The nearest 8 pixels around the current noise pos are iterated through.
            bool isCullDone = false;
            // The outer loop also stops on isCullDone, because the inner break only leaves the dy
            // loop.
            for (int dx = -1; dx <= 1 && !isCullDone; ++dx)
            {
                for (int dy = -1; dy <= 1; ++dy)
                {
                    // The (0, 0) offset samples the point itself. It is equal to value and leaves
                    // the bias unchanged.
                    Vector2
                        closeNoiseCoords = noiseCoordinates + swamp.sharpNoiseMapOffset + new Vector2(dx, dy);
                    float closePosValue = GetSharpNoiseValue(closeNoiseCoords);

                    // Generation should only occur with the strongest value in a close texture region. Since positive
                    // x is biased towards the stronger texture region, it will be the most likely to generate the props.
                    if (closePosValue < value)
                    {
                        if (centralBias == 1)
                        {
                            centralBias = 0;
                            isCullDone = true;
                            break;
                        }
                        else
                            centralBias = -1;
                    }
                    else if (closePosValue > value)
                    {
                        if (centralBias == -1)
                        {
                            centralBias = 0;
                            isCullDone = true;
                            break;
                        }
                        else
                            centralBias = 1;
                    }
                }
            }

            if (centralBias != 0)
            {
                float featureDensity = Random.Range(0.0f, 1.0f);
                if (featureDensity < swamp.featureDensity)
                {
                    // The same roll is reused. For example, a featureDensity of 0.4 with a
                    // ridgeFeatureChance of 0.25 gives ridge features below 0.1 and trees or
                    // stumps from 0.1 to 0.4.
                    bool generatedCliffFeatures = featureDensity < swamp.featureDensity * swamp.ridgeFeatureChance;

                    bool generatedFeatures = false;
                    if (generatedCliffFeatures)
                        generatedFeatures = GenerateAndAddProp(results,
                                                               biome,
                                                               swamp.ridgeFeatures,
                                                               position,
                                                               GRID_SPACING);
                    else
                    {
                        PropSet treePropSet = LayoutGeneratorUtility.ChoosePropSet(swamp.trees, swamp.stumps);
                        generatedFeatures = GenerateAndAddProp(results, biome, treePropSet, position, GRID_SPACING);
                    }

                    if (generatedFeatures)
                    {
                        RealmLayoutElement lastLayoutPoint = results.props.CopyLast;

                        if (!generatedCliffFeatures)
                        {
                            // Biome - Swamp: Root props for humanoid features
                            GenerateAndAddSubProps(results,
                                                   biome,
                                                   lastLayoutPoint,
                                                   swamp.rootQuantity,
                                                   defaultRangeFactor,
                                                   swamp.roots);

                            // Biome - Swamp: Extra stumps
                            float extraStumpDensity = Random.Range(0.0f, 1.0f);
                            // The extra stump is rooted at the tree's position with full grid
                            // variance. It still has to clear the tree through the overlap check.
                            if (extraStumpDensity < swamp.extraStumpChance &&
                                GenerateAndAddProp(results,
                                                   biome,
                                                   swamp.stumps,
                                                   lastLayoutPoint.position,
                                                   GRID_SPACING))
                            {
                                RealmLayoutElement newLastLayoutPoint = results.props.CopyLast;

                                GenerateAndAddSubProps(results,
                                                       biome,
                                                       newLastLayoutPoint,
                                                       swamp.plantQuantity,
                                                       swamp.plantSpread * 1.15f,
                                                       swamp.smallPlants,
                                                       swamp.tallPlants,
                                                       swamp.reeds);
                            }
                        }

                        // Biome - Swamp: Plant props
                        GenerateAndAddSubProps(results,
                                               biome,
                                               lastLayoutPoint,
                                               swamp.plantQuantity,
                                               swamp.plantSpread,
                                               swamp.smallPlants,
                                               swamp.tallPlants,
                                               swamp.reeds);

                        // Biome - Swamp: Feature/Stump Generation Completion
                        return true;
                    }
                }
            }
        }
        else if (!currentTileData.tileType.isBiomeTransition)
        {
            // Non-Feature Generation (e.g. Adding Lilypads)

            // Fewer lilypads are generated near tundra and cliff transitions.
            float falloff = tundraTransitionDistance < 2 || cliffTransitionDistance < 2 ?
                                1.0f - swamp.lilyPadFalloff :
                                1.0f;

            // Biome - Swamp: Lilypad decals
            float backupTexValue = UnityEngine.Random.Range(swamp.lilyPadDensity * falloff, 1.0f);
            if (value * backupTexValue > 1.0f - swamp.lilyPadZoneSize * falloff)
            {
                if (GenerateAndAddDecal(results, biome, swamp.lilyPads, position, GRID_SPACING))
                {
                    RealmLayoutElement[] elements = results.decals.elements;
                    int lastIndex = results.decals.LastElementIndex;
                    elements[lastIndex].cullCategory = defaultCullCategory;
                }
            }
        }

        // Biome - Swamp: Small plants, tufts, etc.
        if (tundraTransitionDistance > 0 && Random.Range(0.0f, 1.0f) < swamp.detailDensity)
        {
            int quantityAdded =
                GenerateAndAddPropCluster(results,
                                          biome,
                                          position,
                                          GRID_SPACING,
                                          swamp.detailClusterQuantity,
                                          4.0f,
                                          swamp.smallPlants);

            if (quantityAdded > 0)
                return true;
        }

        return false;
    }

    #endregion

    #region Tundra

    /// <summary>
    /// Initializes probability biases and calls <c>GenerateAndAddProp()/<c> with a possible given prop.
    /// </summary>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position"></param>
    private void GenerateTundraProps(RealmLayoutGenerationResults results,
                                     RealmMapBiome biome,
                                     Vector2 noiseCoordinates,
                                     Vector2 position,
                                     int variation)
    {
        // Tundra doubles the noise coordinates, so it samples every other texel and gets a tighter
        // pattern than the other biomes.
        float value = GetSharpNoiseValue(noiseCoordinates * 2 + tundra.sharpNoiseMapOffset);

        // Conditional Generation - only one branch is evaluated - this conditional order is intentional
        if (variation == 1)
        {
            GenerateTundraIceFlowProps(results, biome, value, noiseCoordinates, position, variation);
        }
        else
        {
            GenerateTundraLandProps(results, biome, value, noiseCoordinates, position, variation);
        }

        // Unconditional Generation - contrast to the conditional generation from above
        if (!currentTileData.tileType.isBiomeTransition &&
            (noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0 &&
            Random.Range(0.0f, 1.0f) < tundra.snowBankDensity)
        {
            if (GenerateAndAddDecal(results,
                                    biome,
                                    tundra.snowBanks,
                                    position,
                                    GRID_SPACING))
            {
                RealmLayoutElement[] decalElements = results.decals.elements;

                // Snow banks only go horizontal, or they'll awkwardly uncover the forest floor
                int lastIndex = results.decals.LastElementIndex;
                decalElements[lastIndex].rotation = 0.0f;

                RealmLayoutElement lastLayoutPoint = results.decals.CopyLast;
                // The follow-up banks centre on the first bank with no extra offset.
                int quantityAdded = GenerateAndAddDecalCluster(results,
                                                               biome,
                                                               lastLayoutPoint.position,
                                                               0.0f,
                                                               tundra.snowBankClusterQuantity,
                                                               4.0f,
                                                               tundra.snowBanks);

                if (quantityAdded > 0)
                {
                    // Subsequent snow banks (in the cluster) are only orientated horizontally.
                    int lastNewIndex = results.decals.LastElementIndex;
                    // Cluster decals are reserved consecutively, so the last quantityAdded entries
                    // are the new ones. For example, with 3 added and a last index of 10, entries
                    // 8 to 10 are flattened.
                    int firstNewIndex = lastNewIndex - quantityAdded + 1;
                    for (int i = firstNewIndex; i <= lastNewIndex; ++i)
                        decalElements[i].rotation = 0.0f;
                }
            }
        }
    }

    /// <summary>
    /// Generates land props based on the variation of the tundra.
    /// </summary>
    /// <remarks>Land tiles include: Forest, Mountains, Glacier and Land.</remarks>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateTundraLandProps(RealmLayoutGenerationResults results,
                                         RealmMapBiome biome,
                                         float value,
                                         Vector2 noiseCoordinates,
                                         Vector2 position,
                                         int variation)
    {
        float treeDensity = Random.Range(tundra.treeDensity, 1.0f);

        // (x + y%3) % 3 == 0 keeps one point in three along diagonal lines. Glacier features are
        // never placed on variation 3.
        if ((noiseCoordinates.x + noiseCoordinates.y % 3) % 3 == 0 && variation != 3)
        {
            float density = Random.Range(0.0f, 1.0f);
            if (density < tundra.glacierFeatureDensity)
            {
                PropSet propSet = LayoutGeneratorUtility.ChoosePropSet(tundra.largeGlacierFeatures,
                                                                       tundra.smallGlacierFeatures);

                if (GenerateAndAddProp(results, biome, propSet, position, GRID_SPACING))
                {
                    RealmLayoutElement lastLayoutPoint = results.props.CopyLast;
                    GenerateAndAddSubProps(results,
                                           biome,
                                           lastLayoutPoint,
                                           tundra.glacierOffshootQuantity,
                                           1.0f,
                                           tundra.smallGlacierFeatures,
                                           tundra.largeIceSlabs);
                    return true;
                }
            }
        }

        // The tree density is drawn before the glacier test, so the random sequence is the same
        // whether or not a glacier was tried.
        if (value * treeDensity > 1.0f - tundra.forestSize)
        {
            if (GenerateAndAddProp(results, biome, tundra.trees, position, GRID_SPACING))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Generates ice flow props based on the variation of the tundra.
    /// </summary>
    /// <remarks>Ice flow tiles include: Land, Land Transition, Large Shards, Open Ice, Small Shards.</remarks>
    /// <param name="value">A sharp noise value.</param>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position">The position relative to the center of the tile's layout.</param>
    /// <returns>True if generation was performed.</returns>
    private bool GenerateTundraIceFlowProps(RealmLayoutGenerationResults results,
                                            RealmMapBiome biome,
                                            float value,
                                            Vector2 noiseCoordinates,
                                            Vector2 position,
                                            int variation)
    {
        float randVal = Random.Range(0.0f, 1.0f);
        if (randVal < tundra.shardClusterDensity)
        {
            // A coin flip picks either large spikes or large slabs as the heavy piece of the
            // cluster. The small pieces are always available.
            if (Random.Range(0, 2) == 0)
                GenerateAndAddPropCluster(results,
                                          biome,
                                          position,
                                          GRID_SPACING,
                                          tundra.shardClusterQuantity,
                                          5.0f,
                                          tundra.largeIceSpikes, tundra.smallIceSlabs, tundra.smallIceSpikes);
            else
                GenerateAndAddPropCluster(results,
                                          biome,
                                          position,
                                          GRID_SPACING,
                                          tundra.shardClusterQuantity,
                                          5.0f,
                                          tundra.largeIceSlabs, tundra.smallIceSlabs, tundra.smallIceSpikes);
            // This returns true even if the cluster placed nothing.
            return true;
        }

        return false;
    }

    #endregion

    #region Beach

    /// <summary>
    /// Initializes probability biases and calls <c>GenerateAndAddProp()/<c> with a possible given prop.
    /// </summary>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position"></param>
    private void GenerateBeachProps(RealmLayoutGenerationResults results,
                                    RealmMapBiome biome,
                                    Vector2 noiseCoordinates,
                                    Vector2 position,
                                    int variation)
    {
        // Volcanic fall off on beach tiles near volcanic tiles:
        // 0 -> on or in the biome transition
        // 1 -> the directly surrounding tiles in every direction
        short fallOffDistance;
        // Beach tiles use the volcanic falloff settings and decals. The distance is measured to
        // any volcanic transition.
        if (currentTileData.IsBiomeTransition(RealmMapBiome.Volcanic, -1))
            fallOffDistance = 0;
        else if (currentTileData.IsBiomeNearby(RealmMapBiome.Volcanic))
            fallOffDistance = 1;
        else
            fallOffDistance = short.MaxValue;

        // Generation of the falloff
        if (fallOffDistance < 2)
        {
            bool generate = false;
            if (fallOffDistance < 1)
                generate = Random.Range(0.0f, 1.0f) < volcanic.falloffDensity;
            else if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0)
                generate = Random.Range(0.0f, 1.0f) < volcanic.falloffDensity * falloffDensityMultiplier;

            if (generate)
                if (GenerateAndAddDecal(results, biome, volcanic.rockyFalloff, position, GRID_SPACING))
                {
                    RealmLayoutElement[] elements = results.decals.elements;
                    int lastIndex = results.decals.LastElementIndex;
                    elements[lastIndex].rotation = 0.0f;

                    // Draw above the ground at all times. The shadows should always lead toward the center of the
                    // volcano.
                    elements[lastIndex].sortOrderAdjustment = 1;
                }
        }

        if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0 &&
            Random.Range(0.0f, 1.0f) < beach.boneDensity &&
            GenerateAndAddProp(results, biome, beach.bones, position, GRID_SPACING * 2))
            return;
    }

    #endregion

    #region Volcanic

    /// <summary>
    /// Initializes probability biases and calls <c>GenerateAndAddProp()/<c> with a possible given prop.
    /// </summary>
    /// <param name="noiseCoordinates"></param>
    /// <param name="position"></param>
    private void GenerateVolcanicProps(RealmLayoutGenerationResults results,
                                       RealmMapBiome biome,
                                       Vector2 noiseCoordinates,
                                       Vector2 position,
                                       int variation)
    {
        // Volcanic variation 3 gets no props or decals at all.
        if (variation == 3)
            return;

        // Volcanic fall off on non-volcanic tiles near volcanic tiles:
        // 0 -> on or in the biome transition
        // 1 -> the directly surrounding tiles in every direction
        short fallOffDistance;
        // Only the cliff transition (variation 3) counts as distance 0. Plain volcanic transitions
        // fall through to the nearby check.
        if (currentTileData.IsBiomeTransition(RealmMapBiome.Volcanic, 3 /* cliff */))
            fallOffDistance = 0;
        else if (currentTileData.IsCliffNearby(RealmMapBiome.Volcanic))
            fallOffDistance = 1;
        else
            fallOffDistance = short.MaxValue;

        // Generation of the falloff
        if (fallOffDistance < 2)
        {
            bool generate = false;
            if (fallOffDistance < 1)
                generate = Random.Range(0.0f, 1.0f) < volcanic.caulderaFalloffDensity;
            else if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0)
                generate = Random.Range(0.0f, 1.0f) < volcanic.caulderaFalloffDensity * falloffDensityMultiplier;

            if (generate)
                if (GenerateAndAddDecal(results, biome, volcanic.caulderaFalloff, position, GRID_SPACING))
                {
                    RealmLayoutElement[] elements = results.decals.elements;
                    int lastIndex = results.decals.LastElementIndex;

                    // Draw above the ground at all times. The shadows should always lead toward the cliff.
                    elements[lastIndex].sortOrderAdjustment = 1;
                }
        }

        // Ash Patches
        if ((noiseCoordinates.x + noiseCoordinates.y % 2) % 2 == 0 &&
            Random.Range(0.0f, 1.0f) < volcanic.ashPatchDensity)
        {
            GenerateAndAddDecal(results, biome, volcanic.ashPatches, position, GRID_SPACING);
        }
    }

    #endregion

    #region General Utility

    /// <summary>
    /// Chooses a prop out of a prop set (or randomly from a set of sets). The prop is chosen with respect to a
    /// position.
    /// </summary>
    /// <param name="propSet">The prop set; can be any type of set.</param>
    /// <param name="rootPosition">This a base point on which the random position variance is added to.</param>
    /// <param name="positionVariance">The root position's max distance in any direction.</param>
    /// <remarks>Up to <c>retryLimit</c> attempts will be made to find a valid position for the <c>propSet</c>.
    /// </remarks>
    /// <returns>True if a layout point was added (since there is a larger probability that a point couldn't be added if
    /// the tile has more props than allowed). Also will be false if all attempts failed.</returns>
    /// <retval>generatedPosition Is the position that the prop set ends up (valid) in, which may or may not equal
    /// <c>rootPosition</c>.</retval>
    private bool GenerateAndAddProp(RealmLayoutGenerationResults results,
                                    RealmMapBiome biome,
                                    PropSet propSet,
                                    Vector2 rootPosition,
                                    float positionVariance)
    {
        // The capacity check comes before any random draws, so a full list does not consume extra
        // random numbers.
        if (!results.props.HasSpace())
            return false;

        // The global scale multiplies the set's random scale. The overlap radius grows with it.
        float scale = globalPropScale * propSet.GetRandomScale();
        float radius = scale * propSet.radius;

        Vector3 generatedPosition;
        bool success = TryGeneratingRandomPosition(results.props,
                                                   rootPosition,
                                                   positionVariance,
                                                   radius,
                                                   out generatedPosition);
        if (!success)
            return false;

        Sprite sprite = LayoutGeneratorUtility.ChooseSprite(propSet.sprites);

        RealmLayoutElement[] elements = results.props.elements;
        // An index is reserved only after a valid position is found, so a failed attempt leaves
        // the list unchanged.
        int elementIndex = results.props.ReserveNextElementIndex();
        // Reset clears leftover data from a reused slot before the fields are set.
        elements[elementIndex].Reset();

        elements[elementIndex].biome = biome;
        elements[elementIndex].sprite = sprite;
        elements[elementIndex].position = generatedPosition;
        elements[elementIndex].radius = radius;
        elements[elementIndex].cullCategory = GetCullCategory(generatedPosition);
        elements[elementIndex].SetScale(scale);

        return true;
    }

    /// <summary>
    /// Chooses a prop out of a prop set (or randomly from a set of prop sets). The prop is chosen with respect to a
    /// position. Decals are easier generated than props, since they have no scale and one height value ("DecalBasic").
    /// </summary>
    /// <param name="rootPosition">This is a base point on which the random position variance is added to.</param>
    /// <param name="positionVariance">The root position's max distance in any direction.</param>
    /// <remarks>Up to <c>retryLimit</c> attempts will be made to find a valid position for the <c>propSet</c>.
    /// </remarks>
    /// <returns>True if a layout point was added (since there is a larger probability that a point couldn't be added if
    /// the tile has more props than allowed). False if all attempts failed.</returns>
    /// <retval>generatedPosition Is the position that the prop set ends up (valid) in, which may or may not equal
    /// <c>rootPosition</c>.</retval>
    private bool GenerateAndAddDecal(RealmLayoutGenerationResults results,
                                     RealmMapBiome biome,
                                     PropSet propSet,
                                     Vector2 rootPosition,
                                     float positionVariance)
    {
        if (!results.decals.HasSpace())
            return false;

        // Decal radius comes straight from the set, with no scale factor, so decals always use
        // their authored size.
        float radius = propSet.radius;

        Vector3 generatedPosition;
        bool success = TryGeneratingRandomPosition(results.decals,
                                                   rootPosition,
                                                   positionVariance,
                                                   radius,
                                                   out generatedPosition);

        if (!success)
            return false;

        Sprite sprite = LayoutGeneratorUtility.ChooseSprite(propSet.sprites);

        RealmLayoutElement[] elements = results.decals.elements;
        int elementIndex = results.decals.ReserveNextElementIndex();
        elements[elementIndex].Reset();

        elements[elementIndex].biome = biome;
        elements[elementIndex].sprite = sprite;
        elements[elementIndex].position = generatedPosition;
        elements[elementIndex].radius = radius;
        elements[elementIndex].cullCategory = GetCullCategory(generatedPosition);
        // Callers that need a fixed orientation overwrite this rotation afterwards.
        elements[elementIndex].SetRotation(Random.Range(0.0f, 360.0f));
        return true;
    }

    /// <summary>
    /// Tries to add a point to a layout dictionary, given a range for the position, with respect to a center point.
    /// </summary>
    /// <param name="list">The layout list where the points are contained (this checks other points in the list to
    /// validate the generated position).</param>
    /// <param name="rootPosition">The center point that the generated position should orbit around.</param>
    /// <param name="positionVariance">The distance that the generated center point can be from the root position at
    /// most.</param>
    /// <param name="radius">The (approximate) radius of the generated point.</param>
    /// <param name="generatedPosition">The possible generated point.</param>
    /// <retval>generatedPosition Is set if this function returns true.</retval>
    /// <returns>True if generation was successful; false if it failed.</returns>
    private bool TryGeneratingRandomPosition(RealmLayoutElementList list,
                                             Vector2 rootPosition,
                                             float positionVariance,
                                             float radius,
                                             out Vector3 generatedPosition)
    {
        bool success = false;

        // On failure, generatedPosition keeps the last rejected try. Callers must check the return
        // value.
        generatedPosition = Vector3.zero;
        // With a retryLimit of 0 or less, no attempt is made and the method fails.
        for (int i = 0; i < retryLimit; ++i)
        {
            // The unit-circle point is scaled again by a random length, so offsets cluster toward
            // the root instead of spreading evenly. The maximum distance is positionVariance.
            Vector2 generatedOffset = Random.insideUnitCircle * Random.Range(0.0f, positionVariance);
            generatedPosition = rootPosition + generatedOffset;
            // A zero radius skips both the bounds test and the overlap test, so such elements can
            // sit anywhere.
            if (radius == 0.0f || IsElementPositionValid(list, generatedPosition, radius))
            {
                success = true;
                break;
            }
        }

        return success;
    }

    /// <summary>
    /// Checks the bounding box to see if the position is valid.
    /// </summary>
    private bool IsElementPositionValid(RealmLayoutElementList list, Vector3 position, float radius)
    {
        // (Cheap) edge detection
        Vector3 upperBound = position; upperBound.y += radius;
        Vector3 rightBound = position; rightBound.x += radius;
        Vector3 lowerBound = position; lowerBound.y -= radius;
        Vector3 leftBound = position; leftBound.x -= radius;

        // Transition tiles test against the polygon of the biome chosen for the current grid
        // point, not against the tile box.
        if (currentTileData.tileType.isBiomeTransition)
        {
            bool hasValidPosition = PointInBiomePolygon(upperBound) &&
                                    PointInBiomePolygon(rightBound) &&
                                    PointInBiomePolygon(lowerBound) &&
                                    PointInBiomePolygon(leftBound);

            if (!hasValidPosition)
                return false;
        }
        else
        {
            bool isInBounds = defaultTileBounds.Contains(upperBound) &&
                              defaultTileBounds.Contains(rightBound) &&
                              defaultTileBounds.Contains(lowerBound) &&
                              defaultTileBounds.Contains(leftBound);

            if (!isInBounds)
                return false;
        }

        // Overlapping check
        int count = list.Count;
        // Only elements in the same list are compared. Props never block decals, and decals never
        // block props.
        for (int i = 0; i < count; i++)
        {
            float squaredDistance = position.GetSquaredDistance(list.elements[i].position);
            float indicatedRadius = radius + list.elements[i].radius;

            // Because Mathf.Sqrt is slow, square the radius from the beginning
            float squaredIndicatedRadius = indicatedRadius * indicatedRadius;

            // The test is strict, so circles that exactly touch are allowed.
            if (squaredDistance < squaredIndicatedRadius)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks if the point is within the current biome polygon of the current tile.
    /// </summary>
    /// <param name="point">A tile layout space point to check against the biome polygon</param>
    /// <returns>True if the unscaled 2 dimensional <paramref name="point"/> is in the biome polygon; false otherwise.</returns>
    private bool PointInBiomePolygon(Vector3 point)
    {
        return currentTileData.IsInBiomePolygon(point, currentBiomeData);
    }

    /// <summary>
    /// Gets culling category of the position.
    /// </summary>
    /// <param name="position">Position.</param>
    /// <returns>Culling category of the position.</returns>
    private RealmLayoutCullCategory GetCullCategory(Vector2 position)
    {
        float HALF_TILE = RealmLayoutTileController.TILE_SIZE / 2.0f;
        // For example, with TILE_SIZE 6 and a tileMarginSize of 0.5, positions beyond ±2.5 count
        // as edge positions.
        float TILE_INNER_SIZE = HALF_TILE - tileMarginSize;

        // Only the north and south bands get directional categories. East or west positions in the
        // middle band count as Interior.
        if (position.y > TILE_INNER_SIZE)
        {
            // Front
            if (position.x > TILE_INNER_SIZE)
            {
                // Right
                return RealmLayoutCullCategory.NorthEast;
            }
            else if (position.x < -TILE_INNER_SIZE)
            {
                // Left
                return RealmLayoutCullCategory.NorthWest;
            }

            return RealmLayoutCullCategory.North;
        }
        else if (position.y < -TILE_INNER_SIZE)
        {
            // Back
            if (position.x > TILE_INNER_SIZE)
            {
                // Right
                return RealmLayoutCullCategory.SouthEast;
            }
            else if (position.x < -TILE_INNER_SIZE)
            {
                // Left
                return RealmLayoutCullCategory.SouthWest;
            }

            return RealmLayoutCullCategory.South;
        }

        return RealmLayoutCullCategory.Interior;
    }

    /// <summary>
    /// Generates props surrounding a parent prop.
    /// </summary>
    /// <param name="propSets">In regular array format. I.E. a <c>PropSet[]</c> and not a <c>PropSet...</c></param>
    /// <returns>Number of props added.</returns>
    private int GenerateAndAddSubProps(RealmLayoutGenerationResults results,
                                       RealmMapBiome biome,
                                       RealmLayoutElement parent,
                                       IntRange quantity,
                                       float rangeFactor,
                                       params PropSet[] propSets)
    {
        int quantityAdded = 0;
        // The count is floored. For example, a range of 2 to 5 yields 2, 3 or 4, with 5 rarely if
        // ever reached.
        int numberToGenerate = Mathf.FloorToInt(Random.Range(quantity.min, quantity.max));

        for (int numberGenerated = 0; numberGenerated < numberToGenerate; ++numberGenerated)
        {
            // Capacity is checked per child, so a partly filled cluster is kept when the list runs
            // out of room.
            if (!results.props.HasSpace())
                break;

            // The set is chosen once per child, before the retries. Every attempt for that child
            // uses the same set and size.
            PropSet chosenPropSet = LayoutGeneratorUtility.ChoosePropSet(propSets);

            float scale = globalPropScale * chosenPropSet.GetRandomScale();
            float radius = scale * chosenPropSet.radius;

            // Generate attempts
            for (int genCounter = retryLimit; genCounter > 0; --genCounter)
            {
                float genAngle = LayoutGeneratorUtility.GetValidSlantedAngle();

                // Calc
                float centerGap = parent.radius + radius;
                float maxDistance = centerGap + (radius * rangeFactor);
                float distance = Random.Range(centerGap, maxDistance);

                // Gen
                Vector3 genPosition =
                    LayoutGeneratorUtility.ShiftVector3(parent.position, genAngle, distance);

                // Assign
                RealmLayoutElementList elementList = results.props;
                // Children go through the same bounds, polygon and overlap checks as main props,
                // so crowded spots yield fewer children.
                if (IsElementPositionValid(elementList, genPosition, radius))
                {
                    RealmLayoutElement[] elements = elementList.elements;
                    int lastIndex = results.props.ReserveNextElementIndex();
                    elements[lastIndex].Reset();

                    elements[lastIndex].biome = biome;
                    elements[lastIndex].sprite = LayoutGeneratorUtility.ChooseSprite(chosenPropSet.sprites);
                    elements[lastIndex].position = genPosition;
                    elements[lastIndex].radius = radius;
                    elements[lastIndex].cullCategory = GetCullCategory(genPosition);
                    elements[lastIndex].SetScale(scale);

                    ++quantityAdded;
                    break;
                }
            }
        }

        return quantityAdded;
    }

    /// <summary>
    /// Generates decals surrounding a parent decal.
    /// </summary>
    /// <param name="propSets">In regular array format. I.E. a <c>PropSet[]</c> and not a <c>PropSet...</c></param>
    /// <returns>Number of decals added.</returns>
    private int GenerateAndAddSubDecals(RealmLayoutGenerationResults results,
                                        RealmMapBiome biome,
                                        RealmLayoutElement parent,
                                        IntRange quantity,
                                        float rangeFactor,
                                        params PropSet[] propSets)
    {
        int quantityAdded = 0;
        int numberToGenerate = Mathf.FloorToInt(Random.Range(quantity.min, quantity.max));

        for (int numberGenerated = 0; numberGenerated < numberToGenerate; ++numberGenerated)
        {
            if (!results.decals.HasSpace())
                break;

            PropSet chosenPropSet = LayoutGeneratorUtility.ChoosePropSet(propSets);

            float radius = chosenPropSet.radius;

            // Generate attempts
            for (int genCounter = retryLimit; genCounter > 0; --genCounter)
            {
                float genAngle = LayoutGeneratorUtility.GetValidSlantedAngle();

                // Calc
                float centerGap = parent.radius + radius;
                float maxDistance = centerGap + (radius * rangeFactor);
                float distance = Random.Range(centerGap, maxDistance);

                // Gen
                Vector3 genPosition =
                    LayoutGeneratorUtility.ShiftVector3(parent.position, genAngle, distance);

                // Assign
                RealmLayoutElementList elementList = results.decals;
                if (IsElementPositionValid(elementList, genPosition, radius))
                {
                    RealmLayoutElement[] elements = elementList.elements;
                    int lastIndex = results.decals.ReserveNextElementIndex();
                    elements[lastIndex].Reset();

                    elements[lastIndex].biome = biome;
                    elements[lastIndex].sprite = LayoutGeneratorUtility.ChooseSprite(chosenPropSet.sprites);
                    elements[lastIndex].position = genPosition;
                    elements[lastIndex].radius = radius;
                    elements[lastIndex].cullCategory = GetCullCategory(genPosition);
                    elements[lastIndex].SetRotation(Random.Range(0.0f, 360.0f));

                    ++quantityAdded;
                    break;
                }
            }
        }

        return quantityAdded;
    }

    /// <summary>
    /// Creates a point with 0 radius that act as a series of one or more props are nearby to the parent point.
    /// </summary>
    /// <param name="positionVariance">Position variance in radial magnitude (i.e. distance radius) from
    /// <paramref name="position"/>.</param>
    /// <param name="quantity">Quantity to generate, in integer range format.</param>
    /// <param name="propSets">In regular array format. I.E. a <c>PropSet[]</c> and not a <c>PropSet...</c></param>
    /// <returns>Number of props added (can return <c>0</c>).</returns>
    /// <remarks>If the cluster's quantity is well chosen, it should have a nice, natural look. The cluster is useful
    /// if, for example, rocks and bones would be found rarely in a geometrical series, but would otherwise appear in
    /// pairs. Any number of prop sets may be used in this method.</remarks>
    private int GenerateAndAddPropCluster(RealmLayoutGenerationResults results,
                                          RealmMapBiome biome,
                                          Vector2 position,
                                          float positionVariance,
                                          IntRange quantity,
                                          float rangeFactor,
                                          params PropSet[] propSets)
    {
        // The shift applies once to the whole cluster centre, not to each child.
        if (positionVariance > 0.0f)
            position += Random.insideUnitCircle * positionVariance;

        // The parent is a zero-radius point that is never added to a list. It does not block the
        // children, and they can be placed right up against the position.
        RealmLayoutElement parentLayoutPoint = new RealmLayoutElement();
        parentLayoutPoint.position = position;
        parentLayoutPoint.radius = 0.0f;
        return GenerateAndAddSubProps(results, biome, parentLayoutPoint, quantity, rangeFactor, propSets);
    }

    /// <summary>
    /// Creates a point with 0 radius that act as a series of one or more props are nearby to the parent point.
    /// </summary>
    /// <param name="positionVariance">Position variance in radial magnitude (i.e. distance radius) from
    /// <paramref name="position"/>.</param>
    /// <param name="quantity">Quantity to generate, in integer range format.</param>
    /// <param name="propSets">In regular array format. I.E. a <c>PropSet[]</c> and not a <c>PropSet...</c></param>
    /// <returns>Number of decals added (can return <c>0</c>).</returns>
    /// <remarks>If the cluster's quantity is well chosen, it should have a nice, natural look. The cluster is useful
    /// if, for example, rocks and bones would be found rarely in a geometrical series, but would otherwise appear in
    /// pairs. Any number of prop sets may be used in this method.</remarks>
    private int GenerateAndAddDecalCluster(RealmLayoutGenerationResults results,
                                           RealmMapBiome biome,
                                           Vector2 position,
                                           float positionVariance,
                                           IntRange quantity,
                                           float rangeFactor,
                                           params PropSet[] propSets)
    {
        if (positionVariance > 0.0f)
            position += Random.insideUnitCircle * positionVariance;

        RealmLayoutElement parentLayoutPoint = new RealmLayoutElement();
        parentLayoutPoint.position = position;
        parentLayoutPoint.radius = 0.0f;
        return GenerateAndAddSubDecals(results, biome, parentLayoutPoint, quantity, rangeFactor, propSets);
    }

    #endregion

    #region Noise Texture Access

    /// <summary>
    /// Gets the color <c>sharpNoiseMap</c> per point.
    /// </summary>
    private float GetSharpNoiseValue(Vector2 point)
    {
        // The cast binds tighter than %, so the coordinate is truncated to an int first and then
        // wrapped into the texture width. For example, with a width of 256, a point x of 300.7
        // becomes 300 and then samples column 44. Only the alpha channel is read.
        int mapPosX = (int)point.x % sharpNoiseWidth;
        int mapPosY = (int)point.y % sharpNoiseHeight;

        return sharpNoiseMap.GetPixel(mapPosX, mapPosY).a;
    }

    /// <summary>
    /// Gets the color <c>smoothNoiseMap</c> per point.
    /// </summary>
    private float GetSmoothNoiseValue(Vector2 point)
    {
        // Same wrapping as the sharp map, but against the smooth map's own cached size. The two
        // textures therefore need not share dimensions.
        int mapPosX = (int)point.x % smoothNoiseWidth;
        int mapPosY = (int)point.y % smoothNoiseHeight;

        return smoothNoiseMap.GetPixel(mapPosX, mapPosY).a;
    }

    #endregion

    #endregion
}
