/*
 * Provides the back-office endpoints of the XML invoice import flow: a paged listing of imported
 * documents, reprocessing of one import, validation of a proposed fix for a pending item, and
 * resolution of pending items. Every action follows one pattern. It builds the use case, runs it
 * inside a Task the action starts and awaits, then returns a 400 with the error for any status
 * other than SUCESSO or a 200 with the result. Listing, reprocessing and resolving first wrap the
 * request's UsuarioLogado in an AutorizacaoUsuarioServices that the use case receives in its
 * constructor. All four actions share the injected EnterpriseDBContext.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.DB.Utils;
using Enterprise.UseCases;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais;
using Enterprise.UseCases.Seguranca;
using Enterprise.UseCases.Usuario;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Enterprise.Web.Controllers
{
    /// <summary>
    /// Together with the same attribute on each action, IgnoreApi keeps these routes out of the
    /// generated API description.
    /// </summary>
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ImportacaoXmlNotasFiscaisController : ControllerBase
    {
        ITransactionContext transactionContext;
        EnterpriseDBContext dbContext;

        IObterDadosUsuarioPorToken obterDadosUsuarioPorToken;

        public ImportacaoXmlNotasFiscaisController(EnterpriseDBContext dbContext, ITransactionContext transactionContext, IObterDadosUsuarioPorToken obterDadosUsuarioPorToken)
        {
            this.transactionContext = transactionContext;
            this.dbContext = dbContext;
            this.obterDadosUsuarioPorToken = obterDadosUsuarioPorToken;
        }

        /// <summary>
        /// Listing is a POST so that its filters travel in the JSON body bound to
        /// ListarDocumentosImportacaoXmlInput.
        /// </summary>
        [HttpPost("listarDocumentosImportacaoXml")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> ListarDocumentosImportacaoXml([FromBody] ListarDocumentosImportacaoXmlInput input, [FromServices]UsuarioLogado usuario)
        {
            Task<IActionResult> task = new Task<IActionResult>(() =>
            {
                // A new authorization service is built for each request around the injected logged
                // user, so the use case sees the identity of this request's caller.
                AutorizacaoUsuarioServices autorizacaoUsuarioServices = new AutorizacaoUsuarioServices(usuario);
                ListarDocumentosImportacaoXml useCaseListarDocumentosImportacaoXml = new ListarDocumentosImportacaoXml(autorizacaoUsuarioServices);

                // ExecutarPaginado returns a PagedResult, and the whole paged wrapper is
                // serialized, not only its items.
                ResultadoOperacao<PagedResult<ListarDocumentosImportacaoXmlOutput>> resultado = useCaseListarDocumentosImportacaoXml.ExecutarPaginado(input, dbContext);

                if (resultado.Status != StatusOperacao.SUCESSO)
                    return BadRequest(resultado.Erro);

                return Ok(resultado.Resultado);
            });

            // Start must run before the await, because awaiting a Task that was never started
            // would never complete.
            task.Start();
            await task;
            return task.Result;
        }


        [HttpPost("reprocessarImportacaoXmlNotaFiscal")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> ReprocessarImportacaoXmlNotaFiscal([FromBody] ReprocessarImportacaoXmlNotaFiscalInput input, [FromServices]UsuarioLogado usuario)
        {
            Task<IActionResult> task = new Task<IActionResult>(() =>
            {
                AutorizacaoUsuarioServices autorizacaoUsuarioServices = new AutorizacaoUsuarioServices(usuario);
                ReprocessarImportacaoXmlNotaFiscal useCaseReprocessarImportacaoXmlNotaFiscal = new ReprocessarImportacaoXmlNotaFiscal(autorizacaoUsuarioServices);

                // A refused permission, like any other non-SUCESSO status, comes back as a 400 with the
                // use case's error rather than a 401 or 403.
                ResultadoOperacao<ReprocessarImportacaoXmlNotaFiscalOutput> resultado = useCaseReprocessarImportacaoXmlNotaFiscal.Executar(input, dbContext);

                if (resultado.Status != StatusOperacao.SUCESSO)
                    return BadRequest(resultado.Erro);

                return Ok(resultado.Resultado);
            });

            task.Start();
            await task;
            return task.Result;
        }


        [HttpPost("validarSolucaoPendenciaImportacaoXml")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> ValidarSolucaoPendenciaImportacaoXml([FromBody] ValidarSolucaoPendenciaImportacaoXmlInput input, [FromServices] UsuarioLogado usuario)
        {
            Task<IActionResult> task = new Task<IActionResult>(() =>
            {
                // This use case is built with its parameterless constructor, so no
                // AutorizacaoUsuarioServices is created for it.
                ResultadoOperacao<ValidarSolucaoPendenciaImportacaoXmlOutput> resultado = new ValidarSolucaoPendenciaImportacaoXml().Executar(input, dbContext);

                if (resultado.Status != StatusOperacao.SUCESSO)
                    return BadRequest(resultado.Erro);

                return Ok(resultado.Resultado);
            });

            task.Start();
            await task;
            return task.Result;
        }

        [HttpPost("resolverPendenciasImportacaoXml")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> ResolverPendenciasImportacaoXml([FromBody] ResolverPendenciasImportacaoXmlInput input, [FromServices] UsuarioLogado usuario)
        {
            Task<IActionResult> task = new Task<IActionResult>(() =>
            {
                // As in reprocessing, the caller's identity reaches the use case only through this
                // authorization service.
                AutorizacaoUsuarioServices autorizacaoUsuarioServices = new AutorizacaoUsuarioServices(usuario);
                ResolverPendenciasImportacaoXml resolverPendenciasImportacaoXml = new ResolverPendenciasImportacaoXml(autorizacaoUsuarioServices);

                ResultadoOperacao<ResolverPendenciasImportacaoXmlOutput> resultado = resolverPendenciasImportacaoXml.Executar(input, dbContext);

                if (resultado.Status != StatusOperacao.SUCESSO)
                    return BadRequest(resultado.Erro);

                return Ok(resultado.Resultado);
            });

            task.Start();
            await task;
            // The Task has finished by this point, so reading Result returns the response that was
            // already computed.
            return task.Result;
        }
    }
}
