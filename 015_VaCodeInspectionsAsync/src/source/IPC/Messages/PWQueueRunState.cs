/*
 * Serialisable run state of a queue, either running or paused.
 */
using System.Runtime.Serialization;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
    [DataContract]
    public enum PWQueueRunState
    {
        [EnumMember]
        Running = 0,
        [EnumMember]
        Paused = 1
    };
}
