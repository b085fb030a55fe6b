/*
 * Stores local game projects and their to-do items in a SQLite database, one project per
 * normalized folder path. Each public data method first runs EnsureSchemaAsync, then opens its own
 * short-lived connection through OpenAsync. Multi-step writes (batch import, relocation, removal)
 * run inside one transaction that is committed only at the end. Timestamps are written by Format
 * and read back by ParseRequired. The only instance state is the database path, the connection
 * string derived from it, and the EngineVersionChanged event.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace BraroLio.Core.Projects;

/// <summary>本地项目库：项目 / 待办的 SQLite 持久化（默认使用 <see cref="Data.AppDataPaths.DatabasePath"/>）。</summary>
public sealed class ProjectStore
{
    /// <summary>
    /// Built once in the constructor. No connection is kept open; every operation opens a new one
    /// from this string and disposes it when done.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Chains to the path overload with the application's default database location.
    /// </summary>
    public ProjectStore() : this(Data.AppDataPaths.DatabasePath) { }

    public ProjectStore(string databasePath)
    {
        DatabasePath = databasePath;
        // The builder escapes the path, so paths containing characters that are special in
        // connection strings still form a valid DataSource.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    /// <summary>
    /// Besides the connection string, EnsureSchemaAsync uses this to create the parent folder
    /// before the database file is opened.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>路径键规范化（去尾分隔符 + 小写），保证同一路径唯一。</summary>
    public static string NormalizePathKey(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();

    /// <summary>引擎版本保存后触发。</summary>
    public event EventHandler<(string ProjectId, string Version)>? EngineVersionChanged;

    /// <summary>
    /// Idempotent and called at the start of nearly every operation, so a database that is new or
    /// older than this code is upgraded on first use. It creates the folder, then the tables, then
    /// any added columns, in that order.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken cancellationToken = default)
    {
        // A bare file name has no directory part, which yields an empty string, so folder creation
        // is skipped and the file is opened relative to the working directory.
        var directory = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await using var connection = await OpenAsync(cancellationToken);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = @"CREATE TABLE IF NOT EXISTS local_projects (
  id TEXT PRIMARY KEY,
  name TEXT NOT NULL,
  path TEXT NOT NULL,
  path_key TEXT NOT NULL UNIQUE,
  project_file TEXT,
  engine TEXT NOT NULL,
  engine_version TEXT,
  source TEXT NOT NULL,
  is_pinned INTEGER NOT NULL DEFAULT 0,
  note TEXT,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  last_opened_at TEXT
);

CREATE TABLE IF NOT EXISTS local_project_todos (
  id TEXT PRIMARY KEY,
  project_id TEXT NOT NULL,
  content TEXT NOT NULL,
  is_done INTEGER NOT NULL DEFAULT 0,
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  completed_at TEXT
);

CREATE INDEX IF NOT EXISTS idx_local_project_todos_project ON local_project_todos(project_id);";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // 增量加渲染管线列。
        await EnsureColumnAsync(connection, "render_pipeline", "TEXT", cancellationToken);
    }

    private static async Task EnsureColumnAsync(SqliteConnection connection, string column, string definition, CancellationToken cancellationToken)
    {
        var exists = false;
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(local_projects);";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Field 1 of each table_info row is the column name. The comparison ignores case
                // because SQLite treats identifiers case-insensitively.
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }
        if (exists)
        {
            return;
        }
        await using var add = connection.CreateCommand();
        // Column names and types cannot be bound as parameters, so they are spliced into the
        // statement text. The only caller passes constant values.
        add.CommandText = $"ALTER TABLE local_projects ADD COLUMN {column} {definition};";
        await add.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns every project with its nullable columns mapped to null. Dates that fail to parse
    /// become default(DateTime).
    /// </summary>
    public async Task<IReadOnlyList<GameProject>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Pinned projects come first, then the most recently opened, falling back to creation
        // time, then name. For example, a pinned project never opened still precedes an unpinned
        // one opened today. The dates are compared as the text written by Format.
        command.CommandText = @"SELECT id, name, path, project_file, engine, engine_version, source, is_pinned, note,
       created_at, updated_at, last_opened_at, render_pipeline
FROM local_projects
ORDER BY is_pinned DESC, COALESCE(last_opened_at, created_at) DESC, name";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var projects = new List<GameProject>();
        while (await reader.ReadAsync(cancellationToken))
        {
            projects.Add(new GameProject
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Path = reader.GetString(2),
                ProjectFile = reader.IsDBNull(3) ? null : reader.GetString(3),
                Engine = reader.GetString(4),
                EngineVersion = reader.IsDBNull(5) ? null : reader.GetString(5),
                Source = reader.GetString(6),
                IsPinned = reader.GetInt64(7) != 0,
                Note = reader.IsDBNull(8) ? null : reader.GetString(8),
                CreatedAt = ParseRequired(reader.GetString(9)),
                UpdatedAt = ParseRequired(reader.GetString(10)),
                LastOpenedAt = reader.IsDBNull(11) ? null : ParseRequired(reader.GetString(11)),
                RenderPipeline = reader.IsDBNull(12) ? null : RenderPipelineCodes.Normalize(reader.GetString(12)),
            });
        }
        return projects;
    }

    /// <summary>新增或按路径更新项目（保留原 id 与置顶/备注），返回新增数量。</summary>
    public async Task<int> AddOrUpdateAsync(IEnumerable<GameProject> projects, CancellationToken cancellationToken = default)
    {
        // Upserts each project by normalized path and returns how many rows did not exist
        // beforehand. For example, importing three projects where one folder is already stored
        // returns 2.
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var imported = 0;
        // One timestamp is shared by every row in the batch.
        var now = Format(DateTime.Now);
        foreach (var project in projects)
        {
            await using var findCommand = connection.CreateCommand();
            // BeginTransactionAsync returns the base DbTransaction type, so a cast is needed to
            // attach it to a SqliteCommand.
            findCommand.Transaction = (SqliteTransaction)transaction;
            findCommand.CommandText = "SELECT COUNT(1) FROM local_projects WHERE path_key = $key";
            findCommand.Parameters.AddWithValue("$key", NormalizePathKey(project.Path));
            // The existence check runs inside the same transaction. If the same path appears twice
            // in one batch, the second sees the first's insert and is not counted again.
            var exists = Convert.ToInt64(await findCommand.ExecuteScalarAsync(cancellationToken)) > 0;

            await using var insert = connection.CreateCommand();
            insert.Transaction = (SqliteTransaction)transaction;
            // On a path_key conflict, the stored id, is_pinned, note, source, created_at and
            // last_opened_at are kept, and only the listed columns are overwritten. The conflict
            // target is path_key only, so a clash on the id primary key raises an error instead.
            insert.CommandText = @"INSERT INTO local_projects (id, name, path, path_key, project_file, engine, engine_version, source,
                            is_pinned, note, created_at, updated_at, last_opened_at, render_pipeline)
VALUES ($id, $name, $path, $key, $file, $engine, $version, $source, $pinned, $note, $now, $now, NULL, $pipeline)
ON CONFLICT(path_key) DO UPDATE SET
  name = excluded.name,
  path = excluded.path,
  project_file = excluded.project_file,
  engine = excluded.engine,
  engine_version = excluded.engine_version,
  render_pipeline = excluded.render_pipeline,
  updated_at = excluded.updated_at";
            insert.Parameters.AddWithValue("$id", project.Id);
            insert.Parameters.AddWithValue("$name", project.Name);
            insert.Parameters.AddWithValue("$path", project.Path);
            insert.Parameters.AddWithValue("$key", NormalizePathKey(project.Path));
            insert.Parameters.AddWithValue("$file", (object?)project.ProjectFile ?? DBNull.Value);
            insert.Parameters.AddWithValue("$engine", project.Engine);
            insert.Parameters.AddWithValue("$version", (object?)project.EngineVersion ?? DBNull.Value);
            insert.Parameters.AddWithValue("$source", project.Source);
            insert.Parameters.AddWithValue("$pinned", project.IsPinned ? 1 : 0);
            insert.Parameters.AddWithValue("$note", (object?)project.Note ?? DBNull.Value);
            // Normalize may yield null, which is stored as NULL.
            insert.Parameters.AddWithValue("$pipeline", (object?)RenderPipelineCodes.Normalize(project.RenderPipeline) ?? DBNull.Value);
            insert.Parameters.AddWithValue("$now", now);
            await insert.ExecuteNonQueryAsync(cancellationToken);
            if (!exists)
            {
                imported++;
            }
        }
        // If any statement throws before this point, the transaction is disposed uncommitted and
        // none of the batch is kept.
        await transaction.CommitAsync(cancellationToken);
        return imported;
    }

    /// <summary>
    /// The flag is stored as 1 or 0, matching how GetAllAsync reads it back with a non-zero test.
    /// </summary>
    public Task SetPinnedAsync(string projectId, bool isPinned, CancellationToken cancellationToken = default)
        => UpdateAsync(projectId, "is_pinned = $value", isPinned ? 1 : 0, cancellationToken);

    /// <summary>
    /// Blank or whitespace-only notes are stored as NULL; others are trimmed. GetStatsAsync counts
    /// only non-blank notes.
    /// </summary>
    public Task SetNoteAsync(string projectId, string? note, CancellationToken cancellationToken = default)
        => UpdateAsync(projectId, "note = $value", string.IsNullOrWhiteSpace(note) ? null : note.Trim(), cancellationToken);

    /// <summary>
    /// The event fires after the update completes, even if no project with this id exists. A null
    /// version reaches handlers as null.
    /// </summary>
    public async Task SetEngineVersionAsync(string projectId, string? engineVersion, CancellationToken cancellationToken = default)
    {
        await UpdateAsync(projectId, "engine_version = $value", engineVersion, cancellationToken);
        EngineVersionChanged?.Invoke(this, (projectId, engineVersion!));
    }

    /// <summary>保存项目渲染管线。</summary>
    public Task SetRenderPipelineAsync(string projectId, string? pipeline, CancellationToken cancellationToken = default)
        => UpdateAsync(projectId, "render_pipeline = $value", RenderPipelineCodes.Normalize(pipeline), cancellationToken);

    /// <summary>
    /// The stored time drives the recency order in GetAllAsync. When no time is passed, the current
    /// local time is used.
    /// </summary>
    public Task MarkOpenedAsync(string projectId, DateTime? openedAt = null, CancellationToken cancellationToken = default)
        => UpdateAsync(projectId, "last_opened_at = $value", Format(openedAt ?? DateTime.Now), cancellationToken);

    /// <summary>项目文件夹被移动后，更新存储路径与项目文件名（按项目 id）。保持 id 及置顶 / 备注不变。</summary>
    public async Task<bool> RelocateAsync(string projectId, GameProject moved, CancellationToken cancellationToken = default)
    {
        // Rewrites path-related fields of an existing project in a single transaction. It returns
        // false when another project already owns the new path key or when no row has this id.
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        var pathKey = NormalizePathKey(moved.Path);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        await using (var check = connection.CreateCommand())
        {
            check.Transaction = (SqliteTransaction)transaction;
            // Excluding this project's own id lets a project keep its current key. For example,
            // re-saving at the same path passes the check, while moving onto a folder stored under
            // another id returns false.
            check.CommandText = "SELECT COUNT(1) FROM local_projects WHERE path_key = $key AND id <> $id";
            check.Parameters.AddWithValue("$key", pathKey);
            check.Parameters.AddWithValue("$id", projectId);
            if (Convert.ToInt64(await check.ExecuteScalarAsync(cancellationToken)) > 0)
            {
                // Returning here disposes the transaction uncommitted, so nothing is written.
                return false;
            }
        }

        bool updated;
        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = (SqliteTransaction)transaction;
            // Engine, source, pin state, note, created_at and last_opened_at are left untouched.
            cmd.CommandText = @"UPDATE local_projects
SET name = $name, path = $path, path_key = $key, project_file = $file, engine_version = $version,
    render_pipeline = $pipeline, updated_at = $now
WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", projectId);
            cmd.Parameters.AddWithValue("$name", moved.Name);
            cmd.Parameters.AddWithValue("$path", moved.Path);
            cmd.Parameters.AddWithValue("$key", pathKey);
            cmd.Parameters.AddWithValue("$file", (object?)moved.ProjectFile ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$version", (object?)moved.EngineVersion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pipeline", (object?)RenderPipelineCodes.Normalize(moved.RenderPipeline) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$now", Format(DateTime.Now));
            // Zero affected rows means the id was not found.
            updated = await cmd.ExecuteNonQueryAsync(cancellationToken) > 0;
            await transaction.CommitAsync(cancellationToken);
        }
        return updated;
    }

    public async Task<ProjectListStats> GetStatsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"SELECT (SELECT COUNT(1) FROM local_projects),
       (SELECT COUNT(1) FROM local_project_todos WHERE project_id IN (SELECT id FROM local_projects)),
       (SELECT COUNT(1) FROM local_projects WHERE note IS NOT NULL AND TRIM(note) <> '')";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Scalar subqueries always produce exactly one row, so the result of ReadAsync is not
        // checked.
        await reader.ReadAsync(cancellationToken);
        return new ProjectListStats(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2));
    }

    /// <summary>清空任务盘（本地项目库与待办）。不触碰磁盘上任何项目文件。</summary>
    public async Task<int> RemoveAllAsync(CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var removed = 0;
        foreach (var sql in new[] { "DELETE FROM local_project_todos", "DELETE FROM local_projects" })
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = sql;
            removed = await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
        return removed;
    }

    /// <summary>从盘中移除某项目（连带待办）。删除的是库里的记录，磁盘上的项目文件夹原封不动。</summary>
    public async Task RemoveAsync(string projectId, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        foreach (var sql in new[] { "DELETE FROM local_project_todos WHERE project_id = $id", "DELETE FROM local_projects WHERE id = $id" })
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$id", projectId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    // ---------- 待办 ----------

    public async Task<IReadOnlyList<ProjectTodo>> GetTodosAsync(string projectId, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"SELECT id, project_id, content, is_done, created_at, updated_at, completed_at
FROM local_project_todos
WHERE project_id = $project
ORDER BY is_done, created_at, rowid";
        command.Parameters.AddWithValue("$project", projectId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var todos = new List<ProjectTodo>();
        while (await reader.ReadAsync(cancellationToken))
        {
            todos.Add(new ProjectTodo
            {
                Id = reader.GetString(0),
                ProjectId = reader.GetString(1),
                Content = reader.GetString(2),
                IsDone = reader.GetInt64(3) != 0,
                CreatedAt = ParseRequired(reader.GetString(4)),
                UpdatedAt = ParseRequired(reader.GetString(5)),
                CompletedAt = reader.IsDBNull(6) ? null : ParseRequired(reader.GetString(6)),
            });
        }
        return todos;
    }

    public async Task<IReadOnlyDictionary<string, int>> GetOpenTodoCountsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"SELECT project_id, COUNT(1) FROM local_project_todos
WHERE is_done = 0
GROUP BY project_id";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        while (await reader.ReadAsync(cancellationToken))
        {
            // COUNT is returned as a 64-bit integer, so it is narrowed to int here.
            counts[reader.GetString(0)] = (int)reader.GetInt64(1);
        }
        return counts;
    }

    /// <summary>
    /// Validation runs before touching the database, so blank content never opens a connection. The
    /// project id is not checked against local_projects.
    /// </summary>
    public async Task<ProjectTodo> AddTodoAsync(string projectId, string content, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ArgumentException("待办内容不能为空。", nameof(content));
        }
        await EnsureSchemaAsync(cancellationToken);
        var now = DateTime.Now;
        var todo = new ProjectTodo { ProjectId = projectId, Content = content.Trim(), CreatedAt = now, UpdatedAt = now };
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO local_project_todos (id, project_id, content, is_done, created_at, updated_at, completed_at)
VALUES ($id, $project, $content, 0, $now, $now, NULL)";
        command.Parameters.AddWithValue("$id", todo.Id);
        command.Parameters.AddWithValue("$project", projectId);
        command.Parameters.AddWithValue("$content", todo.Content);
        command.Parameters.AddWithValue("$now", Format(now));
        await command.ExecuteNonQueryAsync(cancellationToken);
        return todo;
    }

    public async Task SetTodoDoneAsync(string todoId, bool isDone, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE local_project_todos
SET is_done = $done, completed_at = $completed, updated_at = $now
WHERE id = $id";
        var now = Format(DateTime.Now);
        command.Parameters.AddWithValue("$id", todoId);
        command.Parameters.AddWithValue("$done", isDone ? 1 : 0);
        command.Parameters.AddWithValue("$completed", isDone ? now : DBNull.Value);
        command.Parameters.AddWithValue("$now", now);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task DeleteTodoAsync(string todoId, CancellationToken cancellationToken = default)
    {
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM local_project_todos WHERE id = $id";
        command.Parameters.AddWithValue("$id", todoId);
        // Deleting an unknown id affects no rows and raises nothing.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    // ---------- 内部 ----------

    private async Task UpdateAsync(string projectId, string setClause, object? value, CancellationToken cancellationToken)
    {
        // Shared single-column update for projects. setClause is spliced into the SQL and must
        // reference $value; every caller passes a constant clause. updated_at is always bumped,
        // and an unknown id updates nothing without error.
        await EnsureSchemaAsync(cancellationToken);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = $"UPDATE local_projects SET {setClause}, updated_at = $now WHERE id = $id";
        command.Parameters.AddWithValue("$id", projectId);
        // A null value is bound as DBNull so the column is set to SQL NULL.
        command.Parameters.AddWithValue("$value", value ?? DBNull.Value);
        command.Parameters.AddWithValue("$now", Format(DateTime.Now));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Checks cancellation before opening, then wraps the factory's synchronous open in a completed
    /// task so callers can await it uniformly. Callers dispose the connection.
    /// </summary>
    private Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Data.SqliteConnectionFactory.Open(_connectionString));
    }

    /// <summary>
    /// Writes the round-trip "O" pattern, which keeps fractional seconds and, for local times, the
    /// UTC offset. ParseRequired reads it back with RoundtripKind.
    /// </summary>
    private static string Format(DateTime value) => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>按往返格式解析时间；解析失败时返回默认值。</summary>
    private static DateTime ParseRequired(string value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed : default;
}
