/*
 * Deletes a virtual disk by id, or creates one from project, name, location, size, environment and
 * store.
 */
using Pelsara.ComputeClient.Models;

namespace Pelsara.App.Services;

public interface IVolumeOperationService
{
    Task<Operation> DeleteVirtualDisk(string diskId);

    Task<Operation> CreateVirtualDisk(string projectId, string name, string location, int size, string environment,
        string store);
}
