/*
 * Keeps the library list in one index file under the application data folder. The constructor
 * loads that file and, when it holds no libraries, seeds it from the legacy
 * recent-output-directories setting. Every write method changes the in-memory index, saves the
 * whole index, then raises Changed. Paths are normalized before they are stored or compared, so
 * lookups by path ignore case and trailing separators. Machine ids from the optional identity
 * service record who created and last changed each entry, and the optional feature gate is
 * consulted when a second library is added or a foreign library is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Pcdt;

namespace PhotoOrganizer.Core.Services
{
    public class LibraryService : ILibraryService
    {
        private const string LibrariesFolder = "libraries";
        private const string IndexFileName = "libraries.pxf";

        private readonly IDirectoryConfigService _directoryConfigService;
        private readonly IRootPcdtFileService _rootPcdtFileService;
        private readonly IFeatureGateService? _featureGateService;
        private readonly IMachineIdentityService? _machineIdentity;
        private readonly IEntitlementService? _entitlementService;
        private readonly string _indexFilePath;
        /// <summary>
        /// The single in-memory copy of the index. All reads go through it and Save writes it
        /// whole; it is only loaded from disk in the constructor.
        /// </summary>
        private LibrariesIndex _index;

        public event EventHandler? Changed;

        public LibraryService(IDirectoryConfigService directoryConfigService)
            : this(directoryConfigService, new ApplicationDataPathProvider()) { }

        public LibraryService(IDirectoryConfigService directoryConfigService, IApplicationDataPathProvider pathProvider,
            IRootPcdtFileService? rootPcdtFileService = null, IFeatureGateService? featureGateService = null,
            IMachineIdentityService? machineIdentity = null, IEntitlementService? entitlementService = null)
        {
            _directoryConfigService = directoryConfigService;
            _rootPcdtFileService = rootPcdtFileService ?? new RootPcdtFileService();
            _featureGateService = featureGateService;
            _machineIdentity = machineIdentity;
            _entitlementService = entitlementService;

            var dir = pathProvider.GetApplicationDataSubPath(LibrariesFolder);
            Directory.CreateDirectory(dir);
            _indexFilePath = Path.Combine(dir, IndexFileName);

            // Load must come first, because the migration only seeds when the loaded index has no
            // libraries.
            _index = Load();
            MigrateFromRecentDirectoriesIfEmpty();
        }

        // ---------------------------------------------------------------- Read

        public IReadOnlyList<LibraryEntry> Libraries
        {
            get
            {
                // the default library is always listed first, then the rest most-recently-used first
                var def = DefaultLibrary;
                // With no libraries, DefaultLibrary is null and this returns an empty list.
                // Example: A used at 10:00, B at 12:00 and C at 11:00, with A pinned, gives A, B,
                // C; without a pin, B is the default and the list is B, C, A.
                if (def == null)
                    return _index.Libraries.OrderByDescending(l => l.LastUsedUtc).ToList();
                var others = _index.Libraries.Where(l => l.Id != def.Id)
                    .OrderByDescending(l => l.LastUsedUtc).ToList();
                return new List<LibraryEntry> { def }.Concat(others).ToList();
            }
        }

        public LibraryEntry? DefaultLibrary
        {
            get
            {
                // A pinned id wins only while that library still exists. A dangling id falls back
                // to the most recently used library, which IsDefaultAuto also reports as
                // automatic.
                if (_index.DefaultLibraryId != null)
                {
                    var pinned = FindById(_index.DefaultLibraryId);
                    if (pinned != null) return pinned;
                }
                return GetMostRecentlyUsed();
            }
        }

        public bool IsDefaultAuto => _index.DefaultLibraryId == null || FindById(_index.DefaultLibraryId) == null;

        public bool HasAnsweredDefaultPrompt => _directoryConfigService.GetApplicationSettings().HasAnsweredDefaultLibraryPrompt;

        public bool AskToChangeDefault
        {
            get => _directoryConfigService.GetApplicationSettings().AskToChangeDefaultLibrary;
            set
            {
                var s = _directoryConfigService.GetApplicationSettings();
                // Saving is skipped when the value is unchanged, so repeated sets cost no settings
                // write.
                if (s.AskToChangeDefaultLibrary == value) return;
                s.AskToChangeDefaultLibrary = value;
                _directoryConfigService.SaveApplicationSettings(s);
            }
        }

        public LibraryEntry? GetMostRecentlyUsed() =>
            _index.Libraries.OrderByDescending(l => l.LastUsedUtc).FirstOrDefault();

        public LibraryEntry? FindByPath(string path)
        {
            var normalized = NormalizePath(path);
            // Blank or whitespace input normalizes to empty and never matches. Stored paths are
            // normalized again on each comparison, so C:\Photos\ and c:\photos find the same
            // entry.
            if (normalized.Length == 0) return null;
            return _index.Libraries.FirstOrDefault(l =>
                string.Equals(NormalizePath(l.DirectoryPath), normalized, StringComparison.OrdinalIgnoreCase));
        }

        public LibraryEntry? FindById(string id) => _index.Libraries.FirstOrDefault(l => l.Id == id);

        // ---------------------------------------------------------------- Write

        public LibraryEntry AddOrGet(string directoryPath, out bool created,
            LibraryLayout layout = LibraryLayout.ByDate)
        {
            return AddOrGetCore(directoryPath, null, null, layout, out created);
        }

        public LibraryEntry AddOrGet(string directoryPath, string? preferredId, string? name,
            out bool created, LibraryLayout layout = LibraryLayout.ByDate)
        {
            return AddOrGetCore(directoryPath, preferredId, name, layout, out created);
        }

        /// <summary>Ids are filenames, so reject anything that could be a path separator or contain odd chars.</summary>
        internal static bool IsSafeLibraryId(string? id) =>
            !string.IsNullOrEmpty(id) && id!.Length <= 64 &&
            id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

        private LibraryEntry AddOrGetCore(string directoryPath, string? preferredId, string? name,
            LibraryLayout layout, out bool created)
        {
            // An existing entry for the same normalized path is returned as it is. The preferred
            // id, name and layout are then ignored, and nothing is saved or raised.
            var existing = FindByPath(directoryPath);
            if (existing != null)
            {
                created = false;
                return existing;
            }

            var normalized = NormalizePath(directoryPath);
            var entry = new LibraryEntry
            {
                DirectoryPath = normalized,
                Name = string.IsNullOrWhiteSpace(name) ? GetFolderName(normalized) : name!.Trim(),
                LastUsedUtc = DateTime.UtcNow,
                Layout = layout,
                CreatedByMachineId = CurrentMachineId,
                LastModifiedByMachineId = CurrentMachineId,
            };

            // adopt the preferred id when it is safe and not already in use
            if (IsSafeLibraryId(preferredId) && FindById(preferredId!) == null)
                entry.Id = preferredId!;

            // When the preferred id is unsafe or already taken, the entry keeps its initial Id.
            _index.Libraries.Add(entry);
            Save();
            created = true;
            // enforce the library count limit, counting Pool and other libraries separately
            bool isPool = layout == LibraryLayout.Pool;
            // Pool libraries and all other layouts are counted as separate groups. Example: with
            // one Pool and one ByDate library, adding a second ByDate library gives count 2 and
            // checks MultipleLibraries with "2". Adding the first Pool library gives count 1 and
            // checks nothing. The check runs after the entry is added and saved.
            int count = _index.Libraries.Count(l => (l.Layout == LibraryLayout.Pool) == isPool);
            if (count > 1)
                _featureGateService?.Check(isPool ? ProductFeature.MultiplePoolLibraries
                                                  : ProductFeature.MultipleLibraries, count.ToString());
            Changed?.Invoke(this, EventArgs.Empty);
            return entry;
        }

        public void Rename(string id, string name)
        {
            var entry = FindById(id);
            if (entry == null) return;
            // A blank name resets the display name to the folder name instead of storing an empty
            // one.
            entry.Name = string.IsNullOrWhiteSpace(name) ? GetFolderName(entry.DirectoryPath) : name.Trim();
            entry.LastModifiedByMachineId = CurrentMachineId;
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void SetDefault(string id)
        {
            // Unknown ids are ignored, so a pin always names an entry that existed when it was
            // set. Choosing a default also records that the default-library prompt has been
            // answered.
            if (FindById(id) == null) return;
            _index.DefaultLibraryId = id;
            Save();
            MarkDefaultPromptAnswered();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Remove(string id)
        {
            var entry = FindById(id);
            if (entry == null) return;
            _index.Libraries.Remove(entry);
            // Ordinal comparison matches the exact == comparison that FindById uses for ids.
            if (string.Equals(_index.DefaultLibraryId, id, StringComparison.Ordinal))
                _index.DefaultLibraryId = null; // fall back to MRU
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void MarkDefaultPromptAnswered()
        {
            var s = _directoryConfigService.GetApplicationSettings();
            // Only the first call writes settings; later calls return early.
            if (s.HasAnsweredDefaultLibraryPrompt) return;
            s.HasAnsweredDefaultLibraryPrompt = true;
            _directoryConfigService.SaveApplicationSettings(s);
        }

        public void Touch(string id)
        {
            var entry = FindById(id);
            if (entry == null) return;
            // A fresh LastUsedUtc makes this the most recently used library, and so the default
            // whenever no library is pinned.
            entry.LastUsedUtc = DateTime.UtcNow;
            entry.LastModifiedByMachineId = CurrentMachineId;
            // using a library on a machine other than its creator is cross-machine access
            if (IsForeignLibrary(entry))
                _featureGateService?.Check(ProductFeature.CrossMachineLibraryAccess, null);
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public bool IsForeignLibrary(LibraryEntry entry)
        {
            var current = CurrentMachineId;
            // If either id is missing, such as an entry without a creator or a service with no
            // identity provider, the library counts as local and is never foreign. Machine ids are
            // compared without regard to case.
            return !string.IsNullOrEmpty(entry.CreatedByMachineId) && !string.IsNullOrEmpty(current)
                && !string.Equals(entry.CreatedByMachineId, current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A foreign library is read-only unless the entitlement service grants cross-machine
        /// access. With no entitlement service, every foreign library is read-only.
        /// </summary>
        public bool IsLibraryReadOnly(LibraryEntry entry)
            => IsForeignLibrary(entry) && !(_entitlementService?.HasFeature(
                ProductFeature.CrossMachineLibraryAccess) ?? false);

        /// <summary>
        /// An empty machine guid is treated the same as having no identity service, giving null.
        /// </summary>
        private string? CurrentMachineId => _machineIdentity?.GetMachineGuid() is { Length: > 0 } id ? id : null;

        // ------------------------------------------------------------ Persistence

        private LibrariesIndex Load()
        {
            // The .pxf index is tried first, then a file with the same name and a .pcdata
            // extension; the first that reads to a non-null index wins. Save always writes the
            // .pxf path, so an index loaded from .pcdata is written back as .pxf on the next
            // change.
            foreach (var candidate in new[] { _indexFilePath, Path.ChangeExtension(_indexFilePath, ".pcdata") })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    var index = _rootPcdtFileService.Read<LibrariesIndex>(candidate, 11);
                    if (index != null) return index;
                }
                catch (Exception)
                {
                    // unreadable index — try the next candidate rather than crash
                }
            }
            // No file, or no readable file, gives an empty index, which the constructor then tries
            // to seed from legacy settings.
            return new LibrariesIndex();
        }

        private void Save()
        {
            try
            {
                // The whole index is rewritten on every change.
                _rootPcdtFileService.Write(_indexFilePath, 11, _index);
            }
            catch (Exception)
            {
                // best-effort; the in-memory index stays usable for this session
            }
        }

        /// <summary>
        /// One-time migration: seed the index from the legacy RecentOutputDirectories list so an upgrade
        /// doesn't present a fresh, empty library list.
        /// </summary>
        private void MigrateFromRecentDirectoriesIfEmpty()
        {
            // Even one existing library skips migration entirely. If the legacy list yields
            // nothing, nothing is saved and the check repeats on the next construction.
            if (_index.Libraries.Count > 0) return;

            var settings = _directoryConfigService.GetApplicationSettings();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var legacy = new List<string>();
            foreach (var raw in settings.RecentOutputDirectories ?? new List<string>())
            {
                var normalized = NormalizePath(raw);
                // Blank entries are dropped. Duplicates are removed case-insensitively after
                // normalization, keeping the first occurrence.
                if (normalized.Length == 0 || !seen.Add(normalized)) continue;
                legacy.Add(normalized);
            }
            if (legacy.Count == 0) return;

            var now = DateTime.UtcNow;
            for (int i = 0; i < legacy.Count; i++)
            {
                var dir = legacy[i];
                // Example: three legacy paths get LastUsedUtc now, now minus 1 s and now minus 2
                // s, so sorting most-recent-first keeps their legacy order. No layout or machine
                // ids are set here.
                _index.Libraries.Add(new LibraryEntry
                {
                    DirectoryPath = dir,
                    Name = GetFolderName(dir),
                    // preserve order: first legacy entry is most recent
                    LastUsedUtc = now.AddSeconds(-i),
                });
            }
            Save();
        }

        // ---------------------------------------------------------------- Helpers

        internal static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            try
            {
                // GetFullPath resolves relative paths against the current directory. Trailing
                // separators are then stripped, so C:\Photos\ and C:\Photos compare equal.
                var full = Path.GetFullPath(path).TrimEnd('\\', '/');
                // Example: C:\ trims to C:, which on its own names the drive's current directory,
                // so the separator is added back to give C:\.
                if (full.Length == 2 && full[1] == ':') full += Path.DirectorySeparatorChar; // keep drive roots valid
                return full;
            }
            catch
            {
                // A path that GetFullPath rejects is kept as given, minus trailing separators, so
                // it still compares consistently.
                return path.TrimEnd('\\', '/');
            }
        }

        internal static string GetFolderName(string path)
        {
            var trimmed = path.TrimEnd('\\', '/');
            var name = Path.GetFileName(trimmed);
            // Example: C:\Photos\2020\ gives 2020. Where no folder name remains, such as a drive
            // root, the whole path is used as the name.
            return string.IsNullOrEmpty(name) ? path : name;
        }
    }
}
