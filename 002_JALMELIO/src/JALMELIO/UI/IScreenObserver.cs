/*
 * Receives the screen controller when a screen starts and when it loads.
 */
namespace JALMELIO.UI
{
	public interface IScreenObserver
	{
		void OnScreenStarted(BaseScreenController screen);

		void OnScreenLoaded(BaseScreenController screen);
	}
}
