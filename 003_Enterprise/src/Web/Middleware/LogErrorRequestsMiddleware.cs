/*
 * Logs failed requests. The response stream is swapped for a memory stream, and the request body
 * is buffered as text before the rest of the pipeline runs. On an exception it logs the request as
 * 500 and rethrows. Otherwise it copies the buffered response to the client and logs status codes
 * 400–599 with both bodies. The original stream is always restored.
 */
namespace Enterprise.Web.Middleware;

/// <summary>
/// Middleware para logar requisições que resultaram em erro
/// </summary>
public static class LogErrorRequestsMiddleware
{
    /// <summary>
    /// Middleware para logar requisições que resultaram em erro
    /// </summary>
    public static IApplicationBuilder UseLogErrorRequestsMiddleware(this IApplicationBuilder builder)
    {
        return builder.Use(async (context, next) =>
        {
            var originalResponseBodyStream = context.Response.Body;

            try
            {
                using var responseBodyMemoryStream = new MemoryStream();
                context.Response.Body = responseBodyMemoryStream;

                context.Request.EnableBuffering();
                // The reader is not disposed, so the request stream stays open; rewinding lets
                // later handlers read the body again.
                var requestBody = await new StreamReader(context.Request.Body).ReadToEndAsync();
                context.Request.Body.Position = 0;

                try
                {
                    await next();
                }
                catch (Exception ex)
                {
                    // Logged as 500 whatever handles the exception later, and the partial buffered
                    // response is not sent.
                    new Logging.Log("ERRO_EM_REQUISICAO").Error($"{context.Request.Method} {context.Request.PathBase}{context.Request.Path} 500 REQUISICAO: {requestBody} EXCECAO: {ex}");
                    throw;
                }

                responseBodyMemoryStream.Position = 0;
                string responseBody = new StreamReader(responseBodyMemoryStream).ReadToEnd();
                responseBodyMemoryStream.Position = 0;

                // The client receives the response before logging, and only when no exception
                // escaped.
                await responseBodyMemoryStream.CopyToAsync(originalResponseBodyStream);

                if (context.Response.StatusCode >= 400 && context.Response.StatusCode <= 599)
                {
                    new Logging.Log("ERRO_EM_REQUISICAO").Error($"{context.Request.Method} {context.Request.PathBase}{context.Request.Path} {context.Response.StatusCode} REQUISICAO: {requestBody} RESPOSTA: {responseBody}");
                }
            }
            finally
            {
                // Restoring the original stream lets upstream components write to the real
                // response after the memory stream is disposed.
                context.Response.Body = originalResponseBodyStream;
            }
        });
    }
}
