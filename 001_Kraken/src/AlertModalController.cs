/*
 * Shows a modal alert with a title, message, button label and either an icon sprite or a building
 * model made from a prefab, and runs a stored callback each time it hides. Setup reads a fixed
 * positional argument array, and its third entry may be a ready sprite or a loader that calls back
 * later with a sprite or a prefab. While a tutorial is running, the modal adds a UI tutorial
 * trigger on show and removes it on hide.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;
using JALMELIO.Extension;

public class AlertModalController : KrakenModalController
{
    public TMP_Text title;
    public TMP_Text message;
    public TMP_Text buttonLabel;
    public Image icon;
    public Transform buildingSpawnPoint;
    public GameObject buildingContainer;

    private Action continueCallback;
    private BuildingController buildingController;

    private StringTutorialTrigger _alertTrigger;
    /// <summary>
    /// Created on first use and keyed by the class name; Setup may later extend the key with the
    /// title.
    /// </summary>
    protected StringTutorialTrigger alertTrigger
    {
        get
        {
            if (_alertTrigger == null)
            {
                _alertTrigger = new StringTutorialTrigger();
                _alertTrigger.triggerType = TutorialTrigger.TriggerType.UI_TRIGGER;
                _alertTrigger.strParameter = this.GetType().Name;
            }
            return _alertTrigger;
        }
    }

    /// <summary>
    /// Expects args as [title, message, icon source, button label, continue callback]. An icon
    /// source that is null or of any other type hides the icon. A fifth entry that is not an Action
    /// leaves no callback.
    /// </summary>
    public override void Setup(params object[] args)
    {
        title.text = args[0].ToString();
        message.text = args[1].ToString();

        if (args[2] as Sprite != null)
        {
            OnSpriteLoaded(args[2] as Sprite);
        }
        else if (args[2] is Action<object, Action<Sprite>>)
        {
            var loader = args[2] as Action<object, Action<Sprite>>;
            // The loader gets this modal and the method to call once its asset is ready, so the
            // icon may be filled after Setup returns.
            loader(this, OnSpriteLoaded);
        }
        else if (args[2] is Action<object, Action<GameObject>>)
        {
            var loader = args[2] as Action<object, Action<GameObject>>;
            loader(this, OnPrefabLoaded);
        }
        else OnSpriteLoaded(null);

        // Double spaces are removed, so the title "Level  Up" gives the key
        // "AlertModalController-LevelUp".
        if (TutorialController.RunningInstance != null) alertTrigger.strParameter = this.GetType().Name + '-' + title.text.Replace("  ", string.Empty);

        buttonLabel.text = args[3].ToString();
        continueCallback = args[4] as Action;
    }

    private void OnSpriteLoaded(Sprite sprite)
    {
        icon.sprite = sprite;
        icon.gameObject.SetActive(sprite != null);
        buildingContainer.SetActive(false);
    }
    private void OnPrefabLoaded(GameObject prefab)
    {
        icon.sprite = null;
        icon.gameObject.SetActive(false);
        buildingContainer.SetActive(true);

        // A null prefab leaves the building area shown but empty. Otherwise any earlier model is
        // destroyed first, so at most one is kept.
        if(prefab != null)
        {
            if (buildingController != null)
            {
                Destroy(buildingController.gameObject);
                buildingController = null;
            }

            GameObject building = Instantiate<GameObject>(prefab);
            buildingController = building.GetComponent<BuildingController>();
            buildingController.SetupForUI(buildingContainer.transform.position, Color.white);
            var trans = buildingController.transform;
            trans.SetParent(buildingSpawnPoint, false);
            trans.SetToIndentity();
        }
    }

    public override void OnShow()
    {
        base.OnShow();
        if (TutorialController.RunningInstance != null) SingletonBehaviour<TutorialController>.Instance.AddTrigger(alertTrigger);
    }

    public override void OnHide()
    {
        base.OnHide();
        if (TutorialController.RunningInstance != null) SingletonBehaviour<TutorialController>.Instance.RemoveTrigger(alertTrigger, true);
        // Runs after the tutorial trigger is removed, on every hide and not only after the
        // continue button.
        if (continueCallback != null) continueCallback();
    }

    public void OnContinueButtonClicked()
    {
        assetStore.ClearQueriedAssets(this);
        parentScreenController.HideModal<AlertModalController>();
    }
}
