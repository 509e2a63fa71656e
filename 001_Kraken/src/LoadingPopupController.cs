/*
 * Shows a loading popup with a message taken from a single Setup argument. A rotation animation
 * plays whenever the popup is enabled and stops when it is disabled.
 */
using JALMELIO;
using JALMELIO.Utility;
using UnityEngine;
using UnityEngine.UI;

public sealed class LoadingPopupController : KrakenPopupController
{
    public Text message;
    public Animation rotation;

    public override void Setup(params object[] args)
    {
        if (args.Length != 1)
        {
            // On a wrong argument count, the message text keeps whatever it showed before.
            Logging.LogError("{0}: 1 parameter expected [string message], got {1}", Logging.GetLogPrefix(this), args.Length);
        }
        else
        {
            message.text = args[0].ToString();
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // The isPlaying guards stop a running animation from being restarted and avoid stopping
        // one that is already stopped.
        if (!rotation.isPlaying)
        {
            rotation.Play();
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        if (rotation.isPlaying)
        {
            rotation.Stop();
        }
    }
}
