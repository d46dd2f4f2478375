/*
 * Declares storage keyed by connection id and database for scanned column risk flags with their
 * schema version and for column decisions. It also reads back the review state and the confirmed
 * meanings as a string map.
 */
namespace WelreZo.Core.Annotations;

public interface IColumnAnnotationStore
{
    Task<DatabaseReviewState> GetAsync(string connectionId, string database, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, string>> GetConfirmedMeaningsAsync(string connectionId, string database, CancellationToken ct = default);
    Task SaveScanAsync(string connectionId, string database, string schemaVersion, IReadOnlyList<ColumnRiskFlag> flags, CancellationToken ct = default);
    Task SaveDecisionsAsync(string connectionId, string database, IReadOnlyList<ColumnDecision> decisions, CancellationToken ct = default);
}
