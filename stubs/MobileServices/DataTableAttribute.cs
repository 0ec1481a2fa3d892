// Stands in for Microsoft.WindowsAzure.MobileServices.DataTableAttribute (Azure Mobile Apps client SDK):
// names the table a class is stored in, locally and on the server.
using System;

namespace Microsoft.WindowsAzure.MobileServices
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class DataTableAttribute : Attribute
    {
        public DataTableAttribute(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A table name is required.", nameof(name));
            Name = name;
        }

        public string Name { get; }
    }
}
