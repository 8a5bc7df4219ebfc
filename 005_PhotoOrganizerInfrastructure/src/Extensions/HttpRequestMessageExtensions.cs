/*
 * Builds a curl command line from an HttpRequestMessage: ToCurlCommandAsync appends the method,
 * the quoted URL, the request headers, then the content headers and body, using AppendHeaders for
 * each header set and EscapeForSingleQuotes for the body.
 */
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoOrganizer.Infrastructure.Extensions;

public static class HttpRequestMessageExtensions
{
    public static async Task<string> ToCurlCommandAsync(
        this HttpRequestMessage request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var builder = new StringBuilder("curl");

        // A null Method or RequestUri does not throw: the method falls back to GET and the URL
        // becomes an empty quoted string.
        var method = request.Method?.Method ?? HttpMethod.Get.Method;
        builder.Append(" -X ").Append(method);

        var url = request.RequestUri?.ToString() ?? string.Empty;
        builder.Append(' ').Append('"').Append(url).Append('"');

        AppendHeaders(builder, request.Headers);

        if (request.Content is not null)
        {
            AppendHeaders(builder, request.Content.Headers);

            var rawBody = await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // An empty or whitespace-only body adds no --data part, though the content headers are
            // still written.
            if (!string.IsNullOrWhiteSpace(rawBody))
            {
                builder.Append(" --data ").Append(EscapeForSingleQuotes(rawBody));
            }
        }

        return builder.ToString();
    }

    private static void AppendHeaders(StringBuilder builder, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>> headers)
    {
        foreach (var header in headers)
        {
            // Multiple values join into one header, e.g. Accept with a and b gives -H "Accept: a,
            // b".
            var values = string.Join(", ", header.Value);
            builder.Append(" -H \"").Append(header.Key).Append(": ").Append(values).Append('"');
        }
    }

    private static string EscapeForSingleQuotes(string value)
    {
        // Each quote closes the single-quoted string, emits a double-quoted quote and reopens it,
        // so it's becomes 'it'"'"'s'.
        var escaped = value.Replace("'", "'\"'\"'");
        return '\'' + escaped + '\'';
    }
}
