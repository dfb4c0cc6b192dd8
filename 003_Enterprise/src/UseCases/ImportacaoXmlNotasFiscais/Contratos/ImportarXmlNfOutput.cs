/*
 * Result records for an XML import: a success flag, access key, generated order number, occurrence
 * list and pending-resolution flag, with each occurrence given as type, description and details
 * strings.
 */
using System.Collections.Generic;
using Enterprise.Models;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos
{
    public record ImportarXmlNfOutput
    {
        public bool ImportacaoComSucesso { get; set; }

        public string ChaveAcesso { get; set; }

        public int NumeroDeOrdemGerado { get; set; }

        /// <summary>
        /// No initialiser is set, so this stays null until a caller assigns a list.
        /// </summary>
        public List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }

        public bool AguardandoResolverPendencias { get; set; }
    }

    public record OcorrenciaImportacaoXmlNfOutput
    {
        public string TipoOcorrencia { get; set; }

        public string Descricao { get; set; }

        public string Detalhes { get; set; }
    }
}
