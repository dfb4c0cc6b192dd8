/*
 * Begins a transaction on a given EnterpriseDBContext, then commits or rolls it back.
 */
namespace Enterprise.DB.TransactionContext;

public interface ITransactionContext
{
    void BeginTransaction(EnterpriseDBContext dbContext);
    void Commit();
    void Rollback();
}
