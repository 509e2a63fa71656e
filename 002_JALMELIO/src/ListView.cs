  using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using JALMELIO.Utility;

public class ListView : MonoBehaviour, ILayoutGroup
{
  public GameObject TemplatePrefab;
	public RectOffset Padding;
	public Vector2 Spacing;
	public int UnloadDistance = 1;
	public int PreloadDistance = 1;
	public int LoadBatchSize = 1;
	public int UnloadBatchSize = 1;
	public int DefaultNumPagesToLoad = 3;
	public int NumFreeBlocksPerExpansion = 1;
	public int MinNumOfFreeBlocks = 1;

	private ContentPanelManager _content = new ContentPanelManager(null);
  private DataListManager _data = new DataListManager();
  private TemplatePrefabPoolManager _blockPool = new TemplatePrefabPoolManager();

  private ScrollRect _scrollRect = null;
  private Scrollbar _HorizScrollbar = null;
  private Scrollbar _VertScrollbar = null;
  private List<GameObject> _activeBlocks = new List<GameObject>();

  private int _topPopCount = 0;
  private int _topPushCount = 0;
  private int _bottomPopCount = 0;
  private int _bottomPushCount = 0;

  private List<Rect> _sizeCache = new List<Rect>();
  private float _topPos = 0;
  private bool _layedOutVert = false;
  private bool _layedOutHoriz = false;
  private bool _awakeFlag = false;

  protected void Awake()
  {

    // Separate this into line components
    RectTransform content = gameObject.GetComponent<RectTransform>();
		RectTransform scrollView; 

    // Create Mask Object
		GameObject maskParent = new GameObject(this.name);
    maskParent.AddComponent<RectTransform>();
    // The mask takes the content's parent and its anchors and offsets, so it occupies the space
    // the content had.
    maskParent.transform.SetParent(content.parent, true);
    scrollView = maskParent.GetComponent<RectTransform>();
    scrollView.anchorMax = content.anchorMax;
    scrollView.anchorMin = content.anchorMin;
    scrollView.offsetMax = content.offsetMax;
    scrollView.offsetMin = content.offsetMin;

    ScrollRect sr = maskParent.AddComponent<ScrollRect>();
    Mask m = maskParent.AddComponent<Mask>();

    // Get Content panel, set parent to mask, scale down
    content.SetParent(maskParent.transform, true);
    // The content is refitted inside the mask after reparenting.
    content.PlaceBlock( 0, 0, 1, 1 );

    // Set ScrollView default values
    sr.horizontal = false;
    sr.vertical = true;
    sr.content = content;

    GameObject vertScrollbarObj = createScrollbar(maskParent.GetComponent<RectTransform>());
    sr.verticalScrollbar = vertScrollbarObj.GetComponent<Scrollbar>();
    vertScrollbarObj.name = "VerticalScrollbar";

    GameObject horizScrollbarObj = createScrollbar(maskParent.GetComponent<RectTransform>());
    sr.horizontalScrollbar = horizScrollbarObj.GetComponent<Scrollbar>();
    horizScrollbarObj.name = "HorizontalScrollbar";

    // Set up external scroll handler
    sr.verticalScrollbar.onValueChanged.RemoveAllListeners();
    sr.verticalScrollbar.onValueChanged.AddListener(handleVerticalScroll);

    m.showMaskGraphic = false;

    // move Content over to the Container
    while ( content.childCount > 0 )
    {
      RectTransform child = content.GetChild( 0 ).GetComponent<RectTransform>();
      child.SetParent( maskParent.transform, true );

			// @COMMENT:Yes this looks dumb, but it is required for max compatibility with the content fitter
			child.gameObject.SetActive( false );
      child.gameObject.SetActive( true );
			child.gameObject.SetActive( false );
    }

    gameObject.name = "Content";

    _scrollRect = sr;
    _HorizScrollbar = horizScrollbarObj.GetComponent<Scrollbar>();
    _VertScrollbar = vertScrollbarObj.GetComponent<Scrollbar>();
    // The content manager gets the rect only after it has been moved under the mask.
    _content.rectTransform = gameObject.transform as RectTransform;

    _blockPool.SetTemplatePrefab(TemplatePrefab, templatePrefabCallback);
    _blockPool.MinNumOfFreeBlocks = MinNumOfFreeBlocks;
    _blockPool.NumFreeBlocksPerExpansion = NumFreeBlocksPerExpansion;
    _blockPool.ParentRef = gameObject.transform as RectTransform;
    // The pool parents new blocks to the content, so instances sit in the scrolled panel.
    _blockPool.CreateSomeFreeBlocks( MinNumOfFreeBlocks );

    if( TemplatePrefab == null ) {
      Logging.LogError( "ListView.Awake : TemplatePrefab is null" );
    }

    if( TemplatePrefab.GetComponent<ListViewElement>() == null ) {
      Logging.LogError( "ListView.Awake : TemplatePrefab does not have a ListViewElement component" );
    }

    _awakeFlag = true;
  }


