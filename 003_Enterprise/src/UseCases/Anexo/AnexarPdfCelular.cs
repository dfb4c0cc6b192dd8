using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.UseCases.Parametro;
using Enterprise.Utils;
using Enterprise.Utils.Parametros;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.RegularExpressions;

namespace Enterprise.UseCases.Anexo;

public class AnexarPdfCelular
{
    private const int EntidadeIndeterminadaOid = 7;
    private const string ColunaDado = "DADO";
    private const string ColunaDadoTexto = "DADOTEXTO";
    public const int TamanhoMaximoBytes = 10 * 1024 * 1024;

    internal const string MensagemNotaFiscalNaoInformada = "Nota fiscal do anexo (twNumOrdNfs) deve ser informada.";
    internal const string MensagemNomeNaoInformado = "Nome do anexo deve ser informado.";
    internal const string MensagemNomeInvalido = "Nome do anexo inválido: use [NumOrd].pdf ou [NumOrd]_[aaaaMMddHHmmss].pdf.";
    internal const string MensagemNomeDeOutraNotaFiscal = "Nome do anexo não corresponde à nota fiscal informada.";
    internal const string MensagemConteudoNaoInformado = "Conteúdo do anexo deve ser informado.";
    internal const string MensagemTamanhoExcedido = "Arquivo do anexo excede o tamanho máximo de 10 MB.";
    internal const string MensagemConteudoNaoPdf = "Arquivo do anexo deve ser um PDF.";

    /// <summary>
    /// The name must be digits, optionally followed by an underscore and exactly 14 digits, then
    /// ".pdf" in lower case; for example "123.pdf" or "123_20240101120000.pdf". "123.PDF" does not
    /// match.
    /// </summary>
    private static readonly Regex _regexNomeAnexo = new Regex(@"^(?<numOrd>\d+)(_\d{14})?\.pdf$", RegexOptions.Compiled);
    private static readonly byte[] _assinaturaPdf = Encoding.ASCII.GetBytes("%PDF-");

    private readonly IParametroRepository parametroRepository;
    private readonly IGeradorOidAnexo geradorOid;

    public AnexarPdfCelular(IParametroRepository? parametroRepository = null, IGeradorOidAnexo? geradorOid = null)
    {
        this.parametroRepository = parametroRepository ?? new ParametroRepository();
        this.geradorOid = geradorOid ?? new GeradorOidAnexo();
    }

    public ResultadoOperacao<AnexarPdfCelularOutput> Executar(
        AnexarPdfCelularInput input,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        try
        {
            input ??= new AnexarPdfCelularInput();
            // When no date is given (DateTime.MinValue), the local server time is used.
            input.Data = input.Data == DateTime.MinValue ? DateTime.Now : input.Data;
            string? nomeAnexo = _ObterNomeSemCaminho(input.NomeAnexo);
            byte[] conteudo = input.ArquivoBytes ?? Array.Empty<byte>();

            string? mensagemValidacao = _ExecutarValidacoes(input, nomeAnexo, conteudo);
            if (mensagemValidacao != null)
            {
                return ResultadoOperacao<AnexarPdfCelularOutput>.ErroValidacao(mensagemValidacao);
            }

            return _ContinuarAposValidacoes(input, nomeAnexo, conteudo, dbContext, transactionContext);
        }
        catch (Exception ex)
        {
            // The rollback also runs when the exception happened before BeginTransaction, for
            // example while the setting was being read.
            if (transactionContext != null)
            {
                transactionContext.Rollback();
            }
            return ObterResultadoOperacaoParaExcecao<AnexarPdfCelularOutput>.Obter(ex);
        }
    }

