namespace Enterprise.Models;

/// <summary>Finalidade da NF-e (finNFe): 5 nota de crédito, 6 nota de débito.</summary>
public enum FinalidadeNFe
{
    NotaCredito = 5,
    NotaDebito = 6
}
