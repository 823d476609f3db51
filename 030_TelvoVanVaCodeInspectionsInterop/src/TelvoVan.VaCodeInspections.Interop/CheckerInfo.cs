/*
 * Carries a checker's name and its string option pairs as a data contract, so both members get
 * serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelvoVan.VaCodeInspections.IPC
{
    [DataContract]
    public class CheckerInfo
    {
        [DataMember]
        public string Name = string.Empty;
        [DataMember]
        public Dictionary<string, string> Options = new Dictionary<string, string>();
    }
}
