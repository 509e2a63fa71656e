/*
 * Sets up the shared analytics layer with this game's delegate and four named services. The
 * delegate adds client, tech tree and asset bundle versions to every error before the base class
 * handles it.
 */
#region Using Directives

using System.Collections.Generic;
using JALMELIO;

#endregion

public class AnalyticsManager : SharedAnalyticsManager
{
    #region Methods

    public static void Initialize()
    {
        del = new AnalyticsDelegate();

        RegisterService("MelrelixTutorialAnalytics", new MelrelixTutorialAnalyticsService());
        RegisterService("FacebookAnalytics", new FacebookAnalyticsService());
        RegisterService("KrakenMetrics", new KrakenMetricsService());
        RegisterService("AppsFlyerAnalytics", new AppsFlyerAnalyticsService());
    }

    #endregion

    public class AnalyticsDelegate : BaseAnalyticsDelegate
    {
        public override void LogError(string errorKey, Dictionary<string, object> additionalParameters = null)
        {
            // A null argument becomes a new dictionary. A passed dictionary is changed in place,
            // and any existing cl_ver, tt_ver or ab_ver entries are overwritten.
            additionalParameters = additionalParameters ?? new Dictionary<string, object>();

            if (KrakenApplication.Instance != null)
            {
                additionalParameters["cl_ver"] = KrakenApplication.Instance.ClientVersion;
            }

            // The tech tree version is added only when both the store and its tree exist, so an
            // error raised before the tree loads is still logged, just without tt_ver.
            if ((TechTreeStore.Instance != null) && (TechTreeStore.Instance.techTree != null))
            {
                additionalParameters["tt_ver"] = TechTreeStore.Instance.techTree.version;
            }

            if (AssetStore.Instance != null)
            {
                additionalParameters["ab_ver"] = AssetStore.Instance.GetMetaBundleVersion();
            }

            base.LogError(errorKey, additionalParameters);
        }
    }
}
