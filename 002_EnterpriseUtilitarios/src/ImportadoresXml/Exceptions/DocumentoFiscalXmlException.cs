/*
 * Exception for fiscal XML document failures, with an optional inner exception for the underlying
 * cause.
 */
namespace Enterprise.Utilitarios.ImportadoresXml.Exceptions;

public sealed class DocumentoFiscalXmlException : Exception
{
    public DocumentoFiscalXmlException(string message) : base(message)
    {
    }

    public DocumentoFiscalXmlException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
