/*
 * Builds a lookup of safety facts for semantic candidates from one batch of observations, and
 * answers which facts apply to a given signal. Create checks the identifiers, flags addresses that
 * more than one candidate claims, and stores each candidate's facts two ways: by candidate id and
 * grouped by signal id. Resolve reads these two maps. Any case it cannot tie to exactly one known
 * candidate of that signal gets facts with every flag false.
 */
namespace Zenrerio.Client.Application
{
    public sealed class SemanticCandidateSafetyIndex
    {
        private readonly IReadOnlyDictionary<string, SemanticCandidateSafetyFacts> _byCandidateId;
        private readonly IReadOnlyDictionary<string, IReadOnlyList<SemanticCandidateSafetyFacts>> _bySignalId;

        private SemanticCandidateSafetyIndex(
            IReadOnlyDictionary<string, SemanticCandidateSafetyFacts> byCandidateId,
            IReadOnlyDictionary<string, IReadOnlyList<SemanticCandidateSafetyFacts>> bySignalId)
        {
            _byCandidateId = byCandidateId;
            _bySignalId = bySignalId;
        }

        public static SemanticCandidateSafetyIndex Create(IEnumerable<SemanticCandidateObservation> observations)
        {
            ArgumentNullException.ThrowIfNull(observations);
            // The sequence is copied into an array once because the checks and projections below
            // each enumerate it again.
            var items = observations.ToArray();
            if (items.Any(item => string.IsNullOrWhiteSpace(item.CandidateId) ||
                string.IsNullOrWhiteSpace(item.SignalId)))
            {
                throw new InvalidDataException(
                    "Semantic candidates require non-empty candidate and signal identifiers.");
            }

            // Candidate ids are compared ordinally, so "A1" and "a1" count as two distinct
            // candidates, while signal ids are later matched ignoring case.
            var distinctCandidateCount = items.Select(item => item.CandidateId)
                .Distinct(StringComparer.Ordinal).Count();
            if (distinctCandidateCount != items.Length)
            {
                throw new InvalidDataException("Semantic candidate identifiers must be unique.");
            }

            // A physical slot observed with multiple candidate identities is
            // inherently untrusted.
            var conflictingAddresses = items
                .Where(item => !string.IsNullOrWhiteSpace(item.Address))
                .GroupBy(item => item.Address!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(group => group
                    .Select(item => item.CandidateId)
                    .Distinct(StringComparer.Ordinal)
                    .Count() > 1)
                .Select(group => group.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Addresses are trimmed and compared ignoring case, so observations at " X10" and
            // "x10" with candidate ids A and B both get AddressConflict true. The final true marks
            // each indexed candidate's binding as verified.
            var facts = items.Select(item => new SemanticCandidateSafetyFacts(
                item.SignalId,
                !string.IsNullOrWhiteSpace(item.Address) &&
                    conflictingAddresses.Contains(item.Address.Trim()),
                item.ActiveLevelDeclared,
                item.SignalBindingPresent,
                item.UserConfirmed,
                true)).ToArray();

            // facts[index] lines up with items by position because both arrays keep the same
            // order. Grouping by signal lets one signal hold several candidates.
            return new SemanticCandidateSafetyIndex(
                items.Select((item, index) => (item.CandidateId, Facts: facts[index]))
                    .ToDictionary(item => item.CandidateId, item => item.Facts, StringComparer.Ordinal),
                facts.GroupBy(item => item.SignalId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => (IReadOnlyList<SemanticCandidateSafetyFacts>)group.ToArray(),
                        StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A given candidate id is final: unknown ids, and ids of another signal's candidate, never
        /// fall back to the signal lookup.
        /// </summary>
        public SemanticCandidateSafetyFacts Resolve(string? candidateId, string signalId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(signalId);
            // A null, empty or whitespace candidate id counts as absent and goes on to the signal
            // lookup.
            if (!string.IsNullOrWhiteSpace(candidateId))
            {
                return _byCandidateId.TryGetValue(candidateId, out var facts)
                    && string.Equals(facts.SignalId, signalId, StringComparison.OrdinalIgnoreCase)
                    ? facts
                    : Unverified(signalId);
            }

            // Without a candidate id, only a signal with exactly one candidate resolves. A signal
            // with zero or two candidates gets Unverified, since the lookup cannot choose between
            // them.
            return _bySignalId.TryGetValue(signalId, out var matches) && matches.Count == 1
                ? matches[0]
                : Unverified(signalId);
        }

        /// <summary>
        /// These facts carry the requested signal id, so callers still see which signal failed to
        /// resolve.
        /// </summary>
        private static SemanticCandidateSafetyFacts Unverified(string signalId) =>
            new(signalId,
                AddressConflict: false,
                ActiveLevelKnown: false,
                DeviceBindingPresent: false,
                UserConfirmed: false,
                CandidateBindingVerified: false);
    }
}
