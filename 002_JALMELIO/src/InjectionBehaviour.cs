/*
 * Fills fields and properties marked with InjectUIAttribute with a component or GameObject found
 * on this object or at a child path, then runs the same pass on every InjectionBehaviour beneath
 * it; a flag limits each instance to one pass.
 */
using Newtonsoft.Json.Utilities;
using System;
using System.Reflection;
using UnityEngine;

public class InjectUIAttribute : Attribute {
	public string path;

	public InjectUIAttribute() {
		this.path = null;
	}

	public InjectUIAttribute(string path) {
		this.path = path;
	}
}

public class InjectionBehaviour : MonoBehaviour {
	private bool hasInjected;
	public void Awake() {
		this.tryPerformInjection();
	}

	public void tryPerformInjection(bool recursive = true) {
		if (this.hasInjected) {
			return;
		}
		// Set before the child pass because GetComponentsInChildren includes this component, so
		// without it the call would recurse into itself endlessly.
		this.hasInjected = true;
		var fields = ReflectionUtils.GetFieldsAndProperties(this.GetType(), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
		foreach (var field in fields) {
			var att = (InjectUIAttribute)Attribute.GetCustomAttribute(field, typeof(InjectUIAttribute));
			if (att != null) {
				switch (field.MemberType) {
					case MemberTypes.Field:
						((FieldInfo)field).SetValue(this, this.inject(((FieldInfo)field).FieldType, att.path));
						break;
					case MemberTypes.Property:
						((PropertyInfo)field).SetValue(this, this.inject(((PropertyInfo)field).PropertyType, att.path), null);
						break;
					default:
						throw new Exception("Cannot inject to " + field.Name + " must be a field or property");
				}
			}
		}

		if (recursive) {
			var others = this.GetComponentsInChildren<InjectionBehaviour>(true);
			foreach (var other in others) {
				other.tryPerformInjection();
			}
		}
	}

	private object inject(Type T, string path) {
		Transform trans;
		// A null path targets this object; otherwise the path is looked up under this transform,
		// and a miss sets the member to null.
		if (path == null) {
			trans = this.gameObject.transform;
		}
		else {
			//search children
			trans = this.gameObject.transform.Find(path);
			if (trans == null) {
				return null;
			}
		}
		//if we can get the type from the transform do it
		if (typeof(Component).IsAssignableFrom(T)) {
			return trans.GetComponent(T);
		}
		//else it better be a game object reference
		else {
			if (T == typeof(GameObject)) {
				return trans.gameObject;
			}
			else {
				//nope
				return null;
			}
		}
	}
}
