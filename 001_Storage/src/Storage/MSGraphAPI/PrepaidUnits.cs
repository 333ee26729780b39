/*
 * Serializable counts of enabled, suspended and warning prepaid license units.
 */
using System.Runtime.Serialization;

namespace Storage.MSGraphAPI
{
    public class PrepaidUnits
    {
        [DataMember]
        public int enabled { get; set; }
        [DataMember]
        public int suspended { get; set; }
        [DataMember]
        public int warning { get; set; }
    }
}
