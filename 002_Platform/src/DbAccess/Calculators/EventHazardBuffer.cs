using System.Collections;
using System.Collections.Generic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    ///     Memory based SP buffer - a list of EventHailHazard
    /// </summary>
    internal class EventHazardBuffer : IEnumerable<EventHailHazard>
    {
        /// <summary>
        /// Every slot is pre-built here, so Clear only resets _length and later Adds reuse the
        /// slots. This avoids reallocating 150,000 objects each time the buffer is refilled.
        /// </summary>
        private const int InitCapacity = 150000;
        private readonly List<EventHailHazard> _events = new List<EventHailHazard>(InitCapacity);
        private int _capacity;
        private int _length;

        /// <summary>
        ///     Create a new EventHazardBuffer class with an initial capacity 150,000 events.
        /// </summary>
        public EventHazardBuffer()
        {
            for (var i = 0; i < InitCapacity; i++)
            {
                _events.Add(new EventHailHazard
                {
                    HailComponents = new List<HailComponent>{ new HailComponent() }
                });
                _capacity++;
            }
        }

        /// <summary>
        ///     Add a collection of SP Pc Fractions for an event to the buffer.
        /// </summary>
        public void Add(int eventId, byte month, byte hour, bool isWeekday, List<HailComponent> hailComponents)
        {
            // The buffer grows one slot at a time, and only once every existing slot is in use.
            // _capacity always equals _events.Count.
            if (_length + 1 > _capacity)
            {
                _events.Add(new EventHailHazard
                {
                    HailComponents = new List<HailComponent> { new HailComponent() }
                });
                _capacity++;
            }

            // A reused slot is overwritten field by field. Every field must be set here, or values
            // from the slot's previous event will leak through.
            _events[_length].EventId = eventId;
            _events[_length].Month = month;
            _events[_length].Hour = hour;
            _events[_length].IsWeekday = isWeekday;
            // The caller's list is stored by reference. Changing that list later also changes the
            // buffered event.
            _events[_length].HailComponents = hailComponents;

            _length++;
        }

        /// <summary>
        ///     Add a single SP Pc Fraction for an event to the buffer.
        /// </summary>
        public void AddSingleCmpt(int eventId, byte month, byte hour, bool isWeekday, int postcode, IEnumerable<HailSize> sweep)
        {
            if (_length + 1 > _capacity)
            {
                _events.Add(new EventHailHazard
                {
                    HailComponents = new List<HailComponent> { new HailComponent() }
                });
                _capacity++;
            }

            _events[_length].EventId = eventId;
            _events[_length].Month = month;
            _events[_length].Hour = hour;
            _events[_length].IsWeekday = isWeekday;
            // A single component takes the whole event, so its Fraction is 1.
            _events[_length].HailComponents = new List<HailComponent> { new HailComponent { Fraction = 1, Postcode = postcode, Sweep = sweep } };
            _length++;
        }

        /// <summary>
        ///     Clears the buffer.  Note destroying the buffer has the potential
        ///     to impact on GC (Garbage Collection).
        /// </summary>
        public void Clear()
        {
            // Old slots keep their stale contents until they are overwritten. Enumeration stops at
            // _length, so those slots are never yielded.
            _length = 0;
        }

        /// <summary>
        /// _length is re-read on every step, so calling Add or Clear during enumeration changes
        /// what is yielded.
        /// </summary>
        public IEnumerator<EventHailHazard> GetEnumerator()
        {
            for (var i = 0; i < _length; i++)
                yield return _events[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
