/*
 * The six embedded locale tables: each holds every key the program's labels read.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PhotoCleaner.Avalonia.Services;

namespace Selletix.Tests.App;

public class LocaleTests
{
    private static Dictionary<string, string> Table(string code)
    {
        using var stream = typeof(LocalizationManager).Assembly.GetManifestResourceStream($"Selletix.Locales.{code}.json");
        Assert.NotNull(stream);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;
    }

    [Fact]
    public void Every_locale_table_holds_every_key_the_labels_read()
    {
        var loc = LocalizationManager.Instance;
        var labels = typeof(LocalizationManager).GetProperties()
            .Where(p => p.PropertyType == typeof(string) && p.Name != nameof(LocalizationManager.Language)).ToList();
        var en = Table("en");
        try
        {
            foreach (var language in LocalizationManager.SupportedLanguages)
            {
                var table = Table(language.Code);
                Assert.Equal(en.Keys.Order(), table.Keys.Order());
                loc.Language = language.Code;
                // A key missing from the tables comes back as the key itself.
                // "macOS" is a name the code writes as it is, not a key.
                var values = table.Values.Append("macOS").ToHashSet();
                var missing = labels.Select(p => (string)p.GetValue(loc)!)
                    .Where(v => Regex.IsMatch(v, "^[a-z][A-Za-z0-9]+$") && !table.ContainsKey(v) && !values.Contains(v)).ToList();
                Assert.Empty(missing);
            }
        }
        finally
        {
            loc.Language = "en";
        }
    }
}
