namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>
    /// En rad i menyn Öppna senaste. Platshållaren (utan sökväg) visas när listan är tom och kan inte öppnas.
    /// </summary>
    public sealed class RecentFileEntry
    {
        public string? FullPath { get; init; }

        public bool CanOpen => !string.IsNullOrEmpty(FullPath);

        public string DisplayName => CanOpen ? Path.GetFileName(FullPath!) : "(Inga senaste filer)";

        public static RecentFileEntry CreatePlaceholder() => new();
    }
}
