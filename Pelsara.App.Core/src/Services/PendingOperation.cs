/*
 * Immutable records for an operation, its type, status, credentials and task list; each task may
 * name a parent through ParentTaskId.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelsara.App.Services;

public record PendingOperation(
    string Id,
    OperationType Type,
    string Status,
    string CatletId,
    OperationTaskInfo[] Tasks,
    string CredentialsId);

public record OperationTaskInfo(
    string Id,
    string Name,
    string DisplayName,
    int Progress,
    string Status,
    string ParentTaskId);
