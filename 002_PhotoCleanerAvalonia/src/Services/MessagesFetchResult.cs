using System.Collections.Generic;

using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// What happened when the desktop tried to fetch the support Messages channel.
/// </summary>
public record MessagesFetchResult(
    MessagesFetchStatus Status,
    IReadOnlyList<AppMessage> Messages);