  protected void Start()
  {
		// @HACK:Shaking off applications start-up bugs by disabling and re-enabling
		//		 reason this is bad is because you can only disable the blocks after
    //		 their parent component has been disabled (awake() must be called)
    //		 the problem with doing it this way is that this once again disables the
    //		 object which needs to stay on, and it re-enables it, which is silly.
    gameObject.SetActive( false );
    gameObject.SetActive( true );
  }

  public void SetLayoutHorizontal()
  {
    // Unity's layout system can call this before Awake has built the pool and content, and with no
    // blocks there is nothing to lay out.
    if( !_awakeFlag ) return;
    if( _activeBlocks.Count == 0 ) return;

    _layedOutHoriz = true;

    if( _content.Width != 1 ) {
      _content.Width = 1f;
      _content.WindowLeft = 0f;
    }

    GameObject block;
    RectTransform containerRt;
    LayoutElement layoutElement;
    float elementWidth = 0;
    float newWidth = 0;
    float hScaleFactor = _content.HorizScaleFactor;

    int blocksCount = _activeBlocks.Count;
    for( int i = 0; i < blocksCount; i++ ) {
      block = _activeBlocks[i];
      layoutElement = block.GetComponent<LayoutElement>();
      containerRt = block.GetComponent<RectTransform>();

      // Width uses the same fallback order as height. Every row is placed at the left padding, and
      // padding is divided by 100 to match the other size units.
      if( layoutElement.preferredWidth > 0 ) elementWidth = layoutElement.preferredWidth;
      else if( layoutElement.minWidth > 0 ) elementWidth = layoutElement.minWidth;
      else elementWidth = Mathf.Abs( containerRt.anchorMax.x - containerRt.anchorMin.x );

      newWidth = elementWidth * hScaleFactor;

      containerRt.W( newWidth );
      containerRt.X( (Padding.left / 100f) * hScaleFactor );
    } // end foreach
  }

  public void SetLayoutVertical()
  {
    if( !_awakeFlag ) return;
    if( _activeBlocks.Count == 0 ) return;
		
    _layedOutVert = true;
    GameObject block;
    RectTransform containerRt;
    LayoutElement layoutElement;

    // @NOTE:Check for active block changed sizes, resize content by diff
    // Note this is before checking the scroll position, as a changing of content size affects that position.
    float heightDiff = checkForChangingActiveBlockHeight();
    if( heightDiff != 0 ) {
      resizeContentHeightPreserveWindowPos( _content.Height + heightDiff );
    }

    // Handle the cases !win > !content and !win > content and !win in content
    if( _content.Height <= 1 ) {
      // This case will need preset _topPos and re-zero'ing the window
      _topPos = defaultTopPos();
      _content.WindowTop = 0;
    }

    float elemSize = 0;
    float newHeight = 0;
    float vScaleFactor = _content.VertScaleFactor;
    float topPos = _topPos;
    int blocksCount = _activeBlocks.Count;
    for( int i = 0; i < blocksCount; i++ ) {
      block = _activeBlocks[i];
      layoutElement = block.GetComponent<LayoutElement>();
      containerRt = block.GetComponent<RectTransform>();

      // Height comes from preferred height, then min height, then the anchor span, the same order
      // GetBlockSize uses.
      if( layoutElement.preferredHeight > 0 ) elemSize = layoutElement.preferredHeight;
      else if( layoutElement.minHeight > 0 ) elemSize = layoutElement.minHeight;
      else elemSize = Mathf.Abs( containerRt.anchorMax.y - containerRt.anchorMin.y );

      newHeight = elemSize * vScaleFactor;

      containerRt.H( newHeight );
      containerRt.Y( topPos );
      // Rows are stacked downward from _topPos. Each step adds the row height plus vertical
      // spacing, both scaled by VertScaleFactor.
      topPos += newHeight + Spacing.y * vScaleFactor;
    } // end foreach
  } // End SetLayoutVertical


  public bool AddDataAtIndex( int index, object data )
  {
    // When nothing is set or the list is empty, only index 0 is accepted. The view is rebuilt
    // around a new one-item list.
    if( !_data.IsDataSet || _data.Count == 0 ) {
      if( index != 0 ) return false;
      List<object> newData = new List<object>();
      newData.Insert(0, data);
      Populate( newData );
      return true;
    }

    // Index Count is allowed and appends at the end.
    if( index < 0 || index > _data.Count ) return false;

		int oldLower = _data.Lower;
		int oldUpper = _data.Upper;
		float contentHeight = _content.Height;
		float contentWindowTop = _content.WindowTop;
		float topPos = _topPos;

		// The data, the size cache and the content height are updated together so they stay
		// index-aligned.
		_data.AddDataAtIndex( index, data );
		Rect newSize = calculateSizeFromData( index );
		_sizeCache.Insert( index, newSize );
		float contentHeightDiffFromNewElr = newSize.height + Spacing.y;
		resizeContentHeightPreserveWindowPos( _content.Height + contentHeightDiffFromNewElr);


		//////////////////////////////////////////////////////////////
		// @NOTE: Method one
		// If index is before the buffer preserve the windows position by scaling the windows
    // position by the relative amount (window is shifted up (if windows positon on screen was 0 it stays there))
		// Else if index is after the the buffer no work is required
		// Else if the index is within the buffer, insert directly into the array list, and active set list
		if( index <= oldLower ) {
			// For an insert above the loaded rows, the window is held at the same distance from
			// the content's bottom. For example, height 2 becoming 2.5 gives ratio 0.8, and topPos
			// 0.5 becomes 1 - 0.5*0.8 = 0.6.
			float contentSizeRatio = contentHeight / _content.Height;
			if( contentSizeRatio != 1 ) {
				_topPos = 1 - (1 - topPos) * contentSizeRatio;
				_content.WindowTop = 1 - (1 - contentWindowTop) * contentSizeRatio;
			}
		} else if( index > oldUpper ) {
			// Do nothing
		} else if( index <= oldUpper ) {
			GameObject block = LoadUpBlock( index );
			if( block != null ) {
				// The new block goes at its offset within the loaded window, so _activeBlocks
				// stays in the same order as the data from Lower to Upper.
				_activeBlocks.Insert( index - oldLower, block );
			}
		}
		//////////////////////////////////////////////////////////////

    handlePipeUpdate();
    _layedOutVert =  _layedOutHoriz = false;

    return true;
  }

