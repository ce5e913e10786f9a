/*
 * Immutable result holding allowed and reapproval flags plus a list of reason strings.
 */
using System.Collections.Generic;

namespace Zenrerio.Client.Application;

public sealed record RepairGuardDecision(
    bool Allowed,
    bool RequiresReapproval,
    IReadOnlyList<string> Reasons);
