namespace Launcher.Core.Mods;

/// <summary>Writes an instance as a Modrinth <c>.mrpack</c>: files Modrinth knows by their hash go in as
/// downloads, the rest are bundled under <c>overrides/</c>.</summary>
public interface IMrpackExporter
{
    Task<ExportResult> ExportAsync(string instanceId, string path, MrpackExportOptions options, IProgress<ExportProgress> progress);
}

public sealed record MrpackExportOptions;

/// <summary>Phase "hashing", "resolving" or "writing"; <see cref="Total"/> 0 while the amount is unknown.</summary>
public sealed record ExportProgress(string Phase, int Total, double Fraction);

public sealed record ExportResult(int FilesReferenced, int FilesBundled);
