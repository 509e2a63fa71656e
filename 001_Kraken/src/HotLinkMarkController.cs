/*
 * A pooled clickable mark laid over a link span in a chat message. Setup stores the sender, link
 * type and payload and writes the label. Position sizes the mark to its label and places it in the
 * given parent. OnLinkClicked acts on the payload: it either moves the realm camera to a
 * coordinate or fetches and shows a shared scout or combat report.
 */
using UnityEngine;
using TMPro;

public class HotLinkMarkController : PoolableObject
{
    public TMP_Text text;

    private int? senderId;
    private HotLinkMarkType type;
    private object data;
    private ChatMenuController chatMenu;

    private RectTransform rectTransform;

    /// <summary>
    /// These are the bounds used to measure the label, and the width then gets PADDING_HORIZONTAL
    /// added; e.g. a 100-unit label gives a 162-unit mark.
    /// </summary>
    private static readonly Vector2 MAX_SIZE = new Vector2(389, 41.0f);
    private static readonly float PADDING_HORIZONTAL = 62.0f;

    public void Setup(ChatMenuController chatMenu, int? senderId, HotLinkMarkType type, object data)
    {
        base.Setup();

        rectTransform = GetComponent<RectTransform>();

        this.chatMenu = chatMenu;
        this.senderId = senderId;
        this.type = type;
        this.data = data;

        // COORDINATE expects data to be an int[] of x then y; COMBAT leaves the label text as it
        // is.
        if (type == HotLinkMarkType.COORDINATE)
        {
            var coordinate = data as int[];
            text.text = KrakenUtility.FormatCoordinate(coordinate[0], coordinate[1]);
        }
        else if (type == HotLinkMarkType.SCOUT_RESULT)
        {
            text.text = new LocalizedString("View");
        }
    }

    public void Position(Transform parent, Vector2 pivot, Vector2 position)
    {
        var size = text.GetPreferredValues(MAX_SIZE.x, MAX_SIZE.y);
        float width = size.x + PADDING_HORIZONTAL; 
                                
        rectTransform.SetParent(parent, false);
        // Only the width changes; the height keeps the current rect height.
        rectTransform.sizeDelta = new Vector2(width, rectTransform.rect.height);
        rectTransform.pivot = pivot;
        rectTransform.anchoredPosition = position;
    }


    public void OnLinkClicked()
    {
        if (type == HotLinkMarkType.COORDINATE)
        {
            var coordinate = data as int[];

            var nav = NavigationController.Instance;
            // Camera centring and menu hiding are done in the callback passed to NavigateToRealm,
            // not immediately.
            nav.NavigateToRealm(null, delegate
            {
                nav.realmCameraController.CenterAt(coordinate[0], coordinate[1]);
                KrakenScreenController.Instance.HideMenu<ChatMenuController>();
                KrakenScreenController.Instance.HideRealmMenu(false);
            });
        }
        else if (type == HotLinkMarkType.SCOUT_RESULT)
        {
            // An object whose exact type is ScoutResult is shown at once. Any other payload is
            // treated as a ScoutResultShallow, and the full result is fetched with the sender id
            // behind an activity indicator on the chat menu.
            if (data.GetType() == typeof(ScoutResult))
            {
                KrakenScreenController.Instance.ShowDialog<ScoutReportDialogController>(data as ScoutResult, null);
            }
            else
            {
                ActivityIndicatorController.StartActivityIndicator(chatMenu.gameObject);
                CombatManager.GetSharedScoutResult((data as ScoutResultShallow).scoutInstanceId, senderId.Value, KrakenUtility.GetDefaultSuccessCallback<ScoutResult>(chatMenu.gameObject, (ScoutResult scout) =>
                {
                    KrakenScreenController.Instance.ShowDialog<ScoutReportDialogController>(scout, null);
                }), KrakenUtility.GetDefaultFailureCallback(chatMenu.gameObject));
            }
        }
        else if (type == HotLinkMarkType.COMBAT)
        {
            ActivityIndicatorController.StartActivityIndicator(chatMenu.gameObject);
            // Combat reports are always fetched, and the sender id goes both to the request and to
            // the dialog.
            CombatManager.GetSharedCombat((data as CombatShallow).combatInstanceId, senderId.Value, KrakenUtility.GetDefaultSuccessCallback<Combat>(chatMenu.gameObject, (Combat combat) => {
                KrakenScreenController.Instance.ShowDialog<BattleReportDialogController>(combat, null, senderId.Value);
            }), KrakenUtility.GetDefaultFailureCallback(chatMenu.gameObject));
        }
    }
}
