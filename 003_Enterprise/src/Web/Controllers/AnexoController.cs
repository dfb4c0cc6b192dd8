/*
 * Handles PDF attachment upload, listing attachments by invoice order number, and downloading
 * attachment content. An upload is rejected on size or binding errors first, then the file is
 * buffered into a byte array, and the input is run through AnexarPdfCelular on a thread-pool task
 * inside the transaction context. Listing and download create their use-case instances per request
 * and use only the database context. The download also queries the joined item code directly to
 * name the file and guesses the content type from the first bytes.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.UseCases.Anexo;
using Enterprise.Web.Seguranca;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Enterprise.Web.Controllers
{
    /// <summary>
    /// The request limit constant leaves 64 KiB above the file limit of AnexarPdfCelular for
    /// multipart boundaries and the other form fields.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/[controller]")]
    public class AnexoController : ControllerBase
    {
        // ========================================================================================
        // Atributos
        // ========================================================================================
        internal const long TamanhoMaximoRequisicaoBytes = AnexarPdfCelular.TamanhoMaximoBytes + 64 * 1024;
        /// <summary>
        /// Only the upload passes this to its use case; listing and download use just dbContext.
        /// </summary>
        private readonly ITransactionContext transactionContext;
        private readonly EnterpriseDBContext dbContext;
        private readonly AnexarPdfCelular anexarPdfCelular;
        // ========================================================================================
        // Construtor
        // ========================================================================================
        public AnexoController(
            EnterpriseDBContext dbContext,
            ITransactionContext transactionContext,
            AnexarPdfCelular? anexarPdfCelular = null)
        {
            this.transactionContext = transactionContext;
            this.dbContext = dbContext;
            // Both constructor arguments of the default instance are null; an injected instance
            // takes precedence.
            this.anexarPdfCelular = anexarPdfCelular ?? new AnexarPdfCelular(null, null);
        }
        // ========================================================================================
        // POST api/Anexo
        // ========================================================================================
        [HttpPost]
        [Consumes("multipart/form-data")]
        [RequestSizeLimit(TamanhoMaximoRequisicaoBytes)]
        [RequestFormLimits(MultipartBodyLengthLimit = TamanhoMaximoRequisicaoBytes)]
        public async System.Threading.Tasks.Task<IActionResult> Inserir(
            [FromForm] AnexoMultipartInput? dados,
            [FromServices] UsuarioLogado? usuario)
        {
            // There are two size checks: the declared Content-Length against the request limit,
            // and the bound file length against the file limit. A missing Content-Length or file
            // makes its comparison false, so the request continues.
            if (HttpContext?.Request.ContentLength > TamanhoMaximoRequisicaoBytes
                || dados?.Arquivo?.Length > AnexarPdfCelular.TamanhoMaximoBytes)
            {
                return StatusCode(StatusCodes.Status413PayloadTooLarge, _Erro(
                    "Arquivo do anexo excede o tamanho máximo de 10 MB."));
            }
            else if (!ModelState.IsValid)
            {
                // Keys are matched by suffix, case-insensitively, so a non-numeric twNumOrdNfs
                // that fails to bind to int? gets its own message instead of the generic form
                // error.
                var possuiErroNumeroOrdem = ModelState.Any(p =>
                    p.Value.Errors.Count > 0
                    && p.Key.EndsWith(nameof(AnexoMultipartInput.TwNumOrdNfs), StringComparison.OrdinalIgnoreCase));

                return BadRequest(_Erro(possuiErroNumeroOrdem
                    ? "Nota fiscal do anexo (twNumOrdNfs) inválida."
                    : "Não foi possível ler o formulário do anexo."));
            }

            // Without a file, an empty array goes to the use case, which decides whether that is
            // an error.
            byte[] arquivoBytes = Array.Empty<byte>();
            if (dados?.Arquivo != null)
            {
                // The whole file is held in memory; the size check above limits how large it can
                // be.
                using var ms = new System.IO.MemoryStream();
                await dados.Arquivo.CopyToAsync(ms);
                arquivoBytes = ms.ToArray();
            }

            // A blank nomeAnexo falls back to the uploaded file name. Data uses local server time,
            // and UsuarioOid is 0 when no user is resolved.
            var input = new AnexarPdfCelularInput
            {
                NomeAnexo = string.IsNullOrWhiteSpace(dados?.NomeAnexo) ? dados?.Arquivo?.FileName : dados.NomeAnexo,
                ArquivoBytes = arquivoBytes,
                TwNumOrdNfs = dados?.TwNumOrdNfs,
                Data = DateTime.Now,
                UsuarioOid = usuario?.OidUsuario ?? 0
            };

            // This is the same cold-task pattern as the other controller: the use case runs on a
            // thread-pool thread after Start, and Result is read once the await completes.
            Task<IActionResult> tarefa = new Task<IActionResult>(() =>
            {
                var resultado = anexarPdfCelular.Executar(input, dbContext, transactionContext!);
                return _ConverterResultado(resultado);
            });
            tarefa.Start();
            await Task.WhenAll(tarefa);
            return tarefa.Result;
        }
        // ========================================================================================
        // GET api/Anexo/NotaFiscal/{numeroOrdem}
        // ========================================================================================
        [HttpGet("NotaFiscal/{numeroOrdem}")]
        public IActionResult ListarPorNotaFiscal(int numeroOrdem)
        {
            // On success only the Itens list is returned, not the whole output object.
            var resultado = new ListarAnexos().Executar(new ListarAnexos.Input
            {
                TwNumOrdNfs = numeroOrdem
            }, dbContext);

            if (resultado.Status == StatusOperacao.SUCESSO)
                return Ok(resultado.Resultado!.Itens);

            // The E0000 error is returned with its original message, unlike the shared mapper that
            // replaces it.
            if (resultado.Erro?.CodigoErro == "E0000")
                return StatusCode(StatusCodes.Status500InternalServerError, resultado.Erro);

            return BadRequest(resultado.Erro);
        }
        // ========================================================================================
        // GET api/Anexo/{oidAnexo}/Conteudo
        // ========================================================================================
        [HttpGet("{oidAnexo}/Conteudo")]
        public IActionResult ObterConteudo(int oidAnexo)
        {
            // Any failure from this use case becomes a 500, whatever its error code.
            var resultado = new ObterConteudoAnexo().Executar(oidAnexo, dbContext);

            if (resultado.Status != StatusOperacao.SUCESSO)
                return StatusCode(StatusCodes.Status500InternalServerError, resultado.Erro);

            var conteudo = resultado.Resultado;
            // A null or empty result counts as a missing attachment and returns 404.
            if (conteudo == null || conteudo.Length <= 0)
                return NotFound(_Erro("Anexo não encontrado."));

            // The download name is the Codigo of the item linked through ItemOid, trimmed. It is
            // null when there is no matching attachment or item.
            var nome = dbContext.Anexos
                .Where(a => a.Oid == oidAnexo)
                .Join(
                    dbContext.Itens,
                    a => a.ItemOid,
                    i => i.Oid,
                    (a, i) => i.Codigo)
                .FirstOrDefault()
                ?.Trim();

            // The first four bytes must spell %PDF, and at least five bytes are required; anything
            // else is sent as a generic binary stream.
            var ehPdf = conteudo.Length >= 5 &&
                        conteudo[0] == 0x25 && // %
                        conteudo[1] == 0x50 && // P
                        conteudo[2] == 0x44 && // D
                        conteudo[3] == 0x46;   // F

            // For oidAnexo 42 with no item code, the file is named anexo_42.
            return File(
                conteudo,
                ehPdf ? "application/pdf" : "application/octet-stream",
                string.IsNullOrWhiteSpace(nome) ? $"anexo_{oidAnexo}" : nome);
        }
        // ========================================================================================
        // Método Auxiliares
        // ========================================================================================
        private IActionResult _ConverterResultado(ResultadoOperacao<AnexarPdfCelularOutput> resultado)
        {
            // Maps the upload result: SUCESSO gives 200, E0000 gives 500 with the error unchanged,
            // and any other code gives 400.
            if (resultado.Status == StatusOperacao.SUCESSO)
                return Ok(resultado.Resultado);

            if (resultado.Erro?.CodigoErro == "E0000")
                return StatusCode(StatusCodes.Status500InternalServerError, resultado.Erro);

            return BadRequest(resultado.Erro);
        }

        /// <summary>
        /// Errors built in this controller always carry code E000A, so they show up as 400 or 413
        /// and never as 500.
        /// </summary>
        private static ErroSistema _Erro(string mensagem)
        {
            return new ErroSistema
            {
                CodigoErro = "E000A",
                Mensagem = mensagem
            };
        }
    }

    /// <summary>
    /// The form model for the upload; each property is bound from a fixed form field name,
    /// independent of the property name.
    /// </summary>
    public record AnexoMultipartInput
    {
        [FromForm(Name = "arquivo")]
        public IFormFile? Arquivo { get; set; }

        [FromForm(Name = "nomeAnexo")]
        public string? NomeAnexo { get; set; }

        /// <summary>
        /// Nullable, so an omitted field binds to null, while a value that is present but not
        /// numeric is recorded as a ModelState error.
        /// </summary>
        [FromForm(Name = "twNumOrdNfs")]
        public int? TwNumOrdNfs { get; set; }
    }
}