    private static string? _ExecutarValidacoes(AnexarPdfCelularInput input, string? nomeAnexo, byte[] conteudo)
    {
        if (!input.TwNumOrdNfs.HasValue || input.TwNumOrdNfs.Value <= 0)
        {
            return MensagemNotaFiscalNaoInformada;
        }

        if (string.IsNullOrWhiteSpace(nomeAnexo))
        {
            return MensagemNomeNaoInformado;
        }

        var regraNomeAnexo = _regexNomeAnexo.Match(nomeAnexo);
        if (!regraNomeAnexo.Success)
        {
            return MensagemNomeInvalido;
        }

        // A digit run that is too long for int fails TryParse and is reported as a name from
        // another invoice. Leading zeros still parse, so "0123.pdf" matches invoice 123.
        if (!int.TryParse(regraNomeAnexo.Groups["numOrd"].Value, out int numOrdNomeArquivo)
            || numOrdNomeArquivo != input.TwNumOrdNfs.Value)
        {
            return MensagemNomeDeOutraNotaFiscal;
        }

        if (conteudo.Length == 0)
        {
            return MensagemConteudoNaoInformado;
        }

        if (conteudo.Length > TamanhoMaximoBytes)
        {
            return MensagemTamanhoExcedido;
        }

        // Only the first five bytes are checked against "%PDF-". The rest of the file is not
        // checked.
        if (conteudo.Length < _assinaturaPdf.Length
            || !conteudo.AsSpan(0, _assinaturaPdf.Length).SequenceEqual(_assinaturaPdf))
        {
            return MensagemConteudoNaoPdf;
        }

        return null;
    }

    private ResultadoOperacao<AnexarPdfCelularOutput> _ContinuarAposValidacoes(
        AnexarPdfCelularInput input,
        string? nomeAnexo,
        byte[] conteudo,
        EnterpriseDBContext dbContext,
        ITransactionContext transactionContext)
    {
        var parametroFormatoItemExterno = parametroRepository.ObterParametro(new ObterParametroInput()
        {
            NomeInterno = NucleoComum.Geral.FORMATO_ITEM_EXTERNO_TEXTO,
            OidItem = Oid.Categoria.GERAL
        }, dbContext);
        if (parametroFormatoItemExterno.Status != StatusOperacao.SUCESSO)
        {
            return ResultadoOperacao<AnexarPdfCelularOutput>.Falha(parametroFormatoItemExterno.Erro);
        }

        string formatoItemExternoTexto = _NormalizarFormato(parametroFormatoItemExterno.Resultado?.Valor);
        // Only the normalized value "S" selects text storage. Any other value, including an empty
        // setting (which is read as "N"), stores the content as binary.
        bool gravarNoBinario = formatoItemExternoTexto != "S";
        int numOrdNotaFiscal = input.TwNumOrdNfs!.Value;

        // The lookup for an earlier upload runs inside the transaction, so every return after this
        // point has to commit or roll back.
        transactionContext.BeginTransaction(dbContext);

        // A file that was already stored for this invoice under the same name is returned as it
        // is, without writing again. The size in the result is the size of the new upload, not of
        // the stored copy.
        AnexarPdfCelularOutput? reenvio = _ObterAnexoExistente(nomeAnexo!, numOrdNotaFiscal, conteudo.Length, dbContext);
        if (reenvio != null)
        {
            transactionContext.Commit();
            return ResultadoOperacao<AnexarPdfCelularOutput>.Sucesso(reenvio);
        }

        var resultadoAnexarDocumento = new Enterprise.UseCases.Anexo.AnexarDocumento(geradorOid).Executar(
            new AnexarDocumentoInput()
            {
                NomeAnexo = nomeAnexo!,
                Conteudo = conteudo,
                GravarEmDadoBinario = gravarNoBinario,
                EntidadeOid = EntidadeIndeterminadaOid,
                TWNUMORDNFS = numOrdNotaFiscal,
                Data = input.Data,
                UsuarioOid = input.UsuarioOid
            },
            dbContext, transactionContext);

        if (resultadoAnexarDocumento.Status != StatusOperacao.SUCESSO)
        {
            transactionContext.Rollback();
            return ResultadoOperacao<AnexarPdfCelularOutput>.Falha(resultadoAnexarDocumento.Erro);
        }

        transactionContext.Commit();

        return ResultadoOperacao<AnexarPdfCelularOutput>.Sucesso(new AnexarPdfCelularOutput()
        {
            Sucesso = true,
            AnexoOid = resultadoAnexarDocumento.Resultado!.OidAnexo,
            ItemExternoOid = resultadoAnexarDocumento.Resultado.OidItemExterno,
            TwNumOrdNfs = numOrdNotaFiscal,
            EntidadeOid = EntidadeIndeterminadaOid,
            NomeAnexo = nomeAnexo,
            FormatoItemExternoTexto = formatoItemExternoTexto,
            ColunaGravada = gravarNoBinario ? ColunaDado : ColunaDadoTexto,
            TamanhoBytes = conteudo.Length
        });
    }

