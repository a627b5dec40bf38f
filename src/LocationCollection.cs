/*
 * Keeps Location objects in an ArrayList behind an enumerable wrapper. Its constructors are
 * internal, so only this assembly (Locations, for one) can create an instance. Any caller can
 * still enumerate, count, add, remove, test and copy out the entries.
 */
namespace Valmebex.ModemComms
{
    using System;
    using System.Collections;

    public sealed class LocationCollection : IEnumerable
    {
        private ArrayList locations;

        internal LocationCollection()
        {
            this.locations = new ArrayList();
        }

        /// <summary>
        /// The count only presizes the ArrayList's capacity; the collection still starts empty and
        /// grows past that size if more are added.
        /// </summary>
        internal LocationCollection(int numberLocations)
        {
            this.locations = new ArrayList(numberLocations);
        }
        #region IEnumerable implementation

        public IEnumerator GetEnumerator()
        {
            return this.locations.GetEnumerator();
        }
        #endregion
        public void Add(Location location)
        {
            this.locations.Add(location);
        }

        #region Properties
        public int Count
        {
            get { return this.locations.Count; }
        }
        #endregion

        public void Clear()
        {
            this.locations.Clear();
        }

        /// <summary>
        /// ArrayList.Remove drops only the first matching entry and silently does nothing if the
        /// location is absent.
        /// </summary>
        public void Remove(Location location)
        {
            this.locations.Remove(location);
        }

        public bool Contains(Location location)
        {
            return (this.locations.Contains(location));
        }

        public Location[] ToArray()
        {
            // Add accepts only Location, so every element can be copied into a typed Location
            // array.
            return (Location[]) this.locations.ToArray(typeof (Location));
        }
    }
}
