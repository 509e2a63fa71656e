/*
 * Holds one generated prop or decal placement, and a fixed-capacity list of such placements.
 * RealmLayoutElement records which optional values were set in a private flag set, so an unset
 * scale or rotation can be told apart from one set to zero. RealmLayoutElementList hands out slot
 * indices, and callers fill those slots in place in the public elements array.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public struct RealmLayoutElement
{
    /// <summary>
    /// Bit set of Properties. Only SetScale and SetRotation add bits, and Reset clears them;
    /// HasScale and HasRotation read these bits.
    /// </summary>
    Properties properties;
    public RealmMapBiome biome;
    public Sprite sprite;
    public Vector3 position;
    public float radius;
    public RealmLayoutCullCategory cullCategory;
    public int sortOrderAdjustment;
    public float scale;
    public float rotation;

    public bool HasScale => ( properties & Properties.Scale ) != 0;
    public bool HasRotation => ( properties & Properties.Rotation ) != 0;

    public void Reset()
    {
        properties = 0;
        sprite = null;
        position = Vector3.zero;
        radius = 0f;
        cullCategory = RealmLayoutCullCategory.Interior;
        sortOrderAdjustment = 0;
        scale = 0f;
        rotation = 0f;
    }

    public void SetScale( float scale )
    {
        this.scale = scale;
        properties |= Properties.Scale;
    }

    public void SetRotation( float rotation )
    {
        this.rotation = rotation;
        properties |= Properties.Rotation;
    }

    [Flags]
    enum Properties
    {
        Scale = 1 << 0,
        Rotation = 1 << 1,
    }
}

public class RealmLayoutElementList
{
    public RealmLayoutElement[] elements;

    int capacity;
    int count;

    public RealmLayoutElementList( int capacity )
    {
        elements = new RealmLayoutElement[capacity];
        this.capacity = capacity;
        this.count = 0;
    }

    public RealmLayoutElement CopyLast
    {
        get
        {
            if( count == 0 ) {
                throw new InvalidOperationException( "List is empty, cannot copy last element" );
            }

            return elements[count-1];
        }
    }

    public int LastElementIndex
    {
        get
        {
            if( count == 0 ) {
                throw new InvalidOperationException( "List is empty, cannot fetch last element index" );
            }

            return count - 1;
        }
    }

    public int Count => count;

    public bool HasSpace()
    {
        return count < capacity;
    }

    // Returns the index of the next element (which should be populated by the caller)
    public int ReserveNextElementIndex()
    {
        if( count >= capacity ) {
            throw new InvalidOperationException( $"At max capacity {capacity}" );
        }

        // Post-increment returns the old count as the slot index: with count 3 the caller gets
        // index 3 and Count becomes 4. The slot still holds whatever an earlier use left there
        // until the caller overwrites it, because Clear only resets count.
        return count++;
    }

    public void Clear()
    {
        count = 0;
    }

    /// <summary>
    /// Copies only the first count elements and leaves slots past count in other untouched.
    /// other.elements is never resized, so its array must hold at least count entries.
    /// </summary>
    public void CopyTo( RealmLayoutElementList other )
    {
        for( int i = 0; i < count; ++i ) {
            other.elements[i] = elements[i];
        }
        other.count = count;
        other.capacity = capacity;
    }
}
