/// <summary>
/// Four float fields exposed as an array that is built on the first read; later changes to res1
/// through res4 don't reach that cached array.
/// </summary>
public class RecoveryResources {
    public float res1;
    public float res2;
    public float res3;
    public float res4;

    private float[] _resources;
    public float[] resources {
        get {
            if(_resources == null) {
                _resources = new float[] { res1, res2, res3, res4 };
            }
            return _resources;
        }
    }
}
