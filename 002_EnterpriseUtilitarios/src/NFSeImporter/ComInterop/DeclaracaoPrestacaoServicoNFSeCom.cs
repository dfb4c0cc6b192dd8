/*
 * Wraps one DeclaracaoPrestacaoServicoNFSe for COM clients under the ProgId below, passing most
 * values straight through. It turns the two date types into DateTime boxed as object, so a missing
 * date reaches the client as null. It re-wraps Servico, Valores and IbsCbs in their own COM
 * classes. The wrapped declaration must not be null, since every getter dereferences it.
 */
using System;
using System.Runtime.InteropServices;
using Enterprise.Utilitarios.NFSeImporter.Contracts;

namespace Enterprise.Utilitarios.NFSeImporter.ComInterop;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
[ProgId("Enterprise.Utilitarios.NFSeImporter.DeclaracaoPrestacaoServicoNFSeCom")]
public class DeclaracaoPrestacaoServicoNFSeCom
{
    private readonly DeclaracaoPrestacaoServicoNFSe _dps;

    public DeclaracaoPrestacaoServicoNFSeCom(DeclaracaoPrestacaoServicoNFSe dps)
    {
        _dps = dps;
    }

    public string? Identificador => _dps.Identificador;
    public string? VersaoLayout => _dps.VersaoLayout;
    public string? TipoAmbiente => _dps.TipoAmbiente;
    /// <summary>
    /// .DateTime keeps the wall-clock date and time of the DateTimeOffset and drops its offset, so
    /// two instants stored with different offsets can come out as the same DateTime.
    /// </summary>
    public object? DataEmissao => _dps.DataEmissao?.DateTime;
    public string? VersaoAplicativo => _dps.VersaoAplicativo;
    public string? Serie => _dps.Serie;
    public string? Numero => _dps.Numero;
    /// <summary>
    /// A day-only DateOnly becomes a DateTime at 00:00 of that day, because TimeOnly.MinValue is
    /// midnight.
    /// </summary>
    public object? DataCompetencia => _dps.DataCompetencia?.ToDateTime(TimeOnly.MinValue);
    public string? TipoEmitente => _dps.TipoEmitente;
    public string? CodigoLocalEmissao => _dps.CodigoLocalEmissao;
    public SubstituicaoNFSe? Substituicao => _dps.Substituicao;
    public PrestadorNFSe? Prestador => _dps.Prestador;
    public TomadorNFSe? Tomador => _dps.Tomador;
    public IntermediarioNFSe? Intermediario => _dps.Intermediario;
    /// <summary>
    /// A new wrapper is built on each read, so two reads of this property return different objects
    /// over the same ServicoNFSe.
    /// </summary>
    public ServicoNFSeCom? Servico => _dps.Servico != null ? new ServicoNFSeCom(_dps.Servico) : null;
    public ValoresServicoNFSeCom? Valores => _dps.Valores != null ? new ValoresServicoNFSeCom(_dps.Valores) : null;
    public TributacaoNFSe? Tributacao => _dps.Tributacao;
    public IbsCbsDeclaradoNFSeCom? IbsCbs => _dps.IbsCbs != null ? new IbsCbsDeclaradoNFSeCom(_dps.IbsCbs) : null;
}
