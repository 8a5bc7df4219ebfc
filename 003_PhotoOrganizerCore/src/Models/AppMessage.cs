/*
 * One user-facing message passed through a shared file between the agent and the UI, serialized by
 * MessagePack under fixed integer keys. Its text comes in two forms: translation keys with
 * positional arguments resolved at display time, or ready-made Title and Body used only when the
 * matching key is null. ActionUrl and LibraryPath are optional extras, null when unused.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Un message destiné à l'utilisateur : l'agent l'écrit dans un fichier partagé,
/// l'UI le lit (et inversement). Titre et corps sont mis en forme à l'affichage,
/// depuis les clés + arguments — jamais pré-traduits, l'agent peut ne pas connaître la
/// langue de l'UI.
/// </summary>
[MessagePackObject]
public class AppMessage
{
    [Key(0)] public string Id { get; set; } = string.Empty;
    [Key(1)] public MessageSource Source { get; set; }
    [Key(2)] public MessageKind Kind { get; set; }
    [Key(3)] public string Title { get; set; } = string.Empty;
    [Key(4)] public string Body { get; set; } = string.Empty;
    [Key(5)] public DateTime CreatedUtc { get; set; }
    [Key(6)] public bool IsRead { get; set; }

    /// <summary>URL ouverte à l'action (notification Windows, clic dans l'onglet
    /// Messages, etc.). Null = pas d'action.</summary>
    [Key(7)] public string? ActionUrl { get; set; }

    /// <summary>Dossier de bibliothèque concerné, quand le message en porte un (fin
    /// d'import). Null = sans objet.</summary>
    [Key(8)] public string? LibraryPath { get; set; }

    /// <summary>Clés i18n portant le titre et le corps du message, résolues dans la
    /// langue de l'UI <b>au moment de l'affichage</b>, avec leurs arguments positionnels
    /// (<see cref="TitleArgs"/>, <see cref="BodyArgs"/>). Null ⇒ repli sur
    /// <see cref="Title"/>/<see cref="Body"/> pré-traduits.</summary>
    [Key(9)] public string? TitleKey { get; set; }
    /// <summary>
    /// Arguments matched by position to the placeholders of TitleKey; BodyArgs does the same for
    /// BodyKey.
    /// </summary>
    [Key(10)] public string[]? TitleArgs { get; set; }
    [Key(11)] public string? BodyKey { get; set; }
    [Key(12)] public string[]? BodyArgs { get; set; }
}
