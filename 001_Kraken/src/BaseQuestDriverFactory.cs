/*
 * Base for the factories a BaseQuestHudController starts during its Start. StartFactory only
 * records the controller, and activeDrivers maps integer keys to drivers.
 */
using UnityEngine;
using System.Collections.Generic;

public class BaseQuestDriverFactory : MonoBehaviour {
    protected BaseQuestHudController controller;
    protected Dictionary<int, BaseQuestDriver> activeDrivers = new Dictionary<int, BaseQuestDriver>();

    public virtual void StartFactory(BaseQuestHudController controller)
    {
        this.controller = controller;
    }
}
