// Stand-in for the FMOD Studio low-level API types (FMOD.*): results and 3D attributes.
namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_INVALID_HANDLE
    }

    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR velocity;
        public VECTOR forward;
        public VECTOR up;
    }
}
