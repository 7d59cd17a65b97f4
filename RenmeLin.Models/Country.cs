/*
 * Data-contract record of a country: its index, code and display name.
 */
using System.Runtime.Serialization;

namespace RenmeLin.Models
{
    [DataContract(Name = "Country")]
    [KnownType(typeof(string))]
    public class Country
    {
        public string IPAddress
        {
            get;
            private set;
        }

        [DataMember]
        public int Index
        {
            get;
            private set;
        }

        [DataMember]
        public string Name
        {
            get;
            private set;
        }

        [DataMember]
        public string Code
        {
            get;
            private set;
        }

        /// <summary>
        /// Only Index, Code and Name are set here. Private setters keep them fixed after
        /// construction, and only these three DataMember properties are serialized.
        /// </summary>
        public Country(int index, string code, string name)
        {
            this.Index = index;
            this.Code = code;
            this.Name = name;
        }
    }
}
