using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds objects by position in 2D. A node holds up to maxPerNode objects and then splits into four
/// quarters. Objects outside the bounds are kept aside and still found; SetBounds rebuilds the tree.
/// Area tests include the area's edges.
/// </summary>
public class QuadTree<T> where T : IQuadTreeObject
{
	private class Node
	{
		public Rect bounds;
		public List<T> objects = new List<T>();
		public Node[] children;

		public Node(Rect bounds)
		{
			this.bounds = bounds;
		}
	}

	private readonly int maxPerNode;
	private Node root;
	private readonly List<T> outside = new List<T>();
	/// <summary>
	/// Splitting stops here, so many objects on one spot cannot split forever.
	/// </summary>
	private const int MAX_DEPTH = 16;

	public QuadTree(int maxPerNode, Rect bounds)
	{
		this.maxPerNode = Mathf.Max(1, maxPerNode);
		root = new Node(bounds);
	}

	public void SetBounds(Rect bounds)
	{
		List<T> all = new List<T>(outside);
		Collect(root, all);
		root = new Node(bounds);
		outside.Clear();
		foreach (T obj in all)
		{
			Insert(obj);
		}
	}

	public void Insert(T obj)
	{
		Vector2 position = obj.GetQuadTreePosition();
		if (!Contains(root.bounds, position))
		{
			outside.Add(obj);
			return;
		}
		Insert(root, obj, position, 0);
	}

	/// <summary>
	/// Looks the object up where its position puts it, and everywhere if it moved since.
	/// </summary>
	public bool Remove(T obj)
	{
		if (outside.Remove(obj))
		{
			return true;
		}
		return Remove(root, obj);
	}

	public List<T> RetrieveObjectsInArea(Rect area)
	{
		List<T> result = new List<T>();
		RetrieveObjectsInArea(area, result);
		return result;
	}

	/// <summary>
	/// Adds the objects in the area to result.
	/// </summary>
	public void RetrieveObjectsInArea(Rect area, List<T> result)
	{
		Retrieve(root, area, result);
		foreach (T obj in outside)
		{
			if (Contains(area, obj.GetQuadTreePosition()))
			{
				result.Add(obj);
			}
		}
	}

	private static bool Contains(Rect rect, Vector2 position)
	{
		return position.x >= rect.xMin && position.x <= rect.xMax && position.y >= rect.yMin && position.y <= rect.yMax;
	}

	private static bool Overlaps(Rect a, Rect b)
	{
		return a.xMin <= b.xMax && b.xMin <= a.xMax && a.yMin <= b.yMax && b.yMin <= a.yMax;
	}

	private void Insert(Node node, T obj, Vector2 position, int depth)
	{
		while (node.children != null)
		{
			node = node.children[ChildIndex(node, position)];
			depth++;
		}
		node.objects.Add(obj);
		if (node.objects.Count > maxPerNode && depth < MAX_DEPTH)
		{
			Split(node);
			List<T> objects = node.objects;
			node.objects = new List<T>();
			foreach (T child in objects)
			{
				Vector2 childPosition = child.GetQuadTreePosition();
				node.children[ChildIndex(node, childPosition)].objects.Add(child);
			}
		}
	}

	private static void Split(Node node)
	{
		Rect b = node.bounds;
		float halfWidth = b.width / 2f;
		float halfHeight = b.height / 2f;
		node.children = new Node[]
		{
			new Node(new Rect(b.xMin, b.yMin, halfWidth, halfHeight)),
			new Node(new Rect(b.xMin + halfWidth, b.yMin, halfWidth, halfHeight)),
			new Node(new Rect(b.xMin, b.yMin + halfHeight, halfWidth, halfHeight)),
			new Node(new Rect(b.xMin + halfWidth, b.yMin + halfHeight, halfWidth, halfHeight)),
		};
	}

	private static int ChildIndex(Node node, Vector2 position)
	{
		int index = 0;
		if (position.x >= node.bounds.center.x)
		{
			index += 1;
		}
		if (position.y >= node.bounds.center.y)
		{
			index += 2;
		}
		return index;
	}

	private static bool Remove(Node node, T obj)
	{
		if (node.objects.Remove(obj))
		{
			return true;
		}
		if (node.children != null)
		{
			foreach (Node child in node.children)
			{
				if (Remove(child, obj))
				{
					return true;
				}
			}
		}
		return false;
	}

	private static void Retrieve(Node node, Rect area, List<T> result)
	{
		if (!Overlaps(node.bounds, area))
		{
			return;
		}
		foreach (T obj in node.objects)
		{
			if (Contains(area, obj.GetQuadTreePosition()))
			{
				result.Add(obj);
			}
		}
		if (node.children != null)
		{
			foreach (Node child in node.children)
			{
				Retrieve(child, area, result);
			}
		}
	}

	private static void Collect(Node node, List<T> result)
	{
		result.AddRange(node.objects);
		if (node.children != null)
		{
			foreach (Node child in node.children)
			{
				Collect(child, result);
			}
		}
	}
}
