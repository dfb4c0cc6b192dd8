/*
 * Contract for recording an e-mail sending event with an async result.
 */
namespace Enterprise.UseCases;

public interface IRegistrarEnvioEmailMicroKafka
{
    Task<ResultadoOperacao<bool>> Registrar(Contratos.EventoEmailInput dados);
}
