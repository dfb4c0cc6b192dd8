/*
 * Exposes the device app-access records over HTTP: listing through GET, changing through PUT,
 * revalidation through PUT {id}/Revalidar, and deletion through DELETE. Every handler follows the
 * same path. It builds the use-case input from the route, query, body and logged user, and runs
 * the use case synchronously inside a task on the thread pool. A failed result goes through
 * AcessoAplicativoDispositivoRespostaErro.Mapear, and a successful one is returned as 200 with its
 * payload. The three write routes also carry AssinaturaAcessoDispositivoObrigatoria, and the class
 * is hidden from API description.
 */
using Microsoft.AspNetCore.Mvc;
using Enterprise.Web.Seguranca;
using System.Threading.Tasks;
using Enterprise.DB.Utils;

namespace Enterprise.Web.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/AcessoAplicativoDispositivo")]
    public class AcessoAplicativoDispositivoCentralController : ControllerBase
    {
        /// <summary>
        /// The database and transaction contexts are passed into each use-case call rather than
        /// held by the use cases.
        /// </summary>
        private readonly Enterprise.DB.EnterpriseDBContext dbContext;
        private readonly Enterprise.DB.TransactionContext.ITransactionContext transactionContext;
        private readonly Enterprise.UseCases.AcessoAplicativoDispositivo.ListarAcessoAplicativoDispositivo listar;
        private readonly Enterprise.UseCases.AcessoAplicativoDispositivo.AlterarAcessoAplicativoDispositivo alterar;
        private readonly Enterprise.UseCases.AcessoAplicativoDispositivo.ExcluirAcessoAplicativoDispositivo excluir;
        private readonly Enterprise.UseCases.AcessoAplicativoDispositivo.RevalidarAcessoAplicativoDispositivo revalidar;

        public AcessoAplicativoDispositivoCentralController(
            Enterprise.DB.EnterpriseDBContext dbContext,
            Enterprise.DB.TransactionContext.ITransactionContext transactionContext,
            Enterprise.UseCases.AcessoAplicativoDispositivo.ListarAcessoAplicativoDispositivo? listar = null,
            Enterprise.UseCases.AcessoAplicativoDispositivo.AlterarAcessoAplicativoDispositivo? alterar = null,
            Enterprise.UseCases.AcessoAplicativoDispositivo.ExcluirAcessoAplicativoDispositivo? excluir = null,
            Enterprise.UseCases.AcessoAplicativoDispositivo.RevalidarAcessoAplicativoDispositivo? revalidar = null)
        {
            this.dbContext = dbContext;
            this.transactionContext = transactionContext;
            // Use cases not supplied by dependency injection are constructed here, so the
            // controller works even when they are not registered.
            this.listar = listar ?? new Enterprise.UseCases.AcessoAplicativoDispositivo.ListarAcessoAplicativoDispositivo();
            this.alterar = alterar ?? new Enterprise.UseCases.AcessoAplicativoDispositivo.AlterarAcessoAplicativoDispositivo(null);
            this.excluir = excluir ?? new Enterprise.UseCases.AcessoAplicativoDispositivo.ExcluirAcessoAplicativoDispositivo();
            this.revalidar = revalidar ?? new Enterprise.UseCases.AcessoAplicativoDispositivo.RevalidarAcessoAplicativoDispositivo(null);
        }

        [HttpGet]
        public async Task<IActionResult> GetAll(
            [FromQuery] int? pagina,
            [FromQuery] int? tamanhoPagina,
            [FromQuery] string? filtro,
            [FromQuery] string? inclusoes,
            [FromQuery] string? ordem,
            [FromQuery] string? criadoDe = null,
            [FromQuery] string? criadoAte = null,
            [FromQuery] int? oidAplicativo = null,
            [FromQuery] int? criadoPor = null,
            [FromQuery] string? dispositivo = null,
            [FromQuery] string? descricao = null,
            [FromQuery] string? situacoes = null)
        {
            // The task is created cold and only scheduled by Start below, so the synchronous
            // use-case call runs off the request thread; the await then rethrows any exception
            // thrown inside it.
            var task = new Task<IActionResult>(() =>
            {
                // Every query value is forwarded untouched, including nulls and unparsed date
                // strings, so paging, filter and date validation all belong to the use case.
                var resultado = listar.Executar(new Enterprise.UseCases.AcessoAplicativoDispositivo.ListarAcessoAplicativoDispositivoInput
                {
                    Pagina = pagina,
                    TamanhoPagina = tamanhoPagina,
                    Filtro = filtro,
                    Inclusoes = inclusoes,
                    Ordem = ordem,
                    CriadoDe = criadoDe,
                    CriadoAte = criadoAte,
                    OidAplicativo = oidAplicativo,
                    CriadoPor = criadoPor,
                    Dispositivo = dispositivo,
                    Descricao = descricao,
                    Situacoes = situacoes
                }, dbContext);

                // Any status other than SUCESSO is treated as an error, and this relies on Erro
                // being set whenever that happens.
                if (resultado.Status != StatusOperacao.SUCESSO)
                {
                    return AcessoAplicativoDispositivoRespostaErro.Mapear(resultado.Erro!);
                }

                return Ok(resultado.Resultado!);
            });

            task.Start();
            await task;
            // The task has already completed at this point, so reading Result does not block.
            return task.Result;
        }

        /// <summary>
        /// The id segment is optional, so a request without it still reaches the use case with a
        /// null ID, and the use case decides the answer.
        /// </summary>
        [HttpPut("{id?}")]
        [AssinaturaAcessoDispositivoObrigatoria]
        public async Task<IActionResult> Put(
            [FromRoute] int? id,
            [FromBody] AlterarAcessoAplicativoDispositivoBody body,
            [FromServices] UsuarioLogado usuario)
        {
            var task = new Task<IActionResult>(() =>
            {
                // A missing body leaves Situacao and Descricao null, and a missing logged user
                // sends UsuarioOid as 0.
                var resultado = alterar.Executar(new Enterprise.UseCases.AcessoAplicativoDispositivo.AlterarAcessoAplicativoDispositivoInput
                {
                    ID = id,
                    Situacao = body?.Situacao,
                    Descricao = body?.Descricao,
                    UsuarioOid = usuario?.OidUsuario ?? 0
                }, dbContext, transactionContext);

                if (resultado.Status != StatusOperacao.SUCESSO)
                {
                    return AcessoAplicativoDispositivoRespostaErro.Mapear(resultado.Erro!);
                }

                return Ok(resultado.Resultado!);
            });

            task.Start();
            await task;
            return task.Result;
        }

        /// <summary>
        /// Unlike Put and Delete, this route requires an id segment; a value that does not parse as
        /// an int binds as null and is answered "ID não informado.".
        /// </summary>
        [HttpPut("{id}/Revalidar")]
        [AssinaturaAcessoDispositivoObrigatoria]
        public async Task<IActionResult> Revalidar(
            [FromRoute] int? id,
            [FromServices] UsuarioLogado usuario)
        {
            var task = new Task<IActionResult>(() =>
            {
                // The id and user are passed as plain arguments, with the same 0 fallback for an
                // absent user as in Put.
                var resultado = revalidar.Executar(id, usuario?.OidUsuario ?? 0, dbContext, transactionContext);

                if (resultado.Status != StatusOperacao.SUCESSO)
                {
                    return AcessoAplicativoDispositivoRespostaErro.Mapear(resultado.Erro!);
                }

                return Ok(resultado.Resultado!);
            });

            task.Start();
            await task;
            return task.Result;
        }

        [HttpDelete("{id?}")]
        [AssinaturaAcessoDispositivoObrigatoria]
        public async Task<IActionResult> Delete([FromRoute] int? id, [FromServices] UsuarioLogado usuario)
        {
            var task = new Task<IActionResult>(() =>
            {
                // The transaction context is passed alongside the database context, as in the
                // other write routes.
                var resultado = excluir.Executar(
                    id,
                    usuario?.OidUsuario ?? 0,
                    dbContext,
                    transactionContext);

                if (resultado.Status != StatusOperacao.SUCESSO)
                {
                    return AcessoAplicativoDispositivoRespostaErro.Mapear(resultado.Erro!);
                }

                return Ok(resultado.Resultado!);
            });

            task.Start();
            await task;
            return task.Result;
        }

        /// <summary>
        /// Both fields are optional; a null value is forwarded to the use case as is, which decides
        /// whether it means "leave unchanged".
        /// </summary>
        public record AlterarAcessoAplicativoDispositivoBody
        {
            public string? Situacao { get; set; }
            public string? Descricao { get; set; }
        }
    }
}
