-- Local workspace database of the client. Times are UTC ISO-8601 text ("O" format), so text
-- order is time order. Applied on every open; every statement is idempotent.
PRAGMA journal_mode = WAL;

CREATE TABLE IF NOT EXISTS tasks (
    task_id TEXT PRIMARY KEY,
    project_id TEXT NOT NULL,
    status TEXT NOT NULL,
    context_version INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_tasks_project ON tasks (project_id, updated_at);

CREATE TABLE IF NOT EXISTS plans (
    plan_id TEXT PRIMARY KEY,
    task_id TEXT NOT NULL,
    plan_version INTEGER NOT NULL,
    plan_hash TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    status TEXT NOT NULL,
    received_at TEXT NOT NULL,
    transaction_attempt_id TEXT);
CREATE INDEX IF NOT EXISTS ix_plans_task ON plans (task_id);

CREATE TABLE IF NOT EXISTS approvals (
    approval_id TEXT PRIMARY KEY,
    plan_id TEXT NOT NULL,
    plan_version INTEGER NOT NULL,
    plan_hash TEXT NOT NULL,
    project_fingerprint TEXT NOT NULL,
    decision TEXT NOT NULL,
    signed_by TEXT NOT NULL,
    signature TEXT NOT NULL,
    approved_at TEXT NOT NULL,
    expires_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_approvals_plan ON approvals (plan_id, plan_hash);

CREATE TABLE IF NOT EXISTS snapshots (
    snapshot_id TEXT PRIMARY KEY,
    transaction_id TEXT NOT NULL,
    project_fingerprint TEXT NOT NULL,
    object_manifest_hash TEXT NOT NULL,
    local_uri TEXT NOT NULL,
    verified INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    snapshot_hash TEXT);
CREATE INDEX IF NOT EXISTS ix_snapshots_transaction ON snapshots (transaction_id, created_at);

CREATE TABLE IF NOT EXISTS transactions (
    transaction_id TEXT PRIMARY KEY,
    plan_id TEXT NOT NULL,
    plan_version INTEGER NOT NULL,
    status TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_transactions_plan ON transactions (plan_id, plan_version);

CREATE TABLE IF NOT EXISTS transaction_steps (
    transaction_id TEXT NOT NULL,
    step_id TEXT NOT NULL,
    idempotency_key TEXT NOT NULL,
    status TEXT NOT NULL,
    attempt INTEGER NOT NULL,
    error_code TEXT,
    result_hash TEXT,
    result_json TEXT,
    updated_at TEXT NOT NULL,
    PRIMARY KEY (transaction_id, step_id));

CREATE TABLE IF NOT EXISTS event_sequences (
    task_id TEXT PRIMARY KEY,
    sequence INTEGER NOT NULL);

CREATE TABLE IF NOT EXISTS outbox (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    message_type TEXT NOT NULL,
    aggregate_id TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    attempt INTEGER NOT NULL DEFAULT 0,
    claim_token TEXT,
    lease_until TEXT,
    next_attempt_at TEXT,
    last_error_code TEXT,
    last_error_summary TEXT,
    dead_lettered_at TEXT,
    sent_at TEXT,
    created_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_outbox_pending ON outbox (sent_at, dead_lettered_at, id);

CREATE TABLE IF NOT EXISTS execution_evidence (
    transaction_id TEXT PRIMARY KEY,
    project_id TEXT NOT NULL,
    outcome TEXT NOT NULL,
    compile_report_json TEXT,
    final_diff_json TEXT,
    updated_at TEXT NOT NULL);

CREATE TABLE IF NOT EXISTS agent_conversations (
    conversation_id TEXT PRIMARY KEY,
    project_id TEXT NOT NULL,
    title TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_agent_conversations_project ON agent_conversations (project_id, updated_at);

CREATE TABLE IF NOT EXISTS agent_messages (
    message_id TEXT PRIMARY KEY,
    project_id TEXT NOT NULL,
    conversation_id TEXT NOT NULL,
    role TEXT NOT NULL,
    content TEXT NOT NULL,
    task_id TEXT,
    metadata_json TEXT,
    created_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_agent_messages_conversation ON agent_messages (project_id, conversation_id, created_at);

CREATE TABLE IF NOT EXISTS asset_candidates (
    candidate_id TEXT PRIMARY KEY,
    project_id TEXT NOT NULL,
    name TEXT NOT NULL,
    asset_type TEXT NOT NULL,
    plc_family TEXT NOT NULL,
    source_relative_path TEXT NOT NULL,
    manifest_json TEXT NOT NULL,
    status TEXT NOT NULL,
    cloud_response_json TEXT,
    review_response_json TEXT,
    last_error TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_asset_candidates_project ON asset_candidates (project_id, updated_at);

CREATE TABLE IF NOT EXISTS engineering_code_drafts (
    draft_id TEXT PRIMARY KEY,
    project_id TEXT NOT NULL,
    conversation_id TEXT NOT NULL,
    message_id TEXT NOT NULL,
    directory_path TEXT NOT NULL,
    manifest_json TEXT NOT NULL,
    manifest_hash TEXT NOT NULL,
    validation_status TEXT NOT NULL,
    finding_count INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    integrity_error TEXT);
CREATE INDEX IF NOT EXISTS ix_engineering_code_drafts_conversation ON engineering_code_drafts (project_id, conversation_id);

-- Evidence content is stored only as the protector's output, bound to project, id and version.
CREATE TABLE IF NOT EXISTS evidence (
    project_id TEXT NOT NULL,
    evidence_id TEXT NOT NULL,
    version INTEGER NOT NULL,
    evidence_type TEXT NOT NULL,
    content_hash TEXT NOT NULL,
    locator_json TEXT NOT NULL,
    classification TEXT NOT NULL,
    protected_content BLOB NOT NULL,
    created_at TEXT NOT NULL,
    PRIMARY KEY (project_id, evidence_id, version));
