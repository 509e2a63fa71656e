using UnityEngine;

namespace JALMELIO.Extension
{
    public static class ComponentExtension
    {
        /// <returns>Component interface of an object. Returns null if object doesn't have the interface.</returns>
        public static I GetInterfaceComponent<I>(this Component componenet) where I : class
        {
            return componenet.GetComponent(typeof(I)) as I;
        }
    }
}
