/*
 * Carrier data for an NFe under NumeroDeOrdem: Cpf, name, address, municipality, UF, RNTC and
 * vehicle plate.
 */
namespace Enterprise.Models;

public class DadosTransporteNfe
{
    public int NumeroDeOrdem { get; set; }
    public string Cpf { get; set; }
    public string Nome { get; set; }
    public string Endereco { get; set; }
    public string Municipio { get; set; }
    public string Uf { get; set; }
    public string Rntc { get; set; }
    public string Placa { get; set; }
}
