/*
 * Shows another clan's info: Setup takes the Group as its sole argument, and OnPush creates the
 * shared info view once under viewMount and hands it that group.
 */
using JALMELIO.Utility;
using UnityEngine;

public class ClanInfoDialogController : KrakenDialogController
{
    [Header("View Mount and Prefabs")]
    public Transform viewMount;
    public ClanHubInfoDialogController infoControllerPrefab;

    private ClanHubInfoDialogController infoController;
    private Group group;

    private void CreateControllers()
    {
        if (infoController == null)
        {
            infoController = CreateController(infoControllerPrefab);
        }
    }

    private T CreateController<T>(T controllerPrefab) where T : MonoBehaviour
    {
        var controller = GameObject.Instantiate(controllerPrefab);
        controller.transform.SetParent(viewMount, false);
        return controller;
    }

    public override void Setup(params object[] args)
    {
        // With any other argument count the error is logged and the stored group is kept. A
        // non-Group argument becomes null through the as cast, and a null group hides the info
        // view.
        if (args.Length != 1)
        {
            Logging.LogError("{0}: 1 parameter expected [(Group) group], got {1}", Logging.GetLogPrefix(this), args.Length);
            return;
        }
        group = args[0] as Group;
    }

    public override void OnPush()
    {
        base.OnPush();
        CreateControllers();
        infoController.SetupWithOtherGroup(group);
    }
}