	public bool RemoveDataAtIndex( int index )
	{
		// Protect against trying to remove from a list that isn't set
		if( !_data.IsDataSet ) return false;

		// Check if the index is wrong and bomb
		if( index < 0 || index >= _data.Count ) return false;

		// Remember some old values to reference later
		int oldLower = _data.Lower;
		int oldUpper = _data.Upper;
		float contentHeight = _content.Height;
		float contentWindowTop = _content.WindowTop;
		float topPos = _topPos;

		// Remove the data
		Rect newSize = sizeOfDataAtIndex( index );
		_data.RemoveDataAtIndex( index );
		_sizeCache.RemoveAt( index );

		// Resize the content
		float contentHeightDiffFromNewElr = newSize.height + Spacing.y;
		resizeContentHeightPreserveWindowPos( _content.Height - contentHeightDiffFromNewElr);


		//////////////////////////////////////////////////////////////
		// @NOTE: Method one
		// If index is before the buffer preserve the windows position by scaling the windows
    // position by the relative amount (window is shifted up (if windows positon on screen was 0 it stays there))
		// Else if index is after the the buffer no work is required
		// Else if the index is within the buffer, remove directly from the active set list
		if( index >= oldLower && index <= oldUpper ) {
			// Only logged; removeActiveBlockAt ignores an out-of-range position itself.
			if( index - oldLower < 0 || index - oldLower >= _activeBlocks.Count ) {
				Logging.LogError ("ListView.RemoveDataAtIndex : Index out of range ({0})", index - oldLower );
			}

			removeActiveBlockAt( index - oldLower );

		} else if(index < oldLower) {
			// This is the same bottom-anchored rescale as for an insert. Here the ratio is above 1
			// because the content shrank.
			float contentSizeRatio = contentHeight / _content.Height;
			if( contentSizeRatio != 1 ) {
				_topPos = 1 - (1 - topPos) * contentSizeRatio;
				_content.WindowTop = 1 - (1 - contentWindowTop) * contentSizeRatio;
			}
		} else if( index > oldUpper ) {
			// Do nothing
		}
		//////////////////////////////////////////////////////////////

    handlePipeUpdate();
    _layedOutVert =  _layedOutHoriz = false;

		return true;
	}

  // Destroys and cleans up the system to a default state:
  // i.e. Empties the list
	public void ClearListView()
  {
		// The manager holds the caller's list itself, so clearing here empties that list too.
		// Populate also clears a previous, different list before switching to the new list.
		_data.Clear();
		_sizeCache.Clear();
    _topPos = defaultTopPos();

    clearAllActiveBlocks();

    _topPopCount = 0;
    _topPushCount = 0;
    _bottomPopCount = 0;
    _bottomPushCount = 0;

    _content.Height = 0;
    _content.Width = 1f;
  }

  // Resets the ListView from scratch, destroying all children (not free pool blocks),
  // generating size cache, and preloading (DefaultNumPagesToLoad) worth of data
  public void Populate( List<object> data ) {
    // A null list is only logged; ClearListView and SetData still run.
    if(data==null) { 
      Logging.LogError("ListView.Populate : Data (ArrayList) is null"); 
    }
    if( data != null && data == _data.GetData() ) _data.SetData(null);
    ClearListView();

    _data.SetData(data);

		// Padding is divided by 100 so it is in the same units as row sizes and defaultTopPos.
		float paddingHeight = (Padding.top + Padding.bottom) / 100f;
		float paddingWidth = (Padding.left + Padding.right) / 100f;
    Rect eltRect;
    float dataCount = data.Count;
    for(int i = 0;i < dataCount;i++) {
			eltRect = calculateSizeFromData(i);
			paddingHeight += eltRect.height + Spacing.y;
			paddingWidth += eltRect.width + Spacing.x;
			_sizeCache.Add(eltRect);
    }

    _content.Height = paddingHeight;
    _content.Width = 1;

    // Only the first DefaultNumPagesToLoad pages get blocks; the rest load as the user scrolls.
    FillPages(DefaultNumPagesToLoad);
  } 

