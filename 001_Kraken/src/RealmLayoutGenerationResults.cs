/*
 * Pairs a props list and a decals list, each fixed at MaxProps (64) elements, that the generator
 * fills for one tile. Clear resets both counts, and CopyTo copies both lists.
 */
using System;
using System.Collections.Generic;

public class RealmLayoutGenerationResults
{
    const int MaxProps = 64;

    public RealmLayoutElementList props = new RealmLayoutElementList( RealmLayoutGenerationResults.MaxProps );
    public RealmLayoutElementList decals = new RealmLayoutElementList( RealmLayoutGenerationResults.MaxProps );

    public void Clear()
    {
        props.Clear();
        decals.Clear();
    }

    public void CopyTo( RealmLayoutGenerationResults other )
    {
        props.CopyTo( other.props );
        decals.CopyTo( other.decals );
    }
}
