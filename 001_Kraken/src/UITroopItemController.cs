/*
 * Shows a model of the troop assigned through the troop property. The setter compares the old and
 * new troop before storing the new one. A cleared troop or a new troop id plays an effect and
 * replaces the model, which is loaded asynchronously. _loadVersion discards stale loads: every
 * removal increments it, each load records the value at its start, and a result that arrives after
 * the value changed is destroyed. Setup must provide the shader swap map before any load
 * completes, because attaching a model uses it.
 */
using UnityEngine;
using JALMELIO.Extension;

public class UITroopItemController : MonoBehaviour
{
    public ParticleSystem fxPrefab;
    public SpriteRenderer shadow;
    private CityTroopController _troopController;
    private ShaderSwapMap _shaderSwapMap;
    private Troop _troop;
    private int _loadVersion;
    public Troop troop
    {
        get { return _troop; }
        set 
        { 
            // Called before the field is assigned, so OnTroopUpdated still sees the previous
            // troop.
            OnTroopUpdated(_troop, value); 
            _troop = value; 
        }
    }

    public void Setup(ShaderSwapMap shaderSwapMap)
    {
        _shaderSwapMap = shaderSwapMap;
    }

    private void OnTroopUpdated(Troop fromTroop, Troop toTroop)
    {
        if (toTroop == null)
        {
            // The effect plays only when a troop was actually removed.
            if (fromTroop != null)
            {
                PlayFx();
            }
            RemoveTroop();
        }
        else if (_troopController == null || fromTroop == null || fromTroop.id != toTroop.id)
        {
            PlayFx();
            RemoveTroop();
            AddTroop(toTroop.id);
        }
    }

    private void AddTroop(int troopId)
    {
        // For example, if version 4 is recorded and the troop changes again before the load
        // finishes, RemoveTroop raises it to 5. The callback then sees 4 against 5 and destroys
        // the late model.
        int version = _loadVersion;
        CityTroopController.ConstuctFromBundleAsync(troopId, c =>
        {
            if (version == _loadVersion)
            {
                OnTroopLoaded(c);
            }
            else if (c != null)
            {
                Destroy(c.gameObject);
            }
        });
    }

    private void OnTroopLoaded(CityTroopController controller)
    {
        if (controller != null)
        {
            var controllerTransform = controller.transform;
            controllerTransform.SetParent(transform);
            controllerTransform.SetToIndentity();
            // Applies the swap map to the materials of every renderer in the loaded model.
            foreach (var renderer in controller.GetComponentsInChildren<Renderer>())
            {
                _shaderSwapMap.SwapMaterialShaders(renderer.materials);
            }
            _troopController = controller;
            shadow.enabled = true;
        }
    }

    private void RemoveTroop()
    {
        // Incremented even when no model exists yet, so a load still in flight is discarded.
        _loadVersion++;
        if (_troopController != null)
        {
            Destroy(_troopController.gameObject);
            _troopController = null;
            shadow.enabled = false;
        }
    }

    private void PlayFx()
    {
        var fxInstance = Instantiate(fxPrefab);
        var fxInstanceTransform = fxInstance.transform;
        fxInstanceTransform.SetParent(transform);
        fxInstanceTransform.SetToIndentity();
        // The effect is turned 90 degrees about x, raised 0.5 units, and destroyed half a second
        // after its duration ends.
        fxInstanceTransform.localEulerAngles = new Vector3(90, 0, 0);
        fxInstanceTransform.localPosition += Vector3.up * 0.5f;
        Destroy(fxInstance.gameObject, fxInstance.duration + 0.5f);
    }
}
