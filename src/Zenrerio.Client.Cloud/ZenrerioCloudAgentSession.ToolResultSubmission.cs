using System.Text.Json;
using Zenrerio.Client.Contracts;

namespace Zenrerio.Client.Cloud;

public sealed partial class ZenrerioCloudAgentSession
{
    private sealed partial class SessionState
    {
        /// <summary>
        /// Sends one pending result. An accepted receipt settles it like a tool_result.accepted
        /// event (removed from pending, counted once); a refused one stays pending for the next
        /// reconciliation. A failed send is reported to the failure hooks and rethrown with the
        /// result still pending in the checkpoint, so a resumed run sends it again.
        /// </summary>
        public async Task SubmitToolResultAsync(ToolResultRequest result, CancellationToken cancellationToken)
        {
            ToolResultReceipt receipt;
            try
            {
                receipt = await SubmitResultAsync(result, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                await NotifySubmitFailed(result, exception, cancellationToken);
                throw;
            }

            CloudStateVersion = Math.Max(CloudStateVersion, receipt.CloudStateVersion);
            if (receipt.Accepted)
            {
                SettleAccepted(result.ToolCallId, receipt.ToolResultId);
            }
            EmitCheckpoint();
        }

        /// <summary>Settles a pending result once: removed from pending, marked handled, counted.</summary>
        private void SettleAccepted(string toolCallId, string? toolResultId)
        {
            if (PendingResults.Remove(toolCallId))
            {
                HandledToolCalls.Add(toolCallId);
                LastToolResultId = toolResultId ?? LastToolResultId;
                AcceptedResults += 1;
            }
        }
    }

    /// <summary>Reads next_action by its wire name, as the receipt's next_action is read.</summary>
    private static bool TryReadNextAction(JsonElement node, out ToolResultNextAction nextAction)
    {
        try
        {
            nextAction = node.Deserialize<ToolResultNextAction>(ZenrerioJson.SerializerOptions);
            return true;
        }
        catch (JsonException)
        {
            nextAction = default;
            return false;
        }
    }
}
