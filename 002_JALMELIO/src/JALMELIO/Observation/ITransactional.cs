/*
 * Transaction contract: BeginTransaction returns a bool, and CommitTransaction takes an optional
 * fake flag that defaults to false.
 */
namespace JALMELIO.Observation
{
	public interface ITransactional
	{
		bool BeginTransaction();

		void CommitTransaction(bool fake = false);
	}
}
