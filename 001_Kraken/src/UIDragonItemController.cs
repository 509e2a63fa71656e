using DG.Tweening;
using JALMELIO.Extension;
using UnityEngine;

public class UIDragonItemController : MonoBehaviour
{
	#region Exposed Variables

	public float transitionSpeed = 2.5f;
	public Vector3 transitionOffset = new Vector3(0, 1.5f, 0);
	public SpriteRenderer shadow;
	public ShadowSpriteController shadowController;

	public MeshRenderer signMeshRenderer;
	public GameObject signFxPrefab;

	#endregion
	
	#region Private Variables
	
	private UIDragonController controller;
	private Tween exitTween;
	private Tween entranceTween;

	#endregion


    public bool available
    {
        // A slot counts as available only while no hero is assigned.
        get { return userHero == null; }
    }

    private UserHero _userHero;
	public UserHero userHero
	{
		get { return _userHero; }
		set
		{
			UserHero from = _userHero;
			_userHero = value;

			OnDragonUpdated(from, _userHero);
		}
	}

	private bool hasSign
	{
		get { return signFxPrefab != null && signMeshRenderer != null; }
	}

	
	private void OnDragonUpdated(UserHero fromUserHero, UserHero toUserHero)
	{
		// Is this null?
		if(toUserHero == null)
		{
            // Animate dragon exit
            AnimateExit();
		}
		// Is this the same dragon as before?
		else if (fromUserHero == null || fromUserHero.HeroRank.displayedAsset.CompareTo(toUserHero.HeroRank.displayedAsset) != 0)
		{
            // Animate dragon exit
            AnimateExit();

			// Dragon builder is new
			AssetStore.Instance.GetManagedAssetAsync<UIDragonController>(AssetStore.GetAssetName(AssetChannel.Dragon, toUserHero.HeroRank.displayedAsset, "UI"), OnDragonAssetLoaded);
		}
		else
        {
			// Dragon builder is the same
			if(controller != null)
				AnimateEntrance( toUserHero.IsAway() );
			else
				AssetStore.Instance.GetManagedAssetAsync<UIDragonController>(AssetStore.GetAssetName(AssetChannel.Dragon, toUserHero.HeroRank.displayedAsset, "UI"), OnDragonAssetLoaded);
		}
	}

	private void AnimateEntrance( bool isAway )
	{
		// An away hero stays underground and the sign is shown instead, but only when the sign is
		// configured.
		if ( isAway && hasSign ) {
			AnimateDragonExit();
			SetSignVisibility( true );
		} else {
			AnimateDragonEntrance();
			SetSignVisibility( false );
		}		
	}

	private void AnimateExit() {
		AnimateDragonExit();
		SetSignVisibility( false );
	}

	/// <summary>Animates the dragon from "underground" to view.</summary>
	private void AnimateDragonEntrance()
	{
		if(controller != null)
		{
			// The duration is distance divided by speed; with an offset of 1.5 and speed 2.5 this
			// is 0.6 s.
			Tween tween = controller.transform.DOLocalMove(Vector3.zero, transitionOffset.y / transitionSpeed).SetEase(Ease.OutSine);
			if ( hasSign && signMeshRenderer.enabled == true ) {
				// The delay gives a visible sign time to pop away before the dragon rises.
				tween.SetDelay( 0.5f );
			}
			tween.OnKill (delegate 
			{
				if(tween == entranceTween)
					entranceTween = null;
			});
			entranceTween = tween;
			
			// Are we animating an exit also?
			if(exitTween != null)
				tween.Pause();
			
			// Show the shadow
			ShowShadow();
			
		}
	}
	
	/// <summary>Animates dragon back "down into ground"</summary>
	private void AnimateDragonExit()
	{
		// Stop current entrance animation if it exists...
		if(entranceTween != null)
			entranceTween.Kill(false);

		// Start Exit Animation
		if(controller != null)
		{
			Tween tween = controller.transform.DOLocalMove(transitionOffset, transitionOffset.y / transitionSpeed).SetEase(Ease.InSine);
			// The dragon object is captured now because controller may be replaced before the
			// tween ends.
			GameObject dragon = controller.gameObject;
			tween.OnKill (delegate
			{
				// exitTween is only cleared when it still points to this tween, so a newer exit is
				// not forgotten.
				if(tween == exitTween)
					exitTween = null;
				// Was there a new animation waiting to start?
				if(entranceTween != null)
					entranceTween.Play ();
				else
					HideShadow();
				
				// The old model is destroyed when its exit tween is killed, whether it finished or
				// was stopped, unless a waiting entrance animates this same model.
				if(entranceTween == null || controller == null || dragon != controller.gameObject)
					Destroy(dragon);
			});
			exitTween = tween;
		}
	}

	public void OnDragonAssetLoaded(UIDragonController dragon)
	{
		if(dragon != null)
		{
			// Grab the controller
			this.controller = dragon;
			
			// Set the transform values
			Transform dragonTransform = dragon.transform;
			
			// Add it to myself
			dragonTransform.SetParent( this.transform );
			dragonTransform.localScale = Vector3.one;
			// A small random turn of up to 15 degrees either way gives each dragon a varied pose.
			dragonTransform.localRotation = Quaternion.Euler(0.0f, Random.Range(-15f, 15f), 0.0f);
			// The dragon starts at the offset, so the entrance moves it from there to the origin.
			dragonTransform.localPosition = transitionOffset;
			
			// Lets play the animations
			// (a slot emptied while its dragon loaded sends the late dragon down again)
			if (userHero == null)
				AnimateExit();
			else
				AnimateEntrance( userHero.IsAway() );
		}
	}

	private void ShowShadow() {
		// Show the shadow
		if(this.shadow)
			this.shadow.enabled = true;
		
		// Update the shadow tracking...
		MeshRenderer mesh = controller.GetComponentInChildren<MeshRenderer>();
		Transform targetMesh = (mesh != null)? mesh.transform : null;
		if(this.shadowController)
			this.shadowController.TrackTargetMesh(this.controller.transform, targetMesh);
	}

	private void HideShadow() {
		// Hide the shadow
		if(this.shadow)
			this.shadow.enabled = false;
		
		if(this.shadowController)
			this.shadowController.StopTracking();
	}
	
	private void SetSignVisibility( bool visible ) {
		
		if ( ! hasSign ) {
			return;
		}

		// Calls that would not change the visibility are ignored, so a running scale animation is
		// not restarted.
		if ( signMeshRenderer.enabled != visible ) {

			signMeshRenderer.transform.DOKill();

			if ( visible ) {
				signMeshRenderer.enabled = true;
				signMeshRenderer.transform.localScale = Vector3.zero;
				// The sign pops from zero to 0.175 after a one-second delay.
				signMeshRenderer.transform.DOScale( new Vector3( 0.175f, 0.175f, 0.175f ), 0.5f ).SetEase( Ease.OutElastic ).SetDelay( 1.0f );
			} else {
				signMeshRenderer.enabled = false;
				ParticleSystemWrapper.SpawnAndPlay( signFxPrefab, this.transform, signMeshRenderer, 0.5f );
			}
		}
	}
	
	private void HandleTweenCallback() {
		// Hide the sign and play its effect
		signMeshRenderer.enabled = false;
		ParticleSystemWrapper.SpawnAndPlay( signFxPrefab, this.transform, signMeshRenderer, 0.0f );
	}
}
