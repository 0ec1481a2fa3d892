using System;
using System.Collections.Generic;
using Fennorix.Model.DataObjects;

namespace Fennorix
{
    /// <summary>
    /// Treats two attendees as equal when their Id strings are equal.
    /// </summary>
    public class AttendeeEqualityComparer : IEqualityComparer<Attendee>
    {
        public bool Equals(Attendee x, Attendee y)
        {
            // Id comparison is ordinal and case-sensitive; null attendees equal only each other.
            return ReferenceEquals(x, y) || (x != null && y != null && string.Equals(x.Id, y.Id));
        }

        public int GetHashCode(Attendee obj)
        {
            // Null attendees and blank Ids all hash to zero, so they fall into one bucket.
            if (obj == null)
            {
                return 0;
            }
            if (String.IsNullOrWhiteSpace(obj.Id))
            {
                return 0;
            }

            // Get the hash code for the Id field. 
            return obj.Id.GetHashCode();
        }
    }
}
