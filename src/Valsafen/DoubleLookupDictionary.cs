/*
 * Keeps a one-to-one map between keys and values so either side can find the other. The primary
 * dictionary uses the comparer given to the constructor, and the reverse one uses the value type's
 * default equality. Add writes both, and each remove deletes from both, so a value always maps
 * back to the key that maps to it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valsafen
{
    public class DoubleLookupDictionary<PrimaryKeyType, ValueType>
    {
        readonly Dictionary<PrimaryKeyType, ValueType> PrimaryLookupDictionary;
        readonly Dictionary<ValueType, PrimaryKeyType> SecondaryLookupDictionary;

        public DoubleLookupDictionary(IEqualityComparer<PrimaryKeyType> primaryComparer)
        {
            PrimaryLookupDictionary = new Dictionary<PrimaryKeyType, ValueType>(primaryComparer);
            SecondaryLookupDictionary = new Dictionary<ValueType, PrimaryKeyType>();
        }

        /// <summary>
        /// A duplicate value throws on the second Add, and the primary entry just stored is
        /// removed again, so the two sides stay in step.
        /// </summary>
        public void Add(PrimaryKeyType primaryKey, ValueType value)
        {
            // A duplicate primary key throws here, before the reverse side is touched, so nothing
            // needs undoing.
            PrimaryLookupDictionary.Add(primaryKey, value);
            try
            {
                SecondaryLookupDictionary.Add(value, primaryKey);
            }
            catch
            {
                PrimaryLookupDictionary.Remove(primaryKey);
                throw;
            }
        }

        public bool TryGetValueByPrimaryKey(PrimaryKeyType primaryKey, out ValueType value)
        {
            return PrimaryLookupDictionary.TryGetValue(primaryKey, out value);
        }

        public bool TryGetValueBySecondaryKey(ValueType value, out PrimaryKeyType primaryKey)
        {
            return SecondaryLookupDictionary.TryGetValue(value, out primaryKey);
        }

        public bool RemoveByPrimaryKey(PrimaryKeyType primaryKey)
        {
            // The value is fetched first because the reverse entry is keyed by it and could not be
            // found once the primary entry is gone.
            if (PrimaryLookupDictionary.TryGetValue(primaryKey, out ValueType value))
            {
                SecondaryLookupDictionary.Remove(value);
                return PrimaryLookupDictionary.Remove(primaryKey);
            }
            return false;
        }

        public bool RemoveBySecondaryKey(ValueType value)
        {
            if (SecondaryLookupDictionary.TryGetValue(value, out PrimaryKeyType primaryKey))
            {
                SecondaryLookupDictionary.Remove(value);
                // The result reports the primary removal, and the reverse entry found above goes
                // with it.
                return PrimaryLookupDictionary.Remove(primaryKey);
            }
            return false;
        }
    }
}
