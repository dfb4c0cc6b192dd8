namespace Enterprise.UseCases.EventoNFe;

/// <summary>Branch data an NF-e event needs besides the event itself.</summary>
public interface IComponenteNFePropriedadesAdicionais
{
    string CodigoFilial { get; set; }
    string FusoHorarioUTC { get; set; }
    int CodigoIBGE { get; set; }
}
