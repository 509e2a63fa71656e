/// <summary>
/// Holds the single active screen controller in a static field. Assigning it logs the new type,
/// unregisters the previous controller from SingletonUtility and then registers the new one. A null
/// on either side skips that step.
/// </summary>
public static class ActiveKrakenScreenController {
    static BaseKrakenScreenController _instance;
    public static BaseKrakenScreenController Instance {
        get {
            return _instance;
        }
        set {
            JALMELIO.Utility.Logging.Log("ActiveKrakenScreenController: Setting active screen controller to: {0}",
                value != null ? value.GetType().ToString() : "null");
            if (_instance != null) {
                SingletonUtility.UnregisterSingleton<BaseKrakenScreenController>(_instance);
            }

            _instance = value;
            if (_instance != null) {
                SingletonUtility.RegisterSingleton<BaseKrakenScreenController>(_instance);
            }
        }
    }
}
