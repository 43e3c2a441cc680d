/*
 * Lists six operation kinds as a plain enum, ending with None.
 */
using System.Collections.Concurrent;

namespace Pelsara.App.Services
{
    public enum OperationType
    {
        Create,
        Delete,
        Update,
        Start,
        Stop,
        /// <summary>
        /// None is declared last, so its value is 5, and default(OperationType) is Create.
        /// </summary>
        None
    }
}
