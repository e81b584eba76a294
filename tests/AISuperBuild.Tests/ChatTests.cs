/*
 * Chat tests drive ChatViewModel and the gRPC client of a MiddlewareStub. ChatAsync loads a
 * ConfigService from the stub's client, then wraps that client in a SessionViewModel whose current
 * session carries the chosen id, and builds the ChatViewModel from the client, the sessions and
 * the config. The tests check a streamed answer that cites an attached file, a stop in the middle
 * of an answer, renaming and removing sessions through the client itself, and what happens when a
 * second client is disposed.
 */
using AISuperBuild.Localization;
using AISuperBuild.Models.Session;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.Configuration;
using AISuperBuild.ViewModels;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace AISuperBuild.Tests;

/// <summary>Chat and sessions through the app's client and ChatViewModel against the middleware stand-in.</summary>
[Collection("AppData")]
public class ChatTests
{
    /// <summary>
    /// The SessionViewModel is returned as well, so tests can read the session the chat writes into
    /// and switch CurrentSession to a stored one. The config is loaded before the ChatViewModel is
    /// built from it.
    /// </summary>
    private static async Task<(ChatViewModel, SessionViewModel)> ChatAsync(MiddlewareStub mw, int sessionId)
    {
        var config = new ConfigService(mw.Client);
        await config.LoadConfigAsync();
        var sessions = new SessionViewModel(mw.Client, null!) { CurrentSession = new ChatSession(sessionId, "Chat name") };
        return (new ChatViewModel(mw.Client, sessions, config, null!), sessions);
    }

    /// <summary>
    /// Joins 200 words with spaces: "word0" to "word9" give 5 × 10 = 50 characters, "word10" to
    /// "word99" give 6 × 90 = 540, and "word100" to "word199" give 7 × 100 = 700. Adding 199 spaces
    /// makes 1489 characters in all. The stop test uses this length as the upper bound for the part
    /// of the answer it keeps.
    /// </summary>
    private static string LongPrompt => string.Join(" ", Enumerable.Range(0, 200).Select(i => "word" + i));

    [Fact]
    public async Task AnswerStreamsInAndTheSessionJoinsTheHistory()
    {
        using var mw = new MiddlewareStub("chat-llm");
        // The history starts empty, so the single session found after sending can only come from
        // this send.
        Assert.Empty(await mw.Client.GetChatHistoryAsync());
        var (chat, sessions) = await ChatAsync(mw, 7);
        var notes = Path.Combine(mw.Dir, "notes.txt");
        File.WriteAllText(notes, "The budget review is on Friday");
        chat.AttachFile(notes);
        int updates = 0;
        // Hooks only assistant messages as they are added and counts their property changes. More
        // than three updates shows that the answer arrived in pieces and not in one assignment.
        chat.Messages.CollectionChanged += (_, e) => { if (e.NewItems?[0] is ChatMessageViewModel { Role: "assistant" } a) a.PropertyChanged += (_, _) => updates++; };
        chat.Prompt = "When is the budget review?";
        await chat.SendAsync();

        var answer = chat.Messages[1];
        Assert.True(updates > 3);
        Assert.Equal("chat-llm", answer.ModelName);
        Assert.Contains("The budget review is on Friday", answer.Content);
        Assert.Equal(notes, Assert.Single(answer.References).File);
        Assert.Empty(chat.AttachedFiles);

        // The stored session carries id 7, the id ChatAsync put on the current session.
        var session = Assert.Single(await mw.Client.GetChatHistoryAsync());
        Assert.Equal(7, session.Id);
        Assert.Equal(new[] { "user", "assistant" }, session.Messages.Select(m => m.Role));
        Assert.Equal(answer.Content, session.Messages[1].Content);
        Assert.Equal(notes, Assert.Single(session.Messages[0].AttachedFiles));
        // Assigning a stored session reloads chat.Messages from it, in the order user prompt, then
        // answer.
        sessions.CurrentSession = session;
        Assert.Equal(new[] { "When is the budget review?", answer.Content }, chat.Messages.Select(m => m.Content));
    }

    [Fact]
    public async Task StopEndsTheAnswerAndKeepsItsStart()
    {
        using var mw = new MiddlewareStub();
        var (chat, sessions) = await ChatAsync(mw, 1);
        chat.Prompt = LongPrompt;
        var sending = chat.SendAsync();
        // Polls every 20 ms until the assistant message exists and has some text, and fails after
        // 10 seconds. This makes StopAsync land while the answer is still coming in.
        for (var deadline = DateTime.Now.AddSeconds(10); chat.Messages.Count < 2 || chat.Messages[1].Content == ""; await Task.Delay(20))
            Assert.True(DateTime.Now < deadline);
        await chat.StopAsync();
        await sending;

        Assert.EndsWith(Strings.ChatMessage_ManaulStop, chat.Messages[1].Content);
        Assert.False(chat.IsGenerating);
        var kept = sessions.CurrentSession.Messages[1].Content;
        // The kept answer is partial: it has some text, but fewer than the 1489 characters of the
        // prompt.
        Assert.True(kept.Length > 0 && kept.Length < LongPrompt.Length);
    }

    [Fact]
    public async Task SessionsAreRenamedAndRemoved()
    {
        using var mw = new MiddlewareStub();
        foreach (var id in new[] { 1, 2 })
            await foreach (var _ in mw.Client.CallChatAsync("", "hello " + id, [], id, "", "", default)) { }
        Assert.True((await mw.Client.SetSessionNameAsync(1, "Renamed")).Success);
        // Renaming an id with no session reports Success false; it does not throw.
        Assert.False((await mw.Client.SetSessionNameAsync(9, "Nobody")).Success);
        await mw.Client.RemoveSessionAsync(2);
        var left = Assert.Single(await mw.Client.GetChatHistoryAsync());
        Assert.Equal((1, "Renamed"), (left.Id, left.Name));
    }

    /// <summary>The stand-in ends every running answer when a client disconnects.</summary>
    [Fact]
    public async Task DisposingAClientTellsTheMiddleware()
    {
        using var mw = new MiddlewareStub();
        // A second client pointed at the same URL. Disposing it after the first piece exercises
        // the disconnect path while mw.Client is still streaming.
        var other = new GrpcClientService(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["AppSettings:IntelGrpcUrl"] = mw.Url }).Build());
        int pieces = 0;
        await foreach (var _ in mw.Client.CallChatAsync("", LongPrompt, [], 1, "", "", default))
            if (++pieces == 1) other.Dispose();
        // The loop has to finish on its own once the other client is gone; the range bounds how
        // many pieces arrived before that.
        Assert.InRange(pieces, 1, 100);
    }
}
