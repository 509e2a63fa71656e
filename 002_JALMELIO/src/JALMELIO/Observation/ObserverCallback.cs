/*
 * Observer callback with no parameters.
 */
namespace JALMELIO.Observation
{
	public delegate void ObserverCallback();
}
