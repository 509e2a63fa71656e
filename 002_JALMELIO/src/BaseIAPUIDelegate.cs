using UnityEngine;

using JALMELIO.Utility;


/// <summary> Default IAP UI hooks; subclass to react to the store overlay and to show error messages. </summary>
public class BaseIAPUIDelegate : IIAPUIDelegate
{
    /// <summary> This will be called when the iap overlay is about to appear; this is a good time to disable any other interactive controls. </summary>
    public void PrePurchase(GameObject caller)
    {
    }

    /// <summary> This will be called when the iap overlay is gone; this is a good time to re-enable any other interactive controls. </summary>
    public void PostPurchase(GameObject caller)
    {
    }


    /// <summary>
    /// Only logs the message. The player sees nothing unless another IIAPUIDelegate is used.
    /// </summary>
    public void ShowErrorMessage(string errorMessage)
    {
        Logging.LogError("{0}: Attempting to show IAP error message.  You should probably subclass BaseIAPUIController to actually do something: {1}", Logging.GetLogPrefix(this), errorMessage);
    }
}
