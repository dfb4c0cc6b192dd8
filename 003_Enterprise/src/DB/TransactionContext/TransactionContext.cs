using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Enterprise.DB.TransactionContext;

/// <summary>
/// One database transaction on an EnterpriseDBContext. A Begin while the context already has a
/// transaction open joins it: only the Commit matching the first Begin of the owner commits, and
/// a joined Rollback leaves the decision to the owner. Commit and Rollback with nothing open do
/// nothing, since the use cases call Rollback from their catch blocks.
/// </summary>
public class TransactionContext : ITransactionContext
{
    private IDbContextTransaction _transacao;
    private int _niveis;

    public void BeginTransaction(EnterpriseDBContext dbContext)
    {
        if (_niveis == 0 && dbContext.Database.CurrentTransaction == null)
            _transacao = dbContext.Database.BeginTransaction();

        _niveis++;
    }

    public void Commit()
    {
        if (_niveis == 0)
            return;

        _niveis--;
        if (_niveis == 0 && _transacao != null)
        {
            try { _transacao.Commit(); }
            finally { _Encerrar(); }
        }
    }

    public void Rollback()
    {
        if (_niveis == 0)
            return;

        _niveis = 0;
        if (_transacao != null)
        {
            try { _transacao.Rollback(); }
            finally { _Encerrar(); }
        }
    }

    private void _Encerrar()
    {
        _transacao.Dispose();
        _transacao = null;
    }
}
