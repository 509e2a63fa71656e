using TMPro;
using UnityEngine;

/// <summary>
/// Debug overlay of development builds: shows frame rate, server time and the signed-in user over
/// the game. Exists only where a scene places it; the settings' log button shows and hides it.
/// </summary>
public class DebugOverlayController : MonoBehaviour
{
    public static DebugOverlayController Instance { get; private set; }

    public TMP_Text infoText;
    [Tooltip("Seconds between refreshes of the text.")]
    public float refreshInterval = 0.5f;

    private int frames;
    private float elapsed;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SetEnabled(bool enabled)
    {
        gameObject.SetActive(enabled);
    }

    void Update()
    {
        frames++;
        elapsed += Time.unscaledDeltaTime;
        if (elapsed < refreshInterval || infoText == null)
        {
            return;
        }

        float fps = frames / elapsed;
        frames = 0;
        elapsed = 0f;

        GameUser user = UserStore.Instance != null ? UserStore.Instance.gameUser : null;
        infoText.text = string.Format("{0:0.0} fps\nserver {1:yyyy-MM-dd HH:mm:ss}\nuser {2}",
            fps,
            Singleton<TimeSyncStore>.Instance.CurrentServerTime,
            user != null ? user.userId.ToString() : "-");
    }
}
