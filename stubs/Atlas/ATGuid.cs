// Stand-in for the Atlas server's CALBEREL.Atlas.ATGuid: a GUID value type of the host, compared by value.
using System;

namespace CALBEREL.Atlas
{
    [Serializable]
    public class ATGuid : IComparable, IComparable<ATGuid>
    {
        private readonly Guid _value;

        public ATGuid(string guid) : this(new Guid(guid)) { }

        public ATGuid(Guid guid)
        {
            _value = guid;
        }

        public static ATGuid NewGuid() => new ATGuid(Guid.NewGuid());

        public static ATGuid EmptyGuid() => new ATGuid(Guid.Empty);

        public static ATGuid Parse(string guid) => string.IsNullOrEmpty(guid) ? EmptyGuid() : new ATGuid(Guid.Parse(guid));

        public bool IsEmptyGuid => _value == Guid.Empty;

        public override bool Equals(object obj) => obj is ATGuid other && other._value == _value;

        public override int GetHashCode() => _value.GetHashCode();

        public int CompareTo(ATGuid other) => other is null ? 1 : _value.CompareTo(other._value);

        public int CompareTo(object obj) => CompareTo(obj as ATGuid);

        public static bool operator ==(ATGuid a, ATGuid b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ATGuid a, ATGuid b) => !(a == b);

        public override string ToString() => _value.ToString("B");
    }
}
