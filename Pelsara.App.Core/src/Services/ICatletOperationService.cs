/*
 * Starts, stops with a chosen stop mode, or deletes a catlet by id; each call returns an
 * operation.
 */
using Pelsara.ComputeClient.Models;

namespace Pelsara.App.Services;

public interface ICatletOperationService
{
    Task<Operation> StartCatlet(string catletId);
    Task<Operation> StopCatlet(string catletId, CatletStopMode stopMode);
    Task<Operation> DeleteCatlet(string catletId);
}
