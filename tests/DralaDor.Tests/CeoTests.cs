using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using DralaDor.Api.Ceo;

namespace DralaDor.Tests;

public class CeoTests
{
    static readonly string Hex = new('a', 32);

    static (CeoClient Client, FakeHandler Handler) Client(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var h = new FakeHandler(answer);
        // The cn base ends in a slash and the gl base does not. Both must still resolve to
        // /ceo/..., as the gl request below checks.
        return (new CeoClient(new HttpClient(h), CeoServer.Cn, "http://cn.test/ceo/", "http://gl.test/ceo"), h);
    }

    [Fact]
    public async Task Admin_sends_and_polls_messages_and_anyone_submits_and_reads_a_song_request()
    {
        string? auth = null, body = null;
        var (c, h) = Client(r =>
        {
            auth = r.Headers.Authorization?.ToString();
            body = r.Content?.ReadAsStringAsync().Result;
            return r.RequestUri!.AbsolutePath switch
            {
                "/ceo/whoami" => auth == "Bearer tok" ? FakeHandler.Json("""{"role":"admin"}""") : new HttpResponseMessage(HttpStatusCode.Unauthorized),
                "/ceo/message" => FakeHandler.Json("""{"id":"m1"}"""),
                "/ceo/messages" => FakeHandler.Json("""{"ok":true,"now":50,"messages":[{"id":"m1","type":"reply","text":{"content":"收到"},"createAt":40}]}"""),
                "/ceo/song-request" => FakeHandler.Json($$"""{"id":"cn-{{Hex}}"}"""),
                _ => FakeHandler.Json($$"""{"id":"gl-{{Hex}}","status":"done","songUrl":"https://s","updatedAt":9}"""),
            };
        });

        // The token is trimmed before sending, so " tok " passes.
        Assert.True(await c.ValidateTokenAsync(" tok "));
        Assert.False(await c.ValidateTokenAsync("other"));
        Assert.False(await c.ValidateTokenAsync(""));
        Assert.Equal("m1", await c.SendMessageAsync("tok", "  你好  "));
        // The text is trimmed and client "windows" is added to the body.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"text":"你好","client":"windows"}"""), JsonNode.Parse(body!)));
        var msgs = await c.GetMessagesAsync("tok", -5);
        // A negative since is sent as 0.
        Assert.EndsWith("/messages?since=0", h.Urls[^1]);
        var m = Assert.Single(msgs.Messages);
        Assert.True(m.IsReply);
        Assert.Equal(("收到", 50L), (m.Content, msgs.Now));

        // The blank contact is left out of the body. The reply carries only an id, so the client
        // supplies status "received", its text and a CreateAt.
        var sub = await c.SubmitSongRequestAsync(" 一首歌 ", " ");
        Assert.Equal(("received", "已收到"), (sub.Status, sub.StatusText));
        Assert.NotNull(sub.CreateAt);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"prompt":"一首歌","client":"windows"}"""), JsonNode.Parse(body!)));

        var got = await c.GetSongRequestAsync("gl-" + Hex);       // 按编号前缀发往海外线
        Assert.StartsWith("http://gl.test/ceo/song-request/gl-", h.Urls[^1]);
        Assert.Equal(("done", "https://s", 9L), (got.Status, got.SongUrl, got.UpdatedAt));
        Assert.True(CeoClient.IsFinal(got.Status));
    }

    [Fact]
    public async Task Input_is_checked_before_sending_and_statuses_map_to_kinds()
    {
        var (c, h) = Client(_ => FakeHandler.Json("{}"));
        async Task<CeoErrorKind> Kind(Func<Task> f) => (await Assert.ThrowsAsync<CeoApiException>(f)).Kind;

        // These checks fail before sending. Only the call that gets "{}" without an id reaches the
        // handler, hence the single URL.
        Assert.Equal(CeoErrorKind.Unauthorized, await Kind(() => c.SendMessageAsync(" ", "x")));
        Assert.Equal(CeoErrorKind.BadRequest, await Kind(() => c.SendMessageAsync("t", " ")));
        Assert.Equal(CeoErrorKind.TooLong, await Kind(() => c.SendMessageAsync("t", new string('字', 2001))));
        Assert.Equal(CeoErrorKind.BadRequest, await Kind(() => c.SubmitSongRequestAsync("", null)));
        // A contact longer than 100 characters is rejected.
        Assert.Equal(CeoErrorKind.BadRequest, await Kind(() => c.SubmitSongRequestAsync("歌", new string('x', 101))));
        Assert.Equal(CeoErrorKind.BadRequest, await Kind(() => c.GetSongRequestAsync("xx-" + Hex)));
        Assert.Equal(CeoErrorKind.Unknown, await Kind(() => c.SubmitSongRequestAsync("歌", null)));   // 没有编号
        Assert.Equal(2000, CeoClient.Length(string.Concat(Enumerable.Repeat("😀", 2000))));
        Assert.Single(h.Urls);

        // Each HTTP status maps to its own kind, and any status not listed becomes Unknown.
        foreach (var (code, kind) in new[] { (401, CeoErrorKind.Unauthorized), (400, CeoErrorKind.BadRequest), (404, CeoErrorKind.NotFound),
                     (413, CeoErrorKind.TooLong), (429, CeoErrorKind.RateLimited), (503, CeoErrorKind.NotConfigured),
                     (502, CeoErrorKind.RelayFailed), (500, CeoErrorKind.Unknown) })
        {
            var (e, _) = Client(_ => new HttpResponseMessage((HttpStatusCode)code));
            var ex = await Assert.ThrowsAsync<CeoApiException>(() => e.GetSongRequestAsync(Hex));
            Assert.Equal((kind, (int?)code), (ex.Kind, ex.StatusCode));
        }
        var (bad, _) = Client(_ => FakeHandler.Json("not json"));
        // A body that is not JSON becomes Unknown, not an exception of another type.
        Assert.Equal(CeoErrorKind.Unknown, await Kind(() => bad.GetSongRequestAsync(Hex)));
    }

    [Fact]
    public async Task Only_network_failures_of_failover_requests_move_to_the_other_server()
    {
        // A network failure on cn sends the message to gl. LastServer records gl, while the
        // configured Server stays cn.
        var (c, h) = Client(r => r.RequestUri!.Host == "cn.test" ? throw new HttpRequestException("down") : FakeHandler.Json("""{"id":"m2","ok":true}"""));
        Assert.Equal("m2", await c.SendMessageAsync("t", "hi"));
        Assert.Equal(CeoServer.Gl, c.LastServer);
        Assert.Equal(CeoServer.Cn, c.Server);
        // Polling messages does not fail over, so the same network failure surfaces as Network.
        var ex = await Assert.ThrowsAsync<CeoApiException>(() => c.GetMessagesAsync("t", 0));
        Assert.Equal(CeoErrorKind.Network, ex.Kind);

        // An HTTP 500 is an answer, not a network failure, so there is one request and no
        // failover.
        var (s, sh) = Client(r => new HttpResponseMessage(HttpStatusCode.InternalServerError));
        await Assert.ThrowsAsync<CeoApiException>(() => s.SendMessageAsync("t", "hi"));
        Assert.Single(sh.Urls);
    }

    [Fact]
    public void Servers_are_chosen_by_setting_hint_or_region_and_ids_carry_theirs()
    {
        Assert.Equal(CeoServer.Cn, CeoServers.ServerOfId("cn-" + Hex));
        Assert.Equal(CeoServer.Gl, CeoServers.ServerOfId("gl-" + Hex));
        // An id without a prefix counts as cn. Uppercase hex and unknown prefixes give null.
        Assert.Equal(CeoServer.Cn, CeoServers.ServerOfId(Hex));
        Assert.Null(CeoServers.ServerOfId("xx-" + Hex));
        Assert.Null(CeoServers.ServerOfId(Hex.ToUpperInvariant()));
        Assert.Null(CeoServers.ServerOfId(null));

        // A valid setting wins and is read trimmed and case-insensitively. A junk setting falls
        // through to the hint, where "gl" anywhere in the hint means gl. With neither, region CN
        // gives cn and any other region gives gl.
        Assert.Equal(CeoServer.Cn, CeoServers.ChooseDefault(" CN ", "gl", "US"));
        Assert.Equal(CeoServer.Gl, CeoServers.ChooseDefault("junk", "gl", "CN"));
        Assert.Equal(CeoServer.Gl, CeoServers.ChooseDefault(null, "https://dl.gl-line.example/x", "CN"));
        Assert.Equal(CeoServer.Cn, CeoServers.ChooseDefault(null, null, "cn"));
        Assert.Equal(CeoServer.Gl, CeoServers.ChooseDefault(null, "elsewhere.example", "JP"));
    }

    static CeoMessage Msg(string id, long at) => new() { Id = id, CreateAt = at };

    [Fact]
    public void Thread_merges_without_duplicates_and_its_cursor_only_moves_forward()
    {
        var t = new CeoThread();
        // The message with an empty id is dropped, so 2 are merged, and Since takes Now = 100.
        Assert.Equal(2, t.Merge(new CeoMessagesResult { Now = 100, Messages = { Msg("b", 20), Msg("a", 10), Msg("", 5) } }));
        Assert.Equal(100, t.Since);
        // A duplicate is not counted, and an older Now never moves Since back.
        Assert.Equal(0, t.Merge(new CeoMessagesResult { Now = 50, Messages = { Msg("a", 10) } }));
        Assert.Equal(100, t.Since);
        Assert.Equal(new[] { "a", "b" }, t.Items.Select(m => m.Id));

        // Exactly 500 messages fills a batch. Since becomes the last createAt, 200 + 499 = 699,
        // instead of 9999, so the next poll fetches the rest.
        var full = new CeoMessagesResult { Now = 9999, Messages = Enumerable.Range(0, 500).Select(i => Msg("m" + i, 200 + i)).ToList() };
        Assert.Equal(500, t.Merge(full));
        Assert.Equal(699, t.Since);                 // 截断的一批：只跟到最后一条
    }

    [Fact]
    public void Song_requests_are_kept_newest_first_up_to_fifty()
    {
        using var dir = new TempDir();
        var store = new SongRequestStore(dir.Path);
        // 52 adds keep the newest 50, dropping r0 and r1. Re-adding r30 moves it to the front with
        // its new prompt and status without duplicating it.
        for (int i = 0; i < 52; i++) store.Add(new SongRequestStatus { Id = "r" + i, Status = "received", CreateAt = i }, $" 歌{i} ");
        store.Add(new SongRequestStatus { Id = "r30", Status = "accepted" }, "再点");
        var list = store.Load();
        Assert.Equal(50, list.Count);
        Assert.Equal(("r30", "再点", "accepted"), (list[0].Id, list[0].Prompt, list[0].Status));
        Assert.Equal("r51", list[1].Id);
        Assert.DoesNotContain(list, e => e.Id == "r1");

        Assert.True(store.Update(new SongRequestStatus { Id = "r51", Status = "done", Note = "好了" }));
        // Updating an id that is not kept returns false.
        Assert.False(store.Update(new SongRequestStatus { Id = "r1", Status = "done" }));
        store.Remove("r51");
        Assert.Equal(49, store.Load().Count);

        // A corrupt file loads as an empty list instead of throwing.
        File.WriteAllText(Path.Combine(dir.Path, "song_requests.json"), "[{");
        Assert.Empty(store.Load());
    }

    sealed class XorProtector : ISecretProtector
    {
        public bool Broken;
        /// <summary>
        /// Unprotect reverses Protect, and the plain token must not appear in the stored bytes.
        /// </summary>
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ 0x5a)).ToArray();
        public byte[] Unprotect(byte[] cipher) => Broken ? throw new InvalidOperationException() : Protect(cipher);
    }

    [Fact]
    public void Admin_token_is_stored_only_protected()
    {
        using var dir = new TempDir();
        var p = new XorProtector();
        var store = new AdminTokenStore(dir.Path, p);
        Assert.Null(store.Get());
        store.Set("  secret-token ");
        Assert.Equal("secret-token", store.Get());
        Assert.DoesNotContain("secret", Encoding.UTF8.GetString(File.ReadAllBytes(store.FilePath)));
        // A token with inner whitespace is refused.
        Assert.Throws<ArgumentException>(() => store.Set("two words"));
        p.Broken = true;
        // A failure to unprotect reads as no token instead of throwing.
        Assert.False(store.HasToken);
        p.Broken = false;
        // Setting a blank token deletes the file.
        store.Set(" ");
        Assert.False(File.Exists(store.FilePath));
        // The mask keeps length, the first 4 and last 2 characters: 12 characters give "secr" + 6
        // dots + "en". A 3-character token is fully masked.
        Assert.Equal("secr••••••en", AdminTokenStore.Mask("secret-token"));
        Assert.Equal("•••", AdminTokenStore.Mask("abc"));
    }
}
