/*
 * Data-contract enum telling whether a queue is running or paused.
 */
using System.Runtime.Serialization;

namespace TelvoVan.VaCodeInspections.IPC.Messages {
    [DataContract]
    public enum PWQueueRunState {
        [EnumMember]
        Running,

        [EnumMember]
        Paused
    }
}
