/*
 * PlayMaker action that sets one animator bool on the dragon and finishes at once.
 */
using HutongGames.PlayMaker;

public class CityDragonAnimatorStateBehaviour : CityDragonBehaviour
{
	public FsmString StateName;
	public FsmBool StateValue;
	
	public override void OnEnter()
	{
		// Nothing is set unless both the name and the value are bound.
		if (!StateName.IsNone && !StateValue.IsNone)
		{
			Controller.animator.SetBool(StateName.Value, StateValue.Value);
		}
		
		Finish();
	}
}
