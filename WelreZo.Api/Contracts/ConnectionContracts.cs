using WelreZo.Core.Connections;

namespace WelreZo.Api.Contracts;

/// <summary>Test a connection given its provider + plaintext string. Id is empty in the Add form.</summary>
public sealed record TestConnectionRequest(string Id, DatabaseEngine Engine, string ConnectionString);
/// <summary>Ok + a non-secret message; Warning carries the "read-write — DDL considered a risk" caution.</summary>
public sealed record TestConnectionResult(bool Ok, string Message, string? Warning = null);

/// <summary>
/// Password protects the exported file, and the import request carries it to read the file back.
/// </summary>
public sealed record ExportConnectionsRequest(IReadOnlyList<string> ConnectionIds, string Password);
/// <summary>Base64 .welrezo payload for the client to save (browser / native file dialog).</summary>
public sealed record ExportConnectionsResult(string FileBase64, string FileName);

/// <summary>
/// ConnectionIds may be left out and then arrives as null; the file and password come with every
/// import request.
/// </summary>
public sealed record ImportConnectionsRequest(string FileBase64, string Password, IReadOnlyList<string>? ConnectionIds = null);

/// <summary>Inspect = decrypt + preview (SameOrg when every id matches an existing connection).</summary>
public sealed record ImportInspectResult(bool SameOrg, IReadOnlyList<ImportItem> Items);
/// <summary>
/// Engine is a plain string here, unlike the DatabaseEngine enum taken by TestConnectionRequest.
/// </summary>
public sealed record ImportItem(string Id, string Name, string Engine, string Host, string? Database, bool Allowed, string? RejectReason);
/// <summary>
/// Saved is a count, while Skipped lists the entries that were not saved.
/// </summary>
public sealed record ImportCommitResult(int Saved, IReadOnlyList<string> Skipped);
