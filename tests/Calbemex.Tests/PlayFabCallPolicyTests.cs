/*
 * Pins down the retry and circuit-breaker rules of PlayFabCallPolicy.ExecuteAsync by feeding it
 * canned PlayFab replies and counting how many times the wrapped call runs. Successes and ordinary
 * errors come back after one call, and thrown exceptions become error results. 5xx and
 * service-unavailable codes get one retry after a pause, while terminal codes are never retried.
 * Rate limits get one retry, and a second limit opens a circuit that answers later calls without
 * running them until it closes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PlayFab;
using PlayFab.ClientModels;
using Xunit;

namespace Calbemex.Tests;

// The policy's circuit is process-wide, so these run apart from the tests that log in.
[CollectionDefinition(nameof(PlayFabCallPolicyTests), DisableParallelization = true)]
public class PlayFabCallPolicyCollection { }

[Collection(nameof(PlayFabCallPolicyTests))]
public class PlayFabCallPolicyTests
{
    private static PlayFabResult<EmptyResponse> Ok() => new() { Result = new EmptyResponse() };

    /// <summary>
    /// retryAfter defaults to zero seconds, so a rate-limited retry asks for no wait unless a test
    /// passes another value.
    /// </summary>
    private static PlayFabResult<EmptyResponse> Err(int http, PlayFabErrorCode code, uint? retryAfter = 0)
        => new() { Error = new PlayFabError { HttpCode = http, Error = code, ErrorMessage = code.ToString(), RetryAfterSeconds = retryAfter } };

    /// <summary>Runs the policy over replies given in order (the last repeats) and counts the calls.</summary>
    private static async Task<(PlayFabResult<EmptyResponse> Result, int Calls)> Run(params PlayFabResult<EmptyResponse>[] replies)
    {
        // Call n gets replies[min(n, length) - 1]; with two replies the calls get indexes 0, 1, 1,
        // 1, so a failing last reply keeps failing.
        int calls = 0;
        var result = await PlayFabCallPolicy.ExecuteAsync(
            () => Task.FromResult(replies[Math.Min(Interlocked.Increment(ref calls), replies.Length) - 1]), "test");
        return (result, calls);
    }

    [Fact]
    public async Task SuccessAndPlainErrorsAreReturnedAfterOneCall()
    {
        var (ok, okCalls) = await Run(Ok());
        Assert.Null(ok.Error);
        Assert.Equal(1, okCalls);

        // The trailing Ok() would succeed if a retry happened, so one call shows a 400
        // InsufficientFunds is returned as is.
        var (bad, badCalls) = await Run(Err(400, PlayFabErrorCode.InsufficientFunds), Ok());
        Assert.Equal(PlayFabErrorCode.InsufficientFunds, bad.Error.Error);
        Assert.Equal(1, badCalls);
    }

    [Fact]
    public async Task ThrownExceptionBecomesHttpCodeZeroError()
    {
        // The type argument is given because a lambda that only throws gives nothing to infer it
        // from.
        var result = await PlayFabCallPolicy.ExecuteAsync<EmptyResponse>(
            () => throw new TimeoutException("no reply"), "Login");
        // The exception is expected to map to HttpCode 0, the exception's type name in HttpStatus,
        // InternalServerError, and the message prefixed with the call name in brackets.
        Assert.Equal(0, result.Error.HttpCode);
        Assert.Equal(nameof(TimeoutException), result.Error.HttpStatus);
        Assert.Equal(PlayFabErrorCode.InternalServerError, result.Error.Error);
        Assert.Equal("[Login] no reply", result.Error.ErrorMessage);
    }

    /// <summary>
    /// Transient means any HTTP code from 500 to 599, or a 400 carrying ServiceUnavailable,
    /// DownstreamServiceUnavailable or code 1450.
    /// </summary>
    [Theory]
    [InlineData(500, PlayFabErrorCode.InvalidRequest)]
    [InlineData(503, PlayFabErrorCode.InvalidRequest)]
    [InlineData(599, PlayFabErrorCode.InvalidRequest)]
    [InlineData(400, PlayFabErrorCode.ServiceUnavailable)]
    [InlineData(400, PlayFabErrorCode.DownstreamServiceUnavailable)]
    [InlineData(400, (PlayFabErrorCode)1450)]
    public async Task TransientErrorIsRetriedOnceAfterAShortPause(int http, PlayFabErrorCode code)
    {
        var started = DateTime.UtcNow;
        var (healed, calls) = await Run(Err(http, code), Ok());
        Assert.Null(healed.Error);
        Assert.Equal(2, calls);
        // The 450 to 3000 ms window requires a real pause before the retry, but not a long one.
        Assert.InRange((DateTime.UtcNow - started).TotalMilliseconds, 450, 3000);

        // With a single repeating error the retry fails too, and that error is returned after
        // exactly two calls.
        var (stillDown, downCalls) = await Run(Err(http, code));
        Assert.Equal(code, stillDown.Error.Error);
        Assert.Equal(2, downCalls);
    }

    [Theory]
    [InlineData(499)]
    [InlineData(600)]
    public async Task HttpCodesOutside5xxAreNotRetried(int http)
    {
        // Together with 500 and 599 above, 499 and 600 fix the transient range as 500 to 599
        // inclusive.
        var (result, calls) = await Run(Err(http, PlayFabErrorCode.InvalidRequest), Ok());
        Assert.NotNull(result.Error);
        Assert.Equal(1, calls);
    }

    [Theory]
    [InlineData(1609)]
    [InlineData(1610)]
    [InlineData(23010)]
    public async Task TerminalCodesAreNeverRetriedEvenWith5xxOr429(int code)
    {
        // Each terminal code is tried with 503 and 429, so it must outrank both the transient and
        // the rate-limit rule.
        foreach (var http in new[] { 503, 429 })
        {
            var (result, calls) = await Run(Err(http, (PlayFabErrorCode)code), Ok());
            Assert.Equal((PlayFabErrorCode)code, result.Error.Error);
            Assert.Equal(1, calls);
        }
    }

    [Theory]
    [InlineData(429, PlayFabErrorCode.InvalidRequest)]
    [InlineData(400, PlayFabErrorCode.APIClientRequestRateLimitExceeded)]
    [InlineData(400, (PlayFabErrorCode)1356)]
    public async Task RateLimitIsRetriedOnceAfterRetryAfter(int http, PlayFabErrorCode code)
    {
        // A single rate limit followed by success retries once and leaves the circuit closed.
        var (result, calls) = await Run(Err(http, code, retryAfter: 0), Ok());
        Assert.Null(result.Error);
        Assert.Equal(2, calls);
        Assert.False(PlayFabCallPolicy.IsCircuitOpen);
    }

    [Fact]
    public async Task SecondRateLimitOpensCircuitThatShortCircuitsCallsUntilItCloses()
    {
        // The first reply asks for no wait, the second for 1 s, so the circuit opens for 2 s.
        var (limited, calls) = await Run(Err(429, PlayFabErrorCode.APIClientRequestRateLimitExceeded, 0),
            Err(429, PlayFabErrorCode.APIClientRequestRateLimitExceeded, 1));
        // The original call plus one retry; the second rate limit is what the caller gets back.
        Assert.Equal(2, calls);
        Assert.Equal(429, limited.Error.HttpCode);
        Assert.True(PlayFabCallPolicy.IsCircuitOpen);

        // The services coalesce their calls; an answer the open circuit gives at once is not kept for later ones.
        var balances = new TaskCoalescer<PlayFabResult<EmptyResponse>>();
        Func<Task<PlayFabResult<EmptyResponse>>> balance = () => PlayFabCallPolicy.ExecuteAsync(() => Task.FromResult(Ok()), "test");
        Assert.NotNull((await balances.RunAsync("balance", balance)).Error);

        // Zero calls shows the delegate never runs while the circuit is open; the returned error
        // imitates a rate limit carrying the remaining time and the caller's name.
        var (blocked, blockedCalls) = await Run(Ok());
        Assert.Equal(0, blockedCalls);
        Assert.Equal(429, blocked.Error.HttpCode);
        Assert.Equal(PlayFabErrorCode.APIClientRequestRateLimitExceeded, blocked.Error.Error);
        Assert.InRange(blocked.Error.RetryAfterSeconds ?? 0u, 1u, 2u);
        Assert.Contains("[test]", blocked.Error.ErrorMessage);

        // Waits out the reported remaining time plus a 0.1 s margin before expecting the circuit
        // closed.
        await Task.Delay(TimeSpan.FromSeconds(PlayFabCallPolicy.SecondsUntilClosed + 0.1));
        Assert.False(PlayFabCallPolicy.IsCircuitOpen);
        var (after, afterCalls) = await Run(Ok());
        Assert.Null(after.Error);
        Assert.Equal(1, afterCalls);
        // The same "balance" key now runs the real call and succeeds.
        Assert.Null((await balances.RunAsync("balance", balance)).Error);
    }
}
