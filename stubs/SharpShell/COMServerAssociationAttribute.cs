// Stand-in for SharpShell's COM server association (SharpShell is not served by any registry). On
// Windows it names the items Explorer offers the extension for; here it is only recorded.
using System;

namespace SharpShell.Attributes
{
    public enum AssociationType
    {
        AllFiles,
        Directory
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class COMServerAssociationAttribute : Attribute
    {
        public COMServerAssociationAttribute(AssociationType associationType)
        {
            AssociationType = associationType;
        }

        public AssociationType AssociationType { get; }
    }
}
