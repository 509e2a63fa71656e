/*
 * Compares an optional parameter, a forwarding overload and a shared default-parameters object.
 * Start binds the parameterless overloads to Action and to a private delegate, then calls each.
 */
using System;
using UnityEngine;

namespace UnityKnowledgeTests 
{
    public class DefaultArgumentTest : MonoBehaviour
    {
        /// <summary>
        /// Every parameterless Foo3 call shares this one instance, so a change to its bar carries
        /// over to later calls.
        /// </summary>
        public static Foo3Params DefaultFoo3Params = new Foo3Params();

        public class Foo3Params
        {
            public bool bar = true;
        }

        private delegate void Callback();

        private void Foo1(bool bar = true)
        {
        }

        private void Foo2()
        {
            Foo2(true);
        }

        private void Foo2(bool bar)
        {
        }

        private void Foo3()
        {
            Foo3(DefaultFoo3Params);
        }

        private void Foo3(Foo3Params fooParams)
        {
        }

        private void Start()
        {
            // A method group converts to a parameterless delegate only through a parameterless
            // overload, here Foo2().
            Action action = Foo2;
            Callback callback = Foo2;
        
            Foo2();

            action();
            callback();
            
            Action action2 = Foo3;
            callback = Foo3;
        
            Foo3();

            action2();
            callback();    
        }
    }
}
