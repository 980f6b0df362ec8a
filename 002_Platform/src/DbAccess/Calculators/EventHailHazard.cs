/*
 * Describes a hail event as a month, an hour and a weekday flag plus a list of hail components,
 * each holding a fraction, a postcode and a sweep of HailSize values. HailSize and CarspaceFilling
 * are small value types that compare field by field.
 */
using System;
using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators
{
    internal class EventHailHazard : EventHazardBase
    {
        public Byte Month;
        public Byte Hour;
        public bool IsWeekday;
        public List<HailComponent> HailComponents;
    }

    internal class HailComponent
    {
        public double Fraction;
        public int Postcode;
        public IEnumerable<HailSize> Sweep;
    }

    public struct HailSize
    {
        public float Size;
        public float Coverage;
        public float Streak;

        public bool Equals(HailSize other)
        {
            // float.Equals, unlike ==, counts NaN as equal to NaN, so two HailSize values that
            // both hold NaN in a field still compare equal here.
            return Size.Equals(other.Size) && Coverage.Equals(other.Coverage) && Streak.Equals(other.Streak);
        }
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            return obj is HailSize && Equals((HailSize)obj);
        }
        public override int GetHashCode()
        {
            // Each field's hash is folded in turn with a multiply by 397 and an XOR, so the field
            // order matters; unchecked lets the multiply wrap on overflow instead of throwing when
            // arithmetic is checked.
            unchecked { return (Size.GetHashCode() * 397 ^ Coverage.GetHashCode()) * 397 ^ Streak.GetHashCode(); }
        }
    }

    internal struct CarspaceFilling
    {
        /// <summary>
        /// A default struct, so IsWeekday is false and Hour, Filling and EventChance are all zero.
        /// </summary>
        public static readonly CarspaceFilling Emtpy = new CarspaceFilling();
        public bool IsWeekday;
        public int Hour;
        public float Filling;
        public float EventChance;

        public static bool operator ==(CarspaceFilling a, CarspaceFilling b)
        {
            // Uses float ==, so a Filling or EventChance of NaN never compares equal, not even to
            // the same value.
            return a.IsWeekday == b.IsWeekday && a.Hour == b.Hour && a.Filling == b.Filling && a.EventChance == b.EventChance;
        }

        public static bool operator !=(CarspaceFilling a, CarspaceFilling b)
        {
            return !(a==b);
        }

    }

}
