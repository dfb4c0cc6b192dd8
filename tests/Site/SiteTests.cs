/*
 * Starts the site script in a process group of its own and waits until Default.aspx answers with
 * anything but 502. It then checks that three pages render their markers and that an unknown page
 * returns 404. The whole group is always terminated at the end, even after a failed assertion.
 */
using System.Diagnostics;
using System.Net;
using Xunit;

namespace Enterprise.Tests.Site;

/// <summary>The WebForms site as scripts/site serves it (Mono's FastCGI server behind nginx).</summary>
public class SiteTests
{
    [Fact]
    public async Task PaginasAbremPorSeusMasters()
    {
        // Walks up from the test output folder to the folder holding Enterprise.sln, so the script
        // runs from the repository root.
        var raiz = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(raiz, "Enterprise.sln"))) raiz = Path.GetDirectoryName(raiz)!;
        // setsid starts bash in a new process group whose id equals its pid, which the kill in
        // finally depends on.
        var inicio = new ProcessStartInfo("setsid", "bash scripts/site") { WorkingDirectory = raiz };
        inicio.Environment["SITE_PORTA"] = "5180";
        using var site = Process.Start(inicio)!;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5180/"), Timeout = TimeSpan.FromSeconds(60) };
            // Polls once a second for up to three minutes; a 502 or a refused connection means the
            // backend is not ready, so only another status ends the wait.
            for (var prazo = DateTime.Now.AddMinutes(3); ; await Task.Delay(1000))
            {
                Assert.False(site.HasExited, "scripts/site stopped");
                try { if ((await http.GetAsync("Default.aspx")).StatusCode != HttpStatusCode.BadGateway) break; }
                catch (HttpRequestException) { }
                Assert.True(DateTime.Now < prazo, "the site did not answer");
            }
            foreach (var (pagina, marca) in new[] {
                ("Default.aspx", "<h1>Home</h1>"),
                ("Articles/Enterprise_Car_Sales.aspx", "<h1>Enterprise Car Sales</h1>"),
                ("Recruitment/recruit.aspx", "<h1>Recruit</h1>"),
                ("Recruitment/recruit.aspx", "form1") })
            {
                var resposta = await http.GetAsync(pagina);
                Assert.Equal(HttpStatusCode.OK, resposta.StatusCode);
                Assert.Contains(marca, await resposta.Content.ReadAsStringAsync());
            }
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("Nada.aspx")).StatusCode);
        }
        finally
        {
            // The negative id signals the whole group, so the servers the script started stop too.
            Process.Start("kill", $"-TERM -- -{site.Id}")!.WaitForExit();
            site.WaitForExit(30000);
        }
    }
}
