/*
 * An attribute that stores one name string, passed to the constructor and returned by both Name
 * and ToString; it can be placed on classes, enums, constructors, methods and properties.
 */
namespace Storage.CrmDataProvider.PerfectCoding {
    using System;
    /// <summary>
    /// <para>PEPR: MethodName</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class |
                    AttributeTargets.Enum |
                    AttributeTargets.Constructor |
                    AttributeTargets.Method |
                    AttributeTargets.Property)]
    public class MethodName : Attribute {
        private string name;
        public MethodName(string name) {
            this.name = name;
        }
        public string Name {
            get { return this.name; }
        }
        public override string ToString() {
            return this.Name;
        }
    }
}
