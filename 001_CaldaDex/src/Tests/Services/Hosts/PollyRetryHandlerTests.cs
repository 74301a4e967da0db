using System.Net;
using CaldaDex.Services.Hosts.Vast;
using CaldaDex.Services.Status;
using Microsoft.Extensions.Logging.Abstractions;

namespace CaldaDex.Tests.Services.Hosts;

/// <summary>
/// The Vast.ai client's retry handler repeats transient failures and passes permanent ones on.
/// </summary>
public class PollyRetryHandlerTests
{
    private static (HttpMessageInvoker Client, FakeHttpHandler Server) Create(Func<int, HttpResponseMessage> respond)
    {
        var server = new FakeHttpHandler((_, attempt) => respond(attempt));
        var handler = new PollyRetryHandler(NullLogger<PollyRetryHandler>.Instance, Stub.Of<IStatusService>())
        {
            InnerHandler = server
        };
        return (new HttpMessageInvoker(handler), server);
    }

    private static Task<HttpResponseMessage> Get(HttpMessageInvoker client) =>
        client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://vast.test/api/v0/instances/"), CancellationToken.None);

    /// <summary>
    /// Server errors (5xx) and rate limiting (429) are retried until the request succeeds.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable)]
    [InlineData(HttpStatusCode.TooManyRequests)]
    public async Task Transient_Status_Is_Retried(HttpStatusCode transient)
    {
        var (client, server) = Create(attempt => attempt == 1
            ? new HttpResponseMessage(transient)
            : FakeHttpHandler.Json("{\"instances\": []}"));

        var response = await Get(client);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(2, server.Requests.Count);
    }

    /// <summary>
    /// A failed connection is retried too.
    /// </summary>
    [Fact]
    public async Task Network_Error_Is_Retried()
    {
        var (client, server) = Create(attempt => attempt == 1
            ? throw new HttpRequestException("connection reset")
            : FakeHttpHandler.Json("{\"instances\": []}"));

        var response = await Get(client);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(2, server.Requests.Count);
    }

    /// <summary>
    /// Client errors other than 429 are permanent: returned after one attempt.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound)]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.BadRequest)]
    public async Task Permanent_Status_Is_Not_Retried(HttpStatusCode permanent)
    {
        var (client, server) = Create(_ => new HttpResponseMessage(permanent));

        var response = await Get(client);

        Assert.Equal(permanent, response.StatusCode);
        Assert.Single(server.Requests);
    }
}
