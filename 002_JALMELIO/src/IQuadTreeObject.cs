/*
 * Gives an object's 2D position for placement in a quad tree.
 */
using UnityEngine;

public interface IQuadTreeObject
{
	Vector2 GetQuadTreePosition();
}
