/*
 * Plans production work for sales orders in a SQLite database and keeps each order's status in
 * step with its tasks. GeneratePlan turns order items into task rows, AddTask, UpdateTask and
 * DeleteTask change single tasks, and GetTasks and GetTask read them back through Map. Every write
 * opens its own connection and transaction and copies order fields through LoadOrderSnapshot and
 * AddSnapshotParameters. AddTask, UpdateTask and DeleteTask call SyncOrderStatus inside that
 * transaction before committing, so task rows and the order status change together or not at all.
 */
using ZalriTia.Models;
using Microsoft.Data.Sqlite;

namespace ZalriTia.Services;

public static class ProductionTaskService
{
    /// <summary>
    /// Creates one task per sales order item and returns how many rows were inserted. The order
    /// must exist and must not be cancelled; otherwise an InvalidOperationException with a code
    /// message is thrown and nothing is written.
    /// </summary>
    public static int GeneratePlan(int salesOrderId)
    {
        DatabaseService.Initialize();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();
        // The order is read inside the transaction, so its number, customer and title are copied
        // into each task as they stand now. Later edits to the order do not reach tasks that
        // already exist.
        var order = LoadOrderSnapshot(connection, transaction, salesOrderId)
            ?? throw new InvalidOperationException("SALES_ORDER_NOT_FOUND");
        if (order.status == SalesOrderStatusCodes.Cancelled)
            throw new InvalidOperationException("PRODUCTION_ORDER_CANCELLED");

        var items = new List<(int position, string description)>();
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // Ordering by Position and then Id keeps items with equal positions in insertion
            // order, and that order becomes the task order.
            select.CommandText = @"SELECT Position,Description FROM SalesOrderItems
                    WHERE SalesOrderId=$Id ORDER BY Position,Id;";
            select.Parameters.AddWithValue("$Id", salesOrderId);
            using var reader = select.ExecuteReader();
            while (reader.Read()) items.Add((reader.GetInt32(0), reader.GetString(1)));
        }
        if (items.Count == 0)
            items.Add((1, order.title)); // Auftrag ohne Positionen wird als eine Arbeit geplant.

