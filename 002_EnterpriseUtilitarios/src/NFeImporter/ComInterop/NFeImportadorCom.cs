/*
 * Exposes the note extractor to COM clients. NFeImportadorCom takes a file path or XML text,
 * passes it to the one extractor instance it owns, and wraps the resulting NotaFiscalImportada in
 * a NotaFiscalImportadaCom. The wrapper classes keep a reference to their contract object and
 * reshape some values on every property read: lists become fresh object arrays, DateTimeOffset
 * values become DateTime, and int? becomes a boxed object. Transporte and Protocolo get their own
 * wrappers, while the other nested contract objects are handed out as they are.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Enterprise.Utilitarios.NFeImporter.Contracts;

namespace Enterprise.Utilitarios.NFeImporter.ComInterop;

/// <summary>
/// ComVisible makes the class visible to COM, and ClassInterfaceType.None stops the runtime from
/// generating a class interface for it; the three wrapper classes below use the same pair of
/// attributes.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class NFeImportadorCom
{
    /// <summary>
    /// Created with the importer and reused by both extraction methods for the importer's whole
    /// lifetime, so repeated calls all go through this single instance.
    /// </summary>
    private readonly NFeXmlExtractor _extractor = new();

    public NotaFiscalImportadaCom ExtrairDeArquivo(string caminhoArquivo)
    {
        // Nothing here catches errors from the extractor, so any exception it throws reaches the
        // caller instead of a wrapper being returned.
        var nota = _extractor.ExtractFromFile(caminhoArquivo);
        return new NotaFiscalImportadaCom(nota);
    }

    public NotaFiscalImportadaCom ExtrairDeXml(string xmlContent)
    {
        var nota = _extractor.Extract(xmlContent);
        return new NotaFiscalImportadaCom(nota);
    }
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class NotaFiscalImportadaCom
{
    private readonly NotaFiscalImportada _nota;

    /// <summary>
    /// Keeps the reference without copying it; every property below reads through it at call time.
    /// </summary>
    public NotaFiscalImportadaCom(NotaFiscalImportada nota)
    {
        _nota = nota;
    }

    public string ChaveAcesso => _nota.ChaveAcesso;
    public string? VersaoLayout => _nota.VersaoLayout;
    /// <summary>
    /// The int? is boxed into object?: a present code arrives as a boxed int and a missing one as
    /// null.
    /// </summary>
    public object? CodigoUf => _nota.CodigoUf;
    public string? NaturezaOperacao => _nota.NaturezaOperacao;
    public string? Modelo => _nota.Modelo;
    public string? Serie => _nota.Serie;
    public string? Numero => _nota.Numero;
    /// <summary>
    /// Only the DateTime part of the DateTimeOffset is exposed, so the offset is lost; a value of
    /// 10:00 at -03:00 comes out as 10:00 with no zone attached. A missing date gives null.
    /// </summary>
    public object? DataEmissao => _nota.DataEmissao?.DateTime;
    public object? DataSaidaEntrada => _nota.DataSaidaEntrada?.DateTime;
    public string? TipoOperacao => _nota.TipoOperacao;
    public string? CodigoMunicipioFatoGerador => _nota.CodigoMunicipioFatoGerador;
    public string? TipoAmbiente => _nota.TipoAmbiente;
    public string? FinalidadeEmissao => _nota.FinalidadeEmissao;
    public string? TipoNotaDebito => _nota.TipoNotaDebito;
    public string? TipoNotaCredito => _nota.TipoNotaCredito;
    public string? CodigoMunicipioFatoGeradorIbs => _nota.CodigoMunicipioFatoGeradorIbs;
    public string? IndicadorConsumidorFinal => _nota.IndicadorConsumidorFinal;
    public string? IndicadorPresenca => _nota.IndicadorPresenca;
    /// <summary>
    /// Each read builds a new object[] from the list. The elements are the contract objects
    /// themselves, not wrappers, and an empty list yields a zero-length array.
    /// </summary>
    public object[] DocumentosReferenciados => _nota.DocumentosReferenciados.Cast<object>().ToArray();
    public CompraGovernamentalNFe? CompraGovernamental => _nota.CompraGovernamental;
    public CompraNFe? Compra => _nota.Compra;
    public EmitenteNFe? Emitente => _nota.Emitente;
    public DestinatarioNFe? Destinatario => _nota.Destinatario;
    public object[] Itens => _nota.Itens.Cast<object>().ToArray();
    public TotaisNFe? Totais => _nota.Totais;
    /// <summary>
    /// Unlike Emitente or Totais, this is wrapped so that its Volumes list also reaches the caller
    /// as an array; every read creates a new wrapper, and a null Transporte stays null.
    /// </summary>
    public TransporteNFeCom? Transporte =>
        _nota.Transporte is null ? null : new TransporteNFeCom(_nota.Transporte);
    public object[] Duplicatas => _nota.Duplicatas.Cast<object>().ToArray();
    public object[] Pagamentos => _nota.Pagamentos.Cast<object>().ToArray();
    public string? InformacoesComplementares => _nota.InformacoesComplementares;
    public string? InformacoesFisco => _nota.InformacoesFisco;
    /// <summary>
    /// Wrapped so that DataRecebimento reaches the caller as a DateTime; a missing protocol gives
    /// null.
    /// </summary>
    public ProtocoloAutorizacaoNFeCom? Protocolo =>
        _nota.Protocolo is null ? null : new ProtocoloAutorizacaoNFeCom(_nota.Protocolo);
    public string? XmlOriginal => _nota.XmlOriginal;
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class TransporteNFeCom
{
    private readonly TransporteNFe _transporte;

    public TransporteNFeCom(TransporteNFe transporte)
    {
        _transporte = transporte;
    }

    public string? ModalidadeFrete => _transporte.ModalidadeFrete;
    public string? TransportadoraCnpj => _transporte.TransportadoraCnpj;
    public string? TransportadoraCpf => _transporte.TransportadoraCpf;
    public string? TransportadoraNome => _transporte.TransportadoraNome;
    public string? TransportadoraInscricaoEstadual => _transporte.TransportadoraInscricaoEstadual;
    public string? TransportadoraEndereco => _transporte.TransportadoraEndereco;
    public string? TransportadoraMunicipio => _transporte.TransportadoraMunicipio;
    public string? TransportadoraUf => _transporte.TransportadoraUf;
    public string? PlacaVeiculo => _transporte.PlacaVeiculo;
    public string? UfVeiculo => _transporte.UfVeiculo;
    /// <summary>
    /// Same conversion as the note's lists: a new array on each read that holds the volume contract
    /// objects unchanged.
    /// </summary>
    public object[] Volumes => _transporte.Volumes.Cast<object>().ToArray();
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class ProtocoloAutorizacaoNFeCom
{
    private readonly ProtocoloAutorizacaoNFe _protocolo;

    public ProtocoloAutorizacaoNFeCom(ProtocoloAutorizacaoNFe protocolo)
    {
        _protocolo = protocolo;
    }

    public string? Ambiente => _protocolo.Ambiente;
    public string? ChaveAcesso => _protocolo.ChaveAcesso;
    /// <summary>
    /// Same conversion as DataEmissao: the offset is dropped, and a missing value gives null.
    /// </summary>
    public object? DataRecebimento => _protocolo.DataRecebimento?.DateTime;
    public string? NumeroProtocolo => _protocolo.NumeroProtocolo;
    public string? StatusCodigo => _protocolo.StatusCodigo;
    public string? StatusMotivo => _protocolo.StatusMotivo;
}