  public List<object> GetDataList() {
    return _data.GetData();
  }



  private void handleVerticalScroll(float pos)
  {
    if (!_data.IsDataSet || (_activeBlocks.Count <= 0 && _data.Count <= 0)) return;
    // A pipe update is skipped until both layout passes have run since the last change. Block
    // edges are read from transforms and would be stale otherwise.
    if( !_layedOutVert || !_layedOutHoriz ) return;

    handlePipeUpdate ();
  } // end handleVerticalScroll

  private void handlePipeUpdate () {
    if( conditionToPushTop () ) { pushTop (); }
    if( conditionToPushBottom () ) { pushBottom (); }
    if( conditionToPopTop () )	{ popTop (); }
    if( conditionToPopBottom () ) { popBottom (); }
    updatePipe ();
  }

  private bool conditionToPushTop() {
    return distFromTopPushLoadRegion() >= 0;
  }

  private bool conditionToPushBottom() {
    return distFromBotPushLoadRegion() >= 0;
  }

  private bool conditionToPopTop()
  {
    // At least one block is always kept. pushBottom and the pop checks measure from the first or
    // last active block.
    if (_activeBlocks.Count == 1) return false;

    GameObject block = getFirstActiveBlock ();
    if (block == null) return false;
    float bottomFirst = (block.transform as RectTransform).Bottom () + (Spacing.y * _content.VertScaleFactor);
    return isInTopUnloadRegion (bottomFirst, _content.WindowTop);
  } // end ConditionToPopTop

  private bool conditionToPopBottom()
  {
    if( _activeBlocks.Count == 1 ) return false;
    GameObject block = getLastActiveBlock ();
    if (block == null) return false;
    float topLast = (block.transform as RectTransform).Top ();
    return isInBotUnloadRegion (topLast, _content.WindowBot);
  } // end ConditionToPopBottom

  private float distFromTopPushLoadRegion(){
    return _topPos + PreloadDistance * _content.VertScaleFactor - _content.WindowTop;
  }

  private float distFromBotPushLoadRegion(){
    GameObject block = getLastActiveBlock ();
    if (block == null) return 0;
    float bottomLast = (block.transform as RectTransform).Bottom () + (Spacing.y * _content.VertScaleFactor);
    return _content.WindowBot - (bottomLast - PreloadDistance*_content.VertScaleFactor);
  }

  private bool isInBotUnloadRegion(float topEdge, float windowBot){
    return topEdge - windowBot > UnloadDistance * _content.VertScaleFactor;
  } // end inBotUnloadRegion

  private bool isInTopUnloadRegion(float botEdge, float windowTop){
    return windowTop - botEdge > UnloadDistance * _content.VertScaleFactor;
  } // end inTopUnloadRegion

  private void popTop()
  {
    if( _activeBlocks.Count == 1 ) return;

    float unloadSize = UnloadDistance * _content.VertScaleFactor;

    GameObject block;
    float containerBot, diff;
    int blockCount = _activeBlocks.Count;
    float eltSize = 0;
    for( int i = 0; i < blockCount; i++ ) {

      block = _activeBlocks[i];
      containerBot = (block.transform as RectTransform).Bottom () + (Spacing.y * _content.VertScaleFactor);
      diff = _content.WindowTop - containerBot;

      if( diff >= unloadSize ) {
        _topPopCount++;
        eltSize += GetBlockSize( block ).height +Spacing.y;
      } else {
        break;
      }
    } // end foreach

    // Popped sizes below UnloadBatchSize cancel the whole pop. Rows are unloaded only in batches
    // of at least that size.
    if( eltSize < UnloadBatchSize ) {
      _topPopCount = 0;
    }
  } // End PopTop

  private void popBottom()
  {
    if( _activeBlocks.Count == 1 ) return;

    float unloadSize = UnloadDistance * _content.VertScaleFactor;

    GameObject block;
    float containerTop, diff;
    int blockCount = _activeBlocks.Count;
    float eltSize = 0;
    for( int i = blockCount-1; i >= 0; i-- ) {

      block = _activeBlocks[i];
      containerTop = (block.transform as RectTransform).Top ();
      diff = containerTop - _content.WindowBot;

      if( diff >= unloadSize ) {
        _bottomPopCount++;
        eltSize += GetBlockSize( block ).height +Spacing.y;
      } else {
        break;
      }
    } // end foreach

    if( eltSize < UnloadBatchSize ) {
      _bottomPopCount = 0;
    }
  } // end popBottom

