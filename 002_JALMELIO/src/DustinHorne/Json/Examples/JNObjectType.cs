/*
 * Tags an example object as either BaseClass or SubClass.
 */
using Newtonsoft.Json;


namespace DustinHorne.Json.Examples
{
    public enum JNObjectType
    {
        BaseClass,
        SubClass
    }
}
