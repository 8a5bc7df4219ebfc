/*
 * A message's title and body in the UI language at display time: its TitleKey / BodyKey looked up
 * and filled with their positional arguments, or else the text stored with the message.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.Services;

public static class LocalizedMessageText
{
    public static string TitleOf(AppMessage message) => Resolve(message.TitleKey, message.TitleArgs, message.Title);

    public static string BodyOf(AppMessage message) => Resolve(message.BodyKey, message.BodyArgs, message.Body);

    private static string Resolve(string? key, string[]? args, string fallback)
    {
        if (string.IsNullOrEmpty(key))
            return fallback;
        var text = LocalizationManager.Instance.Get(key);
        return args is { Length: > 0 } ? string.Format(text, args) : text;
    }
}
