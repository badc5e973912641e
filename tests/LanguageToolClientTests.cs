/*
 * Tests LanguageToolClient against HttpListener replies that each serve a single request. A bad
 * reply must give null and set IsBackingOff and LastError. Cancellation must throw and leave the
 * back-off off.
 */
using System.Net;
using System.Text;
using Belsavel.Core;
using Xunit;

namespace Belsavel.Tests;

public class LanguageToolClientTests
{
    [Theory]
    [InlineData("http://", 200, "<html>busy</html>", "the grammar server's reply was unreadable")]
    [InlineData("http://", 500, "{}", "the grammar server answered 500")]
    [InlineData("http://", 429, "slow down", "too many requests to the grammar server")]
    [InlineData("", 200, "{}", "can't reach the grammar server")]
    public async Task A_bad_answer_returns_null_and_pauses_grammar(string scheme, int status, string body, string reason)
    {
        var port = TestEnvironment.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Serves exactly one request with the chosen status and body, then closes.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
        var client = new LanguageToolClient();

        // Without a scheme the address is rejected before sending, so the listener is never hit
        // and is not awaited.
        var issues = await client.CheckAsync("Some text.", Options($"{scheme}localhost:{port}"), CancellationToken.None);
        // Without a scheme no request is made.
        if (scheme != "") await serve;

        Assert.Null(issues);
        Assert.True(client.IsBackingOff);
        Assert.Equal(reason, client.LastError);
    }

    [Fact]
    public async Task Cancellation_propagates_and_is_not_a_failure()
    {
        var client = new LanguageToolClient();

        // The token is cancelled before the call, so nothing is sent, and the cancellation must
        // not count as a server failure.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.CheckAsync(
            "Some text.", Options($"http://localhost:{TestEnvironment.FreePort()}"), new CancellationToken(canceled: true)));
        Assert.False(client.IsBackingOff);
    }

    private static LanguageToolOptions Options(string url) => new(url, "en-US", false, [], null, null);
}
