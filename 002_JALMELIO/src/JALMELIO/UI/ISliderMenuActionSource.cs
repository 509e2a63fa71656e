/*
 * Receives a slider's new float value.
 */
namespace JALMELIO.UI
{
	public interface ISliderMenuActionSource
	{
		void OnSliderValueChanged(float value);
	}
}
