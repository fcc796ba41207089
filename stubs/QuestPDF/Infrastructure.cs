// Stand-in for QuestPDF: the settings and infrastructure types NorveVo uses (see README).
using QuestPDF.Fluent;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Stored only: the stand-in checks no licence.</summary>
        public static Infrastructure.LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community
    }

    public enum Unit
    {
        Centimetre
    }

    /// <summary>A place in the document that takes one element.</summary>
    public interface IContainer
    {
    }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    /// <summary>Text style; each call returns a new style based on this one.</summary>
    public sealed record TextStyle
    {
        internal static readonly TextStyle Default = new();

        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal bool? IsBold { get; init; }
        internal string? Color { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontFamily(string value) => this with { Family = value };
        public TextStyle SemiBold() => this with { IsBold = true };

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Family = Family ?? parent.Family,
            IsBold = IsBold ?? parent.IsBold,
            Color = Color ?? parent.Color
        };
    }
}
