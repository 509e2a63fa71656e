using System;

/// <summary>
/// Marks a member of an attribute context or target enum with the prefix its attribute names
/// start with, and the members it is connected to: a query for a member also reads the attributes
/// of every member it connects to, and of theirs in turn.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class AttributeHelperAttribute : Attribute
{
    /// <summary>
    /// Null when the member has no attributes of its own and only stands for its connections.
    /// </summary>
    public string StringValue { get; private set; }
    public object[] ConnectedValues { get; private set; }

    public AttributeHelperAttribute(string stringValue, params object[] connectedValues)
    {
        StringValue = stringValue;
        ConnectedValues = connectedValues ?? new object[0];
    }

    public AttributeHelperAttribute(params object[] connectedValues)
        : this(null, connectedValues)
    {
    }
}
