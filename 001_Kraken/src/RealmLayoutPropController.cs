/*
 * Keeps pooled prop and decal objects in step with the tiles inside the camera's render range.
 * UpdateLayout runs when the range controller reports a frustum change or when the generator asset
 * finishes loading. It first releases the objects of tiles that left the range. Then, for each
 * newly entered tile, it has the generator fill the shared results buffer and places one pooled
 * object per generated element. usedProps, usedDecals and coordinatesInRange are keyed by
 * coordinate index and together record which tiles are built. Loading subscribes to range changes;
 * unloading unsubscribes and clears the generator, which stops further updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RealmLayoutPropController : MonoBehaviour, ISceneLoadingController
{
    public RealmCameraController cameraController;
    public RealmRangeController rangeController;
    public RealmPropController propPrefab;
    public Transform propMount;
    public Transform decalMount;
    [Tooltip("The initial capacity of the prop pool")]
    public int propCapacity;
    [Tooltip("The initial capacity of the decal pool")]
    public int decalCapacity;

    RealmLayoutGenerator generator;
    RealmLayoutGenerationResults generationResults;
    PropPool propPool;
    PropPool decalPool;

	/// <summary>
	/// Reused list returned by StartInternalSceneLoad. It is cleared on each load, so a caller that
	/// keeps the returned reference will see it change.
	/// </summary>
	List<LoadingStatus> loadingOps = new List<LoadingStatus>();
    /// <summary>
    /// Scratch list for indices that are leaving the range. A HashSet cannot be modified while it
    /// is being enumerated, so the removal happens in a second pass over this list.
    /// </summary>
    List<int> culledIndices = new List<int>();
    /// <summary>
    /// Indices of tiles already handled while in range, including tiles whose generation failed.
    /// Tiles with shouldRender false are skipped before they are added, so they are looked up again
    /// on every update.
    /// </summary>
    HashSet<int> coordinatesInRange = new HashSet<int>();
    /// <summary>
    /// Placed objects per tile index. A tile that produced no props has no entry here, which is why
    /// the release pass uses TryGetValue.
    /// </summary>
    Dictionary<int, List<RealmPropController>> usedProps = new Dictionary<int, List<RealmPropController>>();
    Dictionary<int, List<RealmPropController>> usedDecals = new Dictionary<int, List<RealmPropController>>();
    PropListPool propListPool = new PropListPool();
    PropListPool decalListPool = new PropListPool();

    List<Site> sitesInRange = new List<Site>();

    void Start()
    {
        transform.position = cameraController.offset;
    }

    void OnRenderRangeUpdate()
    {
        UpdateLayout();
    }

    void UpdateLayout()
    {
        if( generator == null ) {
            // Generator not loaded yet or has been unloaded, skipping creation of props
            return;
        }

        // The pools are created on the first update that finds a generator, and each is filled up
        // front with propCapacity or decalCapacity instances.
        if( propPool == null ) {
            propPool = new PropPool( propMount, propPrefab, propCapacity );
        }

        if( decalPool == null ) {
            decalPool = new PropPool( decalMount, propPrefab, decalCapacity );
        }

        if( Singleton<RealmStore>.Instance.currentWorldMap == null ) {
            JALMELIO.Utility.Logging.LogError(
                "Realm Map Generation Error! The Realm Map is null. Most likely because the world id has not been defined."
            );
        }

        RealmFrustumRange renderRange = rangeController.frustumRange;

        // Clear props and decals that are out of range
        culledIndices.Clear();
        foreach( int coordinateIndex in coordinatesInRange ) {
            if( !renderRange.Contains( coordinateIndex ) ) {
                culledIndices.Add( coordinateIndex );
            }
        }

        // Each culled tile's objects go back to their pool, its list goes back to the list pool,
        // and its index is dropped from coordinatesInRange. If the tile re-enters the range later,
        // it is generated again from scratch.
        foreach( int cullIndex in culledIndices ) {
            List<RealmPropController> props;
            if( usedProps.TryGetValue( cullIndex, out props ) ) {
                for( int i = 0, count = props.Count; i < count; ++i ) {
                    propPool.Release( props[i] );
                }

                propListPool.Release( props );

                bool usedPropsRemoveResult = usedProps.Remove( cullIndex );
            }

            List<RealmPropController> decals;
            if( usedDecals.TryGetValue( cullIndex, out decals ) ) {
                for( int i = 0, count = decals.Count; i < count; ++i ) {
                    decalPool.Release( decals[i] );
                }

                decalListPool.Release( decals );

                bool usedDecalsRemoveResult = usedDecals.Remove( cullIndex );
            }

            bool coordinatesRemoveResult = coordinatesInRange.Remove( cullIndex );
        }

        // Create new props and decals
        Quaternion rotation = Quaternion.Euler( RealmCameraController.CAMERA_ANGLE, 0f, 0f );

        // There is a chance for sparkles to not respond to mouse input because of
        // global random state changes.  Ideally we want sparkle positions to be stable
        // after generation. To workaround this issue, cache the global random state
        // before generation of props, restore it after generation.
        var cachedGlobalRandomState = UnityEngine.Random.state;

        foreach( int coordinateIndex in renderRange ) {
            // Tiles that are already built are left as they are, so each update only generates
            // tiles that have just entered the range.
            if( coordinatesInRange.Contains( coordinateIndex ) ) {
                continue;
            }

            int x, y;
            RealmCoordinate.CoordinatesFromIndex( coordinateIndex, out x, out y );

            RealmMapTileData tileData = Singleton<RealmStore>.Instance.currentWorldMap.GetTileData( x, y );

            if( !tileData.shouldRender ) {
                continue;
            }

            // Seeding Unity's global random with the tile's coordinate index gives the same
            // sequence of Random values for that tile on every pass.
            UnityEngine.Random.InitState( coordinateIndex );

            // generationResults is passed by ref and reused for every tile. Its contents are read
            // straight after the call, before the next tile writes into it.
            bool generationSuccessful = generator.GetProps( ref generationResults, coordinateIndex, x, y, tileData );
            if( generationSuccessful ) {
                Vector3 tilePosition = RealmLayoutPropController.GetTilePosition( x, y );

                int propCount = generationResults.props.Count;
                if( propCount > 0 ) {
					List<RealmPropController> newProps = propListPool.Get();
                    for( int i = 0; i < propCount; ++i ) {
                        RealmPropController prop = propPool.Get();

                        Vector2 propPosition = tilePosition + generationResults.props.elements[i].position;

                        prop.propTransform.localPosition = propPosition;
                        // SetupProp receives the whole elements array plus the index, rather than
                        // a copy of the single element.
                        prop.SetupProp( generationResults.props.elements, i, rotation );
						newProps.Add( prop );
                    }

                    // Dictionary.Add throws on a duplicate key. The coordinatesInRange check above
                    // keeps a tile from being built twice while it stays in range, because entries
                    // here and there are removed together.
                    usedProps.Add( coordinateIndex, newProps );
                }

                int decalCount = generationResults.decals.Count;
                if( decalCount > 0 ) {
					List<RealmPropController> newDecals = decalListPool.Get();
                    for( int i = 0; i < decalCount; ++i ) {
                        RealmPropController decal = decalPool.Get();

                        Vector2 decalPosition = tilePosition + generationResults.decals.elements[i].position;

                        decal.propTransform.localPosition = decalPosition;
                        decal.SetupDecal( generationResults.decals.elements, i, rotation );
						newDecals.Add( decal );
                    }

                    usedDecals.Add( coordinateIndex, newDecals );
                }
            }

            coordinatesInRange.Add( coordinateIndex );
        }

        // Sites are looked up with the rectangular range, not the frustum range. Every tile
        // holding a site has its props and decals hidden, and SetPropVisibility also marks that
        // tile occupied on the world map.
        RealmRange sitesRange = rangeController.rectRange;
        Singleton<RealmStore>.Instance.GetSitesInRange( sitesRange, sitesInRange );
        foreach( var site in sitesInRange ) {
            RealmCoordinate coordinate = site.Coordinate;

            SetPropVisibility( coordinate.x, coordinate.y, false );
        }

        // The state is restored only at the very end, after the site pass, so all per-tile
        // reseeding stays hidden from other code that uses UnityEngine.Random.
        UnityEngine.Random.state = cachedGlobalRandomState;
    }

    /// <summary>
    /// Occupying a tile hides its props and decals, and freeing it shows them again; the map's
    /// occupied flag is always set opposite to the visibility.
    /// </summary>
    public void SetTileOccupied( int x, int y, bool occupied )
    {
        int coordinateIndex = RealmCoordinate.IndexFromCoordinates( x, y );

        Singleton<RealmStore>.Instance.currentWorldMap.SetOccupied( x, y, occupied );

        SetPropVisibility( x, y, !occupied );
    }

    void SetPropVisibility( int x, int y, bool visible )
    {
        int coordinateIndex = RealmCoordinate.IndexFromCoordinates( x, y );

        // Marks the tile occupied while its props are hidden.
        Singleton<RealmStore>.Instance.currentWorldMap.SetOccupied( x, y, !visible );

        List<RealmPropController> props;
        // Only objects that are currently placed are changed. A tile built later gets no call from
        // here, although the site pass in UpdateLayout hides site tiles again on every update.
        if( usedProps.TryGetValue( coordinateIndex, out props ) ) {
            foreach( var prop in props ) {
                prop.SetVisible( visible );
            }
        }

        List<RealmPropController> decals;
        if( usedDecals.TryGetValue( coordinateIndex, out decals ) ) {
            foreach( var decal in decals ) {
                decal.SetVisible( visible );
            }
        }
    }

	public static Vector2 GetTilePosition( int x, int y )
    {
        // Offsets the grid cell by half a tile and scales by TILE_SIZE, so tile (2, 3) maps to
        // (2.5, 3.5) * 4.26 = (10.65, 14.91).
        return new Vector2( x + 0.5f, y + 0.5f ) * RealmLayoutTileController.TILE_SIZE;
    }

    #region ISceneLoadingController

	public List<LoadingStatus> StartInternalSceneLoad()
	{
		loadingOps.Clear();

        // Subscribing before the load starts is harmless: any range change that arrives early
        // calls UpdateLayout, which returns at once while generator is null.
        rangeController.OnRealmFrustumChanged += OnRenderRangeUpdate;

		LoadingStatus generatorLoadingStatus =
            AssetStore.Instance.GetAssetInBackgroundWithProgress<RealmLayoutGenerator>(
                this,
                AssetChannel.MapLayout,
                "Generator",
                OnGeneratorLoaded
            );
        // A null status is not added, so the caller can receive an empty list.
        if( generatorLoadingStatus != null ) {
            loadingOps.Add( generatorLoadingStatus );
        }

        return loadingOps;
	}

    void OnGeneratorLoaded( RealmLayoutGenerator loadedGenerator )
    {
        generator = loadedGenerator;

        // Runs a full update straight away, so tiles already in range get their objects without
        // waiting for the next range change.
        UpdateLayout();
    }

    public void EnableScene()
    {
        gameObject.SetActive( true );
    }

    public void DisableScene()
    {
        gameObject.SetActive( false );
    }

    public void StartInternalSceneUnload()
    {
        rangeController.OnRealmFrustumChanged -= OnRenderRangeUpdate;

        // With the generator cleared, any later UpdateLayout returns early. Objects already placed
        // stay in their pools and dictionaries.
        generator = null;

		AssetStore.Instance.ClearQueriedAssets( this );
    }

    #endregion

    /// <summary>
    /// Queue-based pool of prop instances parented under one mount. Get reuses a released instance
    /// before instantiating a new one, so the pool grows past its starting capacity when needed and
    /// never shrinks.
    /// </summary>
    class PropPool
    {
        Transform propMount;
        RealmPropController propPrefab;

        Queue<RealmPropController> unusedProps;
        /// <summary>
        /// Number of instances ever created by this pool, not the number in use or idle.
        /// </summary>
        int count;

        public PropPool( Transform propMount, RealmPropController propPrefab, int capacity )
        {
            this.propMount = propMount;
            this.propPrefab = propPrefab;

            unusedProps = new Queue<RealmPropController>();
            count = 0;
            for( int i = 0; i < capacity; ++i ) {
                RealmPropController prop = Create();
                unusedProps.Enqueue( prop );
            }
        }

        public int Count => count;

        public RealmPropController Get()
        {
            RealmPropController result;
            if( unusedProps.Count > 0 ) {
                result = unusedProps.Dequeue();
            } else {
                result = Create();
            }

            return result;
        }

        RealmPropController Create()
        {
            RealmPropController prop = Instantiate( propPrefab );
            prop.transform.SetParent( propMount, false );
            ++count;

            return prop;
        }

        public void Release( RealmPropController prop )
        {
            // Calls the controller's own Destroy method and then queues the same instance for
            // reuse. Nothing here removes the object from the scene.
            prop.Destroy();

            unusedProps.Enqueue( prop );
        }
    }

	// Prop lists are returned to the pool when they're no longer needed, and the list is cleared to reuse its
	// memory here.  This avoids re-geting that memory from the GC when we need to start allocating props
	// back in the same areas that we were just in and freeing from.
    class PropListPool
    {
		Queue<List<RealmPropController>> pool;

        public PropListPool()
        {
            pool = new Queue<List<RealmPropController>>();
        }

		public List<RealmPropController> Get()
		{
			List<RealmPropController> result;
			if( pool.Count > 0 ) {
				result = pool.Dequeue();
			} else {
				// New lists start with room for 8 entries, and a cleared list keeps its grown
				// capacity when it is reused.
				result = new List<RealmPropController>( 8 );
			}

			return result;
		}

		public void Release( List<RealmPropController> list )
		{
			list.Clear();

			pool.Enqueue( list );
		}
    }
}