    private static string? _ObterNomeSemCaminho(string? nomeAnexo)
    {
        if (string.IsNullOrWhiteSpace(nomeAnexo))
        {
            return null;
        }

        // Backslashes are turned into '/' so that Windows-style paths are also reduced to the bare
        // file name on any platform. For example, "C:\x\123.pdf" becomes "123.pdf".
        return Path.GetFileName(nomeAnexo.Trim().Replace('\\', '/'));
    }

    private static string _NormalizarFormato(string? formato)
    {
        formato = formato?.Trim().ToUpperInvariant();
        // An empty setting counts as "N", which means binary storage.
        return string.IsNullOrWhiteSpace(formato) ? "N" : formato;
    }

    private static AnexarPdfCelularOutput? _ObterAnexoExistente(
        string nomeAnexo,
        int numOrdNotaFiscal,
        int tamanhoBytes,
        EnterpriseDBContext dbContext)
    {
        // When more than one attachment matches, the one with the lowest Oid is taken, so the
        // reply stays the same across repeated uploads.
        var anexoExistente = (from anexo in dbContext.Anexos.AsNoTracking()
                            join itemExterno in dbContext.ItensExternos.AsNoTracking()
                                on anexo.ItemOid equals itemExterno.Oid
                            where itemExterno.Codigo == nomeAnexo
                                && anexo.TwNumOrdNfs == numOrdNotaFiscal
                            orderby anexo.Oid
                            select new
                            {
                                AnexoOid = anexo.Oid,
                                ItemExternoOid = itemExterno.Oid,
                                TwNumOrdNfs = anexo.TwNumOrdNfs,
                                EntidadeOid = anexo.EntidadeOid,
                                Codigo = itemExterno.Codigo,
                                GravadoEmTexto = itemExterno.DadoTexto != null
                            })
            .FirstOrDefault();

        if (anexoExistente == null)
        {
            return null;
        }

        return new AnexarPdfCelularOutput()
        {
            Sucesso = true,
            AnexoOid = anexoExistente.AnexoOid,
            ItemExternoOid = anexoExistente.ItemExternoOid,
            TwNumOrdNfs = anexoExistente.TwNumOrdNfs,
            EntidadeOid = anexoExistente.EntidadeOid,
            NomeAnexo = anexoExistente.Codigo?.Trim(),
            FormatoItemExternoTexto = anexoExistente.GravadoEmTexto ? "S" : "N",
            ColunaGravada = anexoExistente.GravadoEmTexto ? ColunaDadoTexto : ColunaDado,
            TamanhoBytes = tamanhoBytes
        };
    }
}

public record AnexarPdfCelularInput
{
    public string? NomeAnexo { get; set; }
    public byte[]? ArquivoBytes { get; set; }
    public int? TwNumOrdNfs { get; set; }
    public DateTime Data { get; set; }
    public int UsuarioOid { get; set; }
}

public record AnexarPdfCelularOutput
{
    public bool Sucesso { get; set; }
    public int AnexoOid { get; set; }
    public int ItemExternoOid { get; set; }
    public int? TwNumOrdNfs { get; set; }
    public int EntidadeOid { get; set; }
    public string? NomeAnexo { get; set; }
    public string FormatoItemExternoTexto { get; set; } = null!;
    public string ColunaGravada { get; set; } = null!;
    public int TamanhoBytes { get; set; }
}
