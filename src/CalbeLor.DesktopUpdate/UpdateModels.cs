/*
 * Immutable records describing an update catalog: a version with guide and release-notes links,
 * plus downloadable packages per architecture.
 */
using System.Collections.Generic;

namespace CalbeLor.DesktopUpdate;

public sealed record UpdateCatalog(
    string? Version,
    string? InstallationGuideUrl,
    string? ReleaseNotesUrl,
    List<UpdatePackage> Packages);

/// <summary>
/// Every package field is nullable, so readers must handle absent values.
/// </summary>
public sealed record UpdatePackage(
    string? Architecture,
    string? FileName,
    string? DownloadUrl,
    string? Sha256,
    long? SizeBytes,
    bool? Recommended);
