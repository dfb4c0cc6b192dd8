/*
 * Plain data holder implementing IComponenteNFePropriedadesAdicionais with three settable
 * properties and no validation.
 */
using Enterprise.UseCases.EventoNFe;

namespace Enterprise.Fox.UseCases.EventoNFe
{
    public class ComponenteNFePropriedadesAdicionais : IComponenteNFePropriedadesAdicionais
    {
        public string CodigoFilial { get; set; }

        public string FusoHorarioUTC { get; set; }

        /// <summary>
        /// When never set, this stays zero, while the string properties stay null.
        /// </summary>
        public int CodigoIBGE { get; set; }
    }
}
