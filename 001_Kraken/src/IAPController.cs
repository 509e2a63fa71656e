/*
 * Chooses the platform pieces for the shared IAP flow: the Android purchase delegate, and a UI
 * delegate built with the configured timeout.
 */
using UnityEngine;
using JALMELIO.IAP;

public class IAPController : BaseIAPController
{
    [Header("Kraken IAP Configuration")]
    public double suppressResumeConnectionTimeout = 120;

    override protected IIAPDelegate CreatePlatformDelegate()
    {
        return new AndroidIAPDelegate();
    }

    override protected IIAPUIDelegate CreateUIDelegate()
    {
        return new IAPUIDelegate(suppressResumeConnectionTimeout);
    }
}
