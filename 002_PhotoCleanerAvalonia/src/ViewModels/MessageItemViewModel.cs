/*
 * Wraps AppMessage records as bindable inbox rows and category filter entries, and maps each
 * message kind to an icon and a localised label. Row view models read every displayed value
 * straight from the message and the shared localisation manager, and send read and delete actions
 * to IMessageService instead of changing the message directly. Because the read flag and the
 * localised texts are computed properties, the owner must call RefreshState or RefreshLocalized to
 * raise change notifications. Filter entries hold a fixed kind and count and report a click
 * through a callback. Kinds not listed in MessageKindIcons get a mail icon and a generic label.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>消息列表项 VM：显示消息、已读切换 / 收起展开 / 删除。</summary>
public class MessageItemViewModel : BaseViewModel
{
    private readonly IMessageService _messageService;
    /// <summary>
    /// Optional callback that receives the library path; when null, HasLibrary is false and
    /// OpenLibraryCommand opens nothing.
    /// </summary>
    private readonly Action<string>? _openLibrary;

    public AppMessage Message { get; }

    public string Id => Message.Id;
    // 标题/正文取当前界面语言的那一份（仅展示用）。
    public string Title => LocalizedMessageText.TitleOf(Message);
    public string Body => LocalizedMessageText.BodyOf(Message);
    public bool IsRead => Message.IsRead;
    public bool IsUnread => !Message.IsRead;

    /// <summary>来源标签文本：应用 / 在线（本地化）。</summary>
    public string SourceTagText =>
        Message.Source == MessageSource.Online ? LocalizationManager.Instance.MsgTagOnline
                                               : LocalizationManager.Instance.MsgTagApp;

    /// <summary>是否为在线消息。</summary>
    public bool IsOnline => Message.Source == MessageSource.Online;

    // 相对时间（"刚刚 / X 分钟前 / …"）。
    public string TimeText => RelativeTimeFormatter.FormatAgo(Message.CreatedUtc);

    /// <summary>完整时间（本地化）。</summary>
    public string FullDateText => Message.CreatedUtc
        .ToLocalTime().ToString("f", CultureInfo.GetCultureInfo(LocalizationManager.Instance.Language));

    public string? ActionUrl => Message.ActionUrl;
    /// <summary>
    /// Whitespace-only URLs count as absent here, but ActionUrl still returns the raw value.
    /// </summary>
    public bool HasActionUrl => !string.IsNullOrWhiteSpace(Message.ActionUrl);

    // —— 分类徽标 ——
    public bool HasLibrary => _openLibrary != null && !string.IsNullOrWhiteSpace(Message.LibraryPath);
    public ICommand OpenLibraryCommand { get; }
    public bool IsKindLib => Message.Kind == MessageKind.Library;
    public bool IsKindSync => Message.Kind == MessageKind.Sync;
    public bool IsKindDevice => Message.Kind == MessageKind.Device;
    public bool IsKindUpdate => Message.Kind == MessageKind.Update;
    public bool IsKindOrganize => Message.Kind == MessageKind.Organize;
    public bool IsKindImport => Message.Kind == MessageKind.Import;
    public bool IsKindTrial => Message.Kind == MessageKind.Trial;
    /// <summary>
    /// Looked up from resources on every read and may be null, so the view must allow a missing
    /// icon.
    /// </summary>
    public StreamGeometry? Icon => MessageKindIcons.Resolve(Message.Kind);

    // 展开状态，默认折叠。
    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public ICommand MarkReadCommand { get; }
    public ICommand ToggleExpandCommand { get; }
    public ICommand DeleteCommand { get; }

    public MessageItemViewModel(AppMessage message, IMessageService messageService, Action<string>? openLibrary = null)
    {
        Message = message;
        _messageService = messageService;
        _openLibrary = openLibrary;
        OpenLibraryCommand = new RelayCommand(() =>
        {
            // Opening a library also counts as reading the message, so the command calls MarkRead
            // after invoking the callback, but only while the message is unread.
            if (!string.IsNullOrEmpty(Message.LibraryPath)) _openLibrary?.Invoke(Message.LibraryPath!);
            if (!Message.IsRead) _messageService.MarkRead(Message.Id);
        });

        MarkReadCommand = new RelayCommand(() =>
        {
            // Skips the service call for messages that are already read; the row's IsRead binding
            // updates only after RefreshState is called.
            if (!Message.IsRead) _messageService.MarkRead(Message.Id);
        });
        ToggleExpandCommand = new RelayCommand(() =>
        {
            IsExpanded = !IsExpanded;
        });
        // Removal goes only through the service; this view model holds no list, so it cannot drop
        // its own row.
        DeleteCommand = new RelayCommand(() => _messageService.Remove(Message.Id));
    }

    /// <summary>IsRead 是普通属性：在列表外改已读态时调此刷新。</summary>
    public void RefreshState()
    {
        // IsUnread is the negation of the same flag, so both must be raised together or bound
        // badges fall out of sync.
        OnPropertyChanged(nameof(IsRead));
        OnPropertyChanged(nameof(IsUnread));
    }

    /// <summary>语言切换时刷新界面语言相关展示。</summary>
    public void RefreshLocalized()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Body));
        OnPropertyChanged(nameof(SourceTagText));
        // The relative text is worked out from the current time when read, so a row showing "5
        // minutes ago" keeps that text until this refresh runs again.
        OnPropertyChanged(nameof(TimeText));
        OnPropertyChanged(nameof(FullDateText));
    }
}

/// <summary>消息分类筛选条目（带计数 / 选中态 / 语言切换刷新）。</summary>
public class MessageKindFilterViewModel : BaseViewModel
{
    private bool _isSelected;

    public MessageKind Kind { get; }
    public string Label => MessageKindIcons.Label(Kind);
    /// <summary>
    /// Count is set once at construction; a changed count needs a new filter instance.
    /// </summary>
    public int Count { get; }
    public StreamGeometry? Icon { get; }

    public ICommand SelectCommand { get; }

    // 分类徽标样式绑定（与列表项一致）。
    public bool IsKindLib => Kind == MessageKind.Library;
    public bool IsKindSync => Kind == MessageKind.Sync;
    public bool IsKindDevice => Kind == MessageKind.Device;
    public bool IsKindUpdate => Kind == MessageKind.Update;
    public bool IsKindOrganize => Kind == MessageKind.Organize;
    public bool IsKindImport => Kind == MessageKind.Import;
    public bool IsKindTrial => Kind == MessageKind.Trial;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public MessageKindFilterViewModel(MessageKind kind, int count, Action<MessageKind?> select)
    {
        Kind = kind;
        Count = count;
        Icon = MessageKindIcons.Resolve(kind);
        // The command only reports its own kind to the callback and never sets IsSelected, so
        // whoever handles the callback must update the selection state of each entry.
        SelectCommand = new RelayCommand(() => select(kind));
    }

    /// <summary>语言切换时刷新标签。</summary>
    public void RefreshLabel() => OnPropertyChanged(nameof(Label));
}

/// <summary>消息种类 → 图标资源 / 本地化标签。</summary>
public static class MessageKindIcons
{
    /// <summary>
    /// Any kind outside the listed cases, including values added to the enum later, gets the
    /// IcoMail key.
    /// </summary>
    public static string ResourceKey(MessageKind kind) => kind switch
    {
        MessageKind.Library => "IcoLibrary",
        MessageKind.Sync => "IcoWifi",
        MessageKind.Device => "IcoMobile",
        MessageKind.Update => "IcoDownload",
        MessageKind.Organize => "IcoCheckCircle",
        MessageKind.Import => "IcoImport",
        MessageKind.Trial => "IcoGift",
        _ => "IcoMail",
    };

    public static string Label(MessageKind kind)
    {
        // Reads the manager's current strings at call time, which is why RefreshLabel only needs
        // to raise a notification for Label.
        var loc = LocalizationManager.Instance;
        return kind switch
        {
            MessageKind.Library => loc.MsgKindLibrary,
            MessageKind.Sync => loc.MsgKindSync,
            MessageKind.Device => loc.MsgKindDevice,
            MessageKind.Update => loc.MsgKindUpdate,
            MessageKind.Organize => loc.MsgKindOrganize,
            MessageKind.Import => loc.MsgKindImport,
            MessageKind.Trial => loc.MsgKindTrial,
            _ => loc.MsgKindGeneric,
        };
    }

    /// <summary>
    /// Chains the key lookup into IconResources, so kinds that fall back to IcoMail also fall back
    /// to the mail icon.
    /// </summary>
    public static StreamGeometry? Resolve(MessageKind kind) => IconResources.Resolve(ResourceKey(kind));
}