        // The same timestamp string goes into CreatedAt and UpdatedAt of every row of this plan.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        int inserted = 0;
        foreach (var item in items)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // With INSERT OR IGNORE, a row that would break a constraint of ProductionTasks is
            // skipped without an error and ExecuteNonQuery reports 0 for it, so inserted counts
            // only rows actually written.
            command.CommandText = @"INSERT OR IGNORE INTO ProductionTasks
                    (SalesOrderId,ProjectId,OrderNumber,CustomerName,ProjectTitle,
                     SourcePosition,SortOrder,WorkStep,AssignedTo,Machine,
                     PlannedDate,PlannedStart,PlannedEnd,Priority,Status,Notes,
                     CreatedAt,UpdatedAt,CompletedAt)
                    VALUES
                    ($OrderId,$ProjectId,$OrderNumber,$CustomerName,$ProjectTitle,
                     $Position,$Position,$WorkStep,'','',$PlannedDate,'','',
                     'Normal','Planned','',$Now,$Now,'');";
            AddSnapshotParameters(command, order);
            // Position fills both SourcePosition and SortOrder, so generated tasks start in item
            // order. Each task's planned date is the order's due date, or an empty string when
            // that is NULL.
            command.Parameters.AddWithValue("$Position", item.position);
            command.Parameters.AddWithValue("$WorkStep", item.description);
            command.Parameters.AddWithValue("$PlannedDate", order.dueDate);
            command.Parameters.AddWithValue("$Now", now);
            inserted += command.ExecuteNonQuery();
        }
        transaction.Commit();
        return inserted;
    }

    /// <summary>
    /// Inserts one task for an existing, non-cancelled order, sets task.Id and returns the row as
    /// read back from the database.
    /// </summary>
    public static ProductionTask AddTask(ProductionTask task)
    {
        DatabaseService.Initialize();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();
        var order = LoadOrderSnapshot(connection, transaction, task.SalesOrderId)
            ?? throw new InvalidOperationException("SALES_ORDER_NOT_FOUND");
        if (order.status == SalesOrderStatusCodes.Cancelled)
            throw new InvalidOperationException("PRODUCTION_ORDER_CANCELLED");

        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // SourcePosition 0 marks a task not taken from an order item. SortOrder is one past the
        // order's highest, or 1 when the order has no tasks yet; for example, existing values 1, 2
        // and 5 give 6. The trailing SELECT makes ExecuteScalar return the new row id.
        command.CommandText = @"INSERT INTO ProductionTasks
                (SalesOrderId,ProjectId,OrderNumber,CustomerName,ProjectTitle,
                 SourcePosition,SortOrder,WorkStep,AssignedTo,Machine,
                 PlannedDate,PlannedStart,PlannedEnd,Priority,Status,Notes,
                 CreatedAt,UpdatedAt,CompletedAt)
                VALUES
                ($OrderId,$ProjectId,$OrderNumber,$CustomerName,$ProjectTitle,
                 0,COALESCE((SELECT MAX(SortOrder)+1 FROM ProductionTasks
                             WHERE SalesOrderId=$OrderId),1),
                 $WorkStep,$AssignedTo,$Machine,$PlannedDate,$PlannedStart,$PlannedEnd,
                 $Priority,$Status,$Notes,$Now,$Now,$CompletedAt);
                SELECT last_insert_rowid();";
        AddSnapshotParameters(command, order);
        AddTaskParameters(command, task);
        command.Parameters.AddWithValue("$Now", now);
        // CompletedAt gets the current time only when the normalized status is the completed one;
        // otherwise it stays empty.
        command.Parameters.AddWithValue("$CompletedAt", ProductionTaskCodes.NormalizeStatus(task.Status) == ProductionTaskCodes.StatusCompleted ? now : "");
        task.Id = Convert.ToInt32(command.ExecuteScalar() ?? 0L);
        // This runs before Commit, so the order status update belongs to the same transaction as
        // the insert.
        SyncOrderStatus(connection, transaction, task.SalesOrderId, ProductionTaskCodes.NormalizeStatus(task.Status), now);
        transaction.Commit();
        // The row is read on a new connection after commit, so the returned object carries stored
        // values such as SortOrder and the timestamps. If that read finds nothing, the passed
        // object is returned with its new Id.
        return GetTask(task.Id) ?? task;
    }

    /// <summary>
    /// Overwrites the editable fields of the task with the given Id, while order fields,
    /// SourcePosition and SortOrder stay as stored. It throws when no row has that Id, and the
    /// transaction is then rolled back because Commit is never reached.
    /// </summary>
    public static void UpdateTask(ProductionTask task)
    {
        DatabaseService.Initialize();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var status = ProductionTaskCodes.NormalizeStatus(task.Status);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The CASE keeps the first completion time. A completed task saved again keeps its
        // CompletedAt, moving it to another status clears the field, and completing it again sets
        // a new time.
        command.CommandText = @"UPDATE ProductionTasks SET
                WorkStep=$WorkStep,AssignedTo=$AssignedTo,Machine=$Machine,
                PlannedDate=$PlannedDate,PlannedStart=$PlannedStart,PlannedEnd=$PlannedEnd,
                Priority=$Priority,Status=$Status,Notes=$Notes,UpdatedAt=$Now,
                CompletedAt=CASE
                    WHEN $Status='Completed' AND COALESCE(CompletedAt,'')='' THEN $Now
                    WHEN $Status<>'Completed' THEN '' ELSE CompletedAt END
                WHERE Id=$Id;";
        AddTaskParameters(command, task);
        command.Parameters.AddWithValue("$Now", now);
        command.Parameters.AddWithValue("$Id", task.Id);
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("PRODUCTION_TASK_NOT_FOUND");
        // The order to sync is taken from task.SalesOrderId as passed in, not from the stored row.
        SyncOrderStatus(connection, transaction, task.SalesOrderId, status, now);
        transaction.Commit();
    }

    /// <summary>
    /// Deletes one task and lets its order's status follow the tasks that remain.
    /// </summary>
    public static void DeleteTask(int taskId)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var transaction = connection.BeginTransaction();
        int salesOrderId;
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT SalesOrderId FROM ProductionTasks WHERE Id=$Id;";
            select.Parameters.AddWithValue("$Id", taskId);
            // ExecuteScalar gives null when no task has this Id. That becomes 0 and skips the
            // status sync below, and the delete then affects no rows.
            salesOrderId = Convert.ToInt32(select.ExecuteScalar() ?? 0);
        }
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM ProductionTasks WHERE Id=$Id;";
            delete.Parameters.AddWithValue("$Id", taskId);
            delete.ExecuteNonQuery();
        }
        // Passing the planned status means only the remaining task counts and the order's current
        // status decide. For example, if the last open task is deleted and all the others are
        // completed, the order becomes ready for installation.
        if (salesOrderId > 0)
            SyncOrderStatus(connection, transaction, salesOrderId, ProductionTaskCodes.StatusPlanned,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        transaction.Commit();
    }

    /// <summary>
    /// Returns all tasks, or only those where any listed text column contains searchText, in
    /// working order.
    /// </summary>
    public static List<ProductionTask> GetTasks(string searchText = "")
    {
        DatabaseService.Initialize();
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        var tasks = new List<ProductionTask>();
        using var command = connection.CreateCommand();
        // Blocked tasks come first, then in progress, planned and all other statuses. Within a
        // status the order is Urgent, High, Normal, then other priorities, and ties fall to
        // planned date, order number, sort order and Id.
        command.CommandText = @"SELECT Id,SalesOrderId,ProjectId,OrderNumber,
                CustomerName,ProjectTitle,SourcePosition,SortOrder,WorkStep,
                AssignedTo,Machine,PlannedDate,PlannedStart,PlannedEnd,Priority,
                Status,Notes,CreatedAt,UpdatedAt,CompletedAt
                FROM ProductionTasks
                WHERE $Search='' OR OrderNumber LIKE $Like OR CustomerName LIKE $Like
                   OR ProjectTitle LIKE $Like OR WorkStep LIKE $Like
                   OR AssignedTo LIKE $Like OR Machine LIKE $Like
                   OR PlannedDate LIKE $Like OR Status LIKE $Like OR Priority LIKE $Like
                ORDER BY CASE Status WHEN 'Blocked' THEN 0 WHEN 'InProgress' THEN 1
                         WHEN 'Planned' THEN 2 ELSE 3 END,
                         CASE Priority WHEN 'Urgent' THEN 0 WHEN 'High' THEN 1
                         WHEN 'Normal' THEN 2 ELSE 3 END,
                         PlannedDate,OrderNumber,SortOrder,Id;";
        // A null or empty search makes $Search empty, so the WHERE clause is true for every row.
        // The LIKE characters % and _ in the search text are not escaped and act as wildcards.
        command.Parameters.AddWithValue("$Search", searchText ?? "");
        command.Parameters.AddWithValue("$Like", $"%{searchText}%");
        using var reader = command.ExecuteReader();
        while (reader.Read()) tasks.Add(Map(reader));
        return tasks;
    }

    /// <summary>
    /// Returns the task with the given Id, or null when none exists.
    /// </summary>
    public static ProductionTask? GetTask(int taskId)
    {
        using var connection = DatabaseConfiguration.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT Id,SalesOrderId,ProjectId,OrderNumber,
                CustomerName,ProjectTitle,SourcePosition,SortOrder,WorkStep,
                AssignedTo,Machine,PlannedDate,PlannedStart,PlannedEnd,Priority,
                Status,Notes,CreatedAt,UpdatedAt,CompletedAt
                FROM ProductionTasks WHERE Id=$Id;";
        command.Parameters.AddWithValue("$Id", taskId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Moves the sales order forward based on that order's task counts, the status of the task just
    /// changed, and the order's current status.
    /// </summary>
    private static void SyncOrderStatus(SqliteConnection connection, SqliteTransaction? transaction,
        int salesOrderId, string taskStatus, string now)
    {
        using var count = connection.CreateCommand();
        count.Transaction = transaction;
        // SUM over no rows is NULL, which is why the completed count is read with an IsDBNull
        // check.
        count.CommandText = @"SELECT COUNT(*),
                SUM(CASE WHEN Status='Completed' THEN 1 ELSE 0 END)
                FROM ProductionTasks WHERE SalesOrderId=$Id;";
        count.Parameters.AddWithValue("$Id", salesOrderId);
        using var counted = count.ExecuteReader();
        counted.Read();
        var total = counted.GetInt32(0);
        var completed = counted.IsDBNull(1) ? 0 : counted.GetInt32(1);
        counted.Close();
        using var current = connection.CreateCommand();
        current.Transaction = transaction;
        current.CommandText = "SELECT Status FROM SalesOrders WHERE Id=$Id;";
        current.Parameters.AddWithValue("$Id", salesOrderId);
        var currentStatus = SalesOrderStatusCodes.Normalize(Convert.ToString(current.ExecuteScalar()));
        string? target = null;
        // Examples: 3 tasks, all completed, give ReadyForInstallation; 3 tasks with 1 completed
        // give InProduction. A task set back from completed while the order was ready returns it
        // to InProduction. No completed tasks, a planned task status and an order that is not
        // ready leave the order untouched. Zero tasks never count as all completed.
        if (total > 0 && completed == total) target = SalesOrderStatusCodes.ReadyForInstallation;
        else if (taskStatus == ProductionTaskCodes.StatusInProgress
            || taskStatus == ProductionTaskCodes.StatusBlocked
            || completed > 0 || currentStatus == SalesOrderStatusCodes.ReadyForInstallation)
            target = SalesOrderStatusCodes.InProduction;
        if (target is null) return;
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // Orders already Completed or Cancelled keep their status, but the timestamps are still
        // filled. ProductionStartedAt is set the first time this update runs, and ReadyAt the
        // first time the target is ready for installation.
        update.CommandText = @"UPDATE SalesOrders SET
                Status=CASE WHEN Status IN ('Completed','Cancelled') THEN Status ELSE $Status END,
                ProductionStartedAt=CASE WHEN COALESCE(ProductionStartedAt,'')='' THEN $Now ELSE ProductionStartedAt END,
                ReadyAt=CASE WHEN $Status='ReadyForInstallation' AND COALESCE(ReadyAt,'')='' THEN $Now ELSE ReadyAt END
                WHERE Id=$Id;";
        update.Parameters.AddWithValue("$Status", target);
        update.Parameters.AddWithValue("$Now", now);
        update.Parameters.AddWithValue("$Id", salesOrderId);
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the order fields that get copied into tasks, or returns null when no order has this
    /// Id. A NULL customer name or due date becomes an empty string, and the status is normalized
    /// before callers compare it with the status codes.
    /// </summary>
    private static (int id, int projectId, string orderNumber, string customerName, string title, string dueDate, string status)? LoadOrderSnapshot(
        SqliteConnection connection, SqliteTransaction transaction, int salesOrderId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT Id,ProjectId,OrderNumber,CustomerName,
                Title,DueDate,Status FROM SalesOrders WHERE Id=$Id;";
        command.Parameters.AddWithValue("$Id", salesOrderId);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2),
               reader.IsDBNull(3) ? "" : reader.GetString(3), reader.GetString(4),
               reader.IsDBNull(5) ? "" : reader.GetString(5),
               SalesOrderStatusCodes.Normalize(reader.GetString(6)))
            : null;
    }

    /// <summary>
    /// Binds the order copy used by both insert statements, which must both name these same
    /// parameters.
    /// </summary>
    private static void AddSnapshotParameters(SqliteCommand command,
        (int id, int projectId, string orderNumber, string customerName, string title, string dueDate, string status) order)
    {
        command.Parameters.AddWithValue("$OrderId", order.id);
        command.Parameters.AddWithValue("$ProjectId", order.projectId);
        command.Parameters.AddWithValue("$OrderNumber", order.orderNumber);
        command.Parameters.AddWithValue("$CustomerName", order.customerName);
        command.Parameters.AddWithValue("$ProjectTitle", order.title);
    }

    /// <summary>
    /// Null text fields are stored as empty strings, and priority and status pass through
    /// normalization before they reach the table.
    /// </summary>
    private static void AddTaskParameters(SqliteCommand command, ProductionTask task)
    {
        command.Parameters.AddWithValue("$WorkStep", task.WorkStep ?? "");
        command.Parameters.AddWithValue("$AssignedTo", task.AssignedTo ?? "");
        command.Parameters.AddWithValue("$Machine", task.Machine ?? "");
        command.Parameters.AddWithValue("$PlannedDate", task.PlannedDate ?? "");
        command.Parameters.AddWithValue("$PlannedStart", task.PlannedStart ?? "");
        command.Parameters.AddWithValue("$PlannedEnd", task.PlannedEnd ?? "");
        command.Parameters.AddWithValue("$Priority", ProductionTaskCodes.NormalizePriority(task.Priority));
        command.Parameters.AddWithValue("$Status", ProductionTaskCodes.NormalizeStatus(task.Status));
        command.Parameters.AddWithValue("$Notes", task.Notes ?? "");
    }

    /// <summary>
    /// Reads columns by position, so the SELECT lists in GetTasks and GetTask must keep exactly
    /// this column order. Nullable columns come back as empty strings.
    /// </summary>
    private static ProductionTask Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0), SalesOrderId = reader.GetInt32(1), ProjectId = reader.GetInt32(2),
        OrderNumber = reader.GetString(3), CustomerName = reader.IsDBNull(4) ? "" : reader.GetString(4),
        ProjectTitle = reader.GetString(5), SourcePosition = reader.GetInt32(6),
        SortOrder = reader.GetInt32(7), WorkStep = reader.GetString(8),
        AssignedTo = reader.IsDBNull(9) ? "" : reader.GetString(9),
        Machine = reader.IsDBNull(10) ? "" : reader.GetString(10),
        PlannedDate = reader.IsDBNull(11) ? "" : reader.GetString(11),
        PlannedStart = reader.IsDBNull(12) ? "" : reader.GetString(12),
        PlannedEnd = reader.IsDBNull(13) ? "" : reader.GetString(13),
        Priority = ProductionTaskCodes.NormalizePriority(reader.GetString(14)),
        Status = ProductionTaskCodes.NormalizeStatus(reader.GetString(15)),
        Notes = reader.IsDBNull(16) ? "" : reader.GetString(16),
        CreatedAt = reader.GetString(17), UpdatedAt = reader.GetString(18),
        CompletedAt = reader.IsDBNull(19) ? "" : reader.GetString(19)
    };
}
