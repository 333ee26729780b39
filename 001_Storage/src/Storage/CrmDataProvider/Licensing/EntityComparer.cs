/*
 * Equality comparers for CRM entities keyed on Id alone, so two Entity objects with the same Id
 * but different attributes count as equal.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace Storage.CrmDataProvider.Licensing
{
    public class EntityComparer : IEqualityComparer<Entity>
    {
        public static EntityComparer Default = new EntityComparer();
        public bool Equals(Entity x, Entity y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(Entity obj)
        {
            return obj.Id.GetHashCode();
        }
    }

    public class EntityOrStringUnionComparer<T> : IEqualityComparer<T>
    {
        bool IEqualityComparer<T>.Equals(T a, T b)
        {
            T left = a;
            T right = b;
            // Dispatches on the runtime type of the first argument. Strings use ordinal equality,
            // entities compare their Ids, and anything else falls back to Equals.
            if (left is string)
                return ((string)(object)left).Equals((string)(object)right);
            else if (left is Entity)
                return ((Entity)(object)left).Id.Equals(((Entity)(object)right).Id);
            return left.Equals(right);
        }

        int IEqualityComparer<T>.GetHashCode(T a)
        {
            T left = a;
            // Mirrors Equals so that equal values hash alike: the string's hash, the Id's hash, or
            // the value's own hash.
            if (left is string)
                return ((string)(object)left).GetHashCode();
            else if (left is Entity)
                return ((Entity)(object)left).Id.GetHashCode();
            return ((T)left).GetHashCode();
        }
    }
}
