using UnityEngine;

namespace JALMELIO.Extension
{
    /// <summary>
    /// Materials functional extensions.
    /// </summary>
    public static class MaterialExtension {
        /// <summary>
        /// Left as a no-op so existing callers still compile.
        /// </summary>
        public static void RefreshShader(this Material mat)
        {
            //Shaders are no longer cached statically.
        }
    }
}
