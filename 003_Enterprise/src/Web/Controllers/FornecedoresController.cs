/*
 * Serves supplier reads over HTTP: one GET fetches a supplier by id and another lists suppliers
 * that match optional filters. Each action builds its use case, runs it synchronously inside a
 * Task the action starts itself, and awaits that Task. It then turns the ResultadoOperacao into a
 * 200 with the payload or a 400 with the error. Both actions pass the request's injected
 * EnterpriseDBContext straight to the use case.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;
using System.Threading.Tasks;
using Enterprise.Web.ModelState;

using Enterprise.DB.TransactionContext;
using System.Data.SqlClient;
using Enterprise.DB;
using Enterprise.Web.Controllers;
using Enterprise.UseCases;
namespace Enterprise.Web.Controllers
{
    [Route("api/[controller]")]
    public class FornecedoresController : ControllerBase
    {
        ITransactionContext transactionContext;
        EnterpriseDBContext dbContext;

        public FornecedoresController(EnterpriseDBContext dbContext, ITransactionContext transactionContext)
        {
            this.transactionContext = transactionContext;
            this.dbContext = dbContext;
        }

        [HttpGet("{oid}")]
        [ModelStateValidate]
        public async Task<IActionResult> Obter(int oid, [FromServices]UsuarioLogado usuarioLogado)
        {
            // The synchronous use case call is wrapped in a cold Task so it runs on the current
            // task scheduler; the Task does nothing until Start is called below.
            Task<IActionResult> task = new Task<IActionResult>(() =>
            {
                ResultadoOperacao<UseCases.Fornecedor.FornecedorOutput> resultado = new UseCases.Fornecedor.BuscarFornecedor()
                    .Executar(oid, dbContext);

                // Any status other than SUCESSO becomes a 400 carrying the use case's error, including
                // a supplier that does not exist.
                if (resultado.Status != StatusOperacao.SUCESSO)
                    return BadRequest(resultado.Erro);

                return Ok(resultado.Resultado);
            });

            task.Start();
            await task;
            // Result no longer blocks here because the await has already completed the Task, and
            // an exception from the use case surfaces at the await.
            return task.Result;
        }

        /// <summary>
        /// The filters come from the query string, and an omitted parameter binds as null and goes
        /// to the use case unchanged.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ListarTodos(string cpfCnpjNome, string codigoFornecedor, string inscricaoEstadual)
        {
            Task<IActionResult> task = new Task<IActionResult>(() =>
            {
                ResultadoOperacao<UseCases.Fornecedor.ListarTodosFornecedoresOutput> resultado = new UseCases.Fornecedor.ListarFornecedores()
                    .Executar(cpfCnpjNome, codigoFornecedor, inscricaoEstadual, dbContext);

                if (resultado.Status != StatusOperacao.SUCESSO)
                    return BadRequest(resultado.Erro);

                // Only the Fornecedores collection is serialized, not the whole output object.
                return Ok(resultado.Resultado.Fornecedores);
            });

            task.Start();
            await task;
            return task.Result;
        }


    }
}
