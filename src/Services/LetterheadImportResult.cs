/*
 * Immutable record pairing two path strings, SourcePath and ImagePath, compared by value equality.
 */
namespace ZalriTia.Services;

public sealed record LetterheadImportResult(string SourcePath, string ImagePath);
