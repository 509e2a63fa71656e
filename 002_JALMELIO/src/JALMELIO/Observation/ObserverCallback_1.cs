/*
 * Observer callback that carries one typed argument.
 */
namespace JALMELIO.Observation
{
	public delegate void ObserverCallback<TFirst>(TFirst first);
}
