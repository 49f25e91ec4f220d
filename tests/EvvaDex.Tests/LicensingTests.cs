/*
 * Drives the Android licensing flow with a real RSA key made for each test, a temp folder for
 * saved state, and a test issuer that signs tokens with that key. Each App() builds a new
 * LicenceActivation over a LicenceSession, the verifier from the public key and a file store in
 * the folder, so a new App() sees only what earlier ones saved, as after a restart. Lower-level
 * tests call the verifier and session directly and drive the store through a racing wrapper. The
 * HTTP tests check how HttpLicenceIssuer attaches credential keys and maps HTTP answers onto reply
 * statuses.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvvaDex.Android.Foundation;
using EvvaDex.Core.Licensing;
using EvvaDex.Infrastructure.Licensing;
using Xunit;

namespace EvvaDex.Tests;

/// <summary>
/// xUnit creates one instance per test, so each test gets its own key and folder, and Dispose
/// removes both.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// The code as a user might type it, with a dash, a space and mixed case. The issuer receives
    /// it as 16 upper-case letters with the separators dropped.
    /// </summary>
    const string Code = "abcd-efgh ijkl-MNOP";
    readonly RSA key = RSA.Create(2048);
    readonly string folder = Directory.CreateTempSubdirectory("evvadex-licence-").FullName;
    readonly string device = AndroidLicenceIdentity.FromAndroidId("9774d56d682e549c");
    readonly SignedLicenceVerifier verifier;
    readonly TestIssuer issuer;

    public LicensingTests()
    {
        // The verifier knows only the PEM public key, and tokens are signed with the private half
        // kept in key.
        verifier = AndroidLicenceAccess.PublicVerifier(key.ExportSubjectPublicKeyInfoPem());
        // The issuer calls back into Token, so it is built here once key exists.
        issuer = new(this);
    }

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(folder, true);
    }

    string StorePath => Path.Combine(folder, "licence-v1.bin");

    /// <summary>
    /// Each call makes a new store object over the same file path.
    /// </summary>
    AndroidLicenceStateStore Store() => new(StorePath, new TestProtection());

    /// <summary>
    /// When no store is given, a new file store over StorePath is used.
    /// </summary>
    LicenceSession Session(TimeProvider? clock = null, ILicenceStateStore? store = null) =>
        new(verifier, store ?? Store(), device, clock);

    // Joined as AndroidLicenceRuntime joins them; a new instance stands for a restarted app.
    LicenceActivation App(TimeProvider? clock = null) => new(Session(clock), issuer, device);

    /// <summary>
    /// A token for this test's device unless forDevice names another.
    /// </summary>
    string Token(string kind, DateTimeOffset issued, string id = "licence-1", int transfers = 0, string? forDevice = null) =>
        Sign(key, kind, issued, forDevice ?? device, id, transfers);

    /// <summary>A licence token as the licence service issues it, signed with a key the test made.</summary>
    internal static string Sign(RSA key, string kind, DateTimeOffset issued, string device, string id = "licence-1", int transfers = 0)
    {
        // The payload is the JSON claims encoded as base64url. expires_at is the issue time plus
        // the trial duration for trials and null for paid licences.
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["licence_id"] = id,
            ["device_id"] = device,
            ["issued_at"] = issued.ToUnixTimeSeconds(),
            ["expires_at"] = kind == "trial" ? (issued + LicenceTerms.TrialDuration).ToUnixTimeSeconds() : null,
            ["transfers"] = transfers
        }));
        // The signature covers the ASCII bytes of the base64url payload text rather than the
        // decoded JSON, using SHA-256 with PKCS#1 v1.5 padding. The token is payload, a dot, then
        // the signature.
        var signature = key.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return payload + "." + Base64Url.EncodeToString(signature);
    }

    [Fact]
    public async Task CheckReadsTheSavedLicenceAfterARestart()
    {
        // With no file yet, the first check is NotActivated.
        Assert.Equal(LicenceSessionStatus.NotActivated, (await App().CheckAsync()).Status);
        await App().StartTrialAsync();

        var state = await App().CheckAsync();
        var access = new AndroidLicenceAccess();
        // The access object takes the checked state and decides CanUse from it.
        access.Accept(state);

        Assert.Equal(LicenceSessionStatus.Trial, state.Status);
        Assert.True(access.CanUse);
        // A damaged file is never read as "no licence", which would offer a fresh trial.
        File.WriteAllBytes(StorePath, [1, 2, 3]);
        // Three bytes without the trailing 7 make TestProtection throw, so the read fails.
        Assert.Equal(LicenceSessionStatus.RecoveryRequired, (await App().CheckAsync()).Status);
    }

    [Fact]
    public async Task StartTrialGrantsFiveDays()
    {
        var result = await App().StartTrialAsync();

        Assert.Equal(ActivationReplyStatus.Success, result.RequestStatus);
        Assert.Equal(LicenceSessionStatus.Trial, result.Licence.Status);
        Assert.True(result.Licence.CanUseApplication);
        // The token stores issue time in whole seconds, so the expected expiry truncates
        // issuer.Now the same way before adding the trial duration.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(issuer.Now.ToUnixTimeSeconds()) + LicenceTerms.TrialDuration,
            result.Licence.ExpiresAt);
        // The file is not parseable JSON because it passes through TestProtection's reversal and
        // extra byte.
        Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse(File.ReadAllBytes(StorePath)));
    }

    [Fact]
    public async Task ActivatingAnEmailedCodeLicensesTheDevice()
    {
        // "abc-123" is refused as InvalidInput before reaching the issuer, since Codes later holds
        // only the good code.
        var refused = await App().ActivateAsync("abc-123");
        var result = await App().ActivateAsync(Code);

        Assert.Equal(ActivationReplyStatus.InvalidInput, refused.RequestStatus);
        // The code reaches the issuer upper-cased, with the dash and space removed.
        Assert.Equal(new[] { "ABCDEFGHIJKLMNOP" }, issuer.Codes);
        Assert.Equal(ActivationReplyStatus.Success, result.RequestStatus);
        Assert.Equal(LicenceSessionStatus.Licensed, result.Licence.Status);
        Assert.Equal(0, result.Licence.Transfers);
        Assert.Equal(LicenceSessionStatus.Licensed, (await App().CheckAsync()).Status);
    }

    [Fact]
    public async Task DeactivatingReleasesTheDevice()
    {
        // Paid tokens now say three transfers were used, one fewer than the count that refuses
        // deactivation.
        issuer.Transfers = 3;
        await App().ActivateAsync(Code);

        var result = await App().DeactivateAsync(Code);

        Assert.Equal(ActivationReplyStatus.Success, result.RequestStatus);
        Assert.Equal(LicenceSessionStatus.Deactivated, result.Licence.Status);
        Assert.False(result.Licence.CanUseApplication);
        // Exactly one release request is sent. Its id is a GUID in D format, and it quotes the
        // last token issued.
        var request = Assert.Single(issuer.Deactivations);
        Assert.True(Guid.TryParseExact(request.RequestId, "D", out _));
        Assert.Equal(issuer.Issued[^1], request.Token);
        // The deactivated state is saved, so a restart still sees it.
        Assert.Equal(LicenceSessionStatus.Deactivated, (await App().CheckAsync()).Status);
    }

    [Fact]
    public async Task ClockSetBackIsReportedBeyondTheTolerance()
    {
        var now = DateTimeOffset.UtcNow;
        // The issuer and the clock share one instant, so the token's issue time matches the
        // session's clock.
        issuer.Now = now;
        await App(new TestClock(now)).StartTrialAsync();

        // A clock one hour behind the last observed time is reported, while two minutes behind is
        // still within the tolerance.
        Assert.Equal(LicenceSessionStatus.ClockChanged, (await App(new TestClock(now.AddHours(-1))).CheckAsync()).Status);
        Assert.Equal(LicenceSessionStatus.Trial, (await App(new TestClock(now.AddMinutes(-2))).CheckAsync()).Status);
    }

    [Fact]
    public async Task ExpiredTrialLocksAndIsNotRestartedButCanBeBought()
    {
        var now = DateTimeOffset.UtcNow;
        issuer.Now = now;
        await App(new TestClock(now)).StartTrialAsync();
        // One second past the end of the trial.
        var later = new TestClock(now + LicenceTerms.TrialDuration + TimeSpan.FromSeconds(1));

        var state = await App(later).CheckAsync();
        var again = await App(later).StartTrialAsync();
        var bought = await App(later).ActivateAsync(Code);

        Assert.Equal(LicenceSessionStatus.Expired, state.Status);
        Assert.False(state.CanUseApplication);
        Assert.Equal(LicenceSessionStatus.Expired, again.Licence.Status);
        // The expired trial is not restarted: no request is made, so RequestStatus is null.
        Assert.Null(again.RequestStatus);
        // Only two tokens were issued, the first trial and the paid one.
        Assert.Equal(2, issuer.Issued.Count);
        Assert.Equal(LicenceSessionStatus.Licensed, bought.Licence.Status);
    }

    [Fact]
    public async Task FreshTrialIsRefusedOverAStoredOne()
    {
        var now = DateTimeOffset.UtcNow;
        // Uses sessions directly, bypassing the issuer, to feed chosen tokens.
        await Session().AcceptTrialAsync(Token("trial", now));

        // A second trial is refused even with a different licence id.
        var fresh = await Session().AcceptTrialAsync(Token("trial", now, id: "licence-2"));
        await Session().AcceptPaidAsync(Token("paid", now));
        // A trial offered after a paid licence is refused, and the paid licence stays.
        var downgrade = await Session().AcceptTrialAsync(Token("trial", now));

        Assert.Equal(LicenceSessionStatus.InvalidLicence, fresh.Status);
        Assert.Equal(LicenceSessionStatus.InvalidLicence, downgrade.Status);
        Assert.Equal(LicenceSessionStatus.Licensed, (await Session().CheckAsync()).Status);
    }

    [Fact]
    public async Task TokensForAnotherDeviceOrDamagedAreRefused()
    {
        var now = DateTimeOffset.UtcNow;
        var other = AndroidLicenceIdentity.FromAndroidId("other-device");
        var paid = Token("paid", now);
        // The payload alone, with no signature part.
        var payload = paid.Split('.')[0];

        Assert.Equal(LicenceValidationStatus.Valid, verifier.Verify(paid, device, now, null).Status);
        Assert.Equal(LicenceValidationStatus.WrongComputer, verifier.Verify(paid, other, now, null).Status);
        // A malformed device id is still reported as WrongComputer, not as a format error.
        Assert.Equal(LicenceValidationStatus.WrongComputer, verifier.Verify(paid, "not-a-device", now, null).Status);
        // A payload changed to one transfer, joined to the original signature, fails because the
        // signature covers the payload text.
        Assert.Equal(LicenceValidationStatus.Invalid, verifier.Verify(Token("paid", now, transfers: 1).Split('.')[0] +
            "." + paid.Split('.')[1], device, now, null).Status);
        Assert.Equal(LicenceValidationStatus.Invalid, verifier.Verify(payload, device, now, null).Status);
        // A correctly signed token with a 9000-character id is still Invalid.
        Assert.Equal(LicenceValidationStatus.Invalid, verifier.Verify(Token("paid", now, id: new string('x', 9000)), device, now, null).Status);

        // From here the issuer returns tokens made for another device.
        issuer.ForDevice = other;
        var result = await App().ActivateAsync(Code);

        // A signed reply for the wrong device makes the request InvalidResponse and the licence
        // InvalidLicence.
        Assert.Equal(ActivationReplyStatus.InvalidResponse, result.RequestStatus);
        Assert.Equal(LicenceSessionStatus.InvalidLicence, result.Licence.Status);
        // Nothing was saved, so a restart finds no licence.
        Assert.Equal(LicenceSessionStatus.NotActivated, (await App().CheckAsync()).Status);
    }

    [Fact]
    public async Task LosingEveryWriteRaceEndsBusy()
    {
        // Both stores point at the same file, so the rival's writes move the revision under the
        // session.
        var racing = new RacingStore(Store(), Store());

        var result = await Session(store: racing).AcceptTrialAsync(Token("trial", DateTimeOffset.UtcNow));

        Assert.Equal(LicenceSessionStatus.Busy, result.Status);
        // Every attempt was lost: three writes in all before the session gave up with Busy.
        Assert.Equal(3, racing.Lost);
        // The rival's three successful writes leave the file at revision 3.
        Assert.Equal(3, (await Store().ReadAsync())!.Revision);
    }

    [Fact]
    public async Task FourUsedTransfersRefuseDeactivation()
    {
        // Paid tokens now report four used transfers.
        issuer.Transfers = 4;
        await App().ActivateAsync(Code);

        var result = await App().DeactivateAsync(Code);

        // The deactivation is refused locally: no request is made, so RequestStatus is null and
        // the licence stays Licensed with 4 transfers.
        Assert.Equal(LicenceSessionStatus.Licensed, result.Licence.Status);
        Assert.Equal(4, result.Licence.Transfers);
        Assert.Null(result.RequestStatus);
        Assert.Empty(issuer.Deactivations);
    }

    [Fact]
    public async Task DeactivationStaysPendingUntilTheServiceConfirms()
    {
        await App().ActivateAsync(Code);
        // The service is unavailable for the next deactivation.
        issuer.DeactivateReply = ActivationReplyStatus.Unavailable;

        var failed = await App().DeactivateAsync(Code);
        // The unconfirmed release is saved as pending and blocks use after a restart.
        var pending = await App().CheckAsync();
        // Activating again while the release is pending does not restore the licence.
        var again = await App().ActivateAsync(Code);
        issuer.DeactivateReply = ActivationReplyStatus.Success;
        // The retry succeeds once the service confirms.
        var done = await App().DeactivateAsync(Code);

        Assert.Equal(ActivationReplyStatus.Unavailable, failed.RequestStatus);
        Assert.Equal(LicenceSessionStatus.DeactivationPending, failed.Licence.Status);
        Assert.Equal(LicenceSessionStatus.DeactivationPending, pending.Status);
        Assert.False(pending.CanUseApplication);
        Assert.Equal(LicenceSessionStatus.DeactivationPending, again.Licence.Status);
        Assert.Equal(LicenceSessionStatus.Deactivated, done.Licence.Status);
        // The retry quotes the same request, so the service counts one transfer.
        Assert.Equal(2, issuer.Deactivations.Count);
        Assert.Equal(issuer.Deactivations[0].RequestId, issuer.Deactivations[1].RequestId);
    }

    [Fact]
    public async Task CredentialKeysAreSentOnlyForTheirDeviceAndInsideTheirWindow()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Random keys, so the test can tell which one, if any, was sent.
        var trialKey = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var ownerKey = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // Builds credential JSON with a version, a validity window in Unix seconds, the device and
        // the key. Owner credentials also carry a purpose.
        byte[] Credential(long starts, long expires, string key, bool owner = false)
        {
            var fields = new Dictionary<string, object>
            {
                ["version"] = 1, ["starts_at"] = starts, ["expires_at"] = expires, ["device_id"] = device, ["access_key"] = key
            };
            if (owner) fields["purpose"] = "owner-activation";
            return JsonSerializer.SerializeToUtf8Bytes(fields);
        }
        // The trial window runs from 60 seconds ago to 600 seconds ahead and is active. The owner
        // window starts 600 seconds ahead, so it is not yet open. The third credential's window
        // ended 600 seconds ago.
        var trial = PrivateTrialCredential.Parse(Credential(now - 60, now + 600, trialKey), device);
        var owner = PrivateOwnerCredential.Parse(Credential(now + 600, now + 1200, ownerKey, true), device);
        var expired = PrivateTrialCredential.Parse(Credential(now - 1200, now - 600, trialKey), device);
        var handler = new TestHandler(_ => Reply(HttpStatusCode.OK, """{"token":"t"}"""));

        await new HttpLicenceIssuer(handler, trial, owner).StartTrialAsync(device);
        await new HttpLicenceIssuer(handler, trial, owner).StartTrialAsync(AndroidLicenceIdentity.FromAndroidId("other"));
        await new HttpLicenceIssuer(handler, trial, owner).ActivateAsync(device, "ABCDEFGHIJKLMNOP");
        await new HttpLicenceIssuer(handler, expired).StartTrialAsync(device);

        // Only the first call sends a key: the trial key, for its own device. The other-device
        // trial, the activation under a not-yet-open owner credential, and the expired trial send
        // none.
        Assert.Equal(new string?[] { trialKey, null, null, null }, handler.Seen.Select(s => s.Key));
        // Parsing a credential made for another device returns null.
        Assert.Null(PrivateTrialCredential.Parse(Credential(now, now + 600, trialKey), AndroidLicenceIdentity.FromAndroidId("other")));
        var active = PrivateOwnerCredential.Parse(Credential(now - 60, now + 600, ownerKey, true), device);
        await new HttpLicenceIssuer(handler, trial, active).ActivateAsync(device, "ABCDEFGHIJKLMNOP");
        // Once the owner window is open, the owner key is sent in the same header.
        Assert.Equal(ownerKey, handler.Seen[^1].Key);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, ActivationReplyStatus.Success)]
    [InlineData(HttpStatusCode.BadRequest, ActivationReplyStatus.InvalidInput)]
    [InlineData(HttpStatusCode.Forbidden, ActivationReplyStatus.Rejected)]
    [InlineData(HttpStatusCode.Conflict, ActivationReplyStatus.Conflict)]
    [InlineData(HttpStatusCode.TooManyRequests, ActivationReplyStatus.Unavailable)]
    [InlineData(HttpStatusCode.ServiceUnavailable, ActivationReplyStatus.Unavailable)]
    [InlineData(HttpStatusCode.Found, ActivationReplyStatus.InvalidResponse)]
    public async Task HttpAnswersMapOntoReplyStatus(HttpStatusCode code, ActivationReplyStatus expected)
    {
        // Both the activation and the release get the same status code.
        var handler = new TestHandler(_ => Reply(code, """{"token":"signed-token"}"""));
        var http = new HttpLicenceIssuer(handler);

        var reply = await http.ActivateAsync(device, "ABCDEFGHIJKLMNOP");
        var released = await http.DeactivateAsync(device, "ABCDEFGHIJKLMNOP", "signed-token", Guid.NewGuid().ToString("D"));

        Assert.Equal(expected, reply.Status);
        // The token is returned only on success.
        Assert.Equal(expected == ActivationReplyStatus.Success ? "signed-token" : null, reply.Token);
        // Deactivation returns the status alone, mapped the same way as activation.
        Assert.Equal(expected, released);
    }

    [Fact]
    public async Task HttpIssuerPostsJsonAndReportsBadRepliesAndFailures()
    {
        // One handler answers 200 with HTML, and the other throws as if the network failed.
        var handler = new TestHandler(_ => Reply(HttpStatusCode.OK, "<html>"));
        var failing = new TestHandler(_ => throw new HttpRequestException("no route"));

        var garbled = await new HttpLicenceIssuer(handler).StartTrialAsync(device);
        var unreachable = await new HttpLicenceIssuer(failing).StartTrialAsync(device);
        var release = await new HttpLicenceIssuer(failing).DeactivateAsync(device, "ABCDEFGHIJKLMNOP", "t", "r");

        Assert.Equal(ActivationReplyStatus.InvalidResponse, garbled.Status);
        // A thrown HttpRequestException becomes Unavailable rather than escaping.
        Assert.Equal(ActivationReplyStatus.Unavailable, unreachable.Status);
        Assert.Equal(ActivationReplyStatus.Unavailable, release);
        var sent = handler.Seen[0];
        // Requests go to the issuer's default base address, with device_id in the JSON body.
        Assert.StartsWith("https://mediaplayer.example/", sent.Uri);
        Assert.Equal(device, JsonDocument.Parse(sent.Body).RootElement.GetProperty("device_id").GetString());
    }

    static HttpResponseMessage Reply(HttpStatusCode code, string json) =>
        new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Signs tokens with the test's key through Token and records every code, issued token and
    /// deactivation. ForDevice redirects tokens to another device, Transfers sets the used
    /// transfers on paid tokens, and DeactivateReply chooses the release result.
    /// </summary>
    sealed class TestIssuer(LicensingTests test) : ILicenceIssuer, ILicenceTransferIssuer
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public int Transfers;
        public string? ForDevice;
        public ActivationReplyStatus DeactivateReply = ActivationReplyStatus.Success;
        public List<string> Codes = [], Issued = [];
        public List<(string Token, string RequestId)> Deactivations = [];

        public Task<ActivationReply> StartTrialAsync(string deviceId, CancellationToken cancellationToken = default) =>
            Issue(test.Token("trial", Now, forDevice: ForDevice ?? deviceId));

        public Task<ActivationReply> ActivateAsync(string deviceId, string code, CancellationToken cancellationToken = default)
        {
            Codes.Add(code);
            return Issue(test.Token("paid", Now, transfers: Transfers, forDevice: ForDevice ?? deviceId));
        }

        public Task<ActivationReplyStatus> DeactivateAsync(string deviceId, string code, string token, string requestId,
            CancellationToken cancellationToken = default)
        {
            // Releases are recorded and answered with DeactivateReply, and no token is issued.
            Deactivations.Add((token, requestId));
            return Task.FromResult(DeactivateReply);
        }

        Task<ActivationReply> Issue(string token)
        {
            Issued.Add(token);
            return Task.FromResult(new ActivationReply(ActivationReplyStatus.Success, token));
        }
    }

    /// <summary>Another writer always lands first, at the revision this one read.</summary>
    sealed class RacingStore(AndroidLicenceStateStore inner, AndroidLicenceStateStore rival) : ILicenceStateStore
    {
        /// <summary>
        /// The number of writes the session lost to the rival.
        /// </summary>
        public int Lost;

        public Task<SavedLicence?> ReadAsync(CancellationToken cancellationToken = default) => inner.ReadAsync(cancellationToken);

        public async Task<bool> TryWriteAsync(SavedLicence? state, long expectedRevision, CancellationToken cancellationToken = default)
        {
            // The rival first writes a slightly different state at the same expected revision and
            // must succeed. This moves the revision, so the inner write that follows always fails.
            Assert.True(await rival.TryWriteAsync(state! with { LastObservedUtc = state.LastObservedUtc.AddMinutes(-1) },
                expectedRevision, cancellationToken));
            var written = await inner.TryWriteAsync(state, expectedRevision, cancellationToken);
            if (!written) Lost++;
            return written;
        }
    }

    /// <summary>
    /// Reverses the bytes and appends 7. Unprotect throws CryptographicException when the last byte
    /// is not 7, which is how a damaged file becomes a failed read.
    /// </summary>
    sealed class TestProtection : IAndroidLicenceProtection
    {
        public byte[] Protect(byte[] plain) => [.. plain.Reverse(), 7];

        public byte[] Unprotect(byte[] encrypted) =>
            encrypted is [.., 7] ? [.. encrypted[..^1].Reverse()] : throw new CryptographicException();
    }

    /// <summary>
    /// A clock fixed at one instant, for tests that place the session before or after the trial.
    /// </summary>
    sealed class TestClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    sealed class TestHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(string Uri, string? Key, string Body)> Seen = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The credential key is read from PrivateTrialCredential.HeaderName, which also
            // carries owner keys, and is null when that header is absent.
            var key = request.Headers.TryGetValues(PrivateTrialCredential.HeaderName, out var values) ? values.Single() : null;
            // Reads the request body, so every request this handler sees must carry content.
            Seen.Add((request.RequestUri!.AbsoluteUri, key, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return answer(request);
        }
    }
}
