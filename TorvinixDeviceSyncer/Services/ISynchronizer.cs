/*
 * Declares one parameterless asynchronous synchronization step that callers await to completion.
 */
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Services
{
    public interface ISynchronizer
    {
        Task SynchronizeAsync();
    }
}
