// Stand-in for QuestPDF: finds the fonts PDFsharp draws with among the system fonts
// (Windows Fonts folder, the usual Linux and macOS font folders) (see README).
using PdfSharp.Fonts;

namespace QuestPDF.Fluent
{
    internal sealed class SystemFontResolver : IFontResolver
    {
        private static readonly string[] Fallbacks = ["arial", "liberationsans", "dejavusans", "segoeui"];
        private readonly Lazy<List<string>> _files = new(FindFontFiles);

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            foreach (var family in Fallbacks.Prepend(Normalize(familyName)))
            {
                var faces = _files.Value
                    .Where(f => Normalize(Path.GetFileNameWithoutExtension(f)).StartsWith(family, StringComparison.Ordinal))
                    .Where(f => !Path.GetFileName(f).Contains("italic", StringComparison.OrdinalIgnoreCase)
                                && !Path.GetFileName(f).Contains("oblique", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => Path.GetFileName(f).Length)
                    .ToList();
                var regular = faces.FirstOrDefault(f => !IsBold(f, family));
                var boldFace = faces.FirstOrDefault(f => IsBold(f, family));
                if (bold && boldFace is not null)
                {
                    return new FontResolverInfo(boldFace);
                }

                if (regular is not null)
                {
                    return new FontResolverInfo(regular, bold, italic);
                }
            }

            var any = _files.Value.FirstOrDefault();
            return any is null ? null : new FontResolverInfo(any, bold, italic);
        }

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);

        private static bool IsBold(string file, string family)
        {
            var name = Normalize(Path.GetFileNameWithoutExtension(file));
            return name.Contains("bold", StringComparison.Ordinal) || name == family + "bd";
        }

        private static string Normalize(string name)
            => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant().Replace("regular", string.Empty);

        private static List<string> FindFontFiles()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var folders = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
                "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local", "share", "fonts"),
                "/Library/Fonts", "/System/Library/Fonts"
            };

            return folders
                .Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
                .SelectMany(f => Directory.EnumerateFiles(f, "*.ttf", SearchOption.AllDirectories))
                .Distinct()
                .ToList();
        }
    }
}
