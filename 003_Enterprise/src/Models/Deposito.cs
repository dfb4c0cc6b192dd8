/*
 * Deposit record identified by CodigoDeposito: name, address, phone and telex, CPF or CNPJ, state
 * registration, the current note number, an optional person Oid, and whether minimum sample
 * quantities are accepted.
 */
namespace Enterprise.Models;

public class Deposito
{
    public string CodigoDeposito { get; set; }
    public string Nome { get; set; }
    public string Endereco { get; set; }
    public string Bairro { get; set; }
    public string Cidade { get; set; }
    public string Estado { get; set; }
    public string CEP { get; set; }
    public string CaixaPostal { get; set; }
    public string Telefone { get; set; }
    public string Telex { get; set; }
    public string CpfCnpj { get; set; }
    public string InscricaoEstadual { get; set; }
    public int? NumeroNotaFiscalAtual { get; set; }
    public int? OidPessoa { get; set; }
    public bool AceitaQuantidadeMinimaAmostra { get; set; }
}
