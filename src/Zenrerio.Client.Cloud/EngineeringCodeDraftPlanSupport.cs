using System.Collections.Generic;
using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

/// <summary>
/// Carries one requested EngineeringCodeDraft artifact with its resolved file path and payload metadata.
/// </summary>
/// <param name="Reference">EngineeringCodeDraft artifact reference.</param>
/// <param name="DeliveryType">Declared delivery type for the artifact.</param>
/// <param name="FilePath">Resolved workspace file path.</param>
/// <param name="SizeBytes">EngineeringCodeDraft file size in bytes.</param>
/// <param name="ContentType">EngineeringCodeDraft content type label.</param>
public sealed record EngineeringCodeDraftPlanArtifact(
	ArtifactReference Reference,
	DeliveredArtifactType DeliveryType,
	string FilePath,

	long SizeBytes,
	string ContentType);

/// <summary>
/// Carries preparation data used to construct an EngineeringCodeDraft-focused execution plan.
/// </summary>
/// <param name="Goal">Goal that triggered this EngineeringCodeDraft plan.</param>
/// <param name="Planning">Cloud planning intent that produced this plan.</param>
/// <param name="Artifacts">Requested EngineeringCodeDraft artifacts with resolved file paths.</param>
/// <param name="Preconditions">Preconditions for the EngineeringCodeDraft analysis or transformation sequence.</param>
/// <param name="Postconditions">Postconditions for the EngineeringCodeDraft output or updated artifacts.</param>
public sealed record EngineeringCodeDraftPlanPreparation(
	string Goal,
	            CloudPlanningIntentSet Planning,
	IReadOnlyList<EngineeringCodeDraftPlanArtifact> Artifacts,
	IReadOnlyList<Condition> Preconditions,
	IReadOnlyList<Condition> Postconditions);
