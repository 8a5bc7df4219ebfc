/*
 * Nullable data shapes for server messages; timestamps stay as strings, and any field, including
 * the message list, may be absent.
 */
namespace PhotoCleaner.Avalonia.Models;

public class OnlineMessageDto
{
    public string? Id { get; set; }

    public string? Kind { get; set; }

    public string? Title { get; set; }

    public string? Body { get; set; }

    public string? CreatedUtc { get; set; }

    public string? ActionUrl { get; set; }
}

public class OnlineMessagesResponseDto
{
    public List<OnlineMessageDto>? Messages { get; set; }

    public string? ServerTimeUtc { get; set; }
}
