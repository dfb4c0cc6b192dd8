/*
 * Exposes HTTP endpoints that hand application license checks, device authorization checks,
 * application listing and device access registration to use-case objects, passing them the shared
 * database context. Every action reads a ResultadoOperacao: on SUCESSO the payload goes out as 200
 * OK, and on failure the ErroSistema is turned into a response by
 * AcessoAplicativoDispositivoRespostaErro.Mapear. The GET endpoints need no signature attribute,
 * while the POST needs AssinaturaAcessoDispositivoObrigatoria and also receives the UsuarioLogado
 * from the container. Apart from the license check, each action runs its synchronous use case on a
 * thread-pool task and awaits it.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.UseCases.AcessoAplicativoDispositivo;
using Enterprise.Web.Seguranca;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Enterprise.Web.Controllers
{
    /// <summary>
    /// Hidden from API exploration; the route prefix comes from the controller name, so actions
    /// live under api/AcessoAplicativoDispositivo.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/[controller]")]
    public class AcessoAplicativoDispositivoController : ControllerBase
    {
        // ========================================================================================
        // Atributos
        // ========================================================================================
        private readonly EnterpriseDBContext _dbContext;
        /// <summary>
        /// Only the registration use case receives this, together with the database context.
        /// </summary>
        private readonly ITransactionContext _transactionContext;
        /// <summary>
        /// Each use case can be injected, which lets a caller substitute its own instance;
        /// otherwise the constructor creates a default one.
        /// </summary>
        private readonly VerificarDispositivoAutorizado _verificarDispositivoAutorizado;
        private readonly CadastrarAcessoAplicativoDispositivo _cadastrarAcessoAplicativoDispositivo;
        private readonly ValidarLicencaAplicativo _validarLicencaAplicativo;
        private readonly ListarAplicativosControleAcessoDispositivo _listarAplicativos;
        // ========================================================================================
        // Construtor
        // ========================================================================================
        public AcessoAplicativoDispositivoController(
            EnterpriseDBContext dbContext,
            ITransactionContext transactionContext,
            VerificarDispositivoAutorizado? verificarDispositivoAutorizado = null,
            CadastrarAcessoAplicativoDispositivo? cadastrarAcessoAplicativoDispositivo = null,
            ValidarLicencaAplicativo? validarLicencaAplicativo = null,
            ListarAplicativosControleAcessoDispositivo? listarAplicativos = null)
        {
            _dbContext = dbContext;
            _transactionContext = transactionContext;
            // A null argument here means the container supplied nothing, so a default instance is
            // created and the field is never null afterwards.
            _verificarDispositivoAutorizado = verificarDispositivoAutorizado ?? new VerificarDispositivoAutorizado();
            _cadastrarAcessoAplicativoDispositivo = cadastrarAcessoAplicativoDispositivo ?? new CadastrarAcessoAplicativoDispositivo(null);
            _validarLicencaAplicativo = validarLicencaAplicativo ?? new ValidarLicencaAplicativo();
            _listarAplicativos = listarAplicativos ?? new ListarAplicativosControleAcessoDispositivo();
        }

        // ========================================================================================
        // GET api/AcessoAplicativoDispositivo/ValidarLicencaAplicativo
        // ========================================================================================
        [HttpGet("ValidarLicencaAplicativo")]
        public Task<IActionResult> ValidarLicencaAplicativo([FromQuery] int? aplicativoOID)
        {
            // This use case is called synchronously on the request thread, unlike the other
            // actions, and Task.FromResult only wraps the finished result to fit the Task
            // signature.
            ResultadoOperacao<ValidarLicencaAplicativo.Output> resultado = _validarLicencaAplicativo.Executar(
                new ValidarLicencaAplicativo.Input
                {
                    AplicativoOid = aplicativoOID
                },
                _dbContext);

            // Any status other than SUCESSO goes to the shared mapper, which assumes Erro is set
            // when the operation fails.
            return Task.FromResult(resultado.Status != StatusOperacao.SUCESSO
                ? AcessoAplicativoDispositivoRespostaErro.Mapear(resultado.Erro!)
                : Ok(resultado.Resultado));
        }

        // ========================================================================================
        // GET api/AcessoAplicativoDispositivo/VerificarDispositivoAutorizado
        // ========================================================================================
        [HttpGet("VerificarDispositivoAutorizado")]
        public async Task<IActionResult> VerificarDispositivoAutorizado(
            [FromQuery(Name = "aplicativoOID")] int aplicativoOID,
            [FromQuery(Name = "dispositivoId")] string dispositivoId)
        {
            // The task is created cold and does nothing until Start below, so the use case runs on
            // a thread-pool thread rather than the request thread.
            Task<IActionResult> result = new Task<IActionResult>(() =>
            {
                ResultadoOperacao<VerificarDispositivoAutorizadoOutput> resultado = _verificarDispositivoAutorizado.Executar(
                    new VerificarDispositivoAutorizadoInput
                    {
                        OidAplicativo = aplicativoOID,
                        IDDispositivo = dispositivoId
                    },
                    _dbContext);

                // Errors from the operation itself, such as invalid input or an unexpected
                // failure, are handled here before the authorization outcome is read.
                if (resultado.Status != StatusOperacao.SUCESSO)
                {
                    return AcessoAplicativoDispositivoRespostaErro.Mapear(resultado.Erro!);
                }

                var output = resultado.Resultado!;
                // A successful operation can still refuse the device: Autorizado true returns 200
                // with only situacao, while false returns 400 with code E000A plus situacao and
                // mensagem, so clients can tell a refusal apart from an operation error.
                return output.Autorizado
                    ? Ok(new
                    {
                        situacao = output.Situacao
                    })
                    : BadRequest(new
                    {
                        codigoErro = "E000A",
                        situacao = output.Situacao,
                        mensagem = output.Mensagem
                    });
            });
            // Start schedules the task on the default scheduler, and awaiting WhenAll lets Result
            // be read afterwards without blocking.
            result.Start();
            await Task.WhenAll(result);
            return result.Result;
        }

        // ========================================================================================
        // GET api/AcessoAplicativoDispositivo/Aplicativos
        // ========================================================================================
        [HttpGet("Aplicativos")]
        public async Task<IActionResult> ListarAplicativos()
        {
            Task<IActionResult> result = new Task<IActionResult>(() =>
            {
                // The listing takes no input beyond the database context; its payload is a list
                // that is returned as is on success.
                ResultadoOperacao<List<ListarAplicativosControleAcessoDispositivo.Output>> resultado = _listarAplicativos.Executar(_dbContext);

                return resultado.Status != StatusOperacao.SUCESSO
                    ? AcessoAplicativoDispositivoRespostaErro.Mapear(resultado.Erro!)
                    : Ok(resultado.Resultado);
            });
            result.Start();
            await Task.WhenAll(result);
            return result.Result;
        }

        // ========================================================================================
        // POST api/AcessoAplicativoDispositivo
        // ========================================================================================
        [HttpPost]
        [AssinaturaAcessoDispositivoObrigatoria]
        public async Task<IActionResult> Cadastrar(
            [FromBody] CadastrarAcessoAplicativoDispositivoRequest request,
            [FromServices] UsuarioLogado usuario)
        {
            Task<IActionResult> result = new Task<IActionResult>(() =>
            {
                // A missing body becomes an empty request, so the use case receives AplicativoOID
                // 0 and null strings and decides whether to reject them; with no logged-in user,
                // OidUsuario is sent as 0.
                var body = request ?? new CadastrarAcessoAplicativoDispositivoRequest();
                // Registration is the only action that passes the transaction context, so the use
                // case controls its own commit or rollback.
                ResultadoOperacao<CadastrarAcessoAplicativoDispositivoOutput> resultado =
                    _cadastrarAcessoAplicativoDispositivo.Executar(
                        new CadastrarAcessoAplicativoDispositivoInput
                        {
                            OidAplicativo = body.AplicativoOID,
                            IDDispositivo = body.DispositivoId,
                            ModeloDispositivo = body.ModeloDispositivo,
                            Descricao = body.Descricao,
                            OidUsuario = usuario?.OidUsuario ?? 0
                        },
                        _dbContext,
                        _transactionContext);

                return resultado.Status != StatusOperacao.SUCESSO
                    ? AcessoAplicativoDispositivoRespostaErro.Mapear(resultado.Erro!)
                    : Ok(resultado.Resultado);
            });
            result.Start();
            await Task.WhenAll(result);
            return result.Result;
        }

        // ========================================================================================
        // Tipos auxiliares
        // ========================================================================================
        public record CadastrarAcessoAplicativoDispositivoRequest
        {
            /// <summary>
            /// Bound from the JSON body; a missing field leaves 0 here and null in the string
            /// properties.
            /// </summary>
            public int AplicativoOID { get; set; }
            public string? DispositivoId { get; set; }
            public string? ModeloDispositivo { get; set; }
            public string? Descricao { get; set; }
        }
    }

    /// <summary>
    /// Turns a failed operation into an HTTP result for every action in this controller, and keeps
    /// unexpected-error details out of the response.
    /// </summary>
    public static class AcessoAplicativoDispositivoRespostaErro
    {
        public const string CODIGO_ERRO_INESPERADO = "E0000";
        public const string MENSAGEM_ERRO_INESPERADO = "Erro inesperado ao processar a requisição. Contate o administrador.";

        public static IActionResult Mapear(ErroSistema erro)
        {
            // Only code E0000 becomes a 500. With a null erro the condition is false and a 400
            // with a null body is returned.
            if (erro?.CodigoErro == CODIGO_ERRO_INESPERADO)
            {
                // The missing-HMAC-key message is the only E0000 text that reaches the client; any
                // other E0000 message, such as an exception text, is replaced with the generic
                // message.
                var mensagem = erro.Mensagem == "Chave HMAC do controle de acesso não configurada."
                    ? erro.Mensagem
                    : MENSAGEM_ERRO_INESPERADO;

                // A new ErroSistema is built so that no other field of the original error is
                // serialized.
                return new ObjectResult(new ErroSistema
                {
                    CodigoErro = CODIGO_ERRO_INESPERADO,
                    Mensagem = mensagem
                })
                {
                    StatusCode = StatusCodes.Status500InternalServerError
                };
            }

            // Any other code, for example E000A, is returned as 400 with the use case's error
            // unchanged.
            return new BadRequestObjectResult(erro);
        }
    }
}
