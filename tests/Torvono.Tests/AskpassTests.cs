/*
 * Tests askpass in two layers. AskpassResponder answers from stored credentials and falls back to
 * asking the user. The AskpassServer/AskpassClient pair carries a prompt over a named pipe: the
 * server's Register gives environment variables, and the client reads them back in the same
 * process to reach the server's handler.
 */
using Torvono.Models;
using Torvono.Services;
using Xunit;
using Torvono.Services.Askpass;

namespace Torvono.Tests;

public sealed class AskpassResponderTests
{
    [Fact]
    public async Task A_stored_secret_is_answered_once_and_the_user_is_asked_after_it_was_refused()
    {
        var host = new Host { Label = "web", Hostname = "web.example" };
        var creds = new MemoryCredentialStore();
        creds.Set(host.Id, CredentialKind.Password, "old");
        var asked = new List<PromptRequest>();
        // The prompt callback records each request and always replies "new" with Remember set, so
        // the test can see both when it was asked and what got stored.
        var responder = new AskpassResponder(host, creds, r => { asked.Add(r); return Task.FromResult<PromptReply?>(new PromptReply("new", Remember: true)); });

        // The first prompt is answered from the store without calling the callback.
        Assert.Equal("old", await responder.AnswerAsync("ann@web.example's password:"));
        Assert.Empty(asked);
        // The same prompt a second time means the stored secret was refused, so the callback is
        // asked instead of the store being tried again.
        Assert.Equal("new", await responder.AnswerAsync("ann@web.example's password:"));

        Assert.Equal(new PromptRequest("ann@web.example's password:", CredentialKind.Password, true, "web"), Assert.Single(asked));
        // Because the reply asked to be remembered, it replaced "old" in the store.
        Assert.Equal("new", creds.Get(host.Id, CredentialKind.Password));
    }
}

/// <summary>
/// xUnit runs the tests of one collection one at a time, which these need because environment
/// variables are shared by the whole process.
/// </summary>
[Collection(GlobalSeams.Name)]
public sealed class AskpassPipeTests : IDisposable
{
    public void Dispose()
    {
        // Clearing all four variables keeps later tests from seeing this process as a running
        // helper.
        foreach (var name in new[] { "SSH_ASKPASS", "SSH_ASKPASS_REQUIRE", AskpassServer.PipeVariable, AskpassServer.TokenVariable })
            Environment.SetEnvironmentVariable(name, null);
    }

    [Theory]
    [InlineData("s3cret", 0)]
    [InlineData(null, 1)]
    public void The_helper_asks_the_app_over_the_named_pipe(string? answer, int exitCode)
    {
        var prompts = new List<string>();
        var server = new AskpassServer();
        var token = AskpassServer.NewToken();
        // ssh hands these to the helper it runs; the helper is this process here.
        foreach (var (k, v) in server.Register(token, p => { prompts.Add(p); return Task.FromResult(answer); }, "Torvono.exe"))
            Environment.SetEnvironmentVariable(k, v);

        // The answer goes to the process's own stdout for ssh; the exit code tells it was given.
        Assert.True(AskpassClient.IsHelperInvocation);
        // The helper's arguments are joined with a space into the prompt text, as the next
        // assertion shows; a null answer gives exit code 1 instead of 0.
        Assert.Equal(exitCode, AskpassClient.Run(["ann@web.example's", "password:"]));
        Assert.Equal("ann@web.example's password:", Assert.Single(prompts));

        server.Unregister(token);
        // Once the token is unregistered, the server no longer answers it, so the client exits
        // with 1 and the handler is not called a second time.
        Assert.Equal(1, AskpassClient.Run(["again"]));
        Assert.Single(prompts);
    }
}