  private void pushTop () {
    if( _data.Lower <= 0 ) return; // Already loaded top

    // loop to see if we need to grow, preload, etc
    float totalSizeLoadedThisLoop = 0;
    int nextPushLower = _data.Lower;
    float ghostWindowTop = _content.WindowTop;
    float ghostTopPos = _topPos;
    float nSize = 0;
    bool windowAlreadyHasEnoughPreloaded = false;
    // The ghost positions simulate loading without moving anything. Loading stops once the ghost
    // edge is already far enough past the window or a LoadBatchSize worth of rows is queued.
    while (totalSizeLoadedThisLoop <= LoadBatchSize) {
      if( nextPushLower <= 0) {
        break;
      }

      if (isInTopUnloadRegion (ghostTopPos, ghostWindowTop)) {
        windowAlreadyHasEnoughPreloaded = true;
        break;
      }

      nSize = sizeOfDataAtIndex(nextPushLower - 1).height;
      totalSizeLoadedThisLoop += nSize + Spacing.y;
      ghostTopPos += (nSize+Spacing.y) * _content.VertScaleFactor;
      nextPushLower--;
      _topPushCount++;
    } // end while

    // A batch smaller than LoadBatchSize is kept only in the cases below. Otherwise the queued
    // push count is dropped.
    if( totalSizeLoadedThisLoop < LoadBatchSize) {
      if( windowAlreadyHasEnoughPreloaded && totalSizeLoadedThisLoop >= UnloadBatchSize) { return; }

      float dtf = distFromTopPushLoadRegion();
      if (dtf < 0.5 * _content.VertScaleFactor) {
        return;
      }

      if (nextPushLower-_topPushCount <= 0) {
        return;
      }

      _topPushCount = 0;
    }

  }

  private void pushBottom () {
    if(_data.Upper >= _data.LastIndex) return;

    // loop to see if we need to grow, preload, etc
    float totalSizeLoadedThisLoop = 0;
    int nextPushUpper = _data.Upper;
    float ghostWindowBottom = _content.WindowBot;
    GameObject holdBlock = getLastActiveBlock();
    if( holdBlock == null ) {
      return;
    }
    // The last active block's bottom edge is where bottom loading starts.
    float ghostBottomPos = (holdBlock.transform as RectTransform).Bottom ();
    float nSize = 0;
    bool windowAlreadyHasEnoughPreloaded = false;
    while (totalSizeLoadedThisLoop <= LoadBatchSize) {
      if (nextPushUpper >= _data.LastIndex) {
        break;
      }
      if (isInBotUnloadRegion (ghostBottomPos, ghostWindowBottom)) {
        windowAlreadyHasEnoughPreloaded = true;
        break;
      }

      nSize = sizeOfDataAtIndex( nextPushUpper+1 ).height;
      totalSizeLoadedThisLoop += nSize + Spacing.y;
      ghostBottomPos += (nSize+Spacing.y) * _content.VertScaleFactor;
      nextPushUpper++;
      _bottomPushCount++;
    } // end while

    // This is the same small-batch filter as pushTop, checked from the bottom edge.
    if( totalSizeLoadedThisLoop < LoadBatchSize) {
      if(windowAlreadyHasEnoughPreloaded) { return; }


      float dbf = distFromBotPushLoadRegion();
      if (dbf < 0.5 * _content.VertScaleFactor) {

        return;
      }

      if (nextPushUpper + _bottomPushCount >= _data.Count) {
        return;
      }

      _bottomPushCount = 0;
    }
  }


  // Handles what items are being actually pulled down and pushed up
  // (I.e. what Prefabs are being populated with data and inserted)
  // returns true iff the data window changed, because that means
  // the content sizing calculations have changed
  private bool updatePipe() {
		bool updatedDataWindow = false;
    float heightAdjustmentAmt = 0;
    float botHeightAdjustmentAmt = 0;

		// Bounds are taken once at the start because the loops below move _data.Lower and
		// _data.Upper. Every index is computed from these starting values.
		int lowest = _data.Lower;
		int upper = _data.Upper;
    GameObject block;
    for( int i = 0; i < _topPopCount; i++ ) {
      if( _activeBlocks.Count > 0 ) {      
				updatedDataWindow = true;
				// Each popped or pushed row's size plus spacing is summed. The sum lets _topPos
				// follow the change at the top edge.
				heightAdjustmentAmt -= sizeOfDataAtIndex ((lowest+i)).height + Spacing.y;
        _data.Lower++;
        removeActiveBlockAt(0);
      } else {
        Logging.Log("ListView.updatePipe : Trying to remove an element which does not exist in the _activeBlocks");
        break;
      }
    } // end for

    for( int i = 0; i < _topPushCount; i++ ) {

      block = LoadUpBlock(lowest-i-1);

      if( block != null ) {
        updatedDataWindow = true;
        heightAdjustmentAmt += sizeOfDataAtIndex ((lowest-i-1)).height + Spacing.y;
        _data.Lower--;
        _activeBlocks.Insert(0, block);
      }
    } // end for

    for( int i = 0; i < _bottomPopCount; i++ ) {
      if( _activeBlocks.Count > 0 ) {
        updatedDataWindow = true;
        botHeightAdjustmentAmt -= sizeOfDataAtIndex ((upper-i)).height + Spacing.y;
				_data.Upper--;
        removeActiveBlockAt( _activeBlocks.Count - 1 );
      } else {
        Logging.Log("ListView.updatePipe : Trying to remove an element which does not exist in the _activeBlocks");
        break;
      }
    } // end for

    for( int i = 0; i < _bottomPushCount; i++ ) {

      block = LoadUpBlock(upper+i+1);

      if( block != null ) {
        updatedDataWindow = true;
        botHeightAdjustmentAmt += sizeOfDataAtIndex ( (upper+i+1) ).height + Spacing.y;
        _data.Upper++;
        _activeBlocks.Add(block);
      }
    } // end for

    // The counters are cleared only when something actually loaded or unloaded. Otherwise a
    // pending batch is kept for the next pass.
    if( updatedDataWindow ) {

      _topPopCount = 0;
      _topPushCount = 0;
      _bottomPopCount = 0;
      _bottomPushCount = 0;
      // Only top-edge changes move _topPos; bottom changes leave the first row where it is. For
      // example, popping a row of height 1 with spacing 0.1 at scale 0.5 gives an adjustment of
      // -1.1, so _topPos rises by 0.55.
      _topPos -= heightAdjustmentAmt * _content.VertScaleFactor;

      // Clearing these flags blocks scroll-driven updates until both layout passes have placed the
      // new blocks.
      _layedOutHoriz = false;
      _layedOutVert = false;
    }

    return updatedDataWindow;
  } // end updatePipe

