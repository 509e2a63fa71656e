/*
 * Base for quest drivers owned by a BaseQuestHudController. Initialize stores the controller and
 * clears the displaying flag, Clean stops observation and drops the controller, and Display and
 * EndDisplay toggle the flag the controller reads. Subclasses must implement OnClick, and the
 * observation and collect hooks do nothing by default.
 */
using UnityEngine;

public abstract class BaseQuestDriver {
    protected BaseQuestHudController controller;
    protected bool isObserving;

    private bool displaying = false;

    public virtual void Initialize(BaseQuestHudController controller) {
        this.controller = controller;
        this.displaying = false;
    }

    public virtual void StartObserving() {

    }

    public virtual void StopObserving() {

    }

    public virtual void Clean() {
        this.StopObserving();
        this.controller = null;
    }

    public virtual string GetCharacterName() {
        return "Default";
    }

    public abstract void OnClick();

    public virtual void OnCollect(GameObject caller, RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver) {

    }

    public void Display() {
        this.displaying = true;
    }

    public void EndDisplay() {
        this.displaying = false;
    }

    public bool IsDisplaying() {
        return this.displaying;
    }


}
