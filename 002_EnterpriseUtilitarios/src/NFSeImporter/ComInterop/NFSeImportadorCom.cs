/*
 * Exposes an NFS-e XML extractor to COM callers: the importer runs the extractor on a file path or
 * on XML text and wraps the resulting note in a COM-facing object. Each wrapper holds a single
 * reference to one domain object and forwards its properties. Some nested objects are handed back
 * as-is, while others get a fresh wrapper on every property read. Collections are copied into new
 * object arrays, because generic collections are not exposed through COM. The wrappers keep no
 * state of their own, so each read reflects the wrapped object at that moment.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Enterprise.Utilitarios.NFSeImporter.Contracts;

namespace Enterprise.Utilitarios.NFSeImporter.ComInterop;

/// <summary>
/// Implementação do importador para COM Interop
/// </summary>
[ClassInterface(ClassInterfaceType.None)]
[Guid("B2C3D4E5-F6A7-5B6C-0D9E-2F3A4B5C6D7F")]
public class NFSeImportadorCom
{
    /// <summary>
    /// One extractor is created with each importer and shared by both extraction methods.
    /// </summary>
    private readonly NFSeXmlExtractor _extractor = new();

    public NotaFiscalServicoImportadaCom ExtrairDeArquivo(string caminhoArquivo)
    {
        // Nothing is caught here, so any exception from reading or parsing the file reaches the
        // COM caller as a failed call.
        var nota = _extractor.ExtractFromFile(caminhoArquivo);
        return new NotaFiscalServicoImportadaCom(nota);
    }

    public NotaFiscalServicoImportadaCom ExtrairDeXml(string xmlContent)
    {
        // This uses the same extractor path as the file-based method, but takes the XML text
        // directly, so no file access is involved.
        var nota = _extractor.Extract(xmlContent);
        return new NotaFiscalServicoImportadaCom(nota);
    }
}

/// <summary>
/// Wrapper COM para NotaFiscalServicoImportada
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class NotaFiscalServicoImportadaCom
{
    private readonly NotaFiscalServicoImportada _nota;

    public NotaFiscalServicoImportadaCom(NotaFiscalServicoImportada nota)
    {
        // The reference is stored, not copied, so later changes to the note are visible through
        // this wrapper.
        _nota = nota;
    }

    // Propriedades simples para fácil acesso
    public string ChaveAcesso => _nota.ChaveAcesso;
    public string VersaoLayout => _nota.VersaoLayout;
    public string DescricaoLocalEmissao => _nota.DescricaoLocalEmissao;
    public string DescricaoLocalPrestacao => _nota.DescricaoLocalPrestacao;
    public string Numero => _nota.Numero;
    public string CodigoLocalIncidencia => _nota.CodigoLocalIncidencia;
    public string DescricaoLocalIncidencia => _nota.DescricaoLocalIncidencia;
    public string DescricaoTributacaoNacional => _nota.DescricaoTributacaoNacional;
    public string DescricaoTributacaoMunicipal => _nota.DescricaoTributacaoMunicipal;
    public string DescricaoNbs => _nota.DescricaoNbs;
    public string VersaoAplicativo => _nota.VersaoAplicativo;
    public string AmbienteGerador => _nota.AmbienteGerador;
    public string TipoEmissao => _nota.TipoEmissao;
    public string StatusCodigo => _nota.StatusCodigo;
    
    // Converter DateTimeOffset para DateTime para COM
    public object? DataProcessamento => _nota.DataProcessamento?.DateTime;

    public string? NumeroDfse => _nota.NumeroDfse;

    // Objetos complexos - expostos como COM-compatible
    public EmitenteNFSe? Emitente => _nota.Emitente;
    public string? OutrasInformacoes => _nota.OutrasInformacoes;
    /// <summary>
    /// This and the other unwrapped complex properties return the domain objects themselves, so COM
    /// clients see those types directly.
    /// </summary>
    public ValoresCalculadosNFSe? ValoresCalculados => _nota.ValoresCalculados;
    public IbsCbsCalculadoNFSe? IbsCbsCalculado => _nota.IbsCbsCalculado;

    // DPS
    public DeclaracaoPrestacaoServicoNFSeCom? Dps => _nota.Dps != null 
        ? new DeclaracaoPrestacaoServicoNFSeCom(_nota.Dps) 
        : null;

    /// <summary>
    /// Each read builds a new array from the message list. A client looping over Mensagens by index
    /// should therefore read the property once and keep the array.
    /// </summary>
    public object[] Mensagens => _nota.Mensagens.Cast<object>().ToArray();

    public string XmlOriginal => _nota.XmlOriginal;
}

/// <summary>
/// Wrapper COM para ServicoNFSe
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class ServicoNFSeCom
{
    private readonly ServicoNFSe _servico;

    public ServicoNFSeCom(ServicoNFSe servico)
    {
        _servico = servico;
    }

    public LocalPrestacaoServicoNFSe? LocalPrestacao => _servico.LocalPrestacao;
    public CodigoServicoNFSe? CodigoServico => _servico.CodigoServico;
    public ComercioExteriorNFSe? ComercioExterior => _servico.ComercioExterior;
    public ObraNFSe? Obra => _servico.Obra;
    public AtividadeEventoNFSe? AtividadeEvento => _servico.AtividadeEvento;
    /// <summary>
    /// A new wrapper is created on every read, so two reads return distinct COM objects over the
    /// same data.
    /// </summary>
    public InformacoesComplementaresServicoNFSeCom? InformacoesComplementares => 
        _servico.InformacoesComplementares != null 
            ? new InformacoesComplementaresServicoNFSeCom(_servico.InformacoesComplementares) 
            : null;
}

/// <summary>
/// Wrapper COM para InformacoesComplementaresServicoNFSe
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class InformacoesComplementaresServicoNFSeCom
{
    private readonly InformacoesComplementaresServicoNFSe _infoCompl;

    public InformacoesComplementaresServicoNFSeCom(InformacoesComplementaresServicoNFSe infoCompl)
    {
        _infoCompl = infoCompl;
    }

    public string IdentificadorDocumentoTecnico => _infoCompl.IdentificadorDocumentoTecnico;
    public string DocumentoReferencia => _infoCompl.DocumentoReferencia;
    public string NumeroPedido => _infoCompl.NumeroPedido;
    /// <summary>
    /// Like the other collection properties, this returns a fresh snapshot array on each access;
    /// items stay boxed as their original types.
    /// </summary>
    public object[] ItensPedido => _infoCompl.ItensPedido.Cast<object>().ToArray();
    public string InformacoesLivres => _infoCompl.InformacoesLivres;
}

/// <summary>
/// Wrapper COM para ValoresServicoNFSe
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class ValoresServicoNFSeCom
{
    private readonly ValoresServicoNFSe _valores;

    public ValoresServicoNFSeCom(ValoresServicoNFSe valores)
    {
        _valores = valores;
    }

    public ValorServicoPrestadoNFSe? ServicoPrestado => _valores.ServicoPrestado;
    public DescontoServicoNFSe? Desconto => _valores.Desconto;
    /// <summary>
    /// Only the deduction part is wrapped, because it carries a collection. The service and
    /// discount values are returned as their own types.
    /// </summary>
    public DeducaoReducaoNFSeCom? DeducaoReducao => _valores.DeducaoReducao != null 
        ? new DeducaoReducaoNFSeCom(_valores.DeducaoReducao) 
        : null;
}

/// <summary>
/// Wrapper COM para DeducaoReducaoNFSe
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class DeducaoReducaoNFSeCom
{
    private readonly DeducaoReducaoNFSe _deducao;

    public DeducaoReducaoNFSeCom(DeducaoReducaoNFSe deducao)
    {
        _deducao = deducao;
    }

    public decimal? PercentualPadrao => _deducao.PercentualPadrao;
    public decimal? ValorPadrao => _deducao.ValorPadrao;

    /// <summary>
    /// The deduction documents are copied into an object array on every read, in the order of the
    /// source list.
    /// </summary>
    public object[] Documentos => _deducao.Documentos.Cast<object>().ToArray();
}

/// <summary>
/// Wrapper COM para IbsCbsDeclaradoNFSe
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class IbsCbsDeclaradoNFSeCom
{
    private readonly IbsCbsDeclaradoNFSe _ibsCbs;

    public IbsCbsDeclaradoNFSeCom(IbsCbsDeclaradoNFSe ibsCbs)
    {
        _ibsCbs = ibsCbs;
    }

    /// <summary>
    /// The IBS/CBS strings are passed through exactly as the wrapped object holds them.
    /// </summary>
    public string FinalidadeNfse => _ibsCbs.FinalidadeNfse;
    public string IndicadorConsumoPessoal => _ibsCbs.IndicadorConsumoPessoal;
    public string CodigoIndicadorOperacao => _ibsCbs.CodigoIndicadorOperacao;
    public string TipoOperacao => _ibsCbs.TipoOperacao;
    public string ChaveNfseReferenciada => _ibsCbs.ChaveNfseReferenciada;
    public string TipoEnteGovernamental => _ibsCbs.TipoEnteGovernamental;
    public string IndicadorDestinatario => _ibsCbs.IndicadorDestinatario;
    public DestinatarioIbsCbsNFSe? Destinatario => _ibsCbs.Destinatario;
    public ImovelNFSe? Imovel => _ibsCbs.Imovel;
    /// <summary>
    /// Reimbursements and linked payments are exposed as fresh object arrays, matching the other
    /// collection properties.
    /// </summary>
    public object[] ReembolsosRepassesRessarcimentos => _ibsCbs.ReembolsosRepassesRessarcimentos.Cast<object>().ToArray();
    public TributoIbsCbsDeclaradoNFSe? Tributo => _ibsCbs.Tributo;
    public object[] PagamentosVinculados => _ibsCbs.PagamentosVinculados.Cast<object>().ToArray();
}