  private GameObject getFirstActiveBlock()
  {
    if( _activeBlocks.Count == 0 ) return null;
    return _activeBlocks[0];
  }

  private GameObject getLastActiveBlock()
  {
    if( _activeBlocks.Count == 0 ) return null;
    return _activeBlocks[_activeBlocks.Count-1];
  }

  private void removeActiveBlockAt( int index )
  {
    if( index < 0 || index > _activeBlocks.Count-1 ) return; // Out of range

		// The block goes back to the pool rather than being destroyed.
		_blockPool.ReturnFreeBlock( _activeBlocks[index] );
		_activeBlocks.RemoveAt( index );
	}

  private GameObject LoadUpBlock(int index) {
    // Out-of-range indices return null, and callers then skip the insert and leave the window
    // bounds unchanged.
    if( index < 0 || index >= _data.Count ) return null;

    GameObject block = _blockPool.GetFreeBlock();
    block.SetActive(true);

    ListViewElement ve = block.GetComponent<ListViewElement>();
    if(ve != null) {
      ve.Setup(_data[index]);
      return block;
    } else {
      // A block without ListViewElement cannot show data, so it is sent back to the pool.
      _blockPool.ReturnFreeBlock (block);
      return null;
    }
  }

  private void resizeContentHeightPreserveWindowPos(float newHeight){
    float oldHeight = _content.Height;
    float oldWindowTop = _content.WindowTop;

    _content.Height = newHeight;

    // A zero height would divide by zero below, so the window and top position are reset to their
    // defaults instead.
    if( _content.Height == 0 ) {
      _content.WindowTop = 0;
      _topPos = defaultTopPos();
    }
    else 
    {
      // Window and top positions are fractions of the content height, so they are rescaled to keep
      // the same absolute spot. For example, height 2 growing to 4 turns WindowTop 0.5 into 0.25.
      _content.WindowTop = oldWindowTop * (oldHeight/_content.Height);
      _topPos = _topPos * (oldHeight/_content.Height);
    }
  }

  private float checkForChangingActiveBlockHeight(){

    float sizeDelta = 0;
    Rect cacheSizeRect;

    int tempSizeCacheIdx = 0;
    int cacheCount = _sizeCache.Count;
    int blocksCount = _activeBlocks.Count;
    for( int i = 0; i < blocksCount; i++ ) {
      cacheSizeRect = GetBlockSize ( _activeBlocks[i] );

      tempSizeCacheIdx = i + _data.Lower;

      // The scan stops once the cache has no entry for this row.
      if( tempSizeCacheIdx < 0 || tempSizeCacheIdx >= cacheCount ) break;

      if( _sizeCache[tempSizeCacheIdx].height != cacheSizeRect.height ) {
        sizeDelta += cacheSizeRect.height - _sizeCache[tempSizeCacheIdx].height;
        // Only height changes are taken from the live block; the cached width is kept.
        cacheSizeRect.width = _sizeCache[tempSizeCacheIdx].width; // Please don't modify width...
        _sizeCache[tempSizeCacheIdx] = cacheSizeRect;
      }
    }
    return sizeDelta;
  } // end checkForChangingActiveBlockHeight

  private void FillPages( int numPages ) {

    if(_data == null) return;

    GameObject block;
    ListViewElement ve;
    int count = 0;
    float totalSizeLoaded = 0;

    // The window restarts empty at the top, and rows are appended until numPages worth of height
    // (sizes plus spacing) is loaded or the data runs out.
    _data.Lower = 0;
    _data.Upper = -1;
    _topPos = defaultTopPos() * _content.VertScaleFactor;

    clearAllActiveBlocks ();

    while(totalSizeLoaded < numPages) {
      if( count >= _data.Count ) { break; }

      block = _blockPool.GetFreeBlock();
			_activeBlocks.Add( block );
      block.SetActive(true);

      ve = block.GetComponent<ListViewElement>();
      ve.Setup(_data[count]);
      // The template's own size for this data replaces the estimate made in Populate.
      _sizeCache[count] = ve.GetSize(_data[count]);

      totalSizeLoaded += _sizeCache[count].height + Spacing.y;

      count++;
      _data.Upper++;
    }

    _content.WindowTop = 0; // Set back to 0
  } // end FillPages



