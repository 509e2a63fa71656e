/*
 * Shows a notice in which another player sent resources. Setup takes the Notice as its only
 * argument, writes a colored description with the sender's name and lays out the amounts from the
 * notice data. Closing the dialog records the notice id as the last closed one in the notice
 * store. The inbox button opens a compose modal addressed to the sender.
 */
using System.Collections.Generic;
using JALMELIO.Extension;
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

public class ResourceReportDialogController : KrakenDialogController
{
    [Header("General")]
    public TMP_Text descText;
    public CostLayoutController resourceLayout;

    private Notice notice;

    private ColorAssetContainer colorAsset { get { return SingletonBehaviour<AssetContainerController>.Instance.colorAsset; } }

    public override void Setup(params object[] args)
    {
        // Any argument count other than one is logged, and the dialog is left unfilled.
        if (args.Length != 1)
        {
            Logging.LogError("{0}: 1 parameters expected [(Notice) notice], got {1}", Logging.GetLogPrefix(this), args.Length);

            return;
        }

        this.notice = args[0] as Notice;
        this.descText.text = string.Format((string)new LocalizedString("<color=#{1}>{0}</color> sent you <color=#{2}>resources</color>!"), this.notice.fromUsername, this.colorAsset.textClan.ToHex(), this.colorAsset.textBenefit.ToHex());

        // The resources entry is converted into a map from ResourceType to amount; when the entry
        // is absent, the layout shows four zero amounts instead.
        var unClaimedResources = (JObject)this.notice.data.GetValueOrNull("resources");
        if(unClaimedResources != null)
        {
            var unClaimedResourcesDict = unClaimedResources.ToObject<Dictionary<ResourceType, int>>();
            this.resourceLayout.Setup(unClaimedResourcesDict, this.colorAsset.textBenefit, false, false);
        }
        else
        {
            this.resourceLayout.Setup(0f, 0f, 0f, 0f);
        }
    }

    public override void OnPop()
    {
        if (this.notice != null)
        {
            // The notice reference is cleared after recording, so a second pop records nothing.
            Singleton<NoticeStore>.Instance.SetLastClosedId(this.notice.id);
            this.notice = null;
        }
        
        base.OnPop();
    }

    public void OnInboxButtonClicked()
    {
        KrakenScreenController.Instance.ShowModal<InboxComposeModalController>(new object[] { this.notice.fromUsername });
    }
}
