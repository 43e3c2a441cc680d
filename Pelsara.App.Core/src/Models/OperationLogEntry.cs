/*
 * An immutable log line for an operation: id, message and timestamp.
 */
using System;

namespace Pelsara.App.Models;

public record OperationLogEntry(string Id, string Message, DateTimeOffset Timestamp);
