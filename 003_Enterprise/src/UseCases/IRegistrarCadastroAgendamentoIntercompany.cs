/*
 * Contract for recording an intercompany scheduling registration event asynchronously.
 */
namespace Enterprise.UseCases;

public interface IRegistrarCadastroAgendamentoIntercompany
{
    Task<ResultadoOperacao<bool>> Registrar(EventoCadastroAgendamentoIntercompanyInput dados);
}
