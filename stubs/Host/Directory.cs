// Stand-in for the Atlas host server's directory classes (CALBEREL.Atlas.Directory): no directory server here; Read and Modify only remember the object and its state.
using System;

namespace CALBEREL.Atlas.Directory
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ATDirectoryClassAttribute : Attribute
    {
        public ATDirectoryClassAttribute(string[] classNames)
        {
            ClassNames = classNames;
        }

        public string[] ClassNames { get; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ATDirectoryClassMemberAttribute : Attribute
    {
        public ATDirectoryClassMemberAttribute(string name, int length)
        {
            Name = name;
            Length = length;
        }

        public string Name { get; }

        public int Length { get; }
    }

    public class ATDirectoryClass
    {
        public ATDirectoryClass(ATGuid classId)
        {
            ClassId = classId;
        }

        public ATGuid ClassId { get; }

        public ATGuid ObjectId { get; private set; }

        public bool IsRead { get; private set; }

        public int ModifyCount { get; private set; }

        public void Read(ATGuid objectId)
        {
            ObjectId = objectId;
            IsRead = true;
        }

        public void Modify(bool flag)
        {
            ModifyCount++;
        }
    }
}
