/*
 * Header data for an NFe under NumeroDeOrdem: recipient name, number, street, district, CEP, UF,
 * municipality and its optional code, complement, phone and e-mail. It also has two CNPJ fields
 * and two CEP fields, the DANFE logo as raw bytes, the note type, the monophasic retained ICMS
 * base and value, a presence indicator and the CRT.
 */
namespace Enterprise.Models;

public class DadosNotaNfe
{
    public int? CodigoMunicipioDestinatario { get; set; }
    public string CNPJ { get; set; }
    public string Cnpjd { get; set; }
    public string NomeDestinatario { get; set; }
    public int NumeroDeOrdem { get; set; }
    public string NumeroDestinatario { get; set; }
    public string LogradouroDestinatario { get; set; }
    public string BairroDestinatario { get; set; }
    public string CEP { get; set; }
    public string CepDestinatario { get; set; }
    public string UFDestinatario { get; set; }
    public string MunicipioDestinatario { get; set; }
    public string ComplementoDestinatraio { get; set; }
    public string Telefone { get; set; }
    public string Email { get; set; }
    public byte[] LogoDanfe { get; set; }
    public int? TipoNota { get; set; }
    public decimal? QuantidadeBCMonoRet { get; set; }
    public decimal? ValorICMSMonoRET { get; set; }
    public int? IndicadorDePresenca { get; set; }
    public string CRT { get; set; }
}
