/*
 * Exposes one POST endpoint that runs a boleto use case on a background task, passing the request
 * body, the injected user and the controller's database and transaction contexts, then returns 200
 * with the use case result or 400 with its error.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.UseCases.Boleto;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace Enterprise.Web.Controllers
{
    [Route("api/[controller]")]
    public class BoletosController : ControllerBase
    {
        ITransactionContext transactionContext;
        EnterpriseDBContext dbContext;

        public BoletosController(EnterpriseDBContext dbContext, ITransactionContext transactionContext)
        {
            this.transactionContext = transactionContext;
            this.dbContext = dbContext;
        }

        [HttpPost("BaixarBoletoTecnoSpeed")]
        public async Task<IActionResult> BaixarBoletoTecnoSpeed([FromBody] BoletoLiquidadoSimplificadoInput input, [FromServices] UsuarioLogado usuario)
        {
            // The task is created cold, so nothing runs until Start schedules it on the default
            // scheduler.
            Task<IActionResult> execucaoRequest = new Task<IActionResult>(() =>
            {
                var useCase = new LiquidarBoletoIntegracaoTecnoSpeed();
                var resultadoUseCase = useCase.Executar(input, usuario, dbContext, transactionContext);
                // Any status other than SUCESSO becomes a 400.
                if (resultadoUseCase.Status != StatusOperacao.SUCESSO)
                    return BadRequest(resultadoUseCase.Erro);

                return Ok(resultadoUseCase.Resultado);
            });

            execucaoRequest.Start();
            await execucaoRequest;
            // Reading Result cannot block here because the await has already completed the task.
            return execucaoRequest.Result;
        }
    }
}
