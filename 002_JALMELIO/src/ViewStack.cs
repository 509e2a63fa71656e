/*
 * Keeps a stack of View objects under one canvas and loads new views from prefabs under
 * Resources/Views/. Pushing an opaque view deactivates the view below it, and popping destroys the
 * top view and reactivates the one beneath. Setup runs once, from Awake or on first instance
 * access, adopting a View already in the scene before pushing initialView. The static instance
 * falls back to a scene search when it is unset or destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using JALMELIO.Utility;

public class ViewStack : InjectionBehaviour {
	private const string RESOURCES_PREFIX = "Views/";
	
	[InjectUI]
	Canvas canvas;
	
	public string initialView;
	
	private List<View> stack = new List<View>();
	
	private bool isSetup = false;
	
	private static ViewStack _instance;
  	public static ViewStack instance {
    	get {
			// Unity's overloaded equality makes a destroyed object compare equal to null, so a
			// destroyed stack is searched for again.
			if (_instance == null || _instance.gameObject == null) {
				_instance = (ViewStack)FindObjectOfType(typeof(ViewStack));
				if(_instance == null) {
					Logging.LogError("No ViewStack found in the scene!");
					return null;
				} else {
					_instance.setup();
					return _instance;
				}
			} else {
				return _instance;
			}
    	}
  	}
	
	public void Awake() {
		_instance = this;
		setup();
	}
	
	public void setup() {
		if (isSetup) {
			return;
		}
		isSetup = true;
		
		tryPerformInjection(true);
		
		//search the scene for an existing view and add it
		stack = new List<View>();
		View existingView = (View)GameObject.FindObjectOfType(typeof(View));
		if (existingView != null) {
			stack.Add(existingView);
		}
		
		//instantiate the initial view if setup
		if (initialView != null) {
			// A null initialView pushes nothing, and a name with no prefab only logs an error.
			push(initialView);
		}
	}
	
	public View topView {
		get { return stack.LastOrDefault(); }
	}
	
	public View bottomView {
		get { return stack.FirstOrDefault(); }
	}
	
	public View this[int key] {
		// Index 0 is the top view; with 3 views, this[0] is stack[2] and this[2] is the bottom
		// view. An out-of-range key throws.
		get { return stack[stack.Count - 1 - key]; }
	}
	
	public int Count {
		get { return stack.Count; }
	}
	
	public View push(string viewName) {
		// Example: viewName "Menu" loads Resources/Views/Menu.
		GameObject prefab = Resources.Load<GameObject>(RESOURCES_PREFIX + viewName);
		if (prefab == null) {
			Logging.LogError("Tried to load a view that doesn't exist! Tried to load " + viewName);
			return null;
		}
		
		GameObject go = GameObject.Instantiate(prefab);
		View view = go.GetComponent<View>();
		if (view == null) {
			Logging.LogError("Tried to load a view that doesn't have a view object! Tried to load " + viewName);
			return null;
		}
		
		view.transform.SetParent(canvas.transform, false);
		
		//deactivate the old top view if it's opaque
		if (view.isOpaque && topView != null && topView.gameObject != null && topView.gameObject.activeInHierarchy) {
			topView.gameObject.SetActive(false);
		}
		
		stack.Add(view);
		
		return view;
	}
	
	public void pop() {
		if (topView != null) {
			// Destroy is deferred to the end of the frame, so removing the entry from the list is
			// what makes the view beneath the top view right away.
			Destroy(topView.gameObject);
			stack.RemoveAt(stack.Count-1);

			//activate the old top view
			if (topView != null && topView.gameObject != null && !topView.gameObject.activeInHierarchy) {
				topView.gameObject.SetActive(true);
			}
		}
	}
	
	/// <summary>
	/// Adds a 30% black image over the whole canvas to dim the views behind it. It is not put on
	/// the stack, so pop never removes it, and the caller must destroy it.
	/// </summary>
	public GameObject pushModalBacking() {
		GameObject go = new GameObject();
		go.name = "modal backing";
		RectTransform rtf = go.AddComponent<RectTransform>();
		rtf.anchorMin = new Vector2(0, 0);
		rtf.anchorMax = new Vector2(1, 1);
		
		Image image = go.AddComponent<Image>();
		Color c = Color.black;
		c.a = 0.3f;
		image.color = c;
		
		go.transform.SetParent(canvas.transform, false);
		
		return go;
	}
}
