/*
 * Immutable update data: manifests with sized, SHA-256-hashed file entries, a signed payload
 * wrapper, progress and result values, and transaction items.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Belvevik;

public record PatchFile(string Path, long Size, string Sha256);
public record PatchManifest(int Schema, string Version, long Release, string GameHost, List<PatchFile> Files, List<PatchFile> BaseFiles);
public record SignedManifest(string Payload, string Signature);
public record UpdateProgress(string Message, long Done = 0, long Total = 0);
public record UpdateResult(string Version, int Repaired, bool Offline);
public record TransactionItem(string Path, bool Existed, string Sha256);