  private Rect calculateSizeFromData(int index)
  {
    // Every data entry must be a ListViewElementData, because a failed cast gives null here.
    ListViewElement.ListViewElementData dataElt = _data[index] as ListViewElement.ListViewElementData;
    Rect r = new Rect(0,0,0,0);

    if( dataElt.preferredHeight > 0 ) r.height = dataElt.preferredHeight;
    else if( dataElt.minHeight > 0 ) r.height = dataElt.minHeight;
    else r.height = 0;

    if( dataElt.preferredWidth > 0 ) r.width = dataElt.preferredWidth;
    else if( dataElt.minWidth > 0 ) r.width = dataElt.minWidth;
    else r.width = 0;

    return r;
  }

  /// <summary>
  /// For loaded rows the cache is refreshed from the live block, so later height math uses what is
  /// on screen.
  /// </summary>
  private Rect sizeOfDataAtIndex( int index ) {
    if( index < 0 || index >= _data.Count ) return new Rect(0,0,0,0);

    int actvBlockVal = index-_data.Lower;
    if( actvBlockVal >= 0 && actvBlockVal < _activeBlocks.Count ) {
      // The cache entry keeps the block's measured size, and any cached width is overwritten here.
      _sizeCache[index] = GetBlockSize ( _activeBlocks[actvBlockVal] );
    }

    return _sizeCache[index];
  } // sizeOfDataAtIndex

  private Rect GetBlockSize( GameObject block ) {
    LayoutElement layoutElement = block.GetComponent<LayoutElement> ();
    RectTransform containerRt = block.transform as RectTransform;
    Rect resultRect = new Rect (0, 0, 0, 0);

    // If this is null we probably are trying to get the size for a piece of data inside our raw array 
    if( layoutElement == null ) {
      resultRect.width = Mathf.Abs( containerRt.anchorMax.x - containerRt.anchorMin.x );
      resultRect.height = Mathf.Abs( containerRt.anchorMax.y - containerRt.anchorMin.y );
      return resultRect;      
    }

    if( layoutElement.preferredHeight > 0 ) resultRect.height = layoutElement.preferredHeight;
    else if( layoutElement.minHeight > 0 ) resultRect.height = layoutElement.minHeight;
    else resultRect.height = Mathf.Abs( containerRt.anchorMax.y - containerRt.anchorMin.y );
    
    if( layoutElement.preferredWidth > 0 ) resultRect.width = layoutElement.preferredWidth;
    else if( layoutElement.minWidth > 0 ) resultRect.width = layoutElement.minWidth;
    else resultRect.width = Mathf.Abs( containerRt.anchorMax.x - containerRt.anchorMin.x );

    return resultRect;
  }




  /// <summary>
  /// Every pooled block gets an enabled LayoutElement that is not ignored, because sizing reads it
  /// on each block.
  /// </summary>
  private void templatePrefabCallback ( GameObject block ) {

    LayoutElement layoutElement = block.GetComponent<LayoutElement>();
    if( layoutElement == null ) {
      layoutElement = block.AddComponent<LayoutElement>();
    }

    layoutElement.ignoreLayout = false;
    layoutElement.enabled = true;
  }

  private void clearAllActiveBlocks () {
    foreach ( var block in _activeBlocks ) {
      if (block != null) {
        _blockPool.ReturnFreeBlock(block);
      }
    }
      
    _activeBlocks.Clear ();
  }

  private float defaultTopPos() {
    return Padding.top / 100f;
  }

  private GameObject createScrollbar(RectTransform parentContainer)
  {
    // A bare scrollbar object with no visual transition, parented without keeping world position.
    GameObject scrollBarContainer = new GameObject();
    GameObject scrollBarHandle = new GameObject("ScrollArea");

    RectTransform scrollBarRT = scrollBarContainer.AddComponent<RectTransform>();
    RectTransform handleBarRT = scrollBarHandle.AddComponent<RectTransform>();
    Scrollbar scrollBar = scrollBarContainer.AddComponent<Scrollbar>();

    handleBarRT.SetParent(scrollBarRT, false);
    scrollBar.handleRect = handleBarRT;
    scrollBar.transition = Selectable.Transition.None;

    scrollBarRT.SetParent(parentContainer, false);
    return scrollBarContainer;
  }



  // @
  // @ Classes
  // @
  public class DataListManager
  {
    public bool IsDataSet = false;

    private List<object> _dataRef;
		private int _lower = 0;
		private int _upper = -1;

    public DataListManager(){}

    public void SetData(List<object> data) {
      _dataRef = data;
      _lower = 0;
      _upper = -1;
      IsDataSet = (_dataRef == null)? false : true;
    }

    public List<object> GetData() {
      return _dataRef;
    }

    public void Clear() {
      if( _dataRef != null ) _dataRef.Clear ();
    }

