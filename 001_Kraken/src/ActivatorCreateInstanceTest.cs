/*
 * Spawns instanceCount objects of a nested class each frame, either through
 * Activator.CreateInstance<T> or a direct constructor call, as useReflection chooses, so the two
 * creation routes can be compared. The new objects are not kept.
 */
using System;
using UnityEngine;

public class ActivatorCreateInstanceTest : MonoBehaviour
{
    public class BaseClass
    {
        public Vector3 position;
        public Sprite sprite;
        public float radius;
        public int sortOrderAdjustment;

        public void Init(Sprite sprite, Vector2 localPosition, float radius = 0)
        {
            this.sprite = sprite;
            this.position = localPosition;
            this.radius = radius;
            sortOrderAdjustment = 0;
        }
    }

    public class DerivedClass : BaseClass
    {
        public float scale;
    }

    public uint instanceCount;
    public bool useReflection;

    void Update()
    {
        if(useReflection)
        {
            for(uint i = 0; i < instanceCount; i++)
                Create<DerivedClass>();
        }
        else
        {
            for(uint i = 0; i < instanceCount; i++)
                CreateTest();
        }
    }

    /// <summary>
    /// The new() constraint would also allow new T(), but this path goes through Activator instead.
    /// Like CreateTest, it never calls Init, so every field keeps its default value.
    /// </summary>
    private T Create<T>() where T : BaseClass, new()
    {
        T gridItem = Activator.CreateInstance<T>();

        return gridItem;
    }

    private DerivedClass CreateTest()
    {
        return new DerivedClass();
    }
}
