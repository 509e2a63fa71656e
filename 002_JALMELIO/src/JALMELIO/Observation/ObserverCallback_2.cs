/*
 * Observer callback that carries two typed arguments.
 */
namespace JALMELIO.Observation
{
	public delegate void ObserverCallback<TFirst, TSecond>(TFirst first, TSecond second);
}