    public object this[int index] {
      get {
        return _dataRef[index];
      }
      set {
        _dataRef[index] = value;
      }
    }

    public int Count {
      get { return _dataRef.Count; }
    }

    public int NumActiveElements {
      get {
        if( _upper < _lower) {
          return 0;
        } else {
          return _upper-_lower;
        }
      }
    }

    public int Lower {
      get { return _lower; }
      set { 
        _lower = value; 
        // Lower is clamped to Upper first and then to 0. With an empty window (Upper -1) this
        // order leaves Lower at 0.
        if( _lower > _upper ) _lower = _upper;
        if( _lower < 0 ) _lower = 0;
      }
    }

    public int Upper {
      get { return _upper; }
      set { 
				// Upper ranges from Lower-1, which means an empty window, to the last data index.
				// Nothing changes until a list has been set.
				if( _dataRef != null ) _upper = Mathf.Clamp ( value, _lower-1, _dataRef.Count-1 ); 
      }
    }

    public int LastIndex
    {
      get { return _dataRef.Count - 1; }
    }

    public bool IsInRange( int index )
    {
      return (index >= _lower && index <= _upper);
    }

    /** 
     * Return value is the data input successfully, or not.
     */
    public bool AddDataAtIndex( int index, object data ) {
			if( index < 0 || index > _dataRef.Count ) return false;

      // If list doesn't already exist, want insert before it fails (just in case)
      if( _dataRef.Count == 0 ) {
        _dataRef.Insert( 0, data );   
        return true;
      }
      _dataRef.Insert( index, data );   

			// Upper is raised before Lower because the Lower setter clamps to _upper. Raising
			// Lower first while the window holds one item would clamp it back and leave it
			// unshifted.
			if( index <= _lower ) {
				Upper+=1;
				Lower+=1;
			} else if( index > _lower && index <= _upper ) {
				Upper+=1;
			} else if( index > _upper ) {
				//@ Nothing if out of the range
			}

			return true;
    }

    /** 
     * Return value is the data removed successfully, or not.
     */
    public bool RemoveDataAtIndex( int index ) {
			if( index < 0 || index >= _dataRef.Count ) return false;

			_dataRef.RemoveAt( index );

			// Removing inside the window only shrinks Upper. Removing before it shifts both bounds
			// down by one so they keep pointing at the same items.
			if( index >= _lower && index <= _upper ) {
				Upper-=1;
			} else if( index < _lower ) {
				Lower-=1;
				Upper-=1;
			} else if( index > _upper ) {
				//@ Nothing if out of the range
			}

      return true;
    }
  }

  public class TemplatePrefabPoolManager
  {
    public delegate void OnBlockCreate ( GameObject block );
    
    public RectTransform ParentRef;

		private GameObject _templatePrefab = null;
    private OnBlockCreate _callback = null;
    public int MinNumOfFreeBlocks = 1; // Keep this so we know when to allocate more bocks (and by how much to automatically allocate)
    public int NumFreeBlocksPerExpansion = 1;

    private List<GameObject> _freeBlocks = new List<GameObject>();

    public TemplatePrefabPoolManager(){}

    public void SetTemplatePrefab( GameObject prefab, OnBlockCreate callback ){
      _templatePrefab = prefab;
      _callback = callback;
    }

    public void ReturnFreeBlock( GameObject block ){
      // Returned blocks are deactivated but kept parented, so they can be reused without
      // instantiating again.
      block.SetActive(false);
      _freeBlocks.Add(block);
    }

    public GameObject GetFreeBlock() {
      // The pool grows before the take, not after. With NumFreeBlocksPerExpansion of at least 1,
      // at least MinNumOfFreeBlocks free blocks remain once this block is handed out.
      if( _freeBlocks.Count <= MinNumOfFreeBlocks ) {
        CreateSomeFreeBlocks(NumFreeBlocksPerExpansion);
      }

      GameObject resultObject = _freeBlocks[0];
      _freeBlocks.RemoveAt(0);

      return resultObject;
    }

    /**
     * This is a function which can be expanded or on demand, or pre-emptively called to fulfill
     * various cases where the data set is being preloaded or primed.
     * 
     * Preemptive requires more active block allocation, but results in faster load times on scroll.
     */
    public void CreateSomeFreeBlocks( int numBlocksToCreate ) {

      if( _templatePrefab == null ) {
        Logging.LogError("TemplatePrefabPoolManager.CreateSomeFreeBlocks : templatePrefab is null.");
      }

      if( ParentRef == null ) {
        Logging.LogWarning("TemplatePrefabPoolManager.CreateSomeFreeBlocks : No parent rect transform is set. Objects are being created directly into the scene.");
      }

      for( int i=0; i < numBlocksToCreate; i++ ) {

        // Instantiating with false keeps the prefab's local layout under the content rect.
        GameObject newBlock = MonoBehaviour.Instantiate(_templatePrefab, ParentRef, false);
        newBlock.SetActive(false);

        if ( _callback != null ) {
          _callback ( newBlock );
        }

        _freeBlocks.Add(newBlock);
      }
    }
  }
}
